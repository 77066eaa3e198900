/*
 * Encrypts and decrypts strings with DES, using a fixed 8-byte key and IV built from ASCII text.
 * Encrypt turns the UTF-8 bytes into Base64 ciphertext, and Decrypt reverses that; a round trip
 * works only while both use the same Key and IV. Each call creates its own DES instance and
 * transform, so calls share no state besides these two arrays.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Miravik.Model
{
    /// <summary>
    /// DES 加解密（离线使用足迹逐行加密保存）。密文为 Base64 文本。
    /// </summary>
    public static class DESEncryptor
    {
        /// <summary>
        /// DES needs exactly 8 bytes for both key and IV. Each ASCII string here is 8 characters
        /// long, so each yields 8 bytes.
        /// </summary>
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("Miravik1");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("Footprnt");

        /// <summary>
        /// 加密字符串
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (plainText == null) throw new ArgumentNullException(nameof(plainText));
            using (var des = DES.Create())
            using (var encryptor = des.CreateEncryptor(Key, IV))
            {
                // DES.Create defaults to CBC with PKCS7 padding, so the output is the input
                // rounded up to the next multiple of 8 bytes. For example, 5 bytes become 8 bytes
                // (12 Base64 characters), and an empty string still gives one full 8-byte padding
                // block.
                byte[] input = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(input, 0, input.Length));
            }
        }

        /// <summary>
        /// 解密字符串；密文不是 Base64 或密钥不符时抛出异常
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            if (cipherText == null) throw new ArgumentNullException(nameof(cipherText));
            using (var des = DES.Create())
            using (var decryptor = des.CreateDecryptor(Key, IV))
            {
                // Trim drops surrounding whitespace, such as a line break left over from
                // line-based reading, before Base64 decoding. A wrong key or altered ciphertext
                // usually fails the padding check in TransformFinalBlock.
                byte[] input = Convert.FromBase64String(cipherText.Trim());
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(input, 0, input.Length));
            }
        }
    }
}
