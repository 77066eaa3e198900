/*
 * Defines what the symbol pane needs from its host: a readiness check with a reason, storage of
 * the recent list as JSON, and insertion.
 */
using System.Threading.Tasks;

namespace Miravik.Mix.Controls.MiravikSymbols
{
    /// <summary>
    /// 特殊符号工具的宿主：检查宿主是否可插入、读写最近使用的符号、在当前位置插入符号。
    /// </summary>
    public interface IMiravikSymbolsHost
    {
        bool IsReady(out string errorMessage);

        string LoadRecentSymbolsJson();

        void SaveRecentSymbolsJson(string json);

        Task<bool> InsertSymbolAsync(string symbol);
    }
}
