namespace WelreVan
{
    public class TripleDes
    {

        /// <summary>
        /// Encodes text and password with the same encoding, encrypts, and returns Base64, so
        /// DecryptString needs the same password and encoding to get the text back.
        /// </summary>
        public static string EncryptString(string text,
                                           string password,
                                           System.Text.Encoding encoding)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            // A blank or whitespace-only password means no encryption: the input text comes back
            // unchanged.
            if (string.IsNullOrWhiteSpace(password))
            {
                return text;
            }
            byte[] key = encoding.GetBytes(password);
            byte[] bytes = encoding.GetBytes(text);
            byte[] buffer = Encrypt(bytes, key);
            string result = System.Convert.ToBase64String(buffer, System.Base64FormattingOptions.None);
            return result;
        }

        /// <summary>
        /// Reverses EncryptString by decoding Base64, decrypting with the key derived from the
        /// password, and decoding the bytes with the given encoding.
        /// </summary>
        public static string DecryptString(string encryptedText,
                                           string password,
                                           System.Text.Encoding encoding)
        {
            if (string.IsNullOrWhiteSpace(encryptedText))
            {
                return string.Empty;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                return encryptedText;
            }
            byte[] key = encoding.GetBytes(password);
            // Puts back any Base64 padding removed from the input. For example, a 10-character
            // string has mod 2, so "==" is added to make 12.
            var mod = encryptedText.Length % 4;
            if (mod != 0)
            {
                encryptedText += new string('=', 4 - mod);
            }
            byte[] buffer = System.Convert.FromBase64String(encryptedText);
            byte[] decryptedData = Decrypt(buffer, key);
            string result = encoding.GetString(decryptedData);
            return result;
        }

        /// <summary>
        /// Null data gives null, and a null password returns the data unencrypted. Otherwise the
        /// data is encrypted with Triple DES in ECB mode, using a key derived exactly as in
        /// Decrypt.
        /// </summary>
        public static byte[] Encrypt(byte[] data, byte[] password)
        {
            if (data == null)
            {
                return null;
            }
            if (password == null)
            {
                return data;
            }

            using (var des = new System.Security.Cryptography.TripleDESCryptoServiceProvider())
            {
                using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    byte[] hash = md5.ComputeHash(password);
                    // MD5 gives 16 bytes. The 24-byte key is those 16 bytes followed by their
                    // first 8 again, so the first and third 8-byte Triple DES subkeys are equal.
                    byte[] key = new byte[24];
                    System.Buffer.BlockCopy(hash, 0, key, 0, hash.Length);
                    System.Buffer.BlockCopy(hash, 0, key, hash.Length, 8);

                    des.Key = key;
                    des.Mode = System.Security.Cryptography.CipherMode.ECB;

                    // With the provider's default PKCS7 padding, the output grows to the next
                    // multiple of 8 bytes: 5 bytes become 8, and 8 bytes become 16.
                    byte[] encryptedData = des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                    return encryptedData;
                }
            }
        }

        /// <summary>
        /// Mirrors Encrypt, so the key derivation and mode in both methods must stay identical.
        /// </summary>
        public static byte[] Decrypt(byte[] encryptedData, byte[] password)
        {
            if (encryptedData == null)
            {
                return null;
            }
            if (password == null)
            {
                return encryptedData;
            }

            using (var des = new System.Security.Cryptography.TripleDESCryptoServiceProvider())
            {
                using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    byte[] hash = md5.ComputeHash(password);
                    byte[] key = new byte[24];
                    System.Buffer.BlockCopy(hash, 0, key, 0, hash.Length);
                    System.Buffer.BlockCopy(hash, 0, key, hash.Length, 8);

                    des.Key = key;
                    des.Mode = System.Security.Cryptography.CipherMode.ECB;

                    // If decryption throws, for example on a wrong key or bad padding, the
                    // encrypted bytes are returned unchanged. DecryptString then decodes those
                    // bytes as text instead of failing.
                    try
                    {
                        byte[] clearData = des.CreateDecryptor().TransformFinalBlock(encryptedData, 0, encryptedData.Length);
                        return clearData;
                    }
                    catch (System.Exception)
                    {
                        return encryptedData;
                    }
                }
            }
        }
    }
}
