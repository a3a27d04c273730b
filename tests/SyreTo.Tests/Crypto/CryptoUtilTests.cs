/*
 * Pins the SHA-256 and SHA-512 string hashes of "abc" to fixed Base64 digests, so any change in
 * encoding or output format fails.
 */
using SalesEssistant.Core.Utils;
using Xunit;

namespace SyreTo.Tests.Crypto;

public class CryptoUtilTests
{
    [Fact]
    public void StringHashes_AreBase64OfSha256AndSha512OfUtf8Text()
    {
        Assert.Equal("ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=", CryptoUtil.CalculateHash_SHA_256("abc"));
        Assert.Equal("3a81oZNherrMQXNJriBBMRLm+k6JqX6iCp7u5ktV05ohkpkqJ0/BqDa6PCOj/uu9RU1EI2Q86A4qmslPpUyknw==", CryptoUtil.CalculateHash_SHA_512("abc"));
    }
}
