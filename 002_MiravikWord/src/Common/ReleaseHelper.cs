/*
 * Releases any number of COM references in one call, skipping nulls and non-COM objects and
 * swallowing release errors, so it can sit in cleanup code without throwing.
 */
using System.Runtime.InteropServices;

namespace Miravik.Word.Common
{
    /// <summary>
    /// 释放 Word COM 对象；null 与非 COM 对象跳过，释放失败不抛出。
    /// </summary>
    public static class ReleaseHelper
    {
        public static void ReleaseAll(params object[] comObjects)
        {
            if (comObjects == null)
            {
                return;
            }

            foreach (object comObject in comObjects)
            {
                if (comObject == null || !Marshal.IsComObject(comObject))
                {
                    continue;
                }

                try
                {
                    Marshal.ReleaseComObject(comObject);
                }
                catch
                {
                }
            }
        }
    }
}
