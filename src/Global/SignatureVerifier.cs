/*
 * Holds process-wide purchase-verification state and checks an RSA signature with SHA-1 over two
 * values joined by a fixed separator, using an embedded public key. IsVerified gates Firebase
 * sign-up and the enemy generator.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Client.Global {
    internal static class VerificationState {
        internal static string GameId;
        internal static bool IsVerified;
        internal static string PurchaseCode = Client.Global.Utils.PurchaseCode;
        internal static string VerificationKey = Client.Global.Utils.VerificationKey;
    }
    public static class SignatureVerifier {
    /// <summary>
    /// Returns false for an empty firstValue or on a CryptographicException. A signature that is
    /// not valid Base64 raises FormatException to the caller, since only CryptographicException is
    /// handled here.
    /// </summary>
    internal static bool VerifySignature(string firstValue, string secondValue, string signature)
        {
            try
            {
                ASCIIEncoding decode = new ASCIIEncoding();
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                if (string.IsNullOrEmpty(firstValue))
                    return false;

                var publicKey = Convert.FromBase64String(EncodedPublicKey);
                rsa.FromXmlString(decode.GetString(publicKey));

                return rsa.VerifyData(decode.GetBytes(firstValue + decode.GetString(Convert.FromBase64String("JA==")) + secondValue), new SHA1CryptoServiceProvider(), Convert.FromBase64String(signature));
            }
            catch(CryptographicException e)
            {
                Godot.GD.Print(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Base64 text that, once ASCII-decoded, is read by FromXmlString as the RSA public key.
        /// </summary>
        private static readonly string EncodedPublicKey = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPmpEUjVqUFJlM1pIZkIzU2s1cTY4emtHbW94UVdkTlRMQUFGUjhQTm1NMWVXK2FZRjIwQnVpRzlsVHlmVEVTVTRoUXE3NXVNQXZoQnVGczNYZFo3ck0yeDVSeG9zN3Zsd3JRcnhGMmd3eFdWTFlORHJBc3pHaWlmd0YwaHV1QWg2U3NvQk0rM25sd0E3QklMdm8zU3huS3d5YlYyYlhTTjJoTDdlQzZrOVA0RT08L01vZHVsdXM+PEV4cG9uZW50PkFRQUI8L0V4cG9uZW50PjwvUlNBS2V5VmFsdWU+";
    }
}
