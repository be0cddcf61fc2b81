/*
 * Declares P/Invoke bindings to the NVIDIA Management Library for reading GPU telemetry and
 * changing power, clock and fan settings. Each binding returns the native result code as an int,
 * where zero means success. Every other output comes back through out or ref parameters, so
 * callers must check the code before trusting those outputs. Init has to succeed before any other
 * call. Device handles come from DeviceGetHandleByIndex and are passed to the per-device calls
 * until Shutdown ends the session.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BeastTuner.Interop
{
    /// <summary>
    /// Holds no state and does no error handling of its own, so failures surface only as nonzero
    /// result codes.
    /// </summary>
    internal static class NvmlNative
    {
        private const string NvmlLibrary = "nvml.dll";

        [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
        public static extern int Init();

        [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")]
        public static extern int Shutdown();

        /// <summary>
        /// The native side writes a null-terminated string into the buffer, so the StringBuilder's
        /// capacity must be at least length or the write can overrun it.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlSystemGetDriverVersion")]
        public static extern int SystemGetDriverVersion(StringBuilder version, uint length);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
        public static extern int DeviceGetHandleByIndex(uint index, out nint device);

        /// <summary>
        /// The name buffer follows the same capacity rule as the driver version call.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName")]
        public static extern int DeviceGetName(nint device, StringBuilder name, uint length);

        /// <summary>
        /// sensorType here and clockType in the clock calls are raw ints that must match the native
        /// enum values.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
        public static extern int DeviceGetTemperature(nint device, int sensorType, out uint temperature);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerUsage")]
        public static extern int DeviceGetPowerUsage(nint device, out uint power);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetEnforcedPowerLimit")]
        public static extern int DeviceGetEnforcedPowerLimit(nint device, out uint limit);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerManagementDefaultLimit")]
        public static extern int DeviceGetPowerManagementDefaultLimit(nint device, out uint defaultLimit);

        /// <summary>
        /// Callers can check a new limit against this min and max range before calling
        /// DeviceSetPowerManagementLimit.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerManagementLimitConstraints")]
        public static extern int DeviceGetPowerManagementLimitConstraints(nint device, out uint minLimit, out uint maxLimit);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetPowerManagementLimit")]
        public static extern int DeviceSetPowerManagementLimit(nint device, uint limit);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetClockInfo")]
        public static extern int DeviceGetClockInfo(nint device, int clockType, out uint clockMHz);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMaxClockInfo")]
        public static extern int DeviceGetMaxClockInfo(nint device, int clockType, out uint clockMHz);

        /// <summary>
        /// The struct types used here are marshalled by layout, so their field order must stay in
        /// step with the native definitions.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUtilizationRates")]
        public static extern int DeviceGetUtilizationRates(nint device, out BeastTuner.NvmlUtilization utilization);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemoryInfo")]
        public static extern int DeviceGetMemoryInfo(nint device, out BeastTuner.NvmlMemory memory);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetBAR1MemoryInfo")]
        public static extern int DeviceGetBAR1MemoryInfo(nint device, out BeastTuner.NvmlBAR1Memory bar1Memory);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCurrPcieLinkWidth")]
        public static extern int DeviceGetCurrPcieLinkWidth(nint device, out uint linkWidth);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMaxPcieLinkWidth")]
        public static extern int DeviceGetMaxPcieLinkWidth(nint device, out uint linkWidth);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCurrPcieLinkGeneration")]
        public static extern int DeviceGetCurrPcieLinkGeneration(nint device, out uint linkGeneration);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMaxPcieLinkGeneration")]
        public static extern int DeviceGetMaxPcieLinkGeneration(nint device, out uint linkGeneration);

        /// <summary>
        /// Passed by ref because the native side reads fields the caller sets first, such as
        /// version, type and pstate, and writes the offset and its allowed range back into the same
        /// struct.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetClockOffsets")]
        public static extern int DeviceGetClockOffsets(nint device, ref BeastTuner.NvmlClockOffset clockOffset);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetClockOffsets")]
        public static extern int DeviceSetClockOffsets(nint device, ref BeastTuner.NvmlClockOffset clockOffset);

        /// <summary>
        /// Pins the GPU clock between the two MHz bounds until DeviceResetGpuLockedClocks undoes
        /// it.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetGpuLockedClocks")]
        public static extern int DeviceSetGpuLockedClocks(nint device, uint minClockMHz, uint maxClockMHz);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceResetGpuLockedClocks")]
        public static extern int DeviceResetGpuLockedClocks(nint device);

        /// <summary>
        /// The offset is signed, so it can move the clock down as well as up.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetGpcClkVfOffset")]
        public static extern int DeviceSetGpcClkVfOffset(nint device, int offset);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetGpcClkVfOffset")]
        public static extern int DeviceGetGpcClkVfOffset(nint device, out int offset);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetMemClkVfOffset")]
        public static extern int DeviceSetMemClkVfOffset(nint device, int offset);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemClkVfOffset")]
        public static extern int DeviceGetMemClkVfOffset(nint device, out int offset);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetNumFans")]
        public static extern int DeviceGetNumFans(nint device, out uint fanCount);

        /// <summary>
        /// fan is an index below the count returned by DeviceGetNumFans.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetFanSpeed_v2")]
        public static extern int DeviceGetFanSpeed(nint device, uint fan, out uint speed);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetFanSpeed_v2")]
        public static extern int DeviceSetFanSpeed(nint device, uint fan, uint speed);

        /// <summary>
        /// Returns the given fan to the driver's automatic control after a DeviceSetFanSpeed call.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceSetDefaultFanSpeed_v2")]
        public static extern int DeviceSetDefaultFanSpeed(nint device, uint fan);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMinMaxFanSpeed")]
        public static extern int DeviceGetMinMaxFanSpeed(nint device, out uint minSpeed, out uint maxSpeed);

        /// <summary>
        /// Fills reasons with a bitmask of flags. Each entry point is bound at its first call, so a
        /// name missing from the loaded library throws EntryPointNotFoundException then.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCurrentClocksEventReasons")]
        public static extern int DeviceGetCurrentClocksEventReasons(nint device, out ulong reasons);

        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCurrentClocksThrottleReasons")]
        public static extern int DeviceGetCurrentClocksThrottleReasons(nint device, out ulong reasons);

        /// <summary>
        /// Returns a pointer to a native string rather than a managed one, so callers convert it
        /// with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport("nvml.dll", EntryPoint = "nvmlErrorString")]
        public static extern nint ErrorString(int result);
    }
}
