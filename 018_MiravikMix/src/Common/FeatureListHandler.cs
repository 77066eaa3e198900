/*
 * Looks up a feature by its key ID by passing the key to
 * ReflectionFunction.ReflectionJson_GetByKeyID with a null second argument.
 */
namespace Miravik.Mix.Common
{
    /// <summary>按 KeyID 查当前产品“我的功能”列表中的功能项。</summary>
    public static class FeatureListHandler
    {
        public static Feature GetFeatureByKeyID(string keyId)
        {
            return ReflectionFunction.ReflectionJson_GetByKeyID(keyId, null);
        }
    }
}
