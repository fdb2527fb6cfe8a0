using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cryptography
{
    /// <summary>
    /// Reversible encoding of the database passwords kept in the configuration sections
    /// (dbpassword), and the passphrase-based AES form that the file archive web service reads.
    /// </summary>
    public class Crypter
    {
        private const string PassPhrase = "BraroRo.Data.DBConfiguration";
        private const string Salt = "dbpassword";
        private const string InitVector = "BraroRoPostProc!";

        public static string encrypt(string plainText)
        {
            return new Crypter().encrypt2adv(plainText, PassPhrase, Salt, "SHA1", 2, InitVector, 256);
        }

        public static string decrypt(string cipherText)
        {
            using (ICryptoTransform decryptor = CreateAlgorithm(PassPhrase, Salt, "SHA1", 2, InitVector, 256).CreateDecryptor())
            {
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
            }
        }

        /// <summary>
        /// AES in CBC mode with a key derived from passPhrase and salt (keySize bits, the given hash
        /// and iteration count) and a 16-character initVector; the result is Base64.
        /// </summary>
        public string encrypt2adv(string plainText, string passPhrase, string salt, string hashAlgorithm,
            int passwordIterations, string initVector, int keySize)
        {
            using (ICryptoTransform encryptor = CreateAlgorithm(passPhrase, salt, hashAlgorithm, passwordIterations, initVector, keySize).CreateEncryptor())
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
            }
        }

        private static SymmetricAlgorithm CreateAlgorithm(string passPhrase, string salt, string hashAlgorithm,
            int passwordIterations, string initVector, int keySize)
        {
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(salt), hashAlgorithm, passwordIterations);
            RijndaelManaged cipher = new RijndaelManaged();
            cipher.Mode = CipherMode.CBC;
            cipher.Key = password.GetBytes(keySize / 8);
            cipher.IV = Encoding.ASCII.GetBytes(initVector);
            return cipher;
        }
    }
}
