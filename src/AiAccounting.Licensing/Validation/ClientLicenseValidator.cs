/*
 * Validates an offline signed license JSON and returns a LicenseValidationReport, stopping at the
 * first failed check. The order is: clock rollback via TimeRollbackGuard, deserialization, payload
 * and signature presence, RSA signature verification, hardware binding, then expiry. For binding,
 * full BoundHardware takes precedence over BoundMachineCode. Because the time guard runs first on
 * every call, each validation that passes it also advances the guard's stored watermarks.
 */
using System;
using System.Text.Json;
using AiAccounting.Licensing.Models;
using AiAccounting.Licensing.Hardware;
using AiAccounting.Licensing.Cryptography;

namespace AiAccounting.Licensing.Validation
{
    public class ClientLicenseValidator
    {
        private readonly TimeRollbackGuard _timeGuard;
        private readonly string? _publicKeyPem;

        /// <summary>
        /// Both arguments are optional. A null guard becomes a TimeRollbackGuard with default
        /// watermark paths, and the PEM string is passed unchanged to the signature check.
        /// </summary>
        public ClientLicenseValidator(TimeRollbackGuard? timeGuard = null, string? publicKeyPem = null)
        {
            _timeGuard = timeGuard ?? new TimeRollbackGuard();
            _publicKeyPem = publicKeyPem;
        }

        /// <summary>
        /// 核验客户端本地离线授权 JSON 文件
        /// </summary>
        public LicenseValidationReport ValidateLicenseJson(string licenseJson, HardwareFeatures? currentHardware = null, DateTime? simulatedNowUtc = null)
        {
            var timeCheck = _timeGuard.VerifyAndAdvanceTime(simulatedNowUtc: simulatedNowUtc);
            if (!timeCheck.IsValid)
            {
                // Only this path sets IsTimeRollbackDetected. No payload is returned because
                // nothing has been parsed yet.
                return new LicenseValidationReport(false, timeCheck.Reason, 0.0, IsTimeRollbackDetected: true, null);
            }

            SignedLicenseDocument? document;
            try
            {
                document = JsonSerializer.Deserialize<SignedLicenseDocument>(licenseJson);
            }
            catch (Exception ex)
            {
                return new LicenseValidationReport(false, "授权 JSON 文件格式损坏或解析失败: " + ex.Message, 0.0);
            }

            // Deserializing the JSON literal null yields a null document, so that input, a missing
            // payload or a blank signature is rejected before any cryptography runs.
            if (document?.Payload == null || string.IsNullOrWhiteSpace(document.Signature))
            {
                return new LicenseValidationReport(false, "授权文档不完整，缺少 Payload 载荷或签名段", 0.0);
            }

            bool sigValid = RsaLicenseCrypto.VerifyPayloadRsa4096(document.Payload, document.Signature, _publicKeyPem);
            if (!sigValid) return new LicenseValidationReport(false, "授权文档 RSA-4096 数字签名不匹配！遭到篡改或密钥被伪造", 0.0);

            // Hardware is collected from this machine only when the caller passed none, and only
            // after the signature has been accepted.
            currentHardware ??= HardwareFingerprint.CollectCurrentHardware();
            // Similarity stays 1.0 when the payload binds no hardware features, so a
            // machine-code-only or unbound license reports 100% on success.
            double similarity = 1.0;

            if (document.Payload.BoundHardware != null)
            {
                bool hwMatch = HardwareFingerprint.IsHardwareMatchValid(document.Payload.BoundHardware, currentHardware, out similarity);
                if (!hwMatch)
                {
                    return new LicenseValidationReport(false, $"机器指纹校验失败！系统检测到较大硬件升级或更换（综合匹配度: {similarity:P2}），离线授权强制失效", similarity, false, document.Payload);
                }
            }
            else if (!string.IsNullOrWhiteSpace(document.Payload.BoundMachineCode))
            {
                string currentCode = HardwareFingerprint.GenerateMachineCode(currentHardware);
                // Machine codes are compared case-insensitively; a mismatch reports similarity 0.0
                // rather than a computed score.
                if (!string.Equals(document.Payload.BoundMachineCode, currentCode, StringComparison.OrdinalIgnoreCase))
                {
                    return new LicenseValidationReport(false, $"机器码不匹配，授权绑定至 [{document.Payload.BoundMachineCode}]，当前机器码为 [{currentCode}]", 0.0, false, document.Payload);
                }
            }

            // This uses the same simulated clock given to the time guard. Only a strictly later
            // time fails, so the exact expiry instant is still valid.
            DateTime evalNow = simulatedNowUtc ?? DateTime.UtcNow;
            if (evalNow > document.Payload.ExpiryDate)
            {
                return new LicenseValidationReport(false, $"授权文档已于 {document.Payload.ExpiryDate:yyyy-MM-dd} 过期", similarity, false, document.Payload);
            }

            return new LicenseValidationReport(true, $"JSON 授权文档签名验证成功，机器匹配度验证通过 ({similarity:P2})", similarity, false, document.Payload);
        }
    }
}
