using ValdeNo.Core.SoundResponse;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>Represents one built-in product category that can be pinned to Home.</summary>
public sealed class SoundResponseCategoryOptionViewModel : ObservableObject
{
    /// <summary>
    /// Backing field for IsSelected, which starts false, so a new option shows as not pinned.
    /// </summary>
    private bool _isSelected;

    /// <summary>Initializes one category option.</summary>
    /// <param name="category">The strongly typed built-in product category.</param>
    /// <param name="icon">The Home card icon.</param>
    /// <param name="displayName">The localised user-facing category name.</param>
    /// <param name="description">The localised category description.</param>
    public SoundResponseCategoryOptionViewModel(
        SoundResponseProductCategory category,
        string icon,
        string displayName,
        string description)
    {
        Category = category;
        Icon = icon;
        DisplayName = displayName;
        Description = description;
    }

    /// <summary>Gets the strongly typed built-in product category.</summary>
    public SoundResponseProductCategory Category { get; }

    /// <summary>Gets the icon shown on the category control.</summary>
    public string Icon { get; }

    /// <summary>Gets the user-facing category name.</summary>
    public string DisplayName { get; }

    /// <summary>Gets the category behaviour summary.</summary>
    public string Description { get; }

    /// <summary>Gets whether this category is currently pinned to the fixed Home grid.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Only code in the same assembly can pin or unpin a category; bound views can read it but
        // not change it.
        internal set
        {
            // When the value is unchanged, SetProperty raises no notification, and returning here
            // also avoids a redundant SelectionText notification.
            if (!SetProperty(ref _isSelected, value))
            {
                return;
            }

            // SelectionText is derived from IsSelected and has no setter of its own, so bindings
            // only refresh it through this explicit notification.
            OnPropertyChanged(nameof(SelectionText));
        }
    }

    /// <summary>Gets the compact Home picker action or state text.</summary>
    public string SelectionText => IsSelected ? "已加入" : "点击加入";
}
