/*
 * Wraps a list of rules from the SQLite rule model under a data property.
 */
using Miravik.SQLite.MetrologicalRule;
using System.Collections.Generic;

namespace Miravik.Controls.Menu
{
    public class ReturnData
    {
        public List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> data { get; set; }

    }
}
