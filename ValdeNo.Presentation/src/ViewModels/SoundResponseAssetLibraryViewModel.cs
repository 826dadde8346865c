/*
 * Keeps one rule's playback library: an ordered list of asset identity strings, shown as item view
 * models built from the shared asset catalog. Refresh and import load the catalog off the owner
 * context, then rebuild the items on the owner context that was current when the view model was
 * constructed. Every change to the identity list is sorted and reported through the optional
 * callback. A single removal can be undone until the next removal. Command handlers run through
 * Observe, so their failures end up in StatusText instead of escaping.
 */
using System.Collections.ObjectModel;
using ValdeNo.Application.SoundResponseAssets;

namespace ValdeNo.Presentation.ViewModels;

public sealed class SoundResponseAssetLibraryViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilt by ApplyItems in the same order as _assetIdentities; callers only see it through the
    /// read-only Items wrapper.
    /// </summary>
    private readonly ObservableCollection<SoundResponsePlaybackLibraryItemViewModel> _items = new();
    private readonly ISoundResponseAssetConfigurationService _configuration;
    private readonly ISoundResponseLocalAssetPicker _picker;
    /// <summary>
    /// Captured when the view model is constructed, so it should be built on the UI thread;
    /// OnOwnerAsync posts all state changes back to it.
    /// </summary>
    private readonly SynchronizationContext? _ownerSynchronizationContext = SynchronizationContext.Current;
    private readonly Action<IReadOnlyList<string>>? _assetIdentitiesChanged;
    private readonly Action<SoundResponseAssetIdentity>? _assetImported;
    /// <summary>
    /// Source of truth for which entries appear. It is kept trimmed, free of duplicates and sorted
    /// ordinally.
    /// </summary>
    private readonly List<string> _assetIdentities;
    private SoundResponsePlaybackLibraryItemViewModel? _selectedItem;
    /// <summary>
    /// The undo state holds only the latest removal. A second removal overwrites it, and a
    /// successful undo clears it.
    /// </summary>
    private SoundResponsePlaybackLibraryItemViewModel? _lastRemovedItem;
    private string? _lastRemovedIdentity;
    private int _lastRemovedIndex;
    private string _statusText = "尚未读取播放库。";

    public SoundResponseAssetLibraryViewModel(
        ISoundResponseAssetConfigurationService configuration,
        ISoundResponseLocalAssetPicker picker,
        IEnumerable<string>? initialAssetIdentities = null,
        Action<IReadOnlyList<string>>? assetIdentitiesChanged = null,
        Action<SoundResponseAssetIdentity>? assetImported = null)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _picker = picker ?? throw new ArgumentNullException(nameof(picker));
        _assetIdentitiesChanged = assetIdentitiesChanged;
        _assetImported = assetImported;
        _assetIdentities = Canonicalize(initialAssetIdentities);
        Items = new ReadOnlyObservableCollection<SoundResponsePlaybackLibraryItemViewModel>(_items);
        RefreshCommand = new RelayCommand(() => Observe(RefreshAsync()));
        ImportManagedCopyCommand = new RelayCommand(() => Observe(ImportManagedCopyAsync()));
        // Enabled only while a removal is waiting to be undone. Removal and undo each raise
        // NotifyCanExecuteChanged to refresh this.
        UndoLastRemovalCommand = new RelayCommand(UndoLastRemoval, () => _lastRemovedItem is not null);
    }

    public ReadOnlyObservableCollection<SoundResponsePlaybackLibraryItemViewModel> Items { get; }
    public IReadOnlyList<string> AssetIdentities => _assetIdentities;

    public SoundResponsePlaybackLibraryItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

    public bool HasItems => _items.Count > 0;
    public bool HasValidatedItems => _items.Any(item => item.IsValidated);

    public string CountText => HasItems ? $"{_items.Count} 个音频" : "还没有音频";

    public string EmptyStateText => HasItems ? string.Empty : "还没有音频";

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public RelayCommand RefreshCommand { get; }
    public RelayCommand ImportManagedCopyCommand { get; }
    public RelayCommand UndoLastRemovalCommand { get; }

    /// <summary>
    /// The catalog read runs without the owner context. If it fails, the current items are left
    /// unchanged and only the status text is updated.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<SoundResponseAssetCatalogItem> items;
        try
        {
            items = await _configuration.GetLatestAsync(cancellationToken).ConfigureAwait(false);
            await OnOwnerAsync(() => ApplyItems(items, "本规则播放库已刷新；规则只会从这里已冻结的音频中随机选择。")).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var detail = AudioFailurePresentation.Describe(ex, "无法读取响应声音，请检查本机存储后重试");
            await OnOwnerAsync(() => StatusText = $"{detail}。").ConfigureAwait(false);
        }
    }

    public Task RemoveFromRuleAsync(
        SoundResponsePlaybackLibraryItemViewModel? item,
        CancellationToken cancellationToken = default)
    {
        if (item is null)
            return OnOwnerAsync(() => StatusText = "请先选择要从本规则移除的音频。");
        // Unavailable placeholders have no catalog asset, so their identity comes from the stored
        // text rather than AssetIdentity.
        var identity = item is SoundResponseUnavailablePlaybackLibraryItemViewModel unavailable
            ? unavailable.IdentityText
            : item.AssetIdentity.ToString();
        return OnOwnerAsync(() =>
        {
            if (!_assetIdentities.Remove(identity))
            {
                StatusText = "该音频不在本规则的播放库中。";
                return;
            }
            _lastRemovedItem = item;
            _lastRemovedIdentity = identity;
            // The position is captured before removal so that undo can reinsert the item where it
            // was.
            _lastRemovedIndex = _items.IndexOf(item);
            PublishAssetIdentities();
            _items.Remove(item);
            // Selection moves to the first remaining item, or to null when the library is now
            // empty.
            SelectedItem = _items.FirstOrDefault();
            StatusText = $"已从本规则移除“{item.DisplayName}”；可点“撤销移除”恢复，其他规则和共享音频目录不会受影响。";
            NotifyItemsChanged();
            UndoLastRemovalCommand.NotifyCanExecuteChanged();
        });
    }

    private void UndoLastRemoval()
    {
        if (_lastRemovedItem is null || _lastRemovedIdentity is null) return;
        // The identity may have been added again since the removal, for example by an import. The
        // check prevents a duplicate entry.
        if (!_assetIdentities.Contains(_lastRemovedIdentity, StringComparer.Ordinal))
        {
            _assetIdentities.Add(_lastRemovedIdentity);
            PublishAssetIdentities();
        }
        // _items may have shrunk or been rebuilt since the removal. For example, a stored index of
        // 5 with 3 items left inserts at index 3, the end of the list.
        _items.Insert(Math.Clamp(_lastRemovedIndex, 0, _items.Count), _lastRemovedItem);
        SelectedItem = _lastRemovedItem;
        StatusText = $"已恢复“{_lastRemovedItem.DisplayName}”到本规则播放库。";
        _lastRemovedItem = null;
        _lastRemovedIdentity = null;
        NotifyItemsChanged();
        UndoLastRemovalCommand.NotifyCanExecuteChanged();
    }

    public async Task ImportManagedCopyAsync(CancellationToken cancellationToken = default)
    {
        // A null selection means the user chose no file, so nothing changes.
        var selection = await _picker.SelectPcmWaveAsync(cancellationToken).ConfigureAwait(false);
        if (selection is null) return;

        var result = await _configuration.ImportManagedCopyAsync(
            new SoundResponseFileAssetDraft(selection.DisplayName, selection.FullPath),
            cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded || result.Asset is null)
        {
            var detail = AudioFailurePresentation.SanitizeExternalFailure(
                result.StatusText,
                "响应声音未导入，请确认文件仍可读取并重试");
            await OnOwnerAsync(() => StatusText = $"{detail}。").ConfigureAwait(false);
            return;
        }

        var importedIdentity = SoundResponseAssetIdentity.FromAsset(result.Asset).ToString();
        // Invoked before the library changes, and not marshalled. It runs on whatever context the
        // earlier await resumed on.
        _assetImported?.Invoke(SoundResponseAssetIdentity.FromAsset(result.Asset));
        // A failure here is not caught in this method. It reaches the caller, or Observe when the
        // method runs from the command.
        var items = await _configuration.GetLatestAsync(cancellationToken).ConfigureAwait(false);
        await OnOwnerAsync(() =>
        {
            if (!_assetIdentities.Contains(importedIdentity, StringComparer.Ordinal))
            {
                _assetIdentities.Add(importedIdentity);
                SortAssetIdentities();
                PublishAssetIdentities();
            }
            ApplyItems(
                items,
                $"已将“{result.Asset.DisplayName}”导入本规则播放库。规则触发时只会从本规则音频中随机选择。");
            // After ApplyItems has restored the previous selection, selection is moved to the
            // newly imported item if it resolved to a real catalog entry.
            SelectedItem = _items.FirstOrDefault(item =>
                item is not SoundResponseUnavailablePlaybackLibraryItemViewModel
                && string.Equals(
                    item.AssetIdentity.ToString(),
                    importedIdentity,
                    StringComparison.Ordinal));
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one item per stored identity, in list order. An identity missing from the catalog
    /// becomes an unavailable placeholder. For example, identities [a, b] with a catalog holding
    /// only b give [placeholder a, item b]. Selection is matched by identity string and falls back
    /// to the first item.
    /// </summary>
    private void ApplyItems(IReadOnlyList<SoundResponseAssetCatalogItem> items, string status)
    {
        var selectedIdentity =
            SelectedItem is SoundResponseUnavailablePlaybackLibraryItemViewModel unavailable
                ? unavailable.IdentityText
                : SelectedItem?.AssetIdentity.ToString();
        _items.Clear();
        // ToDictionary throws if the catalog returns two entries with the same identity string.
        var byIdentity = items.ToDictionary(
            item => item.AssetIdentity.ToString(),
            StringComparer.Ordinal);
        foreach (var identity in _assetIdentities)
            _items.Add(byIdentity.TryGetValue(identity, out var item)
                ? new SoundResponsePlaybackLibraryItemViewModel(item)
                : new SoundResponseUnavailablePlaybackLibraryItemViewModel(identity));
        SelectedItem = selectedIdentity is null
            ? _items.FirstOrDefault()
            : _items.FirstOrDefault(item =>
                item switch
                {
                    SoundResponseUnavailablePlaybackLibraryItemViewModel unavailable =>
                        string.Equals(unavailable.IdentityText, selectedIdentity, StringComparison.Ordinal),
                    _ => string.Equals(item.AssetIdentity.ToString(), selectedIdentity, StringComparison.Ordinal),
                }) ?? _items.FirstOrDefault();
        StatusText = status;
        NotifyItemsChanged();
    }

    /// <summary>
    /// Sorts before publishing so that listeners always get an ordered list. They receive a new
    /// array, so later changes to the list do not alter what they were given.
    /// </summary>
    private void PublishAssetIdentities()
    {
        SortAssetIdentities();
        _assetIdentitiesChanged?.Invoke(_assetIdentities.ToArray());
        OnPropertyChanged(nameof(AssetIdentities));
    }

    /// <summary>
    /// These properties are computed from _items and raise no notifications of their own, so every
    /// change to _items must call this method.
    /// </summary>
    private void NotifyItemsChanged()
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(HasValidatedItems));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(EmptyStateText));
    }

    /// <summary>
    /// Drops blank entries, trims the rest, removes ordinal duplicates and sorts. For example, ["
    /// b", "a", "b", ""] becomes ["a", "b"].
    /// </summary>
    private static List<string> Canonicalize(IEnumerable<string>? values)
        => values is null
            ? []
            : values.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToList();

    private void SortAssetIdentities()
        => _assetIdentities.Sort(StringComparer.Ordinal);

    /// <summary>
    /// async void is used so commands can fire and forget. The inner catch stops a failure while
    /// reporting the status from leaving this method.
    /// </summary>
    private async void Observe(Task operation)
    {
        try
        {
            await operation.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            try
            {
                var detail = AudioFailurePresentation.Describe(ex, "响应声音操作未完成，请检查文件和本机存储后重试");
                await OnOwnerAsync(() => StatusText = $"{detail}。").ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Runs the action inline when there is no captured context or when the caller is already on
    /// it. Otherwise it posts the action, and the returned task completes after the action runs,
    /// carrying any exception it throws.
    /// </summary>
    private Task OnOwnerAsync(Action action)
    {
        var owner = _ownerSynchronizationContext;
        if (owner is null || owner == SynchronizationContext.Current)
        {
            action();
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the posted
        // callback on the owner thread.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The action and completion source go in through the state argument as a tuple, which the
        // callback unpacks.
        owner.Post(state =>
        {
            var (ownerAction, source) =
                ((Action, TaskCompletionSource))state!;
            try
            {
                ownerAction();
                source.SetResult();
            }
            catch (Exception ex)
            {
                source.SetException(ex);
            }
        }, (action, completion));
        return completion.Task;
    }
}
