using System;
using System.Security.Cryptography;
using System.Text;

namespace Quest.Tuning.Common
{
    public class Encrypt
    {
        /// <summary>
        /// Protects the input with the key as entropy in the given scope and gives base64 text;
        /// with aEncrypt false it takes that text back to the input.
        /// </summary>
        public static string Encryption(string aInput, string aKey, bool aEncrypt, DataProtectionScope aScope)
        {
            byte[] tmpEntropy = Encoding.UTF8.GetBytes(aKey);
            if (aEncrypt)
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(aInput), tmpEntropy, aScope));
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(aInput), tmpEntropy, aScope));
        }

        /// <summary>
        /// Encrypts the input with the key alone, so every user and machine gets the same text.
        /// </summary>
        public static string BMFEncrypt(string aInput, string aKey)
        {
            using (SHA256 tmpHash = SHA256.Create())
            using (Aes tmpAes = Aes.Create())
            {
                tmpAes.Key = tmpHash.ComputeHash(Encoding.UTF8.GetBytes(aKey));
                tmpAes.IV = new byte[16];
                byte[] tmpInput = Encoding.UTF8.GetBytes(aInput);
                using (ICryptoTransform tmpEncryptor = tmpAes.CreateEncryptor())
                {
                    return Convert.ToBase64String(tmpEncryptor.TransformFinalBlock(tmpInput, 0, tmpInput.Length));
                }
            }
        }
    }
}
