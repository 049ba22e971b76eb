/*
 * Validates a 20-character offline serial key against this machine's code, with no RSA step. The
 * key is normalized, Base32-decoded and authenticated by a 3-byte truncated HMAC in either of two
 * byte layouts. It is then unpacked into a 56-bit field holding edition, region flag, expiry
 * offset, user and company limits and an 18-bit machine slice. ComputeMachineSlice18 derives the
 * same slice locally, so a key validates only where the machine code hashes to the embedded slice.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using AiAccounting.Licensing.Models;
using AiAccounting.Licensing.Cryptography;

namespace AiAccounting.Licensing.Validation
{
    public static class ClientSerialKeyValidator
    {
        /// <summary>
        /// 本地离线验证硬件 18 比特切片校验和
        /// </summary>
        public static uint ComputeMachineSlice18(string machineCode)
        {
            // The slice is the first 18 bits of SHA-256 over the trimmed, uppercased code: all of
            // byte 0, all of byte 1 and the top 2 bits of byte 2. For example, bytes 0xAB, 0xCD,
            // 0xEF give 0x2AC00 | 0x334 | 0x3 = 0x2AF37.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineCode.Trim().ToUpperInvariant()));
            return (((uint)hash[0] << 10) | ((uint)hash[1] << 2) | ((uint)hash[2] >> 6)) & 0x3FFFF;
        }

        /// <summary>
        /// 独立密钥双轨对称加密验签函数（自动兼容解析中划线）
        /// </summary>
        public static (bool IsValid, string Reason, LicenseEdition Edition, DateTime ExpiryDate, int MaxUsers, int MaxCompanies, bool IsOverseasEdition) ValidateSerial(string inputKey, string currentMachineCode, DateTime? evaluationUtc = null)
        {
            if (string.IsNullOrWhiteSpace(inputKey))
                return (false, "密钥不能为空", LicenseEdition.SingleCompany, DateTime.MinValue, 0, 0, false);

            // 【核心：中划线身份兼容逻辑】强制归一化，小写自动上升大写，半角/全角中划线全自动吞并移除
            string keyToParse = inputKey
                .Replace("-", "")
                .Replace("－", "")
                .Trim()
                .ToUpperInvariant();

            // After hyphens are removed, the first four characters are a prefix that is skipped.
            // The remaining 16 Base32 characters carry 80 bits, exactly the 10 bytes read below.
            if (!keyToParse.StartsWith('X') || keyToParse.Length != 20)
                return (false, "密钥格式错误，安全前缀或长度不匹配", LicenseEdition.SingleCompany, DateTime.MinValue, 0, 0, false);

            byte[] fullCiphertext = RsaLicenseCrypto.DecodeBase32(keyToParse.Substring(4));
            if (fullCiphertext.Length < 10)
                return (false, "密钥二进制数据损坏或长度不足", LicenseEdition.SingleCompany, DateTime.MinValue, 0, 0, false);

            // Current layout: bytes 0-2 are the tag, and bytes 3-9 are the payload XOR-masked with
            // the first 7 bytes of SHA-256 of that tag. The payload must be unmasked before its
            // HMAC can be recomputed.
            byte[] macPortion = [fullCiphertext[0], fullCiphertext[1], fullCiphertext[2]];
            byte[] maskSeed = SHA256.HashData(macPortion);

            byte[] baseCipher = new byte[7];
            for (int i = 0; i < 7; i++)
            {
                baseCipher[i] = (byte)(fullCiphertext[3 + i] ^ maskSeed[i]);
            }

            ReadOnlySpan<byte> expectedNewHmac = RsaLicenseCrypto.ComputeSerialHmac(baseCipher).AsSpan(0, 3);
            if (!CryptographicOperations.FixedTimeEquals(macPortion, expectedNewHmac))
            {
                // Fallback layout: the payload is unmasked in bytes 0-6 and the tag is in bytes
                // 7-9. A key is rejected only if neither layout's tag matches; both comparisons
                // are fixed-time.
                byte[] oldBaseCipher = [.. fullCiphertext[..7]];
                byte[] oldHmacFull = fullCiphertext[7..10];
                byte[] expectedOldHmac = RsaLicenseCrypto.ComputeSerialHmac(oldBaseCipher);
                if (CryptographicOperations.FixedTimeEquals(oldHmacFull, expectedOldHmac.AsSpan(0, 3)))
                {
                    baseCipher = oldBaseCipher;
                }
                else
                {
                    return (false, "密钥签名校验失败，不是有效的授权密钥", LicenseEdition.SingleCompany, DateTime.MinValue, 0, 0, false);
                }
            }

            ulong st = 0;
            // The 7 bytes are packed big-endian into 56 bits. Bit 0 is edition, bit 1 is overseas,
            // bits 2-15 are expiry days (0-16383), bits 16-24 are users, bits 25-37 are companies,
            // and bits 38-55 are the machine slice.
            for (int i = 0; i < 7; i++) st = (st << 8) | baseCipher[i];

            LicenseEdition edition = (st & 0x01) != 0 ? LicenseEdition.FirmNetwork : LicenseEdition.SingleCompany;
            bool isOverseas = ((st >> 1) & 0x01) != 0;

            ushort rawExpiryDays = (ushort)((st >> 2) & 0x3FFF);
            // A zero user or company count is raised to 1.
            int maxUsers = Math.Max(1, (int)((st >> 16) & 0x1FF));
            int maxComp = Math.Max(1, (int)((st >> 25) & 0x1FFF));
            uint binMachSlice = (uint)((st >> 38) & 0x3FFFF);

            uint localMachSlice = ComputeMachineSlice18(currentMachineCode);
            if (binMachSlice != localMachSlice)
            {
                // The edition and limits are still returned on a machine mismatch, but the expiry
                // is reported as DateTime.MinValue.
                return (false, "此密钥已绑定至独立硬件，校验机器指纹匹配失败", edition, DateTime.MinValue, maxUsers, maxComp, isOverseas);
            }

            DateTime base2026 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The expiry is a fixed UTC base date plus the decoded day count, so raw 0 expires on
            // the base date itself.
            DateTime expiryDate = base2026.AddDays(rawExpiryDays);

            DateTime evalNow = evaluationUtc ?? DateTime.UtcNow;
            if (evalNow > expiryDate)
            {
                return (false, $"此授权密钥已于 {expiryDate:yyyy-MM-dd} 过期，请联系供应商重新获取。", edition, expiryDate, maxUsers, maxComp, isOverseas);
            }

            return (true, "独立密钥验签通过，机器验证匹配，有效期内", edition, expiryDate, maxUsers, maxComp, isOverseas);
        }
    }
}
