using System;
using System.Security.Cryptography;
using System.Text;

namespace Miravik.Controls
{
    /// <summary>
    /// 随机标识：文件名、文件密码、功能区控件 id。
    /// </summary>
    public static class RandomHelper
    {
        private const string LowerLetters = "abcdefghijklmnopqrstuvwxyz";
        private const string UpperLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";

        /// <summary>
        /// 生成指定长度的随机标识（小写字母与数字）。
        /// </summary>
        /// <param name="length">长度</param>
        /// <param name="includeUpperCase">是否包含大写字母</param>
        /// <param name="startWithLetter">首字符是否为字母（可作文件名、XML id）</param>
        public static string GenerateUniqueId(int length, bool includeUpperCase, bool startWithLetter)
        {
            if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));
            string letters = includeUpperCase ? LowerLetters + UpperLetters : LowerLetters;
            string all = letters + Digits;
            var builder = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                string pool = i == 0 && startWithLetter ? letters : all;
                builder.Append(pool[NextIndex(pool.Length)]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// 生成随机文件名（不含扩展名）：字母开头的小写字母与数字。
        /// </summary>
        public static string GenerateRandomFilename(int length)
        {
            return GenerateUniqueId(length, false, true);
        }

        private static int NextIndex(int count)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)count);
        }
    }
}
