/*
 * Guards for diagnostics content and archive entry names. Each method either returns or throws,
 * and none of them alters its input. EnsureSnapshotIsSafe checks a structured snapshot field by
 * field: version strings against narrow formats, enum values against their declared members,
 * counts and the UTC offset, plus the internal consistency of performance summaries.
 * EnsurePayloadIsSafe scans serialized text for absolute-path prefixes, secret-style assignments
 * and NUL characters. EnsureArchivePathIsSafe restricts ZIP entry names to flat .txt or .json
 * names. The regex fields hold source-generated patterns shared by all calls.
 */
using System.Text;
using System.Text.RegularExpressions;
using ValdeNo.Application.Monitoring;

namespace ValdeNo.Application.Diagnostics;

internal static partial class DiagnosticsContentSafety
{
    /// <summary>
    /// Upper bound on version string length, checked before any pattern match or character scan.
    /// </summary>
    private const int MaximumInvariantTokenLength = 128;
    /// <summary>
    /// The second argument turns on throwOnInvalidBytes, so malformed input raises an exception
    /// instead of being silently replaced; false omits the BOM.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false, true);
    private static readonly Regex AbsolutePathPattern = AbsolutePathRegex();
    private static readonly Regex SecretAssignmentPattern = SecretAssignmentRegex();
    private static readonly Regex ReleaseVersionPattern = ReleaseVersionRegex();

    /// <summary>
    /// Rejects by throwing, and the first failing check wins, so callers learn of one problem at a
    /// time.
    /// </summary>
    internal static void EnsureSnapshotIsSafe(DiagnosticsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        DiagnosticsPlatformInfo platform = snapshot.Platform ??
                                           throw new ArgumentException(
                                               "诊断平台信息缺失。",
                                               nameof(snapshot));
        EnsureApplicationVersion(platform.ApplicationVersion, nameof(platform.ApplicationVersion));
        EnsureNumericVersion(platform.OperatingSystemVersion, nameof(platform.OperatingSystemVersion));
        EnsureNumericVersion(platform.DotNetVersion, nameof(platform.DotNetVersion));
        EnsureDefined(platform.ProcessArchitecture, nameof(platform.ProcessArchitecture));
        EnsureDefined(platform.OperatingSystemArchitecture, nameof(platform.OperatingSystemArchitecture));
        EnsureDefined(snapshot.RuntimeState, nameof(snapshot.RuntimeState));
        EnsureDefined(snapshot.DeviceCapabilityCategory, nameof(snapshot.DeviceCapabilityCategory));
        EnsureDefined(snapshot.CalibrationStatus, nameof(snapshot.CalibrationStatus));
        EnsureDefined(snapshot.StorageCapacityStatus, nameof(snapshot.StorageCapacityStatus));

        // GeneratedAtUtc must carry a zero offset; the same instant expressed with a +08:00 offset
        // is still rejected.
        if (snapshot.SchemaVersion <= 0 || snapshot.GeneratedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "诊断快照包含无效的 schema 或 UTC 时间。",
                nameof(snapshot));
        }

        // Each issue entry must be non-null, with a defined category and a non-negative count.
        foreach (DiagnosticsSystemIssueCount issue in snapshot.RecentSystemIssueCounts)
        {
            ArgumentNullException.ThrowIfNull(issue, nameof(snapshot));
            EnsureDefined(issue.Category, nameof(issue.Category));
            if (issue.Count < 0)
            {
                throw new ArgumentException(
                    "诊断问题计数无效。",
                    nameof(snapshot));
            }
        }

