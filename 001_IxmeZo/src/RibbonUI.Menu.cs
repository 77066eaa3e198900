/*
 * Adds the cell context-menu button; when Add returns null, the button reference already held is
 * kept.
 */
using Miravik.Excel.Common;

namespace IxmeZo
{
    public partial class RibbonUI
    {
        /// <summary>在单元格右键菜单顶部加“录入公式”按钮，点击打开录入公式侧栏。</summary>
        private void AddRightMenu()
        {
            comButton = CalculationFormulaMenu.Add(Globals.ThisAddIn.Application, CALCULATION_FORMULA_MENU_TAG, AddBmButtonOnClick) ?? comButton;
        }
    }
}
