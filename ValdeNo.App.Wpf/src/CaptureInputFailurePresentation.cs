/*
 * Turns capture, analysis and device-watch failures, and snapshots of unavailable inputs, into
 * Chinese user-facing text. Exceptions are classified by type and by case-insensitive substring
 * search over exception.ToString(), which includes inner exceptions and stack traces.
 * Analysis-window boundary wording is checked first and wins over every other category. Projected
 * failures are new InvalidOperationExceptions that carry only the chosen message.
 */
using System.IO;
using ValdeNo.Presentation.Models;

namespace ValdeNo.App.Wpf;

internal static class CaptureInputFailurePresentation
{
    private const string BoundaryFailureText = "音频分析窗口边界异常";

    /// <summary>
    /// For example, a DeviceMuted snapshot without boundary wording gets the generic "input
    /// interrupted" connection text and the muted-input quality text.
    /// </summary>
    public static MonitoringSnapshot ProjectUnavailableSnapshot(MonitoringSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Available inputs (including silence still under review) are left as they are. Every
        // other state gets replacement connection and quality text.
        if (snapshot.InputState is AudioInputState.Available)
        {
            return snapshot;
        }

        // The old quality and connection texts are read only to look for boundary wording before
        // both are replaced.
        string inputText = DescribeUnavailableInput(
            snapshot.InputState,
            snapshot.InputQualityText,
            snapshot.DeviceConnectionText);
        return snapshot with
        {
            DeviceConnectionText = DescribeConnection(snapshot.InputState),
            InputQualityText = inputText
        };
    }

    public static string DescribeLaneStartFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        WriteDiagnostic("lane", exception);
        return DescribeCaptureFailure(exception, "收音设备暂时不可用，请检查设备连接后重试");
    }

    public static Exception ProjectLaneFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        WriteDiagnostic("lane", exception);
        return CreateUserFacingException(DescribeCaptureFailure(exception, "收音通道暂时不可用，请检查设备连接后重试"));
    }

    /// <summary>
    /// Priority is boundary wording, then storage failure, then the generic channel message.
    /// </summary>
    public static Exception ProjectBatchFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        WriteDiagnostic("analysis", exception);
        return CreateUserFacingException(
            IsAnalysisWindowBoundaryFailure(exception.ToString())
                ? BoundaryFailureText
                : IsLocalStorageFailure(exception)
                    ? "本机高噪记录暂时无法写入"
                    : "该通道暂时无法处理音频");
    }

    public static Exception ProjectDeviceWatchFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        WriteDiagnostic("device-watch", exception);
        return CreateUserFacingException(DescribeCaptureFailure(exception, "暂时无法监听录音设备变化"));
    }

    private static string DescribeUnavailableInput(
        AudioInputState state,
        string inputQualityText,
        string deviceConnectionText)
    {
        // Both texts are searched, so boundary wording in either one overrides the state-based
        // message.
        if (IsAnalysisWindowBoundaryFailure(inputQualityText + " " + deviceConnectionText))
        {
            return "音频分析窗口边界异常，请停止后重新开始高噪记录";
        }

        // Any state not listed, other than Available, falls to the generic input-stream message.
        return state switch
        {
            AudioInputState.PermissionDenied => "麦克风权限被拒绝，请在 Windows 隐私设置中允许访问",
            AudioInputState.NoRecordingDevice => "未找到可用的录音设备",
            AudioInputState.DeviceMuted => "输入持续静音，请检查麦克风静音和音量",
            AudioInputState.DeviceDisconnected => "录音设备已断开，请重新连接",
            AudioInputState.DroppedFrames => "输入发生丢帧，请检查设备连接",
            _ => "输入流异常，请重新连接设备后重试"
        };
    }

    /// <summary>
    /// This has fewer cases than the quality text: DeviceMuted and DroppedFrames get the generic
    /// reconnect wording.
    /// </summary>
    private static string DescribeConnection(AudioInputState state)
    {
        return state switch
        {
            AudioInputState.PermissionDenied => "等待麦克风权限",
            AudioInputState.NoRecordingDevice => "等待可用的录音设备",
            AudioInputState.DeviceDisconnected => "设备已断开，正在等待重连",
            _ => "输入已中断，正在等待重连"
        };
    }

    /// <summary>
    /// The first match wins. For example, text containing both "permission" and "device in use"
    /// yields the microphone-permission message.
    /// </summary>
    private static string DescribeCaptureFailure(Exception exception, string fallback)
    {
        string detail = exception.ToString();
        if (IsAnalysisWindowBoundaryFailure(detail))
        {
            return BoundaryFailureText;
        }

        // Because ToString() includes stack frames and inner exceptions, a keyword anywhere in
        // them counts as a match.
        if (exception is UnauthorizedAccessException or System.Security.SecurityException ||
            ContainsAny(detail, "access denied", "permission", "privacy", "0x80070005", "权限"))
        {
            return "无法访问麦克风，请检查 Windows 麦克风权限";
        }

        if (ContainsAny(detail, "device invalidated", "device disconnected", "endpoint unavailable", "no capture device", "设备已断开", "找不到设备"))
        {
            return "录音设备已断开或不可用，请重新连接";
        }

        if (ContainsAny(detail, "unsupported format", "audio format", "sample rate", "格式不受支持"))
        {
            return "录音设备格式不受支持，请在 Windows 声音设置中调整";
        }

        if (ContainsAny(detail, "device in use", "exclusive mode", "already in use", "设备被占用"))
        {
            return "录音设备正被其他程序占用，请关闭占用程序后重试";
        }

        return fallback;
    }

    private static bool IsAnalysisWindowBoundaryFailure(string value)
    {
        return ContainsAny(
            value,
            "analysed window",
            "analyzed window",
            "analysis window",
            "window boundary",
            "declared duration",
            "source pcm block",
            "pcm frame boundary",
            "分析窗口",
            "窗口边界",
            "帧边界");
    }

    /// <summary>
    /// Any IOException subclass counts. The Sqlite check looks only at the outer exception's type
    /// name, not at inner exceptions.
    /// </summary>
    private static bool IsLocalStorageFailure(Exception exception)
    {
        return exception is IOException ||
               exception.GetType().Name.Contains("Sqlite", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false for an empty candidate list.
    /// </summary>
    private static bool ContainsAny(string value, params string[] candidates)
    {
        return candidates.Any(candidate =>
            value.Contains(candidate, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The original exception is not attached as InnerException, so callers see only the
    /// user-facing text.
    /// </summary>
    private static InvalidOperationException CreateUserFacingException(string detail)
    {
        return new InvalidOperationException(detail);
    }

    private static void WriteDiagnostic(string stage, Exception exception)
    {
    }
}
