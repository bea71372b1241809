using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Client.Global;
using Xunit;

namespace Client.Tests
{
    /// <summary>The maker's key tool, on keys of its own.</summary>
    public class CryptoTests
    {
        [Fact]
        public void GenerateKeyStoresThePublicKeyThatVerifiesHashAndSign()
        {
            // The private key file is named relative to the working folder, so the test works in one of its own.
            var workingFolder = Environment.CurrentDirectory;
            var folder = Directory.CreateTempSubdirectory("client-key").FullName;
            Environment.CurrentDirectory = folder;
            try
            {
                Methods.Crypto.GenerateKey();
                var file = new Godot.File();
                file.Open("user://public.xml", Godot.File.ModeFlags.Read);
                var rsa = RSA.Create();
                rsa.FromXmlString(Methods.Crypto.Base64BToString(file.GetAsText()));

                var signature = Methods.Crypto.HashAndSign("score 42");

                Assert.True(rsa.VerifyData(Encoding.ASCII.GetBytes("score 42"), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
                Assert.False(rsa.VerifyData(Encoding.ASCII.GetBytes("score 43"), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

                // A later run keeps the private key file; with public.xml gone it stores that key's public key.
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "Client", "public.xml"));
                Methods.Crypto.GenerateKey();
                file.Open("user://public.xml", Godot.File.ModeFlags.Read);
                rsa.FromXmlString(Methods.Crypto.Base64BToString(file.GetAsText()));

                Assert.True(rsa.VerifyData(Encoding.ASCII.GetBytes("score 42"), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
                Directory.Delete(folder, true);
            }
        }
    }
}
