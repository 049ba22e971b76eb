/*
 * Licence data is checked in two ways: by a short HMAC tag over serial bytes and by an RSA
 * signature over the whole licence payload. The public key and HMAC secret are each read from an
 * environment variable when it is set and not blank, and otherwise come from built-in values.
 * Serials travel as text through a custom Base32 codec, while payloads are verified against the
 * exact JSON bytes that SerializeCanonicalPayload produces.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AiAccounting.Licensing.Models;

namespace AiAccounting.Licensing.Cryptography;

public static class RsaLicenseCrypto
{
    public const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    private const string EmbeddedPublicKeyPem =
        "-----BEGIN RSA PUBLIC KEY-----\n" +
        "MIICCgKCAgEAriwXr9oGgqggG1C3d2NfPV+b95nFR7SIDUSJQ9z0Ye19kuq/f+KE\n" +
        "oPcO4nkQtkEhbORuHoB6tcFkzZdZlxa/C4EXhAyj2G/dJ1c7FaFs7XYj7VflPbBu\n" +
        "Eoc4miBErxoAt8Q2AblNN/eSAEYZT8zMtWBZNM5NCrzGypQb3Afeas+S39PiUSHN\n" +
        "x3gi15dLXx2TcIH54z/x1BvirmUzxMDmQqagbctCfgQ5vzBn7cmwGMU7ITf7OK6d\n" +
        "wtOVmHK+mSmkTjLKKbBwjJXOMLREv3XB5tUqMxMpApD/hCmQof40t3HCiuklqnJX\n" +
        "rFVqsfFw7m/8JTlPJa5z8oSftIzMCE6pG71TI7ky3YXWqnVzql5rpNtjDK7JDhl4\n" +
        "ZnNo1F64EP4rzLAneSN4ZAbV0AVa9/cNzxY1TtSwukhRpo4GLbzb4V+kfQmQaD11\n" +
        "oZzhb8gWGScafyqhwst3TGyumDUBVBgcKy9qjvhawpfSYQNEgmE9CpXvUIbydXrH\n" +
        "AN9ntR3OCUO8Wf9I5UnnEtN2QyZxL5EvI1+/eJBsF30mY+rEuEonZqWc36duYzz6\n" +
        "Au3fqR9uXCBfggbc2ar6WwGrrJubRjuY3lk7NTpyd7EO6eAqpIMmHvmA8ZNy+rOG\n" +
        "A0T4TYQsRPkPiaf462h9Vv22iK1IRRYwXzTBoNkCvZbu2CnqLqeza00CAwEAAQ==\n" +
        "-----END RSA PUBLIC KEY-----";

    public static string GetDefaultPublicKeyPem()
    {
        var envPem = Environment.GetEnvironmentVariable("AIACCOUNTING_LICENSE_PUBLIC_KEY_PEM");
        return string.IsNullOrWhiteSpace(envPem) ? EmbeddedPublicKeyPem : envPem;
    }

    private static ReadOnlySpan<byte> ProtectedHmacSecret => new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    /// <summary>
    /// A non-blank environment value is used as its raw UTF-8 bytes. Otherwise the built-in bytes
    /// are copied and each one is XORed with a constant mask. Callers get a new array each time and
    /// may wipe it.
    /// </summary>
    public static byte[] RevealProtectedSecret()
    {
        var envSecret = Environment.GetEnvironmentVariable("AIACCOUNTING_HMAC_SECRET");
        if (!string.IsNullOrWhiteSpace(envSecret))
        {
            return System.Text.Encoding.UTF8.GetBytes(envSecret);
        }

        var secretBytes = ProtectedHmacSecret.ToArray();
        for (var i = 0; i < secretBytes.Length; i++)
        {
            secretBytes[i] = (byte)(secretBytes[i] ^ 0xA5);
        }
        return secretBytes;
    }

    /// <summary>
    /// Only the first 4 bytes of the HMAC-SHA256 digest are kept, giving a short tag that fits in a
    /// serial.
    /// </summary>
    public static byte[] ComputeSerialHmac(ReadOnlySpan<byte> payload6Bytes)
    {
        var secret = RevealProtectedSecret();
        try
        {
            using var hmac = new HMACSHA256(secret);
            var hash = hmac.ComputeHash(payload6Bytes.ToArray());

            return new[] { hash[0], hash[1], hash[2], hash[3] };
        }
        finally
        {
            // Wiping the secret runs even if hashing throws, so the key bytes do not stay in
            // memory.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Returns false rather than throwing on a blank signature, bad Base64, an unreadable PEM, or a
    /// signature mismatch. Any exception inside the try counts as a failed check.
    /// </summary>
    public static bool VerifyPayloadRsa4096(LicensePayload payload, string base64Signature, string? rsaPublicKeyPem = null)
    {
        if (string.IsNullOrWhiteSpace(base64Signature))
        {
            return false;
        }

        try
        {
            var pem = string.IsNullOrWhiteSpace(rsaPublicKeyPem)
                ? GetDefaultPublicKeyPem()
                : rsaPublicKeyPem;
            // The signer must have signed these same camelCase, non-indented JSON bytes, or
            // verification fails.
            var canonicalData = SerializeCanonicalPayload(payload);
            var signature = Convert.FromBase64String(base64Signature);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem.AsSpan());

            return rsa.VerifyData(
                canonicalData,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1
            );
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Bits are emitted 5 at a time from a running buffer, and only its low bits are read. For
    /// example, 6 bytes give 48 bits: 9 full symbols use 45 bits, and the remaining 3 bits are
    /// padded to one more, so 10 symbols.
    /// </summary>
    public static string EncodeBase32(ReadOnlySpan<byte> data)
    {
        var builder = new System.Text.StringBuilder();
        var buffer = 0;
        var bitCount = 0;

        foreach (var value in data)
        {
            buffer = (buffer << 8) | value;
            bitCount += 8;
            while (bitCount >= 5)
            {
                bitCount -= 5;
                builder.Append(Base32Alphabet[(buffer >> bitCount) & 31]);
            }
        }

        if (bitCount > 0)
        {
            // Leftover bits are shifted up and zero-filled to make a final 5-bit symbol.
            builder.Append(Base32Alphabet[(buffer << (5 - bitCount)) & 31]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Case is ignored. A byte is produced each time 8 bits build up, and trailing bits are
    /// dropped, so 10 symbols give back 6 bytes.
    /// </summary>
    public static byte[] DecodeBase32(string input)
    {
        var bytes = new List<byte>();
        var buffer = 0;
        var bitCount = 0;

        foreach (var ch in input.ToUpperInvariant())
        {
            var index = Base32Alphabet.IndexOf(ch);
            if (index < 0)
            {
                // Characters outside the alphabet, such as dashes, are skipped rather than
                // rejected.
                continue;
            }

            buffer = (buffer << 5) | index;
            bitCount += 5;
            if (bitCount >= 8)
            {
                bitCount -= 8;
                bytes.Add((byte)((buffer >> bitCount) & 255));
            }
        }

        return bytes.ToArray();
    }

    public static byte[] SerializeCanonicalPayload(LicensePayload payload)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
        return JsonSerializer.SerializeToUtf8Bytes(payload, options);
    }
}
