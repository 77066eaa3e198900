/*
 * Selects a table beautify theme by key and, only when the key is accepted, beautifies the current
 * selection in one step, returning a status message either way.
 */
using Miravik.Common;
using Miravik.Controls.Table;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        /// <summary>
        /// 美化表格：选用主题 key（AppConfig.ini [TableBeautiful]），再一键美化当前选区。
        /// </summary>
        private static string BeautifyTemplateApply(string key)
        {
            if (!IniTable.SetCurrentTableBeautify(key))
            {
                return "未知的美化模板：" + key;
            }
            new TableBeautiful().OneStepBeautiful(false);
            return "已应用美化模板" + key;
        }
    }
}
