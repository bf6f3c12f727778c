// Stand-in for Katana's data protection (Microsoft.Owin.Security.DataProtection; the Microsoft.Owin.Security
// package is not served here) and for its System.Web host's provider.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    /// <summary>
    /// Protectors that append an HMAC-SHA256 of the data, keyed by a master key and the purposes, so that data
    /// protected for one purpose does not pass for another. The master key is kept in a file so that cookies
    /// and codes outlive a restart; without a file path it lives only in memory.
    /// </summary>
    internal class HmacDataProtectionProvider : IDataProtectionProvider
    {
        private const int KeyLength = 32;
        private readonly byte[] masterKey;

        public HmacDataProtectionProvider(string keyFile)
        {
            if (keyFile != null && File.Exists(keyFile))
                masterKey = File.ReadAllBytes(keyFile);
            if (masterKey == null || masterKey.Length < KeyLength)
            {
                masterKey = new byte[KeyLength];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(masterKey);
                if (keyFile != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
                    File.WriteAllBytes(keyFile, masterKey);
                }
            }
        }

        public IDataProtector Create(params string[] purposes)
        {
            using (var hmac = new HMACSHA256(masterKey))
                return new HmacDataProtector(hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", purposes))));
        }

        private class HmacDataProtector : IDataProtector
        {
            private readonly byte[] key;

            public HmacDataProtector(byte[] key)
            {
                this.key = key;
            }

            public byte[] Protect(byte[] userData)
            {
                var mac = Mac(userData, userData.Length);
                var result = new byte[userData.Length + mac.Length];
                Buffer.BlockCopy(userData, 0, result, 0, userData.Length);
                Buffer.BlockCopy(mac, 0, result, userData.Length, mac.Length);
                return result;
            }

            /// <summary>
            /// Returns the data if its HMAC is right, else throws <see cref="CryptographicException"/>.
            /// </summary>
            public byte[] Unprotect(byte[] protectedData)
            {
                int length = protectedData.Length - KeyLength;
                if (length < 0)
                    throw new CryptographicException("The protected data is too short.");
                var mac = Mac(protectedData, length);
                int diff = 0;
                for (int i = 0; i < KeyLength; i++)
                    diff |= mac[i] ^ protectedData[length + i];
                if (diff != 0)
                    throw new CryptographicException("The protected data has been altered or was protected with another key.");
                var data = new byte[length];
                Buffer.BlockCopy(protectedData, 0, data, 0, length);
                return data;
            }

            private byte[] Mac(byte[] data, int length)
            {
                using (var hmac = new HMACSHA256(key))
                    return hmac.ComputeHash(data, 0, length);
            }
        }
    }
}
