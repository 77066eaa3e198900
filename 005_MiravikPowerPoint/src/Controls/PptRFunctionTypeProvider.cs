/*
 * Returns the RFunction type object to any caller through the IRFunctionTypeProvider interface.
 */
using Miravik.Mix.Common;
using System;

namespace Miravik.PowerPoint.Controls
{
    public class PptRFunctionTypeProvider : IRFunctionTypeProvider
    {
        public Type GetRFunctionType()
        {
            return typeof(RFunction);
        }
    }
}
