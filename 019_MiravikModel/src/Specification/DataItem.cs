/*
 * Groups ChildItem entries under one work category. The constructor stores the given list
 * reference itself, so later changes to that list show here, and a null list stays null.
 */
using System.Collections.Generic;

namespace Miravik.Model.Specification
{
    /// <summary>
    /// 规范目录（按工程类别分组）
    /// </summary>
    public class DataItem
    {
        public DataItem(string workCategory, List<ChildItem> children)
        {
            WorkCategory = workCategory;
            this.children = children;
        }

        public string WorkCategory { get; set; }
        public List<ChildItem> children { get; set; }
    }
}
