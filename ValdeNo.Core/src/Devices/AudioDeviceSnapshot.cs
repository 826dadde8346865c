/*
 * Describes a captured input device and its settings, and derives a stable SHA-256 fingerprint
 * from them. The constructor checks every argument before any property is set. It then stores the
 * values in get-only properties. Fingerprint hashes those properties in a fixed order with
 * length-prefixed encoding. ObservedAtUtc is left out of the hash, so two observations of the same
 * chain give equal fingerprints. Parse rebuilds a fingerprint from stored text in the same
 * uppercase form that From produces.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Primitives;

namespace ValdeNo.Core.Devices;

public sealed record AudioDeviceSnapshot
{
    public AudioDeviceSnapshot(
        string endpointId,
        string? containerId,
        string? hardwareId,
        string displayName,
        AudioDeviceKind kind,
        AudioFormat format,
        decimal? inputGainPercent,
        BluetoothAudioMode bluetoothMode,
        DeviceProcessingState enhancements,
        RawCaptureState rawCapture,
        DateTimeOffset observedAtUtc,
        double? sensitivityInDbfs2 = null)
    {
        // Enum.IsDefined rejects values cast from integers outside the declared members, so an
        // unknown kind or state never reaches the hash.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown device kind.");
        }

        if (!Enum.IsDefined(bluetoothMode))
        {
            throw new ArgumentOutOfRangeException(nameof(bluetoothMode), bluetoothMode, "Unknown Bluetooth mode.");
        }

        if (!Enum.IsDefined(enhancements))
        {
            throw new ArgumentOutOfRangeException(nameof(enhancements), enhancements, "Unknown enhancement state.");
        }

        if (!Enum.IsDefined(rawCapture))
        {
            throw new ArgumentOutOfRangeException(nameof(rawCapture), rawCapture, "Unknown RAW capture state.");
        }

        // A null gain does not match the pattern and is stored as null. 0 and 100 are accepted,
        // while 100.5 throws.
        if (inputGainPercent is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(inputGainPercent),
                inputGainPercent,
                "Input gain must be a percentage from 0 through 100.");
        }

        // Only a present sensitivity is checked; null is stored unchanged.
        if (sensitivityInDbfs2 is { } sensitivity)
        {
            DomainGuard.Finite(sensitivity, nameof(sensitivityInDbfs2));
        }

        ArgumentNullException.ThrowIfNull(format);

        EndpointId = DomainGuard.Required(endpointId, nameof(endpointId));
        ContainerId = DomainGuard.Optional(containerId);
        HardwareId = DomainGuard.Optional(hardwareId);
        DisplayName = DomainGuard.Required(displayName, nameof(displayName));
        Kind = kind;
        Format = format;
        InputGainPercent = inputGainPercent;
        BluetoothMode = bluetoothMode;
        Enhancements = enhancements;
        RawCapture = rawCapture;
        ObservedAtUtc = DomainGuard.Utc(observedAtUtc, nameof(observedAtUtc));
        SensitivityInDbfs2 = sensitivityInDbfs2;
    }

    public string EndpointId { get; }

    public string? ContainerId { get; }

    public string? HardwareId { get; }

    public string DisplayName { get; }

    public AudioDeviceKind Kind { get; }

    public AudioFormat Format { get; }

    public decimal? InputGainPercent { get; }

    public BluetoothAudioMode BluetoothMode { get; }

    public DeviceProcessingState Enhancements { get; }

    public RawCaptureState RawCapture { get; }

    public DateTimeOffset ObservedAtUtc { get; }

    public double? SensitivityInDbfs2 { get; }

    /// <summary>
    /// A new hash is computed on every read, so a caller that needs the value repeatedly can keep
    /// the returned instance.
    /// </summary>
    public DeviceChainFingerprint Fingerprint => DeviceChainFingerprint.From(this);
}

public sealed record DeviceChainFingerprint
{
    /// <summary>
    /// A 32-byte SHA-256 digest written as hex takes two characters per byte.
    /// </summary>
    const int Sha256HexLength = 64;

    /// <summary>
    /// The constructor is private, so instances come only from From or Parse.
    /// </summary>
    DeviceChainFingerprint(string value) => Value = value;

    public string Value { get; }

    public static DeviceChainFingerprint From(AudioDeviceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The leading tag and the field order are part of the hash input. Reordering fields or
        // changing any encoding changes every fingerprint.
        AppendString(hash, "valdeno/device-chain/v1");
        AppendString(hash, snapshot.EndpointId);
        AppendString(hash, snapshot.ContainerId);
        AppendString(hash, snapshot.HardwareId);
        AppendString(hash, snapshot.DisplayName);
        AppendInt32(hash, (int)snapshot.Kind);
        AppendInt32(hash, snapshot.Format.SampleRate);
        AppendInt32(hash, snapshot.Format.Channels);
        AppendInt32(hash, (int)snapshot.Format.SampleFormat);
        AppendNullableDecimal(hash, snapshot.InputGainPercent);
        AppendInt32(hash, (int)snapshot.BluetoothMode);
        AppendInt32(hash, (int)snapshot.Enhancements);
        AppendInt32(hash, (int)snapshot.RawCapture);
        AppendNullableDouble(hash, snapshot.SensitivityInDbfs2);

        return new(Convert.ToHexString(hash.GetHashAndReset()));
    }

    public static DeviceChainFingerprint Parse(string value)
    {
        // Convert.ToHexString writes uppercase, so trimming and upper-casing let lowercase or
        // padded input equal a computed fingerprint under record equality.
        var normalized = (value ?? throw new ArgumentNullException(nameof(value))).Trim().ToUpperInvariant();

        if (normalized.Length != Sha256HexLength)
        {
            throw new ArgumentException("A device-chain fingerprint must be a 64-character SHA-256 hexadecimal value.", nameof(value));
        }

        // FromHexString throws FormatException on a non-hex character such as 'G'. That exception
        // is rewrapped so callers see only ArgumentException.
        try
        {
            if (Convert.FromHexString(normalized).Length != 32)
            {
                throw new ArgumentException("A device-chain fingerprint must be a SHA-256 value.", nameof(value));
            }
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("A device-chain fingerprint must be hexadecimal.", nameof(value), exception);
        }

        return new(normalized);
    }

    public override string ToString() => Value;

    /// <summary>
    /// G29 drops trailing zeros from a decimal, so 50m and 50.00m hash alike. The invariant culture
    /// keeps the separator as '.' on any locale.
    /// </summary>
    static void AppendNullableDecimal(IncrementalHash hash, decimal? value) =>
        AppendString(hash, value?.ToString("G29", CultureInfo.InvariantCulture));

    static void AppendNullableDouble(IncrementalHash hash, double? value)
    {
        if (value is not { } concrete)
        {
            AppendString(hash, null);
            return;
        }

        // -0.0 compares equal to 0, so this maps negative zero to positive zero. Otherwise "R"
        // would write "-0" and change the fingerprint for the same reading.
        var normalized = concrete == 0 ? 0 : concrete;
        AppendString(hash, normalized.ToString("R", CultureInfo.InvariantCulture));
    }

    static void AppendInt32(IncrementalHash hash, int value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(int)];
        // A fixed byte order keeps the hash input the same on every machine.
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        hash.AppendData(buffer);
    }

    /// <summary>
    /// A null string is written as length -1 and an empty one as 0, so the two differ. The length
    /// prefix also keeps ("ab", "c") from hashing like ("a", "bc").
    /// </summary>
    static void AppendString(IncrementalHash hash, string? value)
    {
        if (value is null)
        {
            AppendInt32(hash, -1);
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        AppendInt32(hash, bytes.Length);
        hash.AppendData(bytes);
    }
}
