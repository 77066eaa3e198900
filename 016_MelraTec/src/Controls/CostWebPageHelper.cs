/*
 * Builds web-view controls for three local cost-data HTML pages. The two data pages each register
 * a message handler that maps the page's action string to a query on a search class. Query
 * parameters are read from the JSON payload through Text and Number, which turn absent or
 * unparsable fields into an empty string or a fallback number. Results go back to the page as
 * JTokens through Reply, and unknown actions get a null reply.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Newtonsoft.Json.Linq;

namespace MelraTec.Controls
{
    /// <summary>公路材料信息价、路面材料、砂浆混凝土配合比查询页面。</summary>
    public static class CostWebPageHelper
    {
        public static UserControl HighwayMaterialPriceLinks()
        {
            return new WebViewUserControl(MiravikInfo.GetLocalUrl("CostHtml\\HighwayMaterialPriceLinks.html"));
        }

        public static UserControl HighwayDEPavementMaterialData()
        {
            var view = new WebViewUserControl(MiravikInfo.GetLocalUrl("CostHtml\\HighwayDEPavementMaterialData.html"));
            view.RegisterHandler((string action, JObject payload, string id) =>
            {
                switch (action)
                {
                    case "GetStatistics": return Reply(PavementMaterialSearch.GetStatistics());
                    case "GetCategories": return Reply(PavementMaterialSearch.GetCategories());
                    case "Search":
                        // Missing or unparsable paging fields fall back to page 0 with 100 rows.
                        // For example, pageSize "abc" gives 100 and pageIndex "2" gives 2.
                        return Reply(PavementMaterialSearch.SearchPavementMaterials(Text(payload, "keyword"), Text(payload, "category1"), Text(payload, "category2"),
                            Number(payload, "pageIndex", 0), Number(payload, "pageSize", 100)));
                    // A missing or non-numeric id is passed on as 0 rather than rejected.
                    case "GetDetail": return Reply(PavementMaterialSearch.GetPavementMaterialDetail(Number(payload, "id", 0)));
                    default: return Task.FromResult<JToken>(null);
                }
            });
            return view;
        }

        public static UserControl HighwayDEMortarConcreteMixData()
        {
            var view = new WebViewUserControl(MiravikInfo.GetLocalUrl("CostHtml\\HighwayDEMortarConcreteMixData.html"));
            view.RegisterHandler((string action, JObject payload, string id) =>
            {
                switch (action)
                {
                    case "GetStatistics": return Reply(MortarConcreteMixSearch.GetStatistics());
                    case "GetCategories": return Reply(MortarConcreteMixSearch.GetCategories());
                    // Only the two category filters are read here. An absent category arrives as
                    // an empty string.
                    case "GetList": return Reply(MortarConcreteMixSearch.GetMixList(Text(payload, "category1"), Text(payload, "category2")));
                    case "Search":
                        return Reply(MortarConcreteMixSearch.SearchMix(Text(payload, "keyword"), Text(payload, "category1"), Text(payload, "category2"),
                            Number(payload, "pageIndex", 0), Number(payload, "pageSize", 100)));
                    case "GetDetail": return Reply(MortarConcreteMixSearch.GetMixDetail(Number(payload, "id", 0)));
                    default: return Task.FromResult<JToken>(null);
                }
            });
            return view;
        }

        private static Task<JToken> Reply(object value)
        {
            // A null result is returned as a null token instead of being serialized.
            return Task.FromResult(value == null ? null : JToken.FromObject(value));
        }

        private static string Text(JObject payload, string name)
        {
            // Gives an empty string when the payload or the key is absent. Other tokens yield
            // their ToString text, so a JSON number 5 becomes "5".
            return payload?[name]?.ToString() ?? "";
        }

        private static int Number(JObject payload, string name, int fallback)
        {
            // Only whole-number text parses. "12" gives 12, while "1.5" or "" gives the fallback.
            return int.TryParse(Text(payload, name), out int value) ? value : fallback;
        }
    }
}
