/*
 * Returns RFunction as the Word automation function type for the script executor.
 */
using Miravik.Mix.Common;
using System;

namespace Miravik.Word.Controls
{
    /// <summary>
    /// 为脚本执行器提供 Word 自动化函数类型。
    /// </summary>
    public class WordRFunctionTypeProvider : IRFunctionTypeProvider
    {
        public Type GetRFunctionType()
        {
            return typeof(RFunction);
        }
    }
}
