/*
 * Encrypts and decrypts short strings with RSA, using a private key assembled from eight
 * appSettings entries and returning Base64 ciphertext. Both methods rebuild the key on every call,
 * so changing those entries changes the key used next. A value encrypted under one key can only be
 * decrypted under the same key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RecurringPayment
{
    class SecurityManager
    {
        private static string ReadKey()
        {
            // Builds the XML key format that FromXmlString expects; a missing config entry
            // produces an empty element.
            string StrKey = "<RSAKeyValue>";
            StrKey += "<Modulus>"+ Lectura_Config.GetEntradaConfig("Modulus","") + "</Modulus>";
            StrKey += "<Exponent>"+ Lectura_Config.GetEntradaConfig("Exponent", "") +"</Exponent>";
            StrKey += "<P>" + Lectura_Config.GetEntradaConfig("P", "") + "</P>";
            StrKey += "<Q>" + Lectura_Config.GetEntradaConfig("Q", "") + "</Q>";
            StrKey += "<DP>" + Lectura_Config.GetEntradaConfig("DP", "") + "</DP>";
            StrKey += "<DQ>" + Lectura_Config.GetEntradaConfig("DQ", "") + "</DQ>";
            StrKey += "<InverseQ>" + Lectura_Config.GetEntradaConfig("InverseQ", "") + "</InverseQ>";
            StrKey += "<D>" + Lectura_Config.GetEntradaConfig("D", "") + "</D>";
            StrKey += "</RSAKeyValue>";

            return StrKey;
        }
        public static string Encryption(string strText)
        {
            string StrKey = ReadKey();
            var dataToEncrypt = Encoding.UTF8.GetBytes(strText);

            // 2048 is only the initial key size; FromXmlString replaces the key with the
            // configured one.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                try
                {
                    rsa.FromXmlString(StrKey);

                    // true selects OAEP padding, which limits plaintext length, for example to 214
                    // bytes with a 2048-bit modulus.
                    var encryptedData = rsa.Encrypt(dataToEncrypt, true);
                    var base64Encrypted = Convert.ToBase64String(encryptedData);

                    return base64Encrypted;
                }
                finally
                {
                    // Stops the imported key from being kept in the key container when the
                    // provider is disposed.
                    rsa.PersistKeyInCsp = false;
                }
            }
        }
        public static string Decryption(string strText) 
        {
            string StrKey = ReadKey();

            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                try
                {
                    rsa.FromXmlString(StrKey);

                    var resultBytes = Convert.FromBase64String(strText);
                    // Needs the same key and OAEP setting as Encryption; otherwise Decrypt throws
                    // a CryptographicException.
                    var decryptedBytes = rsa.Decrypt(resultBytes, true);

                    var decryptedData = Encoding.UTF8.GetString(decryptedBytes);

                    return decryptedData;
                }
                finally
                {
                    rsa.PersistKeyInCsp = false;
                }
            }
        }
    }
}
