/*
 * Converts a list of records into a two-dimensional object array with one header row followed by
 * one row per record. Each record's six named fields are read as strings, trimmed, and written
 * into fixed columns, with values that IsZeroLike flags replaced by empty strings.
 */
using System;
using System.Collections.Generic;

namespace MelraTec.Controls
{
    public partial class NewMetrologicalRules
    {
        /// <summary>
        /// Each element is read through a string indexer bound at runtime, so an element without
        /// such an indexer or without one of the six keys fails only while this loop runs.
        /// </summary>
        private static object[,] PrepareFullDataArray(List<object> orderedList)
        {
            // For example, 3 records give 4 rows by 6 columns, and record i lands in row i + 1.
            int row = orderedList.Count + 1; // 加表头
            int col = 6; // 整体的列数应该是6
            object[,] val = new object[row, col]; // 创建二维数组

            // 写入表头
            string[] headers = { "子目号", "子目名称", "单位", "特征", "工程量计量", "工程内容" };
            for (int j = 0; j < headers.Length; j++)
            {
                val[0, j] = headers[j];
            }

            // 写入标准格式数据
            for (int i = 0; i < orderedList.Count; i++)
            {
                dynamic item = orderedList[i];
                dynamic _ListSubheadings = Convert.ToString(item["ListSubheadings"]);

                // The null-conditional call leaves a null string as null instead of throwing on
                // Trim.
                _ListSubheadings = _ListSubheadings?.Trim();

                dynamic ListName = Convert.ToString(item["ListName"]);

                ListName = ListName?.Trim();

                dynamic Unit = Convert.ToString(item["Unit"]);

                Unit = Unit?.Trim();

                dynamic Characteristic = Convert.ToString(item["Characteristic"]);

                Characteristic = Characteristic?.Trim();

                dynamic MeasurementRule = Convert.ToString(item["MeasurementRule"]);

                MeasurementRule = MeasurementRule?.Trim();

                dynamic WorkContentList = Convert.ToString(item["WorkContentList"]);
                WorkContentList = WorkContentList?.Trim();

                // Row index is shifted by one because row 0 holds the headers, and the column
                // order must match the header array.
                val[i + 1, 0] = IsZeroLike(_ListSubheadings) ? "" : _ListSubheadings; // 子目号

                val[i + 1, 1] = IsZeroLike(ListName) ? "" : ListName; // 子目名称

                val[i + 1, 2] = IsZeroLike(Unit) ? "" : Unit; // 单位

                val[i + 1, 3] = IsZeroLike(Characteristic) ? "" : Characteristic; // 特征

                val[i + 1, 4] = IsZeroLike(MeasurementRule) ? "" : MeasurementRule; // 工程量计量

                val[i + 1, 5] = IsZeroLike(WorkContentList) ? "" : WorkContentList; // 工程内容
            }
            // An empty list still returns a 1 by 6 array containing only the headers.
            return val;
        }
    }
}
