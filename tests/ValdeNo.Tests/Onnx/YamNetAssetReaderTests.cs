/*
 * Checks the two YamNet asset readers. A class-map CSV with the canonical header, ClassCount rows
 * in index order and a final line break is accepted, and its quoted display names keep their
 * commas. A file that is short, reordered, wrongly headed or missing its last newline is refused
 * with InvalidDataException. The product label mapping is read with its class-map hash appended to
 * the provenance, and it is refused for a catch-all or non-canonical category, a lowercase hash or
 * an unknown schema version.
 */
using System.Text;
using ValdeNo.Adapters.Onnx;
using ValdeNo.Application.Classification;

namespace ValdeNo.Tests.Onnx;

public class YamNetAssetReaderTests
{
    /// <summary>
    /// Each generated row looks like i,/m/ci,"Class i, AudioSet" followed by a newline, so the
    /// reader must honour the quotes around a display name that contains a comma. The model loader
    /// tests reuse this helper to build their class-map file.
    /// </summary>
    internal static string ClassMapCsv(int rows = YamNetClassMap.ClassCount, string header = "index,mid,display_name")
    {
        var csv = new StringBuilder(header).Append('\n');
        for (var index = 0; index < rows; index++)
        {
            csv.Append(index).Append(",/m/c").Append(index).Append(",\"Class ").Append(index).Append(", AudioSet\"\n");
        }
        return csv.ToString();
    }

    private static MemoryStream Utf8(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void ClassMap_WithCanonicalHeaderAnd521Rows_IsAccepted()
    {
        var map = YamNetClassMapAssetReader.Read(Utf8(ClassMapCsv()));

        Assert.Equal(521, map.Entries.Length);
        Assert.Equal("/m/c520", map[520].Mid);
        Assert.Equal("Class 7, AudioSet", map[7].DisplayName);
    }

    [Theory]
    [InlineData("short")]
    [InlineData("header")]
    [InlineData("rows")]
    [InlineData("no-final-line-break")]
    public void ClassMap_ThatIsShortOrReordered_IsRefused(string fault)
    {
        var csv = fault switch
        {
            "short" => ClassMapCsv(rows: 520),
            "header" => ClassMapCsv(header: "mid,index,display_name"),
            "rows" => ClassMapCsv().Replace("\n3,", "\nX,").Replace("\n4,", "\n3,").Replace("\nX,", "\n4,"),
            _ => ClassMapCsv().TrimEnd('\n'),
        };

        Assert.Throws<InvalidDataException>(() => YamNetClassMapAssetReader.Read(Utf8(csv)));
    }

    private const string ClassMapSha = "CDF24D193E196D9E95912A2667051AE203E92A2BA09449218CCB40EF787C6DF2";

    /// <summary>
    /// Builds a schema-version-1 mapping with two entries, indices 67 and 0. Each parameter lets a
    /// test spoil one field.
    /// </summary>
    private static string Mapping(string category = "Pet", string sha = ClassMapSha, int schemaVersion = 1) => $$"""
        {
          "schemaVersion": {{schemaVersion}},
          "mappingVersion": "test-map-v1",
          "sourceProvenance": "test",
          "sourceClassMapSha256": "{{sha}}",
          "unmappedDisposition": "UnknownHighNoise",
          "entries": [
            { "sourceClassIndex": 67, "sourceLabel": "Domestic animals, pets", "category": "{{category}}" },
            { "sourceClassIndex": 0, "sourceLabel": "Speech", "category": "VoiceActivity" }
          ]
        }
        """;

    [Fact]
    public void ProductMapping_IsReadWithItsClassMapProvenance()
    {
        var mapping = YamNetProductLabelMappingAssetReader.Read(Utf8(Mapping()));

        Assert.Equal("test-map-v1", mapping.MappingVersion);
        // The reader appends class-map-sha256= and the pinned hash to the provenance text, so the
        // result ends with that suffix.
        Assert.EndsWith("class-map-sha256=" + ClassMapSha, mapping.SourceProvenance);
        Assert.Contains(mapping.Entries, entry => entry.SourceClassIndex == 67 && entry.Category == ProductSoundCategory.Pet);
    }

    /// <summary>
    /// Each case changes exactly one field: the unmapped disposition used as a category, a numeric
    /// category, a lowercase category name, the same hash in lowercase, and schema version 2.
    /// </summary>
    [Theory]
    [InlineData("UnknownHighNoise", ClassMapSha, 1)]
    [InlineData("2", ClassMapSha, 1)]
    [InlineData("pet", ClassMapSha, 1)]
    [InlineData("Pet", "cdf24d193e196d9e95912a2667051ae203e92a2ba09449218ccb40ef787c6df2", 1)]
    [InlineData("Pet", ClassMapSha, 2)]
    public void ProductMapping_WithCatchAllOrNonCanonicalValues_IsRefused(string category, string sha, int schemaVersion)
    {
        Assert.Throws<InvalidDataException>(
            () => YamNetProductLabelMappingAssetReader.Read(Utf8(Mapping(category, sha, schemaVersion))));
    }
}
