/*
 * Builds one shared set of ONNX Runtime session options and records which execution provider it
 * attached. The constructor enables all graph optimizations and sets both thread counts to half
 * the processor count, at least 1: 8 cores give 4, 1 core gives 1. It then adds CoreML on macOS,
 * or the CPU provider elsewhere or when CoreML fails. GetSessionOptions hands out that same
 * instance, which Dispose releases.
 */
using Microsoft.ML.OnnxRuntime;

namespace AiAccounting.SmartEngine.Onnx;

public sealed class OnnxRuntimeSessionManager : IDisposable
{
    private readonly SessionOptions _sessionOptions;
    public string ActiveExecutionProvider { get; private set; } = "CPU";

    public OnnxRuntimeSessionManager()
    {
        _sessionOptions = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            InterOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
            IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2)
        };

        TryAttachHardwareAcceleration();
    }

    private void TryAttachHardwareAcceleration()
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                _sessionOptions.AppendExecutionProvider_CoreML();
                ActiveExecutionProvider = "CoreML (Apple Neural Engine)";
                return;
            }
        }
        catch
        {
            // Fall through to the CPU provider
        }

        try
        {
            _sessionOptions.AppendExecutionProvider_CPU();
        }
        catch
        {
            // Keep the default provider configuration
        }
    }

    public SessionOptions GetSessionOptions() => _sessionOptions;

    public void Dispose() => _sessionOptions.Dispose();
}
