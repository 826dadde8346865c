/*
 * Holds the thresholds for evidence retention and write admission. The defaults are 30 days
 * retention, a 7-day recycle bin, a 5 GiB evidence cap that warns at 4 GiB, and a 1 GiB free-disk
 * floor that warns at 2 GiB. The full constructor checks the values as a set, so every instance,
 * Default included, keeps the ordering rules below.
 */
namespace ValdeNo.Application.Storage;

public sealed record StorageRetentionPolicy
{
    /// <summary>
    /// A binary gibibyte is 1,073,741,824 bytes; the long literals keep products such as 5 GiB from
    /// overflowing int arithmetic.
    /// </summary>
    public const long BytesPerGiB = 1024L * 1024L * 1024L;

    public const long DefaultMaximumEvidenceBytes = 5L * BytesPerGiB;

    public const long DefaultEarlyWarningEvidenceBytes = 4L * BytesPerGiB;

    public const long DefaultMinimumFreeDiskBytes = 1L * BytesPerGiB;

    public const long DefaultEarlyWarningFreeDiskBytes = 2L * BytesPerGiB;

    public StorageRetentionPolicy()
        : this(
            retentionPeriod: TimeSpan.FromDays(30),
            maximumEvidenceBytes: DefaultMaximumEvidenceBytes,
            recycleBinRetentionPeriod: TimeSpan.FromDays(7),
            earlyWarningEvidenceBytes: DefaultEarlyWarningEvidenceBytes,
            earlyWarningFreeDiskBytes: DefaultEarlyWarningFreeDiskBytes,
            minimumFreeDiskBytes: DefaultMinimumFreeDiskBytes)
    {
    }

    public StorageRetentionPolicy(
        TimeSpan retentionPeriod,
        long maximumEvidenceBytes,
        TimeSpan recycleBinRetentionPeriod,
        long earlyWarningEvidenceBytes,
        long earlyWarningFreeDiskBytes,
        long minimumFreeDiskBytes,
        // Capacity exists to protect the disk. Deleting another locked record
        // to make room would turn the storage rule into weaker deletion
        // authorization, so automatic deletion is deliberately not default.
        bool allowAutomaticPermanentDeletionForCapacity = false)
    {
        // Both periods and the evidence cap must be strictly positive, while the three warning and
        // floor thresholds may be zero.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(retentionPeriod, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumEvidenceBytes, 0L);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(recycleBinRetentionPeriod, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfNegative(earlyWarningEvidenceBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(earlyWarningFreeDiskBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumFreeDiskBytes);

        // The warning must come before the cap: with a 5 GiB cap, a warning of 5 GiB or more
        // throws, while 4 GiB is accepted.
        if (earlyWarningEvidenceBytes >= maximumEvidenceBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(earlyWarningEvidenceBytes),
                earlyWarningEvidenceBytes,
                "The early-warning evidence threshold must be lower than the maximum evidence capacity.");
        }

        // The free-disk warning may equal the floor but not sit below it, so a 1 GiB warning with
        // a 1 GiB floor passes and a 0.5 GiB warning throws.
        if (earlyWarningFreeDiskBytes < minimumFreeDiskBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(earlyWarningFreeDiskBytes),
                earlyWarningFreeDiskBytes,
                "The early-warning disk threshold must not be lower than the disk safety floor.");
        }

        RetentionPeriod = retentionPeriod;
        MaximumEvidenceBytes = maximumEvidenceBytes;
        RecycleBinRetentionPeriod = recycleBinRetentionPeriod;
        EarlyWarningEvidenceBytes = earlyWarningEvidenceBytes;
        EarlyWarningFreeDiskBytes = earlyWarningFreeDiskBytes;
        MinimumFreeDiskBytes = minimumFreeDiskBytes;
        AllowAutomaticPermanentDeletionForCapacity = allowAutomaticPermanentDeletionForCapacity;
    }

    /// <summary>
    /// Shared instance built from the parameterless constructor, so it carries the defaults and
    /// leaves automatic capacity deletion off.
    /// </summary>
    public static StorageRetentionPolicy Default { get; } = new();

    public TimeSpan RetentionPeriod { get; }

    public long MaximumEvidenceBytes { get; }

    public TimeSpan RecycleBinRetentionPeriod { get; }

    public long EarlyWarningEvidenceBytes { get; }

    public long EarlyWarningFreeDiskBytes { get; }

    public long MinimumFreeDiskBytes { get; }

    public bool AllowAutomaticPermanentDeletionForCapacity { get; }
}
