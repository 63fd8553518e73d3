using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Common.Models;

namespace Common.Services
{
    /// <summary>
    /// Encrypts the registration form for the registration server: AES-256-CBC under the key the server
    /// holds, a fresh IV in front of each field, the whole as Base64 text.
    /// </summary>
    public static class DataEncryptingService
    {
        private static readonly byte[] RegistrationKey = Convert.FromHexString("5E0C3A7F91D24B68A1F03C9E7B2D4F6081A3C5E7092B4D6F8E1A3C5B7D9F0214");

        /// <summary>
        /// Returns a new model with every field encrypted; the given model stays as it is.
        /// </summary>
        public static RegistrationDataModel EncryptRegData(RegistrationDataModel registrationData)
        {
            return new RegistrationDataModel
            {
                Name = Encrypt(registrationData.Name),
                LastName = Encrypt(registrationData.LastName),
                Company = Encrypt(registrationData.Company),
                Email = Encrypt(registrationData.Email),
                Country = Encrypt(registrationData.Country),
            };
        }

        private static string Encrypt(string plainText)
        {
            using Aes aes = Aes.Create();
            aes.Key = RegistrationKey;
            byte[] cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? string.Empty), aes.IV);

            return Convert.ToBase64String(aes.IV.Concat(cipherText).ToArray());
        }
    }
}
