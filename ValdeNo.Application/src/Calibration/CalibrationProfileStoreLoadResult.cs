/*
 * Result of reading the locally stored calibration profiles, created only through the static
 * factories because the constructor is private. Loaded validates the profiles and takes a snapshot
 * of them. NotFound, InvalidOrUnsupported and Error carry an empty list. The last two always carry
 * a message and fall back to a fixed default when the message given is null or blank.
 */
namespace ValdeNo.Application.Calibration;

public sealed record CalibrationProfileStoreLoadResult
{
    private CalibrationProfileStoreLoadResult(
        CalibrationProfileStoreLoadStatus status,
        IReadOnlyList<CalibrationProfile> profiles,
        string? userVisibleMessage)
    {
        Status = status;
        Profiles = profiles;
        UserVisibleMessage = userVisibleMessage;
    }

    public CalibrationProfileStoreLoadStatus Status { get; }

    public IReadOnlyList<CalibrationProfile> Profiles { get; }

    public string? UserVisibleMessage { get; }

    public static CalibrationProfileStoreLoadResult NotFound() => new(
        CalibrationProfileStoreLoadStatus.NotFound,
        [],
        null);

    public static CalibrationProfileStoreLoadResult Loaded(
        IEnumerable<CalibrationProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);

        // Copies the sequence once, so it is enumerated a single time and later changes to the
        // source don't reach the result.
        var values = profiles.ToArray();
        // The null check must run first, because the duplicate check reads profile.Id.
        if (values.Any(profile => profile is null))
        {
            throw new ArgumentException(
                "The local calibration profile collection cannot contain null entries.",
                nameof(profiles));
        }

        // Ids are compared with their default equality. For ids a, b, a the distinct count of 2
        // differs from the length of 3, so it throws.
        if (values.Select(profile => profile.Id).Distinct().Count() != values.Length)
        {
            throw new ArgumentException(
                "The local calibration profile collection contains duplicate identifiers.",
                nameof(profiles));
        }

        return new CalibrationProfileStoreLoadResult(
            CalibrationProfileStoreLoadStatus.Loaded,
            Array.AsReadOnly(values),
            null);
    }

    public static CalibrationProfileStoreLoadResult InvalidOrUnsupported(string? message = null) => new(
        CalibrationProfileStoreLoadStatus.InvalidOrUnsupported,
        [],
        string.IsNullOrWhiteSpace(message)
            ? "已忽略损坏或不支持版本的本机校准档案；当前将保持未校准状态。"
            : message.Trim());

    public static CalibrationProfileStoreLoadResult Error(string? message = null) => new(
        CalibrationProfileStoreLoadStatus.Error,
        [],
        string.IsNullOrWhiteSpace(message)
            ? "无法读取本机校准档案；当前将保持未校准状态。"
            : message.Trim());
}
