/*
 * Detects a system clock moved backwards. It keeps a latest-seen UTC time encrypted in several
 * files, plus an in-memory snapshot of the tick counter and wall clock. VerifyAndAdvanceTime reads
 * the highest watermark and runs three checks in order: watermark comparison, tick-versus-clock
 * jump, and future-dated files in an optional directory. Only if all pass does it write the larger
 * of now and the old watermark to every path and refresh the snapshot.
 * RecordOpportunisticNetworkTime can raise the watermarks from an external time, and every file
 * uses one static AES key derived once per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using AiAccounting.Licensing.Hardware;

namespace AiAccounting.Licensing.Validation
{
    /// <summary>
    /// 时间校验结果
    /// </summary>
    public record TimeCheckResult(
        bool IsValid,
        string Reason,
        DateTime CurrentUtc,
        DateTime MaxRecordedUtc
    );

    /// <summary>
    /// 反时间回滚检测引擎 (防止用户将系统时间改回过去来逃避授权过期)
    /// </summary>
    public class TimeRollbackGuard
    {
        /// <summary>
        /// Reads take the maximum across these paths and writes go to all of them. Deleting some
        /// files does not lower the recorded time while one readable file remains.
        /// </summary>
        private readonly string[] _watermarkPaths;
        private readonly string? _sniffDirectory;

        // 静态派生的稳定 AES 密钥（由硬件种子经 PBKDF2 派生 32 字节）
        private static readonly byte[] s_watermarkKey = DeriveWatermarkKey();

        /// <summary>
        /// Runs once in the static initializer and derives a 32-byte AES-256 key with PBKDF2-SHA256
        /// from the hardware seed. If hardware capture or derivation throws, it uses SHA-256 of
        /// machine and user names plus fixed text. Files written under a different key fail to
        /// decrypt and are skipped when read.
        /// </summary>
        private static byte[] DeriveWatermarkKey()
        {
            try
            {
                var fingerprint = HardwareFingerprint.CaptureCurrentMachine();
                byte[] seed = HardwareFingerprint.ComputeStableKeySeed(fingerprint);

                // 基于硬件种子进行 PBKDF2 衍生
                // 采用 10000 次迭代计算
                return Rfc2898DeriveBytes.Pbkdf2(
                    seed,
                    Encoding.UTF8.GetBytes("AiAccounting.TimeWatermark.Salt.v2"),
                    10000,
                    HashAlgorithmName.SHA256,
                    outputLength: 32);
            }
            catch
            {
                string fallbackSeedStr = Environment.MachineName + "GALAXY_WATERMARK_KEY_SALT_9527" + Environment.UserName + "_V2_SECURE";
                return SHA256.HashData(Encoding.UTF8.GetBytes(fallbackSeedStr));
            }
        }

        /// <summary>
        /// Custom paths are copied into an array; otherwise three files under local application
        /// data are used. The snapshot starts at construction, so the first relative check measures
        /// from creation.
        /// </summary>
        public TimeRollbackGuard(IEnumerable<string>? customWatermarkPaths = null, string? sniffDirectory = null)
        {
            if (customWatermarkPaths != null)
            {
                _watermarkPaths = [.. customWatermarkPaths];
            }
            else
            {
                string baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".cache");
                _watermarkPaths =
                [
                    Path.Combine(baseFolder, "catalog", "schema.json"),
                    Path.Combine(baseFolder, "assets", "layout.dat"),
                    Path.Combine(baseFolder, "temp", "session.tmp")
                ];
            }
            _sniffDirectory = sniffDirectory;
            _lastKnownTickCount64 = Environment.TickCount64;
            _lastKnownSystemTimeUtc = DateTime.UtcNow;
        }

        private long _lastKnownTickCount64;
        private DateTime _lastKnownSystemTimeUtc;

        /// <summary>
        /// 校验当前时间是否存在回拨，并推进水印最大值
        /// </summary>
        public TimeCheckResult VerifyAndAdvanceTime(DateTime? simulatedNowUtc = null, long? simulatedTickCount64 = null)
        {
            DateTime currentUtc = simulatedNowUtc ?? DateTime.UtcNow;
            long currentTickCount = simulatedTickCount64 ?? Environment.TickCount64;

            // 1. 读取各处分散水印中记录的最大时间
            DateTime maxWatermarkUtc = ReadMaxWatermark();

            // 2. 检查绝对系统级回退（容忍 2 分钟误差）
            if (maxWatermarkUtc != DateTime.MinValue && currentUtc < maxWatermarkUtc.AddMinutes(-2))
            {
                return new TimeCheckResult(false, $"系统导数阻断：检测到系统时间 ({currentUtc:yyyy-MM-dd HH:mm:ss}) 处于授权水印记录 ({maxWatermarkUtc:yyyy-MM-dd HH:mm:ss}) 之前。这是典型的将系统时间改回过去来逃避授权过期的行为，授权已被强制设定为【作废/拒绝】！", currentUtc, maxWatermarkUtc);
            }

            // 3. 【相对时间校验】:
            // 如果自上次校验以来系统运行计时已超过 1 分钟，而系统时间却倒退超过 2 分钟，则判定为时间篡改
            if (currentTickCount - _lastKnownTickCount64 > 60 * 1000)
            {
                double systemElapsedMs = (currentUtc - _lastKnownSystemTimeUtc).TotalMilliseconds;
                if (systemElapsedMs < -120 * 1000)
                {
                    return new TimeCheckResult(false, "防内核休眠/时间篡改跨域阻断：检测到在极短时间内系统时间发生了严重反冲跳变，判定为系统异常或侧信道反渗透攻击。授权已冻结！", currentUtc, maxWatermarkUtc);
                }
            }

            // 4. 【目录嗅探】: 扫描指定目录中修改时间晚于当前时间 1 小时以上的文件
            if (DetectGlobalBypassFiles(currentUtc, out DateTime maxAnomalyUtc))
            {
                return new TimeCheckResult(false, $"全局逃生防线警告：在系统后台侦测到高危绕过文件或系统时钟异常。物理检测到最近修改时间点: {maxAnomalyUtc:yyyy-MM-dd HH:mm:ss}！授权已被强制内核级阻断！", currentUtc, maxAnomalyUtc);
            }

            // 5. 推进水印并保存所有候选节点
            DateTime newWatermarkBase = currentUtc > maxWatermarkUtc ? currentUtc : maxWatermarkUtc;
            WriteWatermarkAcrossPaths(newWatermarkBase);

            // 更新拍摄时刻
            _lastKnownTickCount64 = currentTickCount;
            _lastKnownSystemTimeUtc = currentUtc;

            return new TimeCheckResult(true, "时间校验通过，水印已推进至安全时间点", currentUtc, newWatermarkBase);
        }

        /// <summary>
        /// 记录联网拉取到的互联网权威时间，再次对齐水印
        /// </summary>
        public void RecordOpportunisticNetworkTime(DateTime networkUtc)
        {
            // This only ever raises the watermark, and it leaves the in-memory tick snapshot
            // unchanged.
            DateTime current = ReadMaxWatermark();
            if (networkUtc > current)
            {
                WriteWatermarkAcrossPaths(networkUtc);
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when no file exists or none decrypts. Each unreadable, short
        /// or wrong-key file is skipped individually.
        /// </summary>
        private DateTime ReadMaxWatermark()
        {
            DateTime maxTime = DateTime.MinValue;

            foreach (string path in _watermarkPaths)
            {
                try
                {
                    if (!File.Exists(path)) continue;

                    byte[] encrypted = File.ReadAllBytes(path);
                    long ticks = DecryptWatermarkTicks(encrypted);
                    DateTime t = new(ticks, DateTimeKind.Utc);

                    if (t > maxTime) maxTime = t;
                }
                catch
                {
                    // 单个水印解密失败则跳过，保证稳健性
                }
            }

            return maxTime;
        }

        private void WriteWatermarkAcrossPaths(DateTime watermarkUtc)
        {
            // One blob with a single IV is encrypted once and written identically to every path.
            // Per-path failures are ignored, so a total write failure goes unreported.
            byte[] encryptedBlob = EncryptWatermarkTicks(watermarkUtc.Ticks);

            foreach (string path in _watermarkPaths)
            {
                try
                {
                    string dir = Path.GetDirectoryName(path)!;
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    File.WriteAllBytes(path, encryptedBlob);
                }
                catch
                {
                    // 只要至少有一个路径写入成功，就可以生效，绝不抛异常中断
                }
            }
        }

        /// <summary>
        /// Returns true at the first of at most 30 enumerated files whose last write is more than
        /// one hour after currentUtc, and reports that file's time rather than the latest. A blank
        /// or missing directory, or an enumeration error, yields false.
        /// </summary>
        private bool DetectGlobalBypassFiles(DateTime currentUtc, out DateTime maxAnomalyUtc)
        {
            maxAnomalyUtc = DateTime.MinValue;
            string? dir = _sniffDirectory;

            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return false;
            }

            try
            {
                var files = Directory.EnumerateFiles(dir).Take(30);
                foreach (var file in files)
                {
                    DateTime info = File.GetLastWriteTimeUtc(file);
                    if (info > currentUtc.AddHours(1))
                    {
                        maxAnomalyUtc = info;
                        return true;
                    }
                }
            }
            catch
            {
                // 嗅探异常被忽略
            }

            return false;
        }

        /// <summary>
        /// A fresh random IV is used on every write. The blob is the 16-byte IV followed by the
        /// default CBC/PKCS7 ciphertext of the 8 tick bytes, one padded block, 32 bytes in total.
        /// </summary>
        private static byte[] EncryptWatermarkTicks(long ticks)
        {
            using var aes = Aes.Create();
            aes.Key = s_watermarkKey;
            aes.GenerateIV();

            byte[] plain = BitConverter.GetBytes(ticks);
            using var encryptor = aes.CreateEncryptor();
            byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

            // 返回 IV + 密文
            byte[] hidden = new byte[aes.IV.Length + cipher.Length];
            var span = new Span<byte>(hidden);
            new ReadOnlySpan<byte>(aes.IV).CopyTo(span.Slice(0, aes.IV.Length));
            new ReadOnlySpan<byte>(cipher).CopyTo(span.Slice(aes.IV.Length, cipher.Length));
            return hidden;
        }

        /// <summary>
        /// The first 16 bytes are the IV. A shorter blob, bad padding or the wrong key throws here,
        /// and ReadMaxWatermark catches it.
        /// </summary>
        private static long DecryptWatermarkTicks(byte[] blob)
        {
            using var aes = Aes.Create();
            aes.Key = s_watermarkKey;

            byte[] iv = blob[..16];
            byte[] cipher = blob[16..];

            aes.IV = iv;
            using var decryptor = aes.CreateDecryptor();
            byte[] plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);

            return BitConverter.ToInt64(plain, 0);
        }
    }
}
