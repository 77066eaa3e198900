/*
 * Opening the panel only shows a notice that the AI assistant is unavailable.
 */
using Miravik.Mix.Controls;

namespace Miravik.Mix.AI
{
    /// <summary>
    /// AI 助手面板。助手服务不在本项目内，打开时只提示不可用。
    /// </summary>
    public static class MiravikWorkflow
    {
        public static void ShowOfficeWorkflowPanel()
        {
            InfoBox.ShowInfo("AI助手暂不可用");
        }
    }
}
