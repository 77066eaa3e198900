/*
 * Holds one constant that callers use as their selection area limit.
 */
namespace Miravik.Mix.Common
{
    /// <summary>
    /// 一次操作支持的选区区域（Areas）上限。
    /// </summary>
    public static class SupportedAreaCount
    {
        public const int Max = 1000;
    }
}
