/*
 * Wraps the catalogue response as a data list of DataItem groups; data is null until set.
 */
using System.Collections.Generic;

namespace Miravik.Model.Specification
{
    /// <summary>
    /// 规范目录接口返回
    /// </summary>
    public class RootObject
    {
        public List<DataItem> data { get; set; }
    }
}
