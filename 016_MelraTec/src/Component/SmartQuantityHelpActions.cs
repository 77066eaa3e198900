/*
 * Connects the smart-quantity control's help actions to the shared CostCalculationHelpActions
 * helpers. Attach sets the control's HelpActionHandler to Handle, which maps three action strings
 * to the feedback, star-toggle and help calls under a fixed feature id and title. Any other string
 * gets back an object whose success is false.
 */
using System;
using Miravik.Controls.CalcQuantity;
using static MelraTec.Component.CostCalculationHelpActions;

namespace MelraTec.Component
{
    public static class SmartQuantityHelpActions
    {
        private const string FeatureId = "btnSmartQuantity";
        private const string Title = "智慧算量";

        public static void Attach(ucCalcQuantityHtml control)
        {
            control.HelpActionHandler = new Func<string, object>(Handle);
        }

        private static object Handle(string action)
        {
            switch (action)
            {
                case "OpenCalculationFeedback":
                    return OpenFeedback(FeatureId, Title);
                case "ToggleCalculationStar":
                    return ToggleStar(FeatureId, Title, "btnSmartQuantity_Click", FeatureId, "WisdomCalc.aspx");
                case "OpenCalculationHelp":
                    return OpenHelp(FeatureId, Title, null);
                default:
                    return new { success = false };
            }
        }
    }
}
