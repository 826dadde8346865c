/*
 * Defines immutable condition records for sound-response automation: semantic stability criteria,
 * fast DSP event conditions, user-defined dBA thresholds, ordered two-condition sequences and
 * weekly local-time schedules. Each record has a Validate method that throws on bad settings.
 * Input collections are converted to immutable sets or dictionaries during construction. The
 * schedule maps a UTC instant to local time through a system time-zone lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace ValdeNo.Core.SoundResponse;

/// <summary>
/// Temporal stability criterion for a Fast-DSP or DBA evidence input.
/// </summary>
public sealed record SoundResponseSemanticStability(SoundResponseSemanticStabilityMode Mode, int RequiredWindows = 1, TimeSpan? Window = null)
{
    /// <summary>
    /// Validates the stability settings.
    /// Throws <see cref="ArgumentOutOfRangeException"/> for invalid counts/durations and
    /// <see cref="ArgumentException"/> for inappropriate mode pairings.
    /// </summary>
    public void Validate()
    {
        // A null Window compares as false against zero, so null passes this check and is judged by
        // the mode rules below.
        if (!Enum.IsDefined(Mode) || RequiredWindows < 1 || Window < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(RequiredWindows));
        }

        // Single-window mode accepts only the defaults: exactly one window and no Window duration.
        if (Mode == SoundResponseSemanticStabilityMode.SingleWindow && (RequiredWindows != 1 || Window is not null))
        {
            throw new ArgumentException("A single semantic window cannot carry aggregation settings.");
        }

        // The negated lifted comparison is true for null as well as zero or negative, so
        // multi-window modes need a non-null positive Window; for example, three windows over 5
        // seconds passes, while a null Window fails.
        if (Mode != SoundResponseSemanticStabilityMode.SingleWindow && (RequiredWindows < 2 || !(Window > TimeSpan.Zero)))
        {
            throw new ArgumentException("Multi-window semantic stability requires a bounded positive window and at least two windows.");
        }
    }
}

/// <summary>
/// Fast event/detector condition using case-sensitive fact identities.
/// </summary>
public sealed record SoundResponseFastDspCondition
{
    public SoundResponseFastDspCondition(
        IReadOnlySet<SoundResponseFastEventKind> eventKinds,
        string? detectorKind = null,
        IReadOnlyDictionary<string, string>? requiredParameters = null)
    {
        EventKinds = (eventKinds ?? throw new ArgumentNullException(nameof(eventKinds))).ToImmutableHashSet();
        DetectorKind = detectorKind;
        // A null parameter map becomes empty, and the ordinal comparer keeps keys case-sensitive,
        // so "Gain" and "gain" are different keys.
        RequiredParameters = (requiredParameters ?? new Dictionary<string, string>()).ToImmutableDictionary(StringComparer.Ordinal);
    }

    public IReadOnlySet<SoundResponseFastEventKind> EventKinds { get; }

    public string? DetectorKind { get; }

    public IReadOnlyDictionary<string, string> RequiredParameters { get; }

    /// <summary>
    /// Both Frozen properties return the same instances as EventKinds and RequiredParameters.
    /// </summary>
    public IReadOnlySet<SoundResponseFastEventKind> FrozenEventKinds => EventKinds;

    public IReadOnlyDictionary<string, string> FrozenRequiredParameters => RequiredParameters;

    public void Validate()
    {
        // Because && binds tighter than ||, the detector clause applies only when DetectorKind is
        // non-null: a null detector is allowed but a blank one is not.
        if (FrozenEventKinds.Count == 0 || FrozenEventKinds.Any(kind => !Enum.IsDefined(kind)) ||
            DetectorKind is { } detector && string.IsNullOrWhiteSpace(detector) ||
            FrozenRequiredParameters.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)))
        {
            throw new ArgumentException("A fast-DSP condition must freeze meaningful detector facts.");
        }
    }
}

/// <summary>
/// Contract-bound user-defined dBA threshold, separated from measured standards.
/// The release threshold is always supplied and cannot be inferred.
/// </summary>
public sealed record SoundResponseUserDefinedDbaCondition(
    double MinimumCenterEstimateDba,
    TimeSpan MinimumDuration,
    double ReleaseHysteresisDba,
    TimeSpan ReleaseDuration)
{
    /// <summary>
    /// For example, a minimum of 70 dBA with 5 dB of hysteresis releases at 65 dBA, and zero
    /// hysteresis makes the enter and release levels equal.
    /// </summary>
    public double ReleaseCenterEstimateDba => MinimumCenterEstimateDba - ReleaseHysteresisDba;

    public void Validate()
    {
        // double.IsFinite rejects NaN and both infinities, and both durations must be strictly
        // positive.
        if (!double.IsFinite(MinimumCenterEstimateDba) || MinimumDuration <= TimeSpan.Zero ||
            !double.IsFinite(ReleaseHysteresisDba) || ReleaseHysteresisDba < 0 || ReleaseDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(MinimumCenterEstimateDba),
                "A user-defined dBA condition requires a finite centre estimate, positive enter/release durations, and non-negative release hysteresis.");
        }
    }
}

/// <summary>Ordered two-condition proof with no implicit recurrence or silence inference.</summary>
public sealed record SoundResponseSequenceCondition(string FirstConditionId, string SecondConditionId, TimeSpan Window)
{
    public void Validate()
    {
        // The two condition ids are never compared, so the same id in both places passes.
        if (string.IsNullOrWhiteSpace(FirstConditionId) || string.IsNullOrWhiteSpace(SecondConditionId) || Window <= TimeSpan.Zero)
        {
            throw new ArgumentException("A sequence requires two condition identities and a positive bounded window.");
        }
    }
}

/// <summary>
/// Local-time schedule as a pure function of a supplied UTC instant and a frozen Windows time-zone identifier.
/// </summary>
public sealed record SoundResponseTimeSchedule
{
    public IReadOnlySet<DayOfWeek> Days { get; }
    public TimeOnly Start { get; }
    public TimeOnly End { get; }
    public string WindowsTimeZoneId { get; }

    /// <summary>
    /// The time-zone id is stored without checking here, and Validate performs the lookup; a null
    /// Days throws immediately.
    /// </summary>
    public SoundResponseTimeSchedule(IReadOnlySet<DayOfWeek> Days, TimeOnly Start, TimeOnly End, string WindowsTimeZoneId)
    {
        ArgumentNullException.ThrowIfNull(Days);
        this.Days = Days.ToImmutableHashSet();
        this.Start = Start;
        this.End = End;
        this.WindowsTimeZoneId = WindowsTimeZoneId;
    }

    public bool IsActive(DateTimeOffset utcNow)
    {
        if (Days is null || Days.Count == 0) return false;
        // FindSystemTimeZoneById throws for an unknown id, so Validate should run before this.
        // ConvertTime applies the zone's offset in effect at that instant, including daylight
        // saving.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(utcNow, TimeZoneInfo.FindSystemTimeZoneById(WindowsTimeZoneId));
        TimeOnly localTime = TimeOnly.FromDateTime(local.DateTime);
        // Equal Start and End values make the whole of each listed day active.
        if (Start == End) return Days.Contains(local.DayOfWeek);
        // With Start 08:00 and End 17:00, 16:59 is active and 17:00 is not, because End is
        // exclusive.
        if (Start < End) return Days.Contains(local.DayOfWeek) && localTime >= Start && localTime < End;

        // Midnight-wrap: the same-day daytime portion belongs to its day; the overnight portion is assigned
        // to the schedule day that opened it, preventing windows from moving between local days.
        if (localTime >= Start) return Days.Contains(local.DayOfWeek);
        // With Start 22:00, End 06:00 and Days {Friday}, Saturday 03:00 checks Friday and is
        // active, but Friday 03:00 checks Thursday and is not.
        if (localTime < End) return Days.Contains(local.AddDays(-1).DayOfWeek);
        return false;
    }

    public void Validate()
    {
        if (Days is null || Days.Count == 0 || Days.Any(day => !Enum.IsDefined(day)) || string.IsNullOrWhiteSpace(WindowsTimeZoneId))
        {
            throw new ArgumentException("A schedule requires valid days.", nameof(Days));
        }

        // Lookup failures are rethrown as ArgumentException, with the original exception kept as
        // the inner exception.
        try { TimeZoneInfo.FindSystemTimeZoneById(WindowsTimeZoneId); }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            throw new ArgumentException("The frozen Windows time-zone ID is unknown or invalid.", nameof(WindowsTimeZoneId), exception);
        }
    }
}
