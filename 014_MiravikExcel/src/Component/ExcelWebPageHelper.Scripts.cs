/*
 * Calls a named JavaScript function in every web pane currently open in the application's forms.
 * Each open form's control tree is searched recursively for web panes, and the call is fired
 * without waiting for its result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Miravik.Mix;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 在打开的网页窗格中调用页面函数 function(json)；没有该函数的页面忽略此调用。
        /// </summary>
        private static void CallEvalScript(string function, string json)
        {
            // The panes are collected into a list before any script runs, so the open forms'
            // control trees are not walked while scripts execute.
            foreach (WebViewUserControl pane in Application.OpenForms.Cast<Form>().SelectMany(OpenWebPanes).ToList())
            {
                // The typeof guard makes pages without the function ignore the call. json is
                // inserted as raw script text, so it must be a valid JavaScript expression.
                _ = pane.SafeExecuteScriptAsync("typeof " + function + " === 'function' && " + function + "(" + json + ")");
            }
        }

        private static IEnumerable<WebViewUserControl> OpenWebPanes(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is WebViewUserControl pane) yield return pane;
                // Recursion finds panes nested at any depth, including panes inside other panes.
                foreach (WebViewUserControl inner in OpenWebPanes(child)) yield return inner;
            }
        }
    }
}
