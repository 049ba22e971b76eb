namespace AiAccounting.Licensing.Models
{
    /// <summary>
    /// 当前计算中常用的硬件属性集合
    /// </summary>
    public record HardwareFeatures(
        string MotherboardUuid,
        string CpuId,
        string DiskSerial,
        string MacAddress,
        bool IsVirtualMachine = false,
        string HypervisorInstanceId = ""
    );
}
