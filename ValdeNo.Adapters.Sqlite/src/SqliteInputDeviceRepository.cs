/*
 * Two immutable records hold device and calibration data as plain strings, ints and longs, with
 * times kept as UTC tick counts.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using ValdeNo.Core;

namespace ValdeNo.Adapters.Sqlite;

/// <summary>
/// Fractional values such as gain and sensitivity are held as strings, not numbers.
/// </summary>
internal sealed record DeviceDocument(
    string EndpointId,
    string? ContainerId,
    string? HardwareId,
    string DisplayName,
    int Kind,
    int SampleRate,
    int Channels,
    int SampleFormat,
    string InputGainPercent,
    int BluetoothMode,
    int Enhancements,
    int RawCapture,
    long ObservedAtUtcTicks,
    string SensitivityInDbfs2,
    string Fingerprint);

/// <summary>
/// Every field except Status is nullable.
/// </summary>
internal sealed record CalibrationDocument(
    int Status,
    int? InvalidationReason,
    string? DeviceChainFingerprint,
    string? OffsetDecibels,
    long? EstablishedAtUtcTicks,
    string? Source,
    string? ProfileVersion,
    string? ReferenceLevelDecibels,
    string? Note);
