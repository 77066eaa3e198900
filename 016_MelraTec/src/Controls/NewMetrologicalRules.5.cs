/*
 * Turns a list of dynamic records into a two-dimensional object array with one row per record and
 * six text columns, holding trimmed values and blanking those IsZeroLike accepts.
 */
using Miravik.Common;
using Miravik.Excel;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MelraTec.Controls
{
    public partial class NewMetrologicalRules
    {
        /// <summary>
        /// rows must be at least orderedList.Count and cols at least 6, or the indexing throws
        /// IndexOutOfRangeException; rows beyond the list and columns past index 5 stay null.
        /// </summary>
        private static object[,] PrepareBatchDataArray(List<object> orderedList, int rows, int cols)
        {
            object[,] data = new object[rows, cols];

            for (int i = 0; i < orderedList.Count; i++)
            {
                // The lookups on item bind at run time, so an item type without this string
                // indexer fails here rather than at compile time.
                dynamic item = orderedList[i];
                dynamic listSubheadings = Convert.ToString(item["ListSubheadings"])?.Trim();
                dynamic listName = Convert.ToString(item["ListName"])?.Trim();
                dynamic unit = Convert.ToString(item["Unit"])?.Trim();
                dynamic characteristic = Convert.ToString(item["Characteristic"])?.Trim();
                dynamic measurementRule = Convert.ToString(item["MeasurementRule"])?.Trim();
                dynamic workContentList = Convert.ToString(item["WorkContentList"])?.Trim();
                // Column order is fixed as subheading, name, unit, characteristic, rule, work
                // content; any value IsZeroLike accepts is stored as an empty string instead.
                data[i, 0] = IsZeroLike(listSubheadings) ? "" : listSubheadings;
                data[i, 1] = IsZeroLike(listName) ? "" : listName;
                data[i, 2] = IsZeroLike(unit) ? "" : unit;
                data[i, 3] = IsZeroLike(characteristic) ? "" : characteristic;
                data[i, 4] = IsZeroLike(measurementRule) ? "" : measurementRule;
                data[i, 5] = IsZeroLike(workContentList) ? "" : workContentList;
            }

            return data;
        }
    }
}
