/*
 * Reports whether the process appears to be under a debugger. It returns false if the managed
 * debugger flag is set or, on Windows only, if the native kernel32 check reports a debugger;
 * otherwise it returns true.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AiAccounting.Licensing.Validation;

public static class AntiDebugGuard
{
    /// <summary>
    /// Native kernel32 import; it is only called after the Windows platform check below, and any
    /// P/Invoke exception is swallowed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsDebuggerPresent();

    /// <summary>
    /// 执行安全自检。如果检测到正在被调试，则返回 False。
    /// </summary>
    public static bool PerformSecuritySelfCheck()
    {
        // 1. CLR 托管代码层感知
        if (Debugger.IsAttached)
        {
            return false;
        }

        // 2. Windows 系统底层 API 感知
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                if (IsDebuggerPresent())
                {
                    return false;
                }
            }
            catch
            {
                /* 忽略 P/Invoke 异常 */
            }
        }

        return true;
    }
}
