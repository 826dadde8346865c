/*
 * Converts sound-response rule revisions and playback assets between domain objects and storage
 * records, all through one shared set of JSON options. Creating a rule revision serialises its
 * trigger and action and hashes them together with the other immutable fields. Writing a record
 * stores that same serialised text. Reading a record recomputes the hash over the stored text and
 * refuses a mismatch. Asset records hold enums as ints, and reading them back returns null instead
 * of throwing when a value or the generated-noise data cannot form an asset.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Application.SoundResponse.Persistence;

/// <summary>
/// Maps rule revisions and playback-library assets to and from their stored records. Trigger and
/// action definitions are stored as JSON with enums as numbers; the canonical payload SHA-256
/// covers every immutable rule field.
/// </summary>
public static class SoundResponseConfigurationCodec
{
    /// <summary>
    /// The converter is registered here so that `Serialize` and both `Deserialize` calls handle
    /// set-typed properties the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General)
    {
        Converters = { new ReadOnlySetConverterFactory() }
    };

    public static SoundResponseRuleRevision CreateRuleRevision(
        Guid ruleId,
        int revision,
        string name,
        bool enabled,
        int priority,
        string triggerPolicyVersion,
        SoundResponseTriggerDefinition trigger,
        SoundResponseActionDefinition action,
        DateTimeOffset effectiveFromUtc,
        bool isDeleted = false)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        ArgumentNullException.ThrowIfNull(action);
        // The hash covers the JSON text that `ToRecord` later stores, so `FromRecord` can verify
        // it only while `Serialize` produces the same text for the same definition. The effective
        // time is not part of the hash.
        var hash = ComputePayloadSha256(
            ruleId, revision, name, enabled, priority, triggerPolicyVersion,
            Serialize(trigger), Serialize(action), isDeleted);
        var rule = new SoundResponseRuleRevision(
            ruleId, revision, name, enabled, priority, triggerPolicyVersion, trigger, action,
            effectiveFromUtc.ToUniversalTime(), hash, isDeleted);
        // Validation runs on the assembled revision, so an invalid definition still costs the
        // serialisation and hashing first.
        rule.Validate();
        return rule;
    }

    public static SoundResponseRuleRevisionRecord ToRecord(
        SoundResponseRuleRevision revision,
        DateTimeOffset createdAtUtc,
        Guid? checkedCurrentStateExclusivityGroupId = null)
    {
        ArgumentNullException.ThrowIfNull(revision);
        revision.Validate();
        var record = new SoundResponseRuleRevisionRecord(
            revision.RuleId,
            revision.Revision,
            revision.Name,
            revision.Enabled,
            revision.Priority,
            revision.TriggerPolicyVersion,
            Serialize(revision.Trigger),
            Serialize(revision.Action),
            (SoundResponsePersistedMonitoringPolicy)revision.Action.MonitoringPolicy,
            createdAtUtc.ToUniversalTime(),
            revision.EffectiveFromUtc,
            null,
            revision.CanonicalPayloadSha256,
            revision.IsDeleted);
        record.Validate();
        return record;
    }

    /// <summary>
    /// The stored hash must match the decoded payload, so a record altered outside this codec is
    /// rejected rather than run.
    /// </summary>
    public static SoundResponseRuleRevision FromRecord(SoundResponseRuleRevisionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.Validate();
        var trigger = JsonSerializer.Deserialize<SoundResponseTriggerDefinition>(record.TriggerDefinitionJson, JsonOptions)
            ?? throw new InvalidDataException("A stored rule revision has no trigger definition.");
        var action = JsonSerializer.Deserialize<SoundResponseActionDefinition>(record.ResponseActionJson, JsonOptions)
            ?? throw new InvalidDataException("A stored rule revision has no response action.");
        // The hash is recomputed over the stored JSON strings rather than over re-serialised
        // objects. Any textual edit, even whitespace, therefore fails the check.
        var expected = ComputePayloadSha256(
            record.RuleId, record.Revision, record.Name, record.Enabled, record.Priority,
            record.TriggerPolicyVersion, record.TriggerDefinitionJson, record.ResponseActionJson,
            record.IsDeleted);
        // The comparison ignores case, so a stored hash in uppercase hex still matches the
        // lowercase hex computed here.
        if (!string.Equals(expected, record.CanonicalPayloadSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A stored rule revision does not match its canonical payload hash.");
        var revision = new SoundResponseRuleRevision(
            record.RuleId, record.Revision, record.Name, record.Enabled, record.Priority,
            record.TriggerPolicyVersion, trigger, action, record.EffectiveFromUtc,
            record.CanonicalPayloadSha256, record.IsDeleted);
        revision.Validate();
        return revision;
    }

    public static SoundResponseAssetRecord ToRecord(SoundResponseAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var generated = asset.GeneratedDefinition;
        var record = new SoundResponseAssetRecord(
            asset.AssetId,
            asset.Revision,
            asset.DisplayName,
            (int)asset.StorageMode,
            asset.Location,
            asset.Sha256,
            asset.SizeBytes,
            (int)asset.ContainerFormat,
            (int)asset.SampleFormat,
            asset.SampleRate,
            asset.Channels,
            asset.Duration.Ticks,
            asset.AddedAtUtc,
            (int)asset.ValidationState,
            generated?.Kind,
            generated?.AlgorithmRevision,
            generated?.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            generated?.Fingerprint);
        record.Validate();
        return record;
    }

    /// <summary>
    /// Returns null for records no asset can represent: opaque legacy entries and unknown enum
    /// values.
    /// </summary>
    public static SoundResponseAsset? FromRecord(SoundResponseAssetRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // These casts never fail. Undefined values, for example a storage mode of 99, are caught
        // by the `Enum.IsDefined` check below and yield null.
        var storageMode = (SoundResponseAssetStorageMode)record.StorageMode;
        var containerFormat = (SoundResponseAssetContainerFormat)record.ContainerFormat;
        var sampleFormat = (SoundResponseAssetSampleFormat)record.SampleFormat;
        var validationState = (SoundResponseAssetValidationState)record.ValidationState;
        if (!Enum.IsDefined(storageMode) || !Enum.IsDefined(containerFormat) ||
            !Enum.IsDefined(sampleFormat) || !Enum.IsDefined(validationState))
            return null;
        SoundResponseGeneratedNoiseDefinition? generated = null;
        if (storageMode == SoundResponseAssetStorageMode.Generated)
        {
            // `NumberStyles.None` accepts digits only, with no sign, whitespace or separators,
            // matching the invariant-culture text `ToRecord` writes. A missing or malformed seed
            // yields null.
            if (record.GeneratedKind is null || record.GeneratedAlgorithmRevision is null ||
                !ulong.TryParse(record.GeneratedSeed, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var seed))
                return null;
            generated = new SoundResponseGeneratedNoiseDefinition(
                record.GeneratedKind, record.GeneratedAlgorithmRevision, seed, record.SampleRate, record.Channels);
        }
        // `ArgumentNullException` and `ArgumentOutOfRangeException` derive from
        // `ArgumentException`, so constructor rejections of both kinds also become null.
        try
        {
            return new SoundResponseAsset(
                record.AssetId, record.Revision, record.DisplayName, storageMode, record.Location,
                record.Sha256, record.SizeBytes, containerFormat, sampleFormat, record.SampleRate,
                record.Channels, TimeSpan.FromTicks(record.DurationTicks), record.AddedAtUtc,
                validationState, generated);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// System.Text.Json cannot create an IReadOnlySet; the definitions' set properties are read
    /// back as HashSet instances, which the definitions copy into their own immutable sets.
    /// </summary>
    private sealed class ReadOnlySetConverterFactory : System.Text.Json.Serialization.JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) =>
            typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(IReadOnlySet<>);

        public override System.Text.Json.Serialization.JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (System.Text.Json.Serialization.JsonConverter)Activator.CreateInstance(
                typeof(ReadOnlySetConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;
    }

    private sealed class ReadOnlySetConverter<T> : System.Text.Json.Serialization.JsonConverter<IReadOnlySet<T>>
    {
        /// <summary>
        /// A JSON null deserialises to a null set here.
        /// </summary>
        public override IReadOnlySet<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            JsonSerializer.Deserialize<HashSet<T>>(ref reader, options);

        public override void Write(Utf8JsonWriter writer, IReadOnlySet<T> value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value.ToArray(), options);
    }

    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);

    private static string ComputePayloadSha256(
        Guid ruleId, int revision, string name, bool enabled, int priority,
        string triggerPolicyVersion, string triggerJson, string actionJson, bool isDeleted)
    {
        // The trigger and action JSON are embedded as escaped strings inside a nine-element JSON
        // array. Field order is therefore part of the hash.
        var payload = JsonSerializer.Serialize(new object[]
        {
            ruleId, revision, name, enabled, priority, triggerPolicyVersion, triggerJson, actionJson, isDeleted
        }, JsonOptions);
        // The result is lowercase hex of the SHA-256 over the array's UTF-8 bytes.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }
}
