/*
 * Wraps Windows DPAPI (ProtectedData) to turn strings into Base64 ciphertext and back, bound to
 * the current Windows user account. An optional UTF-8 entropy string is mixed in and must match
 * between Encrypt and Decrypt, and GenerateEntropy produces a random Base64 string to use as that
 * entropy. Encrypt logs DPAPI failures and rethrows them as SecurityException, while Decrypt
 * reports both bad Base64 and DPAPI failures as CryptographicException.
 */
namespace Miravik.License;

using Miravik.Common;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

public static class CryptoHelper
{
    /// <summary>
    /// 使用 DPAPI 加密字符串
    /// </summary>
    /// <param name="plainText">明文</param>
    /// <param name="entropy">随机熵， 类似“盐”，用于增强安全性</param>
    /// <returns>加密后的字符串（Base64编码）</returns>
    /// <exception cref="ArgumentNullException">明文为null时抛出</exception>
    public static string Encrypt(string plainText, string entropy)
    {
        try
        {
            // Empty text is rejected the same way as null. This throw sits inside the try, but
            // only CryptographicException is caught, so the ArgumentNullException reaches the
            // caller unchanged.
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException(nameof(plainText));

            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            // A null or empty entropy is passed to DPAPI as null. Decrypt maps empty to null the
            // same way, so text encrypted with "" decrypts with either "" or null.
            byte[] entropyBytes = string.IsNullOrEmpty(entropy) ? null : Encoding.UTF8.GetBytes(entropy);

            // CurrentUser scope means only the same Windows user can unprotect these bytes, and
            // Decrypt under another account fails.
            byte[] cipherBytes = ProtectedData.Protect(
                plainBytes,
                entropyBytes,
                DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(cipherBytes);
        }
        catch (CryptographicException ex)
        {
            // DPAPI 加密失败，通常不应暴露详细信息（可能泄露内存状态）
            LogHelper.Error($"数据加密失败: {ex.Message}", ex);

            // 为安全考虑，不抛出底层异常详细信息（可能包含敏感数据）
            throw new SecurityException("数据加密过程中发生安全错误", ex);
        }
    }

    /// <summary>
    /// 使用 DPAPI 解密字符串
    /// </summary>
    /// <param name="cipherText">密文</param>
    /// <param name="entropy">熵值，必须与加密时相同</param>
    /// <returns>明文</returns>
    /// <exception cref="ArgumentNullException">密文为null时抛出</exception>
    /// <exception cref="CryptographicException">解密失败（密钥错误或数据损坏）时抛出</exception>
    public static string Decrypt(string cipherText, string entropy)
    {
        // This check comes before the try, so the ArgumentNullException is not wrapped as a
        // CryptographicException.
        if (string.IsNullOrEmpty(cipherText))
            throw new ArgumentNullException(nameof(cipherText));

        try
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            byte[] entropyBytes = string.IsNullOrEmpty(entropy) ? null : Encoding.UTF8.GetBytes(entropy);

            byte[] plainBytes = ProtectedData.Unprotect(
                cipherBytes,
                entropyBytes,
                DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("Invalid base64 format", ex);
        }
        catch (CryptographicException ex)
        {
            throw new CryptographicException("Decryption failed. Possible causes: wrong entropy, different user account, or corrupted data.", ex);
        }
    }

    /// <summary>
    /// 生成一个随机的熵值（建议至少32字节长度）
    /// 熵值应该与加密数据分开存储，且在解密时使用相同的值
    /// </summary>
    /// <param name="length">熵值长度（字节）</param>
    /// <returns>Base64编码的熵字符串</returns>
    public static string GenerateEntropy(int length = 32)
    {
        using (var rng = RandomNumberGenerator.Create())
        {
            // The default 32 bytes give a 44-character Base64 string. A length of zero gives an
            // empty string, and a negative length throws when the array is allocated.
            byte[] bytes = new byte[length];
            rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
    }
}
