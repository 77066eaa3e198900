/*
 * Declares the MainCost class, which holds no state and has only an empty public constructor.
 */
using System.Data.SQLite;
using System.Windows.Forms;
using Miravik.SQLite;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace MelraTec
{
    /// <summary>
    /// 造价管理和统计体系 主类
    /// </summary>
    public class MainCost
    {
        public MainCost()
        {
        }
    }
}
