/*
 * Chooses the offset used to turn dBFS into an approximate level when no calibration exists. A
 * finite sensitivity from the device metadata takes priority. Otherwise a fixed value per device
 * kind is used, with a label naming that kind. Every result carries CurrentVersion.
 */
using ValdeNo.Core.Devices;

namespace ValdeNo.Application.Monitoring;

/// <summary>无校准时的设备相对 dBFS 偏移估算。</summary>
public sealed record DeviceEstimateProfile(
    double OffsetDecibels,
    string Source,
    string Version);

/// <summary>从已验证设备元数据解析保守的无校准 dBFS 偏移。</summary>
public static class DeviceEstimateProfileResolver
{
    public const string CurrentVersion = "generic-device-estimate-v1";
    /// <summary>
    /// 94 dB SPL corresponds to one pascal, the pressure at which the dBFS sensitivity is quoted.
    /// </summary>
    private const double ReferenceSoundPressureLevelDecibels = 94;

    public static DeviceEstimateProfile Resolve(AudioDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Offset is 94 minus the sensitivity; for example, −38 dBFS per pascal gives 132. NaN or
        // infinite values fall through to the per-kind table.
        if (device.SensitivityInDbfs2 is { } dbfsPerPascal &&
            double.IsFinite(dbfsPerPascal))
        {
            // Current Windows capture metadata does not expose or prove a complete AGC/APO/level-control audit.
            return new DeviceEstimateProfile(
                ReferenceSoundPressureLevelDecibels - dbfsPerPascal,
                "Windows 麦克风灵敏度元数据（尚未完成处理链校验）",
                CurrentVersion);
        }

        // Kinds outside the listed cases get 120, the same value as built-in and analog inputs.
        var offset = device.Kind switch
        {
            AudioDeviceKind.Usb => 125,
            AudioDeviceKind.Bluetooth => 115,
            AudioDeviceKind.BuiltIn => 120,
            AudioDeviceKind.Analog => 120,
            AudioDeviceKind.Virtual => 100,
            _ => 120
        };
        return new DeviceEstimateProfile(
            offset,
            DeviceKindText(device.Kind) + "通用估算档案",
            CurrentVersion);
    }

    /// <summary>
    /// Gives the label prefix joined to the generic-profile suffix; unlisted kinds get the
    /// unknown-device text.
    /// </summary>
    private static string DeviceKindText(AudioDeviceKind kind) => kind switch
    {
        AudioDeviceKind.Usb => "USB 麦克风",
        AudioDeviceKind.Bluetooth => "蓝牙麦克风",
        AudioDeviceKind.BuiltIn => "内置麦克风",
        AudioDeviceKind.Analog => "模拟输入",
        AudioDeviceKind.Virtual => "虚拟输入",
        _ => "未知设备类型"
    };
}
