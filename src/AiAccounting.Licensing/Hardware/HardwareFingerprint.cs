/*
 * Builds a hardware identity for the running machine and compares it with a stored one.
 * CollectCurrentHardware runs four platform-specific collectors. Each one hashes the OS value it
 * finds through NormalizeHex, or hashes a fallback string when nothing is found or a probe throws.
 * It then flags virtualization from the results. The resulting features feed three uses: a 32-byte
 * key seed, a short display machine code, and a weighted match score that IsHardwareMatchValid
 * compares with MinimumPassThreshold.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using AiAccounting.Licensing.Models;

namespace AiAccounting.Licensing.Hardware;

/// <summary>
/// 基于平台硬件信息进行指纹计算与相似度匹配
/// </summary>
public static class HardwareFingerprint
{
    /// <summary>
    /// The four weights sum to 1.0, so a full match scores 1.0. For example, a motherboard and CPU
    /// match alone gives 0.4 + 0.3 = 0.7 and passes, while CPU, disk and MAC without the
    /// motherboard give 0.6 and fail.
    /// </summary>
    public const double WeightMotherboard = 0.4;
    public const double WeightCpu       = 0.3;
    public const double WeightDisk      = 0.2;
    public const double WeightMac       = 0.1;
    /// <summary>
    /// This is an inclusive lower bound for IsHardwareMatchValid, so a score of exactly 0.7 passes.
    /// </summary>
    public const double MinimumPassThreshold = 0.7;

    public static HardwareFeatures CollectCurrentHardware()
    {
        string mb = CollectMotherboardUuid();
        string cpu = CollectCpuId();
        string dsk = CollectDiskSerial();
        string mac = CollectMacAddress();
        // This runs after the motherboard and CPU collectors because it reads their already-hashed
        // results; the instance id is the motherboard hash when a VM is flagged and empty
        // otherwise.
        var (isVm, vmId) = DetectVirtualization(mb, cpu);

        return new HardwareFeatures(mb, cpu, dsk, mac, isVm, vmId);
    }

    /// <summary>
    /// This returns the same result as CollectCurrentHardware, and each call re-runs every probe,
    /// including the external commands.
    /// </summary>
    public static HardwareFeatures CaptureCurrentMachine() => CollectCurrentHardware();

    /// <summary>
    /// 稳定种子（仅主板 / CPU / 磁盘，不含 MAC）。
    /// </summary>
    public static byte[] ComputeStableKeySeed(HardwareFeatures? features = null)
    {
        // With no argument the hardware is probed afresh, and the MAC is left out so that swapping
        // or disabling a network adapter does not change the 32-byte SHA-256 seed.
        features ??= CollectCurrentHardware();
        string composite = $"{features.MotherboardUuid}|{features.CpuId}|{features.DiskSerial}";
        return SHA256.HashData(Encoding.UTF8.GetBytes(composite));
    }

    public static string GenerateMachineCode(HardwareFeatures? features = null)
    {
        features ??= CollectCurrentHardware();
        // Unlike the seed, this string also covers the MAC and the hypervisor instance id, so a
        // change in either gives a different code.
        string raw = $"{features.MotherboardUuid}|{features.CpuId}|{features.DiskSerial}|{features.MacAddress}|{features.HypervisorInstanceId}";
        string shortHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

        string prefix = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "WIN" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "MAC" : "LNX";
        // Only the first 12 of the 64 uppercase hex digits are kept, as three groups of four, e.g.
        // WIN-1A2B-3C4D-5E6F; any OS other than Windows or macOS gets LNX.
        return $"{prefix}-{shortHash[..4]}-{shortHash[4..8]}-{shortHash[8..12]}";
    }

    /// <summary>
    /// 计算授权硬件特征与当前硬件的相似度（0.0 ~ 1.0）
    /// </summary>
    public static double CalculateMatchScore(HardwareFeatures bound, HardwareFeatures current)
    {
        // If either side is flagged as a VM and the instance ids differ, the score is 0 whatever
        // the other fields say. A non-VM machine has an empty id, so a license bound on a VM
        // scores 0 on it.
        if ((bound.IsVirtualMachine || current.IsVirtualMachine) &&
            !string.Equals(bound.HypervisorInstanceId, current.HypervisorInstanceId, StringComparison.OrdinalIgnoreCase))
        {
            return 0.0;
        }

        double score = 0.0;

        // A bound field that is null or empty adds nothing, even when the current field is empty
        // too.
        if (!string.IsNullOrEmpty(bound.MotherboardUuid) && string.Equals(bound.MotherboardUuid, current.MotherboardUuid, StringComparison.OrdinalIgnoreCase))
            score += WeightMotherboard;

        if (!string.IsNullOrEmpty(bound.CpuId) && string.Equals(bound.CpuId, current.CpuId, StringComparison.OrdinalIgnoreCase))
            score += WeightCpu;

        if (!string.IsNullOrEmpty(bound.DiskSerial) && string.Equals(bound.DiskSerial, current.DiskSerial, StringComparison.OrdinalIgnoreCase))
            score += WeightDisk;

        if (!string.IsNullOrEmpty(bound.MacAddress) && string.Equals(bound.MacAddress, current.MacAddress, StringComparison.OrdinalIgnoreCase))
            score += WeightMac;

        // Rounding to two decimals removes floating-point residue left by summing the weights
        // before the threshold comparison.
        return Math.Round(score, 2);
    }

    public static bool IsHardwareMatchValid(HardwareFeatures bound, HardwareFeatures current, out double score)
    {
        // The score is handed back through the out parameter even when the check fails, so callers
        // can report how close the match was.
        score = CalculateMatchScore(bound, current);
        return score >= MinimumPassThreshold;
    }

    private static string CollectMotherboardUuid()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string result = RunCommand("system_profiler", "SPHardwareDataType");
                const string tag = "Hardware UUID: ";
                // The value is the text between the first pair of double quotes found after the
                // tag; without such a pair, control falls through to the fallback.
                int idx = result.IndexOf(tag, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    var tail = result[idx..];
                    int c1 = tail.IndexOf('"', tag.Length + 1);
                    int c2 = c1 >= 0 ? tail.IndexOf('"', c1 + 1) : -1;
                    if (c1 >= 0 && c2 > c1)
                    {
                        return NormalizeHex(tail[(c1 + 1)..c2]);
                    }
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows tries the WMI product UUID first and the MachineGuid registry value
                // second.
                string raw = FirstNonBlankLine(RunCommand("wmic", "csproduct get UUID"));
                if (!string.IsNullOrWhiteSpace(raw) && !raw.Contains("nan", StringComparison.OrdinalIgnoreCase))
                    return NormalizeHex(raw);

                string fallback = RunCommand("reg", "query \"HKLM\\SOFTWARE\\Microsoft\\Cryptography\" /v MachineGuid");
                var mg = fallback.IndexOf("MachineGuid", StringComparison.OrdinalIgnoreCase);
                if (mg >= 0)
                {
                    // Everything after the value name is kept, including the type column; because
                    // it is hashed, it only has to read the same on every run.
                    var raw2 = fallback[(mg + "MachineGuid".Length)..].Trim();
                    if (!string.IsNullOrWhiteSpace(raw2))
                        return NormalizeHex(raw2);
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // The paths are tried in this order, and the first file with non-blank content
                // wins.
                foreach (var path in new[] { "/sys/class/dmi/id/product_uuid", "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        string raw = File.ReadAllText(path).Trim();
                        if (!string.IsNullOrWhiteSpace(raw))
                            return NormalizeHex(raw);
                    }
                }
            }
        }
        catch { }

        // This line is reached when no probe gave a value or one threw; it depends on the machine
        // name, so renaming the machine changes it.
        return NormalizeHex($"MB_FALLBACK_{Environment.MachineName}_{RuntimeInformation.OSArchitecture}");
    }

    private static string CollectCpuId()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Each CPU id appends the logical processor count, so the id changes when the
                // visible core count changes.
                string stdout = RunCommand("sysctl", "-n machdep.cpu.brand_string").Trim();
                if (!string.IsNullOrWhiteSpace(stdout))
                    return NormalizeHex($"{stdout}_{Environment.ProcessorCount}");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string fromWmic = FirstNonBlankLine(RunCommand("wmic", "cpu get ProcessorId"));
                if (!string.IsNullOrWhiteSpace(fromWmic))
                    return NormalizeHex($"{fromWmic}_{Environment.ProcessorCount}");

                string envCpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
                if (!string.IsNullOrWhiteSpace(envCpu))
                    return NormalizeHex($"{envCpu}_{Environment.ProcessorCount}");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && File.Exists("/proc/cpuinfo"))
            {
                foreach (var line in File.ReadLines("/proc/cpuinfo"))
                {
                    // The first line starting with either prefix is used, and the rest of the file
                    // is not read.
                    if (line.StartsWith("model name", StringComparison.OrdinalIgnoreCase) || 
                        line.StartsWith("Hardware", StringComparison.OrdinalIgnoreCase))
                    {
                        return NormalizeHex($"{line.Trim()}_{Environment.ProcessorCount}");
                    }
                }
            }
        }
        catch { }

        return NormalizeHex($"CPU_FALLBACK_{RuntimeInformation.ProcessArchitecture}_{Environment.ProcessorCount}");
    }

    private static string CollectDiskSerial()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string list = RunCommand("system_profiler", "SPHardwareDataType");
                const string tag = "Serial Number: ";
                int idx = list.IndexOf(tag, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    var tail = list[idx..];
                    int c1 = tail.IndexOf('"', tag.Length + 1);
                    int c2 = c1 >= 0 ? tail.IndexOf('"', c1 + 1) : -1;
                    if (c1 >= 0 && c2 > c1)
                        return NormalizeHex(tail[(c1 + 1)..c2]);
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string fromWmic = FirstNonBlankLine(RunCommand("wmic", "diskdrive get SerialNumber"));
                if (!string.IsNullOrWhiteSpace(fromWmic))
                    return NormalizeHex(fromWmic);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // The -n flag drops the header row, so the first non-empty output line is taken as
                // the serial.
                string out9 = RunCommand("lsblk", "-d -n -o SERIAL").Trim();
                string[] serialLines = out9.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                string first = serialLines.FirstOrDefault() ?? "";
                if (!string.IsNullOrWhiteSpace(first))
                    return NormalizeHex(first);
            }
        }
        catch { }

        // The disk fallback combines the system directory and the machine name.
        return NormalizeHex($"DISK_FALLBACK_{Environment.SystemDirectory}_{Environment.MachineName}");
    }

    /// <summary>
    /// This returns the second non-empty trimmed row, which skips the column header that wmic
    /// prints first. For example, "SerialNumber\r\n ABC123 \r\n" gives "ABC123". Fewer than two
    /// rows give an empty string, which callers treat as no value.
    /// </summary>
    private static string FirstNonBlankLine(string block)
    {
        if (string.IsNullOrWhiteSpace(block)) return string.Empty;
        string[] rows = block.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (rows.Length < 2) return string.Empty;
        return rows[1];
    }

    private static string CollectMacAddress()
    {
        try
        {
            // Loopback, tunnel and adapters whose description mentions Virtual or VMware are
            // dropped. The rest are ordered by name, so the same adapter is picked on each run
            // while the adapter set is unchanged.
            var bestNic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                            !n.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n.Name)
                .FirstOrDefault();

            if (bestNic != null)
            {
                // PhysicalAddress.ToString gives the hex digits without separators, or an empty
                // string when there is no address, which leads to the fallback.
                string mac = bestNic.GetPhysicalAddress().ToString();
                if (!string.IsNullOrWhiteSpace(mac))
                    return NormalizeHex(mac);
            }
        }
        catch { }

        // This value is a constant, so every machine that reaches this line gets the same MAC
        // value.
        return NormalizeHex("MAC_FALLBACK");
    }

    private static (bool IsVm, string InstanceId) DetectVirtualization(string mb, string cpu)
    {
        // The mb and cpu values arrive as hex hashes, so of the three parts only the machine name
        // can contain these words.
        string combined = $"{mb}|{cpu}|{Environment.MachineName}";
        bool hasInda = combined.Contains("innotek", StringComparison.OrdinalIgnoreCase)
                       || combined.Contains("VIRTUAL", StringComparison.OrdinalIgnoreCase)
                       || combined.Contains("VMware", StringComparison.OrdinalIgnoreCase);

        return (hasInda, hasInda ? mb : string.Empty);
    }

    /// <summary>
    /// Every collected field passes through here, so each stored feature is 16 uppercase hex
    /// characters: the first 8 bytes of a SHA-256 of the trimmed UTF-8 input.
    /// </summary>
    private static string NormalizeHex(string raw)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim()));
        return Convert.ToHexString(hash)[..16];
    }

    private static string RunCommand(string cmd, string args)
    {
        using var p = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = cmd,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        // Process.Start throws if the command cannot be found, and the calling collectors catch
        // that. Standard error is redirected but never read.
        p.Start();
        var outStr = p.StandardOutput.ReadToEnd();
        // Output is read to the end before this wait, so the 1.5-second limit only applies after
        // standard output has closed.
        p.WaitForExit(1500);
        return outStr;
    }
}
