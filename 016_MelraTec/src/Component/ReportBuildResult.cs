/*
 * Carries a built report as a two-dimensional cell array with its size, plus row-index lists
 * marking section, header, input, calculation and final rows.
 */
using System.Collections.Generic;
namespace MelraTec.Component
{
    internal class ReportBuildResult
    {
        public object[,] Data { get; set; }
        /// <summary>
        /// Set separately, not derived from Data's bounds.
        /// </summary>
        public int RowCount { get; set; }
        public int ColCount { get; set; }
        public List<int> SectionRows { get; set; }
        public List<int> HeaderRows { get; set; }
        public List<int> InputValueRows { get; set; }
        public List<int> CalculationResultRows { get; set; }
        public List<int> FinalRows { get; set; }
    }
}
