/*
 * Decides whether the product may run, either as a paid member or as a free-trial user, and
 * reserves or releases trial uses for a set of keys. Every verdict starts with CheckAsync: it
 * sends a check_use request and then an attest request through the injected send delegate. It
 * accepts an ES256 signed license, or falls back to a trial receipt bound to a fresh nonce and to
 * a hashed machine id. Both token kinds go through VerifyJws against trust roots that the
 * constructor loads once. The newest accepted server time is kept in a watermark file, which lets
 * a clock set far behind it be rejected.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanlemex.Licensing;

// License gate for paid members and free-trial users.
//
// A member carries a signed license from the account service; a trial user
// carries signed receipts. Every value is compared against the trust roots
// loaded from the production key directory, the JWS signature is the
// public-key boundary, and the clock is checked against the newest accepted
// server time.
public sealed class LanlemexLicenseGate
{
    /// <summary>
    /// These values must match the JWS header typ exactly, which keeps a trial receipt from passing
    /// as a license and the reverse.
    /// </summary>
    private const string LicenseType = "account-platform-license+jwt";
    private const string ReceiptType = "lanlemex-trial-receipt+jwt";
    /// <summary>
    /// Six hours in seconds (21600), used as the allowed clock skew in both directions.
    /// </summary>
    private const long ClockTolerance = 6 * 3600;

    // Customer-facing messages.
    private const string Purchase = "免费试用已用完，开通会员后可以继续使用。";
    private const string Clock = "电脑时间不对，请把时间调准后再试。";
    private const string Unknown = "暂时没法核对免费试用次数，请稍后再试。";
    private const string Offline = "暂时连不上会员服务，请检查网络后重试。";

    private readonly string _productCode;
    private readonly string _productId;
    private readonly string _memberFeature;
    /// <summary>
    /// Takes an operation name and a JSON request body; a null reply is treated as the service
    /// being unreachable.
    /// </summary>
    private readonly Func<string, JsonObject, Task<JsonNode?>> _send;
    /// <summary>
    /// Stays empty if the key directory has no usable ES256 key, and then every token fails
    /// verification.
    /// </summary>
    private readonly List<Trust> _trust = new();
    /// <summary>
    /// File holding the newest accepted server time in Unix seconds; see Watermark and
    /// NoteServerTime.
    /// </summary>
    private readonly string _watermarkPath;

    /// <summary>
    /// One trust root: the issuer and client id a token must name, the environment label, and its
    /// verification keys by kid.
    /// </summary>
    private sealed record Trust(
        string Issuer, string ClientId, string Environment,
        Dictionary<string, ECDsa> Keys);

    public LanlemexLicenseGate(string productCode, string memberFeature, string productionKeysJson,
        Func<string, JsonObject, Task<JsonNode?>> send, string watermarkPath)
    {
        _productCode = productCode;
        _memberFeature = memberFeature;
        _send = send;
        _watermarkPath = watermarkPath;

        // Only the production key directory fills the trust roots.
        var doc = JsonNode.Parse(productionKeysJson.TrimStart('\uFEFF'))!;
        // _productId is read from the same document, so within Load only the ProductCode
        // comparison can reject it.
        _productId = Text(doc, "ProductId");
        Load(doc, "Production");
    }

    public int TrustCount => _trust.Count;

    private void Load(JsonNode doc, string environment)
    {
        if (Text(doc, "ProductId") != _productId || Text(doc, "ProductCode") != _productCode) return;

        // Non-ES256 entries are skipped, and a later entry with the same kid replaces an earlier
        // one.
        var map = new Dictionary<string, ECDsa>();
        var keys = doc["Keys"]?.AsArray() ?? new JsonArray();
        foreach (var k in keys)
        {
            if (k is null || Text(k, "alg") != "ES256") continue;
            var ec = ECDsa.Create();
            ec.ImportFromPem(Text(k, "public_key_pem").AsSpan());
            map[Text(k, "kid")] = ec;
        }
        if (map.Count > 0)
            _trust.Add(new Trust(Text(doc, "Issuer"), Text(doc, "ClientId"), environment, map));
    }

    // ---- check ----

    public async Task<GateResult> CheckAsync()
    {
        // The trial receipt in this reply must echo cNonce, which ties it to this call rather than
        // to a replayed reply.
        var cNonce = Nonce();
        var reply = await _send("check_use", new JsonObject { ["nonce"] = cNonce }).ConfigureAwait(false);
        if (reply is null) return GateResult.Block("unavailable", Offline);

        // A second, separate nonce, so the device attestation signature covers a value distinct
        // from the check_use request.
        var proof = Nonce();

        // 1. paid membership: attest with the proof nonce, verify license fully
        string? memberProblem = null;
        var att = (await _send("attest", new JsonObject { ["nonce"] = proof }).ConfigureAwait(false))?["attestation"];
        if (att?["license"] is not null)
        {
            // On failure this returns a reason code, and only "clock" changes the fallback below;
            // the others simply drop through to the trial path.
            memberProblem = VerifyMember(att, proof, out long issued);
            if (memberProblem is null)
            {
                NoteServerTime(issued);
                return new GateResult(true, 0, Array.Empty<string>());
            }
        }

        // 2. trial: a member license that could not be verified is not
        //    entitled; fall back to the verified trial state.
        if (memberProblem == "clock") return GateResult.Block("unavailable", Clock);
        // Receipts name the hashed machine id as their subject, so without it no receipt can be
        // verified.
        var trialDevice = TrialDevice();
        if (trialDevice is null)
            return GateResult.Block("unavailable", "没能读到这台电脑的设备标识，请重启电脑后再试。");

        // Remaining uses are unknown until the receipt is verified.
        var trial = reply["state"]?["trial"];
        if (VerifyTrial(trial?["receipt"]?.GetValue<string>(), cNonce, trialDevice, null,
                out int remaining, out long issuedAt) is not null)
        {
            // When verification failed and no count was even offered, the reply is treated as an
            // outage or a server error, and the server's error text is shown when present.
            if (trial?["remaining"] is null)
            {
                if (memberProblem is not null)
                    return GateResult.Block("unavailable", "会员授权需要联网核验，请联网后在会员页刷新。");
                var srv = reply["error"]?.GetValue<string>();
                return GateResult.Block("unavailable", string.IsNullOrEmpty(srv) ? Offline : srv);
            }
            // A count that arrived without a valid receipt is not trusted.
            return GateResult.Block("unavailable", Unknown); // unverifiable: prompt to retry
        }
        // A receipt issued more than six hours after the local clock means the clock runs behind.
        if (Now() + ClockTolerance < issuedAt) return GateResult.Block("unavailable", Clock);
        NoteServerTime(issuedAt);

        if (remaining == 0)
            return GateResult.Block("purchase", Purchase);

        return new GateResult(false, remaining, Array.Empty<string>());
    }

    /// Reserve the given keys. An unverifiable reply mints no proof.
    public async Task<GateResult> ReserveAsync(IReadOnlyList<string> keys)
    {
        var result = await CheckAsync().ConfigureAwait(false);
        // Member path: the second attestation signs a digest of the keys instead of a random
        // nonce, so the proof cannot be reused for another key set.
        if (result.Member)
        {
            // The attestation nonce is bound to the exact key set.
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(string.Join("|", keys.OrderBy(k => k, StringComparer.Ordinal)))))
                .ToLowerInvariant().Substring(0, 32);
            // The keys are sorted ordinally and joined with "|", so ["b","a"] hashes "a|b".
            // Cutting the hex to 32 characters gives the same length as a Nonce.
            var memberAtt = (await _send("attest", new JsonObject { ["nonce"] = digest }).ConfigureAwait(false))?["attestation"];
            return result with
            {
                Keys = keys.ToArray(),
                Proof = memberAtt is null
                    ? null
                    : new JsonObject { ["attestation"] = memberAtt.DeepClone() }.ToJsonString(),
            };
        }
        // Trial path: an "unavailable" verdict is passed back unchanged, and nothing is consumed.
        if (result.Need == "unavailable") return result;

        var device = TrialDevice();
        if (device is null) return result;

        var consumed = new List<string>();
        var receipts = new JsonObject();
        int remaining = result.Remaining;
        foreach (var key in keys)
        {
            // Each key gets its own nonce, so each receipt proves the consumption of exactly that
            // key.
            var nonce = Nonce();
            var reply = await _send("consume_trial", new JsonObject { ["key"] = key, ["nonce"] = nonce })
                .ConfigureAwait(false);
            // The first failure stops the loop; keys consumed before it stay consumed and are
            // reported.
            if (reply is null || reply["ok"]?.GetValue<bool>() != true) break;
            if (VerifyTrial(reply["state"]?["trial"]?["receipt"]?.GetValue<string>(), nonce, device, key,
                    out int left, out long issuedAt) is not null) break;
            NoteServerTime(issuedAt);
            remaining = left;
            // The raw receipt is kept as proof; the node path is already known to exist because
            // VerifyTrial accepted it.
            receipts[key] = reply["state"]!["trial"]!["receipt"]!.GetValue<string>();
            consumed.Add(key);
        }
        // If CheckAsync had found uses left (empty Need) and none could be consumed, the result
        // becomes "unavailable". A "purchase" verdict is returned as it was.
        if (consumed.Count == 0)
            return result.Need.Length == 0 ? GateResult.Block("unavailable", Unknown) : result;

        // Remaining comes from the last verified receipt, and Keys lists only the consumed keys,
        // which may be fewer than were asked for.
        return new GateResult(false, remaining, consumed)
        {
            Proof = new JsonObject { ["receipts"] = receipts }.ToJsonString(),
        };
    }

    public async Task<bool> ReleaseAsync(string key)
    {
        var device = TrialDevice();
        if (device is null) return false;
        var nonce = Nonce();
        var reply = await _send("release_trial", new JsonObject { ["key"] = key, ["nonce"] = nonce })
            .ConfigureAwait(false);
        if (reply is null || reply["ok"]?.GetValue<bool>() != true) return false;
        // Success needs a receipt that is marked released, carries this key as its
        // idempotency_key, and echoes this call's nonce.
        return VerifyTrial(reply["state"]?["trial"]?["receipt"]?.GetValue<string>(), nonce, device, key,
            out _, out _, release: true) is null;
    }

    // ---- verification ----

    private string? VerifyMember(JsonNode att, string nonce, out long issued)
    {
        issued = 0;
        // A missing or non-string license makes VerifyJws return null, so the result is
        // "signature".
        var license = VerifyJws(att["license"]?.GetValue<string>(), LicenseType, out var trust);
        if (license is null || trust is null) return "signature";

        long iat = Long(license, "iat"), nbf = Long(license, "nbf"), exp = Long(license, "exp");
        long version = Long(license, "schema_version");
        // Perpetual only in schema 2, with is_perpetual a JSON true and no membership_until field;
        // schema 1 or a perpetual schema 2 are the only versions that pass below.
        bool perpetual = version == 2
                         && license["is_perpetual"]?.GetValueKind() == JsonValueKind.True
                         && license["membership_until"] is null;

        if (Text(license, "iss") != trust.Issuer
            || Text(license, "aud") != trust.ClientId
            || Text(license, "client_id") != trust.ClientId
            || Text(license, "environment") != trust.Environment
            || Text(license, "product_id") != _productId
            || license["key_id"] is null
            || (version != 1 && !perpetual)) return "product";

        // Missing timestamps read as -1 through Long, so an absent iat or out-of-order times fail
        // here.
        if (iat < 0 || nbf < iat || exp <= nbf) return "content";
        // Reject a clock that runs behind the newest accepted server time
        // (trial watermark) or the license's own issue time.
        long rollback = Now();
        // Example: watermark 1000000 and local time 970000; then 970000+21600=991600 is less than
        // 1000000, so the result is "clock".
        if (rollback + ClockTolerance < Watermark() || rollback + ClockTolerance < iat)
            return "clock";
        // The not-before bound gets the six-hour tolerance; expiry gets none.
        if (rollback < nbf - ClockTolerance || rollback >= exp) return "expired";
        // A time-limited license must not outlive its membership; a missing membership_until reads
        // as -1 and fails.
        if (!perpetual && Long(license, "membership_until") < exp) return "content";

        var features = license["active_features"];
        bool hasFeature = features is null ? true
            : features.AsArray().Any(x => x?.GetValue<string>() == _memberFeature);
        if (!hasFeature) return "feature";

        var pinned = att["devicePublicKey"]?.GetValue<string>();
        if (string.IsNullOrEmpty(pinned)) return "device";
        // Strips the PEM armor lines and whitespace, leaving the base64 body of the DER
        // SubjectPublicKeyInfo.
        var body = string.Concat(
            pinned.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("-----", StringComparison.Ordinal)));
        byte[] der;
        try { der = Convert.FromBase64String(body); }
        catch (FormatException) { return "device"; }
        // The DER key must hash to the license's pinned thumbprint, and the
        // attested installation must be the licensed one.
        var digest = System.Security.Cryptography.SHA256.HashData(der);
        // ToHexString gives upper-case hex, so the comparison with the license thumbprint ignores
        // case.
        if (!string.Equals(Convert.ToHexString(digest), Text(license, "device_public_key_thumbprint"),
                StringComparison.OrdinalIgnoreCase)) return "device";
        if (Text(att, "installationId") != Text(license, "installation_id")) return "device";

        using var device = ECDsa.Create();
        try
        {
            device.ImportSubjectPublicKeyInfo(der, out _);
            var sigBytes = Convert.FromBase64String(att["signature"]?.GetValue<string>() ?? "");
            // The device must have signed this exact string with the pinned key; the nonce is the
            // per-call proof value or the key digest.
            var bytes = System.Text.Encoding.UTF8.GetBytes(
                $"lanlemex-attest-v1|{_productCode}|{nonce}");
            // P1363 format is raw r||s, which is 64 bytes for a P-256 key.
            if (!device.VerifyData(bytes, sigBytes,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return "device"; // possession of the pinned key failed
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException)
        { return "device"; }
        // iat is handed to the caller only after every check passes, so only verified times move
        // the watermark.
        issued = iat;
        return null;
    }

    private string? VerifyTrial(string? receipt, string nonce, string device, string? consumeKey,
        out int remaining, out long issued, bool release = false)
    {
        remaining = 0;
        issued = 0;
        var claims = VerifyJws(receipt, ReceiptType, out var trust);
        if (claims is null || trust is null) return "signature";

        long iat = Long(claims, "iat"), exp = Long(claims, "exp");
        // Unlike licenses, receipts get six hours of grace past exp.
        if (iat < 0 || exp <= iat || Now() >= exp + ClockTolerance) return "expired";
        if (Text(claims, "iss") != trust.Issuer || Text(claims, "aud") != _productCode
            || Text(claims, "environment") != trust.Environment
            || Text(claims, "product_id") != _productId
            || Text(claims, "nonce") != nonce || Text(claims, "sub") != device) return "mismatch";
        bool consumed = claims["consumed"]?.GetValueKind() == JsonValueKind.True;
        bool released = claims["released"]?.GetValueKind() == JsonValueKind.True;
        // With release set, the receipt must be released for this key. With no key (a state check)
        // it must be neither consumed nor released. With a key, it must be consumed for that key
        // and not released.
        bool keyMatches = release
            ? released && Text(claims, "idempotency_key") == consumeKey
            : consumeKey is null
                ? !consumed && !released
                : consumed && !released && Text(claims, "idempotency_key") == consumeKey;
        if (!keyMatches || claims["remaining"] is null) return "mismatch"; // absent count is never 0
        // The cast is safe in meaning only because an absent count was rejected above; a present
        // value outside int range is not checked.
        remaining = (int)Long(claims, "remaining");
        issued = iat;
        return null;
    }

    private JsonNode? VerifyJws(string? token, string typ, out Trust? usedTrust)
    {
        usedTrust = null;
        // Tokens over 64 KiB, or with an empty segment, are rejected before any parsing.
        if (string.IsNullOrEmpty(token) || token.Length > 64 * 1024) return null;
        var parts = token.Split('.');
        if (parts.Length != 3 || parts.Any(p => p.Length == 0)) return null;
        try
        {
            var header = JsonNode.Parse(Decode(parts[0]));
            if (header is null || Text(header, "alg") != "ES256" || Text(header, "typ") != typ) return null;
            var kid = Text(header, "kid");
            // The kid is looked up across all trust roots, and the first root holding it decides
            // the issuer and environment the claims must match.
            var t = _trust.FirstOrDefault(x => x.Keys.ContainsKey(kid));
            if (t is null) return null;
            // The signature covers the ASCII header.payload text exactly as received, before
            // decoding.
            var ok = t.Keys[kid].VerifyData(
                System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]),
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (!ok) return null;
            // The payload is parsed only after the signature checks out, and it must be a JSON
            // object.
            var node = JsonNode.Parse(Decode(parts[1]));
            if (node is not JsonObject) return null;
            usedTrust = t;
            return node;
        }
        catch (Exception e) when (e is FormatException or JsonException or System.Security.Cryptography.CryptographicException
            or InvalidOperationException)
        { return null; }
    }

    // Device id: SHA-256 of the machine GUID (or the local device-id file),
    // lower-cased hex.
    private string? TrialDevice()
    {
        // Read from the machine-wide registry key; a missing value or a non-string value gives
        // null.
        string? raw = Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        if (string.IsNullOrWhiteSpace(raw))
        {
            // Fallback when MachineGuid is unreadable.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lanlemex", "device-id");
            try { raw = File.ReadAllText(path).Trim(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
            // A fallback id shorter than 16 characters is refused, so there is no device.
            if (raw.Length < 16) return null;
        }
        // The product code is mixed in, so the same machine gives a different subject for each
        // product; the result is 64 lower-case hex characters.
        var canonical = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("lanlemex-trial|" + _productCode + "|" + raw.Trim().ToLowerInvariant())));
        return canonical.ToLowerInvariant();
    }

    // ---- anti-rollback state ----

    private long Watermark()
    {
        // A missing, unreadable or malformed file reads as 0, which turns the rollback check off.
        try { return long.Parse(File.ReadAllText(_watermarkPath).Trim(), System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or FormatException or OverflowException) { return 0; }
    }

    private void NoteServerTime(long t)
    {
        // The watermark only moves forward, and a time more than six hours ahead of the local
        // clock is ignored.
        if (t <= Watermark() || t > Now() + ClockTolerance) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_watermarkPath)!);
            // Write failures are swallowed; the gate then runs with the older watermark.
            File.WriteAllText(_watermarkPath, t.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// 16 random bytes as 32 lower-case hex characters.
    /// </summary>
    private static string Nonce() => Convert.ToHexString(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static byte[] Decode(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Base64url to base64: the length is padded to a multiple of four, so a 6-character
        // segment gets two "=".
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }

    /// <summary>
    /// An absent or non-string value becomes "", so it fails comparisons against real values.
    /// </summary>
    private static string Text(JsonNode n, string k) =>
        (n[k] as JsonValue)?.TryGetValue<string>(out var v) == true ? v! : "";
    /// <summary>
    /// An absent or non-integer value becomes -1, which the range checks in both verifiers reject.
    /// </summary>
    private static long Long(JsonNode n, string k) =>
        (n[k] as JsonValue)?.TryGetValue<long>(out var v) == true ? v : -1;
}
