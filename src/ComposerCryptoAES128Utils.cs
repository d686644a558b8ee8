/*
 * Decrypts a Base64 string whose first 16 bytes are the AES initialization vector, using a key
 * given in hex, and returns the plaintext decoded as UTF-8.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class ComposerCryptoAES128Utils
{
    public static string decodeWithIVAndDecrypt(string ciphertext, string key)
    {
        // first sixteen bytes is the IV, the rest is the encrypted payload
        byte[] decoded = Convert.FromBase64String(ciphertext);

        byte[] iv = new byte[16];
        byte[] encrypted = new byte[decoded.Length - 16];

        Array.Copy(decoded, 0, iv, 0, iv.Length);
        Array.Copy(decoded, iv.Length, encrypted, 0, encrypted.Length);

        byte[] plaintextBytes = doAES128(encrypted, key, iv);
        return Encoding.UTF8.GetString(plaintextBytes);
    }

    private static byte[] doAES128(byte[] c, string keyString, byte[] iv)
    {
        // Aes.Create defaults to CBC mode with PKCS7 padding, and a 32-digit hex key gives the 16
        // bytes of AES-128.
        byte[] key = hexDecode(keyString);
        using (var aes = Aes.Create())
        {
            ICryptoTransform decipher = aes.CreateDecryptor(key, iv);
            byte[] plainBytes = decipher.TransformFinalBlock(c, 0, c.Length);

            return plainBytes;
        }
    }

    private static byte[] hexDecode(string key)
    {
        int len = key.Length;
        byte[] data = new byte[len / 2];
        // Each pair of hex digits becomes one byte, so '0a1b' gives 0x0A, 0x1B. An odd-length
        // string throws on its last lone digit.
        for (int i = 0; i < len; i += 2)
            data[i / 2] = Convert.ToByte(key.Substring(i, 2), 16);
        return data;
    }
}
