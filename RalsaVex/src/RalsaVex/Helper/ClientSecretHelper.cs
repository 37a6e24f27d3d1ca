/*
 * Helpers for the connection settings. DecodeConnectionSecret turns the ConnectionSecret key,
 * Base64 text holding JSON, into a ClientSecretDecoded. CredentialProtector applies and reverses
 * Windows DPAPI protection under the machine scope.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace RalsaVex.Helper
{
    public static class ClientSecretHelper
    {
        /// <summary>
        /// Returns null instead of throwing when the text is not valid Base64 or JSON, so every
        /// caller has to cope with null. JSON that parses but lacks some fields leaves those
        /// properties null, except Broker, which defaults to an empty string.
        /// </summary>
        public static ClientSecretDecoded DecodeConnectionSecret(string base64Secret, ILogger logger)
        {
            try
            {
                byte[] data = Convert.FromBase64String(base64Secret);
                string jsonString = Encoding.UTF8.GetString(data);
                ClientSecretDecoded connectSecret = JsonConvert.DeserializeObject<ClientSecretDecoded>(jsonString);

                return connectSecret;
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.LogError(e, "Failed to decode ConnectionSecret. The provided key is not valid Base64 or JSON.");
                }
                return null;

            }

        }


    }

    /// <summary>
    /// ClientId and LocationId build topics and the broker client id; UserName, Password and Broker
    /// feed the connection options.
    /// </summary>
    public class ClientSecretDecoded
    {
        public string ClientId { get; set; }
        public string LocationId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Broker { get; set; } = "";


    }

    public static class CredentialProtector
    {
        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the UTF-8 bytes are protected with
        /// LocalMachine scope and returned as Base64, the form Decrypt reads.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            byte[] encryptedData = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plainText),
                null,
                DataProtectionScope.LocalMachine);

            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the Base64 bytes are unprotected
        /// with LocalMachine scope, so the data decrypts under any account on the machine that
        /// protected it but not on another machine.
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return encryptedText;

            try
            {
                byte[] encryptedData = Convert.FromBase64String(encryptedText);
                byte[] decryptedData = ProtectedData.Unprotect(
                    encryptedData,
                    null,
                    DataProtectionScope.LocalMachine);

                return Encoding.UTF8.GetString(decryptedData);
            }
            catch
            {
                // If decryption fails, return original text (might be unencrypted)
                return encryptedText;
            }
        }
    }
}