        // Performance data is optional; it is checked only when present.
        if (snapshot.RuntimePerformance is { } performance)
        {
            EnsurePerformanceSnapshotIsSafe(performance);
        }
    }

    internal static void EnsurePayloadIsSafe(string payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The string is turned into bytes so both overloads share one check. With this strict
        // encoder, an unpaired surrogate throws EncoderFallbackException here, before the byte
        // overload runs.
        EnsurePayloadIsSafe(Utf8WithoutBom.GetBytes(payload));
    }

    internal static void EnsurePayloadIsSafe(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        string content;
        try
        {
            // Invalid UTF-8 makes decoding throw; the exception is wrapped so that rejected
            // content always surfaces as InvalidOperationException from this method.
            content = Utf8WithoutBom.GetString(payload);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidOperationException("离线诊断内容不是安全的 UTF-8 文本。", ex);
        }

        // A single match rejects the whole payload. For example, text containing C:\ or /home/ or
        // password=abc fails.
        if (AbsolutePathPattern.IsMatch(content) ||
            SecretAssignmentPattern.IsMatch(content) ||
            content.Contains('\0'))
        {
            throw new InvalidOperationException("离线诊断内容触及了路径或敏感信息边界；本次不会生成 ZIP。");
        }
    }

    internal static void EnsureArchivePathIsSafe(string archivePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);

        // && binds tighter than ||, so the last two lines mean "ends with neither .txt nor .json".
        // Example: logs/a.txt fails on '/', a..b.json fails on '..', and report.JSON passes.
        if (archivePath.Contains('/') ||
            archivePath.Contains('\\') ||
            archivePath.Contains("..", StringComparison.Ordinal) ||
            !archivePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) &&
            !archivePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("离线诊断 ZIP 条目路径不在允许清单内。");
        }
    }

    /// <summary>
    /// Length is checked first so the regex never sees oversized input. Example: 1.2.3-beta.1 and
    /// 1.2 pass; 1.2.3.4.5 and 1.0.0-token fail.
    /// </summary>
    private static void EnsureApplicationVersion(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > MaximumInvariantTokenLength)
        {
            throw new ArgumentException(
                "诊断文本值为空、过长或可能包含敏感信息。",
                parameterName);
        }

        if (!ReleaseVersionPattern.IsMatch(value) ||
            ContainsSensitiveTerm(value))
        {
            throw new ArgumentException(
                "应用版本不属于允许的 SemVer 候选格式。",
                parameterName);
        }
    }

    /// <summary>
    /// Only digits separated by single dots are allowed. 10.0.22631 and a bare 10 pass, .10 fails
    /// in the first check, and 10..0 fails in the loop.
    /// </summary>
    private static void EnsureNumericVersion(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > MaximumInvariantTokenLength ||
            value[0] == '.' ||
            value[^1] == '.' ||
            ContainsSensitiveTerm(value))
        {
            throw new ArgumentException(
                "平台版本不属于允许的数字版本格式。",
                parameterName);
        }

        var previousWasSeparator = false;
        foreach (char character in value)
        {
            if (character == '.')
            {
                if (previousWasSeparator)
                {
                    throw new ArgumentException(
                        "平台版本不属于允许的数字版本格式。",
                        parameterName);
                }

                previousWasSeparator = true;
                continue;
            }

            if (character is < '0' or > '9')
            {
                throw new ArgumentException(
                    "平台版本不属于允许的数字版本格式。",
                    parameterName);
            }

            previousWasSeparator = false;
        }
    }

    /// <summary>
    /// Case-insensitive substring match, so a value containing any of these words anywhere, such as
    /// MyToken, is rejected.
    /// </summary>
    private static bool ContainsSensitiveTerm(string value)
    {
        return value.Contains("token", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("password", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("credential", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("api-key", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("api_key", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("access-key", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("access_key", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Enum.IsDefined accepts only values declared as named members, so an out-of-range cast fails;
    /// a flags combination fails unless it is itself declared.
    /// </summary>
    private static void EnsureDefined<TEnum>(TEnum value, string parameterName)
        where TEnum : struct, System.Enum
    {
        if (!System.Enum.IsDefined(value))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "诊断枚举值不受支持。");
        }
    }

    /// <summary>
    /// FirstDba may be null or any finite value, including a negative one; only the time fields are
    /// checked for sign.
    /// </summary>
    private static void EnsurePerformanceSnapshotIsSafe(RuntimePerformanceSnapshot snapshot)
    {
        EnsureDurationSnapshotIsSafe(snapshot.CaptureCallbackDuration, nameof(snapshot.CaptureCallbackDuration));
        EnsureDurationSnapshotIsSafe(snapshot.AnalysisLatency, nameof(snapshot.AnalysisLatency));
        EnsureDurationSnapshotIsSafe(snapshot.DisplayLatency, nameof(snapshot.DisplayLatency));

        EnsureFiniteOrNull(snapshot.FirstDba, nameof(snapshot.FirstDba));
        EnsureNonNegativeOrNull(
            snapshot.FirstDbaSourceObservedAt,
            nameof(snapshot.FirstDbaSourceObservedAt));
        EnsureNonNegativeOrNull(
            snapshot.FirstDbaDisplayLatency,
            nameof(snapshot.FirstDbaDisplayLatency));
        EnsureNonNegativeOrNull(
            snapshot.FirstDbaAttemptToDisplayLatency,
            nameof(snapshot.FirstDbaAttemptToDisplayLatency));

        EnsureDefined(snapshot.ModelStatus, nameof(snapshot.ModelStatus));
        EnsureDefined(snapshot.ModelUnavailableReason, nameof(snapshot.ModelUnavailableReason));

        // Status and reason must agree: Available requires None, NotRun requires NotObserved, and
        // NotAvailable requires a reason other than None or NotObserved. Any other status passes
        // these checks.
        if (snapshot.ModelStatus == RuntimeModelAvailabilityStatus.Available &&
            snapshot.ModelUnavailableReason != RuntimeModelUnavailableReason.None)
        {
            throw new ArgumentException(
                "可用模型不能携带不可用原因。",
                nameof(snapshot));
        }

        if (snapshot.ModelStatus == RuntimeModelAvailabilityStatus.NotRun &&
            snapshot.ModelUnavailableReason != RuntimeModelUnavailableReason.NotObserved)
        {
            throw new ArgumentException(
                "未运行模型必须使用 NotObserved 原因。",
                nameof(snapshot));
        }

        if (snapshot.ModelStatus == RuntimeModelAvailabilityStatus.NotAvailable &&
            snapshot.ModelUnavailableReason is RuntimeModelUnavailableReason.None or
            RuntimeModelUnavailableReason.NotObserved)
        {
            throw new ArgumentException(
                "不可用模型必须携带明确原因。",
                nameof(snapshot));
        }
    }

    private static void EnsureDurationSnapshotIsSafe(
        RuntimeDurationSnapshot snapshot,
        string parameterName)
    {
        // Example: BucketCount 10 with 3 non-empty buckets and 5 samples passes, but 3 non-empty
        // buckets with 2 samples fails, since each non-empty bucket implies at least one sample.
        if (snapshot.NonEmptyBucketCount < 0 ||
            snapshot.TotalSampleCount < 0 ||
            snapshot.BucketCount <= 0 ||
            snapshot.NonEmptyBucketCount > snapshot.BucketCount ||
            snapshot.NonEmptyBucketCount > snapshot.TotalSampleCount)
        {
            throw new ArgumentException("诊断性能计数无效。", parameterName);
        }

        // Observed decides presence: an unobserved summary must be empty, and an observed one
        // needs a non-empty bucket and both bounds.
        if (!snapshot.Observed &&
            (snapshot.NonEmptyBucketCount != 0 ||
                snapshot.P99UpperBound != null ||
                snapshot.MaximumUpperBound != null))
        {
            throw new ArgumentException(
                "未观测的诊断性能摘要不能包含延迟值。",
                parameterName);
        }

        if (snapshot.Observed &&
            (snapshot.NonEmptyBucketCount == 0 ||
                snapshot.P99UpperBound == null ||
                snapshot.MaximumUpperBound == null))
        {
            throw new ArgumentException(
                "已观测的诊断性能摘要必须包含样本和延迟值。",
                parameterName);
        }

        EnsureNonNegativeOrNull(snapshot.P99UpperBound, parameterName);
        EnsureNonNegativeOrNull(snapshot.MaximumUpperBound, parameterName);

        // Example: p99 at 120 ms with a maximum of 100 ms throws, while equal values pass.
        if (snapshot.P99UpperBound is { } p99 &&
            snapshot.MaximumUpperBound is { } maximum &&
            p99 > maximum)
        {
            throw new ArgumentException(
                "诊断性能 p99 不能超过最大值。",
                parameterName);
        }
    }

    private static void EnsureFiniteOrNull(double? value, string parameterName)
    {
        if (value is { } number && !double.IsFinite(number))
        {
            throw new ArgumentException(
                "诊断性能数值必须是有限值。",
                parameterName);
        }
    }

    private static void EnsureNonNegativeOrNull(TimeSpan? value, string parameterName)
    {
        if (value is { } duration && duration < TimeSpan.Zero)
        {
            throw new ArgumentException(
                "诊断性能延迟不能为负。",
                parameterName);
        }
    }

    /// <summary>
    /// Matches a drive prefix such as C:\ or D:/, a UNC prefix such as \\server\, or /home, /users,
    /// /var, /etc or /tmp followed by a slash or backslash; (?i) lets /Users match as well.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(?:[a-z]:[\\/]|\\\\[^\\/]+[\\/]|/(?:home|users|var|etc|tmp)(?:/|\\))",
        RegexOptions.CultureInvariant)]
    private static partial Regex AbsolutePathRegex();

    /// <summary>
    /// Matches a key word, an optional quote, then ':' or '=' and a value running up to whitespace,
    /// a comma, } or ]. Both password=abc and "apiKey":"x" match, while the bare word password does
    /// not.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(?:password|secret|api[-_]?key|access[-_]?key|bearer)\s*(?:[""']?\s*[:=])\s*[^\s,}\]]+",
        RegexOptions.CultureInvariant)]
    private static partial Regex SecretAssignmentRegex();

    /// <summary>
    /// Anchored at both ends: two to four dot-separated numbers, then optionally a hyphen and a
    /// suffix starting with a letter or digit; a '+' build suffix does not match.
    /// </summary>
    [GeneratedRegex(
        @"^[0-9]+(?:\.[0-9]+){1,3}(?:-[0-9A-Za-z][0-9A-Za-z.-]*)?$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ReleaseVersionRegex();
}
