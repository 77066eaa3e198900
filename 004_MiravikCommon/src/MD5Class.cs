/*
 * Three MD5 helpers that turn a string or a file's contents into a hex digest; they share no state
 * and differ in text encoding, letter case and output length.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Miravik.Common
{
    public class MD5Class
    {
        public static string Encrypt16(string ConvertString)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // Uses Encoding.Default rather than UTF-8, so non-ASCII text can hash differently from
            // Encrypt32; bytes 4 to 11 of the 16-byte hash give 16 uppercase hex characters.
            return BitConverter.ToString(md5.ComputeHash(Encoding.Default.GetBytes(ConvertString)), 4, 8).Replace("-", "");

        }

        public static string Encrypt32(string stringToEncrypt)
        {
            string hashword = "";
            byte[] hashedBytes = System.Security.Cryptography.MD5.Create()
            .ComputeHash(System.Text.Encoding.UTF8.GetBytes(stringToEncrypt));
            for (int i = 0; i < hashedBytes.Length; i++)
            {
                hashword += hashedBytes[i].ToString("X2");
            }
            return hashword;
        }


        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                FileStream file = new FileStream(fileName, FileMode.Open);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                // Any failure, such as a missing file under FileMode.Open, yields null instead of
                // a digest; successful output is lowercase, unlike Encrypt32.
                return null;
            }
        }


    }
}
