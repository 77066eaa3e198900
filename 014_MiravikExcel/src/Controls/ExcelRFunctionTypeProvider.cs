/*
 * Implements IRFunctionTypeProvider by returning the RFunction type object on every call, with no
 * state.
 */
using Miravik.Mix.Common;
using System;

namespace Miravik.Excel.Controls
{
    public class ExcelRFunctionTypeProvider : IRFunctionTypeProvider
    {
        public Type GetRFunctionType()
        {
            return typeof(RFunction);
        }
    }
}
