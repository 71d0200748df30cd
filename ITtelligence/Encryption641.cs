/*
 * Turns a string into Base64 DES ciphertext and back, keyed by the first eight characters of a
 * pass phrase. Config.GetValue calls Decrypt to read encrypted settings, and the tests call
 * Encrypt to write them. Both methods share the key field, which each call overwrites, and the
 * fixed IV, so a value decrypts only with the same phrase.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

public class Encryption641
{
    private byte[] key = new byte[0];
    private byte[] IV = { 10, 20, 30, 40, 50, 60, 70, 80 };

    public string Decrypt(string stringToDecrypt, string sEncryptionKey)
    {
        byte[] inputByteArray = new byte[stringToDecrypt.Length];
        try
        {
            // A phrase shorter than eight characters makes Substring throw, and DES refuses one
            // whose first eight characters do not encode to eight bytes; the catch below turns
            // both into a CryptographicException with a single-line message.
            key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            inputByteArray = Convert.FromBase64String(stringToDecrypt);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (Exception e)
        {
            throw new CryptographicException(e.Message.Replace(Environment.NewLine, ""), e);
        }
    }
    public string Encrypt(string stringToEncrypt, string sEncryptionKey)
    {
        try
        {
            key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception e)
        {
            throw new CryptographicException(e.Message.Replace(Environment.NewLine, ""), e);
        }
    }
}
