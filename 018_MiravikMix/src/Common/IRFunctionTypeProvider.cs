using System;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 由各加载项提供其 RFunction 类型，供共享代码按功能键反射调用。
    /// </summary>
    public interface IRFunctionTypeProvider
    {
        Type GetRFunctionType();
    }
}
