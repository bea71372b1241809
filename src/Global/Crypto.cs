using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

using Godot;
using File = System.IO.File;

namespace Client.Global
{
    internal static class Methods
    {
        internal static class Crypto
        {
            internal static void GenerateKey()
            {
                try
                {
                    // A fresh key pair is made on every call. It is kept only when no private key
                    // file exists yet; otherwise it is replaced by the stored key, so the public
                    // key derived below matches the saved private key.
                    var rsa = new RSACryptoServiceProvider();
                    var privateKey = rsa.ToXmlString(true);
                    var privateKeyFilePath = "D:\\\\private.xml";

                    if (!File.Exists(privateKeyFilePath))
                        using (var writer = File.CreateText(privateKeyFilePath))
                        {
                            writer.WriteLine(privateKey);
                            writer.Close();
                        }
                    else
                        rsa.FromXmlString(File.ReadAllText(privateKeyFilePath));

                    // Store the public key on the players device as a Base64 encoded string.
                    var publicKey = rsa.ToXmlString(false);
                    var publicKeyFilePath = "user://public.xml";
                    var file = new Godot.File();

                    // An existing public key file is left as it is, so only the first run writes
                    // it.
                    if (!file.FileExists(publicKeyFilePath))
                    {
                        file.Open(publicKeyFilePath, Godot.File.ModeFlags.Write);
                        file.StoreString(StringBToBase64(publicKey));
                        file.Close();
                    }

                }
                catch (Exception e)
                {
                    GD.Print(e);
                }
            }

            internal static byte[] HashAndSign(string dataToSign, string privateKeyFilePath = "D:\\\\private.xml")
            {
                try
                {
                    var ByteConverter = new ASCIIEncoding();
                    var rsa = new RSACryptoServiceProvider();
                    var privateKey = "";

                    // A missing or unreadable key file throws an IO exception here, and the
                    // CryptographicException handler does not catch it.
                    using (var reader = File.OpenText(privateKeyFilePath))
                        privateKey = reader.ReadToEnd();

                    rsa.FromXmlString(privateKey);

                    // Hash and sign the data. DO NOT change the SHA1 Hashing algorithm please.
                    return rsa.SignData(ByteConverter.GetBytes(dataToSign), new SHA1CryptoServiceProvider());
                }
                catch (CryptographicException e)
                {
                    GD.Print(e.Message);
                    return null;
                }
            }

            private static string StringBToBase64(string text)
            {
                // Encode the text itself as Base64.
                var encoder = new ASCIIEncoding();

                return Convert.ToBase64String(encoder.GetBytes(text));
            }

            /// <summary>
            /// Reverses StringBToBase64 by decoding the Base64 text to bytes and then reading them
            /// as ASCII. Input that is not valid Base64 throws a FormatException.
            /// </summary>
            internal static string Base64BToString(string code)
            {
                var encoder = new ASCIIEncoding();
                var decoded = Convert.FromBase64String(code);

                return encoder.GetString(decoded);
            }
        }
    }
}
