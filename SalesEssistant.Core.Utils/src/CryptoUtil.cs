/*
 * Computes SHA-256 and SHA-512 digests of raw bytes or of a string; each string overload hashes
 * the UTF-8 bytes through its byte overload and returns the digest as Base64 text.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace SalesEssistant.Core.Utils
{
    public static class CryptoUtil
    {
        public static byte[] CalculateHash_SHA_256(byte[] input)
        {
            // A fresh hash object is created and disposed on each call, so calls share no state.
            using (SHA256 sha256Hash = SHA256.Create())
            {
                return sha256Hash.ComputeHash(input);
            }
        }

        public static string CalculateHash_SHA_256(string input)
        {
            // The 32-byte digest always encodes to 44 Base64 characters; a null string throws
            // before hashing.
            return Convert.ToBase64String(CalculateHash_SHA_256
                (Encoding.UTF8.GetBytes(input)));
        }

        public static byte[] CalculateHash_SHA_512(byte[] input)
        {
            using (SHA512 sha512Hash = SHA512.Create())
            {
                return sha512Hash.ComputeHash(input);
            }
        }

        public static string CalculateHash_SHA_512(string input)
        {
            // The 64-byte digest always encodes to 88 Base64 characters.
            return Convert.ToBase64String(CalculateHash_SHA_512
                (Encoding.UTF8.GetBytes(input)));
        }
    }
}
