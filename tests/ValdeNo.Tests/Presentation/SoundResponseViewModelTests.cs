/*
 * Tests of the sound-response page and its asset seeding, each run against a real SQLite rule
 * store in its own temporary directory. The page view model gets a session stub that is never
 * armed and does nothing, and a device port that reports a single speaker. One test opens the
 * editor for a new rule, fills it in and saves it, then checks the stored rule against that
 * speaker. Another checks that identities placed on the page become the new rule's playback
 * library. A third seeds a copy of the shipped initial pack whose manifest lists a file that does
 * not exist.
 */
using System.Text.Json.Nodes;
using ValdeNo.Adapters.Sqlite;
using ValdeNo.App.Wpf.SoundResponse;
using ValdeNo.Application.SoundResponse;
using ValdeNo.Application.SoundResponseAssets;
using ValdeNo.Core.SoundResponse;
using ValdeNo.Presentation.ViewModels;

namespace ValdeNo.Tests.Presentation;

/// <summary>
/// The 响应 page's new-rule path as the main window joins it: the page view model over the SQLite
/// rule store and the playback-device section, the editor opened for a new rule, then saved; and
/// the initial response audio seeded into the asset library.
/// </summary>
public sealed class SoundResponseViewModelTests : IDisposable
{
    /// <summary>
    /// The same identity is the listed device, the global target and the confirmed endpoint, so the
    /// saved rule can be checked against this one value.
    /// </summary>
    private const string Speaker = "speaker-1";
    private readonly string _directory = Directory.CreateTempSubdirectory("valdeno-response-page-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the
        // recursive delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task A_new_rule_opened_from_the_page_saves_on_its_confirmed_playback_device()
    {
        await using var repository = new SqliteMonitoringRepository(Path.Combine(_directory, "monitoring.sqlite3"));
        await repository.InitializeAsync();
        var configuration = new SoundResponseConfigurationService(repository);
        // The device section is refreshed before the page is built, so the speaker is already
        // listed when the page receives it.
        var devices = new SoundResponseOutputDevicesViewModel(new Speakers());
        await devices.RefreshAsync();
        var page = new SoundResponseViewModel(configuration, new Session(), outputDevices: devices);

        // A null argument opens the editor for a new rule.
        page.OpenEditor(null);
        var editor = Assert.IsType<SoundResponseRuleEditorViewModel>(page.Editor);
        editor.Name = "楼上敲击";
        // The threshold is entered as text, as the editor's text property takes it.
        editor.ResponseThresholdDbaText = "70";
        await page.SaveEditorAsync();

        var saved = Assert.Single(await configuration.GetCurrentAsync());
        Assert.Equal("楼上敲击", saved.Name);
        // The endpoint can only come from the stub's ConfirmRuleOutputAsync, so this shows that
        // saving records the confirmed playback output.
        Assert.Equal(Speaker, Assert.Single(saved.Action.EffectiveConfirmedOutputEndpoints!.Endpoints).EndpointIdentity);
        // The page's rule list must also hold the saved rule, not just the store.
        Assert.Equal(saved.RuleId, Assert.Single(page.Rules).RuleId);
    }

    [Fact]
    public async Task A_new_rule_starts_with_the_seeded_initial_audio_as_its_playback_library()
    {
        await using var repository = new SqliteMonitoringRepository(Path.Combine(_directory, "monitoring.sqlite3"));
        var page = new SoundResponseViewModel(new SoundResponseConfigurationService(repository), new Session());
        // The identity gets a fresh GUID so it cannot match any asset another run left behind.
        string[] seeded = [$"sound-response-asset/{Guid.NewGuid():N}/1"];
        page.NewRulePlaybackLibraryAssetIdentities = seeded;

        page.OpenEditor(null);

        Assert.Equal(seeded, page.Editor!.PlaybackLibraryAssetIdentities);
    }

    [Fact]
    public async Task The_shipped_pack_seeds_its_audio_and_a_listed_file_that_is_missing_becomes_a_notice()
    {
        await using var repository = new SqliteMonitoringRepository(Path.Combine(_directory, "monitoring.sqlite3"));
        await repository.InitializeAsync();
        var shipped = Path.Combine(AppContext.BaseDirectory, "sound-response", "initial");
        var pack = Directory.CreateDirectory(Path.Combine(_directory, "pack")).FullName;
        // Only silence.wav is copied, so the pack holds one real audio file.
        File.Copy(Path.Combine(shipped, "silence.wav"), Path.Combine(pack, "silence.wav"));
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(shipped, SoundResponseBundledAssetSeeder.ManifestFileName)))!;
        // The added manifest entry names missing.wav, which is never copied into the pack, so the
        // seeder has to handle a listed file that is absent.
        manifest["assets"]!.AsArray().Add(new JsonObject
        {
            ["fileName"] = "missing.wav", ["displayName"] = "缺失的音频", ["sha256"] = new string('a', 64)
        });
        File.WriteAllText(Path.Combine(pack, SoundResponseBundledAssetSeeder.ManifestFileName), manifest.ToJsonString());
        var assets = new SoundResponseAssetConfigurationService(repository, new WindowsSoundResponseAssetStoreOwner(_directory).Store);

        var seeded = await new SoundResponseBundledAssetSeeder(assets).SeedAsync(pack);

        // Exactly one identity comes back: the copied file is seeded and the missing one is not.
        var identity = Assert.Single(seeded.AssetIdentities);
        Assert.Equal(identity, Assert.Single(await assets.GetLatestAsync()).AssetIdentity.ToString());
        // The missing entry shows up as a single notice that includes its display name.
        Assert.Contains("缺失的音频", Assert.Single(seeded.Notices));
    }

    private sealed class Session : ISoundResponseSessionControl
    {
        public bool IsArmed => false;

        public ValueTask ArmAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        public ValueTask DisarmAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        public ValueTask StopAllAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    }

    /// <summary>One playback device, in use as the global playback target.</summary>
    private sealed class Speakers : ISoundResponseOutputDeviceConfigurationPort
    {
        /// <summary>
        /// The accessors discard every handler, so this stub never raises a topology change.
        /// </summary>
        public event EventHandler? TopologyChanged
        {
            add { }
            remove { }
        }

        public ValueTask<SoundResponseOutputDeviceCatalogResult> RefreshAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(new SoundResponseOutputDeviceCatalogResult(
                true, [new SoundResponseOutputDeviceOption(Speaker, "扬声器", true, "48000 Hz")], Speaker, "跟随 Windows 默认播放设备。")
            {
                GlobalEndpointIdentities = [Speaker]
            });

        /// <summary>
        /// The members that change global settings throw, so the test fails at once if saving a
        /// rule ever calls them.
        /// </summary>
        public ValueTask<SoundResponseConfirmedEndpoint> SelectGlobalEndpointAsync(
            string endpointIdentity, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public ValueTask ClearGlobalEndpointAsync(CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public ValueTask<double> SaveDefaultApplicationVolumeAsync(double volume, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public ValueTask<SoundResponseOutputConfirmationResult> ConfirmRuleOutputAsync(
            SoundResponseActionDefinition action, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(new SoundResponseOutputConfirmationResult(
                SoundResponseConfirmedEndpointSet.FromSingle(new SoundResponseConfirmedEndpoint(Speaker, "format-1")),
                "播放设备已确认。"));
    }
}
