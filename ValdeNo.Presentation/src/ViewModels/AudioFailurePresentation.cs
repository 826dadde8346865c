namespace ValdeNo.Presentation.ViewModels;

/// <summary>
/// Turns audio, device and asset failures into short user text. Raw exception messages, stack
/// lines and file paths are never shown; the caller's fallback text stands in for them. Returned
/// text carries no closing punctuation, so callers can append their own.
/// </summary>
public static class AudioFailurePresentation
{
    public static string Describe(Exception exception, string fallback)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrWhiteSpace(fallback);
        return exception switch
        {
            OperationCanceledException => "操作已取消",
            UnauthorizedAccessException => "没有访问权限，" + TrimEnd(fallback),
            _ => TrimEnd(fallback)
        };
    }

    /// <summary>
    /// A validation message written for the user (Chinese text, such as "规则名称不能为空。") is
    /// shown without its parameter suffix, so the view can find the failing field by its words;
    /// developer messages from argument checks give the fallback. operationName names the failed
    /// step.
    /// </summary>
    public static string DescribeValidation(Exception exception, string fallback, string operationName)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationName);
        string message = exception is ArgumentException { ParamName: { } parameter } argument
            ? argument.Message.Replace($" (Parameter '{parameter}')", string.Empty, StringComparison.Ordinal)
            : exception.Message;
        return message.Any(static character => character is >= '\u4e00' and <= '\u9fff')
            ? SanitizeExternalFailure(message, fallback)
            : Describe(exception, fallback);
    }

    /// <summary>
    /// Keeps the first line of a status text from an adapter when it reads as user text; blank
    /// text, or text that looks like an exception or names a file path, gives the fallback.
    /// </summary>
    public static string SanitizeExternalFailure(string? text, string fallback, string? sourceName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fallback, sourceName ?? nameof(fallback));
        string firstLine = (text ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? string.Empty;
        firstLine = TrimEnd(firstLine);
        if (firstLine.Length == 0 ||
            firstLine.Contains("Exception", StringComparison.Ordinal) ||
            firstLine.Contains(":\\", StringComparison.Ordinal) ||
            firstLine.Contains("\\\\", StringComparison.Ordinal) ||
            firstLine.StartsWith('/'))
        {
            return TrimEnd(fallback);
        }

        return firstLine;
    }

    private static string TrimEnd(string text) => text.Trim().TrimEnd('。', '.', '；', ';', '，', ',');
}
