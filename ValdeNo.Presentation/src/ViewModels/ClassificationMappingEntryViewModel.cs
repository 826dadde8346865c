/*
 * Shows one mapping entry, from a source class index and label to a product category, as display
 * text. The Chinese label comes from a catalog lookup that falls back on the source label, then
 * passes through ForUser before it is shown.
 */
using System;
using System.Globalization;
using ValdeNo.Application.Classification;

namespace ValdeNo.Presentation.ViewModels;

public sealed class ClassificationMappingEntryViewModel
{
    private readonly ProductLabelMappingEntry _entry;

    public ClassificationMappingEntryViewModel(ProductLabelMappingEntry entry)
    {
        _entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    public int SourceClassIndex => _entry.SourceClassIndex;

    public string SourceLabel => _entry.SourceLabel;

    public string ChineseDisplayLabel => SoundClassificationDisplayLabel.ForUser(
        YamNetChineseDisplayLabelCatalog.GetChineseLabelOrFallback(SourceClassIndex, SourceLabel));

    public ProductSoundCategory Category => _entry.Category;

    /// <summary>
    /// For index 12, the result reads "#12 &lt;label&gt; → &lt;category name&gt;". The index uses
    /// the invariant culture, and the label is passed through DisplaySingleLine.
    /// </summary>
    public string DetailText =>
        "#" + SourceClassIndex.ToString(CultureInfo.InvariantCulture)
        + " " + ClassificationRevisionViewModel.DisplaySingleLine(ChineseDisplayLabel)
        + " → " + ProductSoundCategoryText.DisplayName(Category);
}
