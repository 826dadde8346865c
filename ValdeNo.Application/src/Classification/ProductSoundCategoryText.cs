/*
 * Maps each product sound category to a fixed Chinese display label for the Shell and artifact
 * text, through a single switch with one arm per listed category. Any value outside those arms,
 * such as an integer cast to the enum, throws instead of falling back to a label.
 */
namespace ValdeNo.Application.Classification;

/// <summary>Returns stable Chinese product-copy category labels.</summary>
public static class ProductSoundCategoryText
{
    /// <summary>
    /// UnknownHighNoise returns this constant, so callers comparing against it always match what
    /// DisplayName produces for that category.
    /// </summary>
    public const string UnknownDisplayName = "未知杂音";

    /// <summary>Returns the label shown in the Shell and artifact.</summary>
    public static string DisplayName(ProductSoundCategory category) => category switch
    {
        ProductSoundCategory.VoiceActivity => "人声活动",
        ProductSoundCategory.Pet => "狗及宠物",
        ProductSoundCategory.MusicOrTelevision => "音乐/电视",
        ProductSoundCategory.AlarmOrHorn => "报警/鸣笛",
        ProductSoundCategory.ToolsOrConstruction => "工具/装修",
        ProductSoundCategory.TrafficOrMachinery => "交通/机械",
        ProductSoundCategory.HouseholdAppliance => "家用设备",
        ProductSoundCategory.ImpactOrContact => "撞击/接触",
        ProductSoundCategory.FootstepsOrMovement => "脚步/移动",
        ProductSoundCategory.LowFrequencyContinuous => "低频持续声",
        ProductSoundCategory.UnknownHighNoise => UnknownDisplayName,
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, "Unknown product sound category.")
    };
}
