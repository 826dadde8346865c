using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValdeNo.App.Wpf.Services;

namespace ValdeNo.App.Wpf.Membership;

/// <summary>
/// The program's one channel to the account and billing service: sign-in, plans, payment and the
/// licence/trial requests of the licence gate all go through it, one request at a time.
/// </summary>
internal sealed class MembershipBridgeClient : IDisposable
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly IMembershipService _service;
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    private MembershipSnapshot? _last;
    private int _disposed;

    internal MembershipBridgeClient(IMembershipService service, string bridgePath)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentException.ThrowIfNullOrWhiteSpace(bridgePath);
        _service = service;
        BridgePath = bridgePath;
    }

    /// <summary>
    /// The real account service cannot be had in this build; the stand-in in stubs/ answers
    /// unpaid and refuses every licence.
    /// </summary>
    public static MembershipBridgeClient Shared { get; } = new(
        new MembershipServiceStandIn(),
        Path.Combine(AppContext.BaseDirectory, "membership", "membership-login.mjs"));

    /// <summary>Where the membership component is installed; the update check names it.</summary>
    public string BridgePath { get; }

    /// <summary>The last snapshot any caller received, or null before the first reply.</summary>
    public MembershipSnapshot? Last => Volatile.Read(ref _last);

    public async Task<MembershipSnapshot> SendAsync(string command, object? payload = null)
    {
        var payloadNode = payload is null
            ? new JsonObject()
            : JsonSerializer.SerializeToNode(payload) as JsonObject ?? new JsonObject();
        var line = await SendLineAsync(command, payloadNode).ConfigureAwait(false);
        var snapshot = line is null ? MembershipSnapshot.Missing() : MembershipSnapshot.Parse(line);
        Volatile.Write(ref _last, snapshot);
        return snapshot;
    }

    /// <summary>The licence gate's form: the raw reply, or null when the service gave none.</summary>
    public async Task<JsonNode?> SendRawAsync(string command, JsonObject payload)
    {
        var line = await SendLineAsync(command, payload).ConfigureAwait(false);
        if (line is null)
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(line);
        }
        catch (JsonException exception)
        {
            LanlemexUiLog.Write("会员组件", "回复不是合法 JSON：" + exception.Message);
            return null;
        }
    }

    private async Task<string?> SendLineAsync(string command, JsonObject payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var request = new JsonObject
        {
            ["command"] = command,
            ["payload"] = payload.DeepClone()
        }.ToJsonString();

        await _requestGate.WaitAsync().ConfigureAwait(false);
        try
        {
            using var timeout = new CancellationTokenSource(RequestTimeout);
            return await _service.SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            LanlemexUiLog.Write("会员组件", "请求超时：" + command);
            return null;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            LanlemexUiLog.Write("会员组件", "请求失败：" + command + "：" + exception.Message);
            return null;
        }
        finally
        {
            _requestGate.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _service.Dispose();
    }
}
