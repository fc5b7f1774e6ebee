/*
 * Encrypts and decrypts strings with Triple DES in ECB mode, turning the ciphertext into uppercase
 * hex text and back. The public methods encode the text and password with the caller's encoding,
 * call the private Encrypt or Decrypt, and convert the bytes with BytesToString or StringToBytes.
 * Both private ciphers build the same key from the password, so a string decrypts only with the
 * same password and encoding.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace DraneRia.PluginInterface
{
  public class TripleDes
  {
    // Массив байтов в строку
    private static string BytesToString(byte[] data)
    {
      StringBuilder sb = new StringBuilder();
      foreach (byte b in data)
      {
        // Writes two uppercase hex digits per byte; for example, bytes 0x0A and 0xFF give "0AFF".
        sb.Append(b.ToString("X2"));
      }
      return sb.ToString();
    }

    // Строка в массив байтов
    private static byte[] StringToBytes(string data)
    {
      // Odd-length input loses its last character. Fewer than two characters, or any pair that is
      // not hex, gives null.
      var size = data.Length / 2;

      if (size < 1)
        return null;

      var result = new byte[size];

      for (var i = 0; i < size; i++)
      {
        if (!byte.TryParse(data.Substring(i * 2, 2), NumberStyles.HexNumber, null, out result[i]))
          return null;
      }
      return result;
    }

    public static string EncryptString(string text, string password, Encoding encoding)
    {
      try
      {
        // Blank text gives null, a blank password returns the text unchanged, and any exception
        // gives an empty string.
        return text == null || text.Trim().Length == 0 ? null :
            string.IsNullOrWhiteSpace(password) ? text :
            BytesToString(Encrypt(encoding.GetBytes(text), encoding.GetBytes(password)));
      }
      catch
      {
        return string.Empty;
      }
    }

    public static string DecryptString(string encryptedText, string password, Encoding encoding)
    {
      try
      {
        // Null from StringToBytes makes Decrypt return null and GetString throw, so malformed hex
        // ends as null through the catch.
        return encryptedText == null || encryptedText.Trim().Length == 0 ? null :
            string.IsNullOrWhiteSpace(password) ? encryptedText :
            encoding.GetString(Decrypt(StringToBytes(encryptedText), encoding.GetBytes(password)));
      }
      catch
      {
        return null;
      }
    }
    #region --- Triple DES шифрование ---

    // Шифрование с помощью Triple DES
    private static byte[] Encrypt(byte[] data, byte[] password)
    {
      using (var TripleDESProvider = new TripleDESCryptoServiceProvider())
      using (var MD5Provider = new MD5CryptoServiceProvider())
      {
        byte[] hashMD5 = MD5Provider.ComputeHash(password);
        var tripleDesKey = new byte[24];

        Buffer.BlockCopy(hashMD5, 0, tripleDesKey, 0, hashMD5.Length);
        // The 16-byte MD5 hash fills bytes 0-15 and its first 8 bytes repeat in 16-23, making the
        // 24-byte key.
        Buffer.BlockCopy(hashMD5, 0, tripleDesKey, hashMD5.Length, 8);

        TripleDESProvider.Key = tripleDesKey;
        TripleDESProvider.Mode = CipherMode.ECB;

        // Шифрование данных
        byte[] result = TripleDESProvider
            .CreateEncryptor()
            .TransformFinalBlock(data, 0, data.Length);

        return result;
      }
    }

    // Расшифровка с помощью Triple DES
    private static byte[] Decrypt(byte[] encryptedData, byte[] password)
    {
      if (encryptedData != null)
      {
        using (var TripleDESProvider = new TripleDESCryptoServiceProvider())
        using (var MD5Provider = new MD5CryptoServiceProvider())
        {
          byte[] hashMD5 = MD5Provider.ComputeHash(password);
          var tripleDesKey = new byte[24];

          Buffer.BlockCopy(hashMD5, 0, tripleDesKey, 0, hashMD5.Length);
          Buffer.BlockCopy(hashMD5, 0, tripleDesKey, hashMD5.Length, 8);

          TripleDESProvider.Key = tripleDesKey;
          TripleDESProvider.Mode = CipherMode.ECB;

          // Расшифровка данных
          return TripleDESProvider
              .CreateDecryptor()
              .TransformFinalBlock(encryptedData, 0, encryptedData.Length);
        }
      }
      return null;
    }

    #endregion
  }
}
