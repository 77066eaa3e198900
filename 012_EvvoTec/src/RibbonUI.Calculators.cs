using MelraTec.Component;

namespace EvvoTec
{
    public partial class RibbonUI
    {
        /// <summary>累进费率计算按钮对应的费率表代码（btnProgressiveRateCalculation_{代码}）。</summary>
        private string GetProgressiveRateTableCode(string controlId)
        {
            return ProgressiveRateCalculation.GetTableCode(controlId);
        }

        /// <summary>累进费率计算窗口标题：费率表名称。</summary>
        private string GetProgressiveRateWindowTitle(string controlId)
        {
            return ProgressiveRateCalculation.GetWindowTitle(controlId);
        }
    }
}
