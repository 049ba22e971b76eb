using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiAccounting.Licensing.Models
{
    /// <summary>
    /// 机器硬件码激活的申请请求 Payload (机器 B -> 作者 A)
    /// </summary>
    public class MachineActivationRequest
    {
        /// <summary>
        /// 机器码
        /// </summary>
        [JsonPropertyName("machineCode")]
        public string MachineCode { get; set; } = string.Empty;

        /// <summary>
        /// 完整的采集硬件属性
        /// </summary>
        [JsonPropertyName("hardware")]
        public HardwareFeatures Hardware { get; set; } = null!;

        /// <summary>
        /// 申请生成的时间 (UTC)
        /// </summary>
        [JsonPropertyName("generatedAtUtc")]
        public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
