using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Torvetia.Core.Services
{
    /// <summary>
    /// Проверка на подписите на производителя (лиценз, гейт на модул, ваучер, отговор на сървъра).
    /// Подписва се с частен ключ, който програмата няма; тя държи само публичните ключове по номер.
    /// В това хранилище няма нито един ключ, затова нищо не минава проверката.
    /// </summary>
    public static class CryptoHelper
    {
        /// <summary>Публичните ключове (RSA, XML) по номер на ключа.</summary>
        private static readonly Dictionary<string, string> PublicKeys = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>RSA / SHA-256 подпис (base64) върху UTF-8 байтовете на data с ключа keyId.</summary>
        public static bool VerifySignature(string data, string signature, string keyId)
        {
            string xml;
            if (data == null || string.IsNullOrEmpty(signature) || keyId == null || !PublicKeys.TryGetValue(keyId, out xml))
                return false;
            byte[] sig;
            try { sig = Convert.FromBase64String(signature.Trim()); }
            catch (FormatException) { return false; }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xml);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(data), CryptoConfig.MapNameToOID("SHA256"), sig);
            }
        }

        /// <summary>SHA-256 като малки шестнадесетични цифри без тирета.</summary>
        public static string Sha256Hex(Stream data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
