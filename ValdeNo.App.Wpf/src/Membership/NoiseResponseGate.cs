using System.IO;
using Lanlemex.Licensing;
using ValdeNo.App.Wpf.Services;
using ValdeNo.Application.Membership;

namespace ValdeNo.App.Wpf.Membership;

/// <summary>
/// The product's feature gate, fed by the licence gate: a verified paid licence or a verified
/// trial with uses left opens automatic recording, automatic sound response and extended
/// statistics for a short while; anything else, including a missing key directory, keeps them
/// closed. Each automatic sound response of a trial user spends one trial use.
/// </summary>
internal sealed class NoiseResponseGate : IProductFeatureGate, IProductFeatureUsage, IProductFeatureDenialReason
{
    internal const string ProductCode = "noise-monitor";
    internal const string MemberFeature = "noise-monitor.member";
    private static readonly TimeSpan GrantLifetime = TimeSpan.FromMinutes(30);
    private static readonly string[] GatedFeatures =
    [
        ProductFeatures.AutomaticRecording,
        ProductFeatures.SoundResponseAutomation,
        ProductFeatures.ExtendedStatistics,
    ];

    private readonly LanlemexLicenseGate? _license;
    private readonly MutableProductFeatureGate _features = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private volatile string _denial = "正在核对会员状态，请稍候。";
    private volatile bool _member;
    private DateTimeOffset _lastRefreshUtc = DateTimeOffset.MinValue;

    public NoiseResponseGate(MembershipBridgeClient bridge)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        var keysJson = TryReadProductionKeys();
        if (keysJson is null)
        {
            // Without the production key directory nothing can be verified, so nothing opens.
            _denial = "会员授权校验数据缺失，重新安装可恢复。";
            return;
        }

        _license = new LanlemexLicenseGate(
            ProductCode,
            MemberFeature,
            keysJson,
            bridge.SendRawAsync,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lanlemex",
                "license-watermark"));
    }

    /// <summary>The production key directory shipped with the program; this build ships none.</summary>
    internal static string ProductionKeysPath { get; } =
        Path.Combine(AppContext.BaseDirectory, "keys", "production.json");

    public async Task RefreshAsync()
    {
        if (_license is null)
        {
            _features.RevokeAll();
            return;
        }

        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            Apply(await _license.CheckAsync().ConfigureAwait(false));
        }
        catch (Exception exception)
        {
            _features.RevokeAll();
            _denial = "暂时没法核对会员状态，请稍后再试。";
            LanlemexUiLog.Write("会员授权", exception.Message);
        }
        finally
        {
            _lastRefreshUtc = DateTimeOffset.UtcNow;
            _refreshGate.Release();
        }
    }

    public bool Allows(string featureCode)
    {
        // A grant lapses on its own; a check after half its lifetime asks the licence gate again
        // in the background.
        if (_license is not null && DateTimeOffset.UtcNow - _lastRefreshUtc > GrantLifetime / 2 &&
            _refreshGate.CurrentCount > 0)
        {
            _lastRefreshUtc = DateTimeOffset.UtcNow;
            _ = RefreshAsync();
        }

        return _features.Allows(featureCode);
    }

    public string DescribeDenial(string featureCode) => _denial;

    public void OnUsed(string featureCode)
    {
        if (_license is null || _member)
        {
            return;
        }

        _ = SpendTrialUseAsync(featureCode);
    }

    private async Task SpendTrialUseAsync(string featureCode)
    {
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var key = featureCode + ":" + Guid.NewGuid().ToString("N");
            var result = await _license!.ReserveAsync([key]).ConfigureAwait(false);
            // A reservation that consumed nothing comes back blocked and closes the features.
            Apply(result);
        }
        catch (Exception exception)
        {
            _features.RevokeAll();
            LanlemexUiLog.Write("会员授权", exception.Message);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private void Apply(GateResult result)
    {
        _member = result.Member;
        if (result.Allowed)
        {
            _features.Replace(GatedFeatures, DateTimeOffset.UtcNow + GrantLifetime);
            _denial = string.Empty;
            return;
        }

        _features.RevokeAll();
        _denial = result.Message ?? "免费试用已用完，开通会员后可以继续使用。";
    }

    private static string? TryReadProductionKeys()
    {
        try
        {
            return File.Exists(ProductionKeysPath) ? File.ReadAllText(ProductionKeysPath) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LanlemexUiLog.Write("会员授权", exception.Message);
            return null;
        }
    }
}
