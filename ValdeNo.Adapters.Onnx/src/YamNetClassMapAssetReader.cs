/*
 * Parses a UTF-8 class-map CSV into 521 validated rows and wraps them in an immutable,
 * index-ordered map. Read decodes the whole stream strictly, and ParseCanonicalCsv splits the text
 * into rows of fields with a small quote-aware state machine. BuildClassMap then checks the
 * header, column counts, sequential indexes, MID format, label form and uniqueness before it
 * constructs the entries and the map. The entry and map constructors repeat the range, whitespace
 * and ordering rules, so those rules also hold for instances built outside the reader. Decoding
 * and contract failures are reported as InvalidDataException.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace ValdeNo.Adapters.Onnx;

/// <summary>A single AudioSet class-map row produced by YAMNet v1.</summary>
public sealed record YamNetClassMapEntry
{
    /// <summary>
    /// This rejects an index outside 0–520 and a blank MID or label before looking at whitespace.
    /// </summary>
    public YamNetClassMapEntry(int index, string mid, string displayName)
    {
        if (index is < 0 or >= YamNetClassMap.ClassCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index,
                $"A YAMNet class-map index must be between 0 and {YamNetClassMap.ClassCount - 1}.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(mid);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // The Trim comparison catches what ThrowIfNullOrWhiteSpace lets through. For example,
        // "Speech " is not blank but still differs from its trimmed form, so it throws.
        if (!string.Equals(mid, mid.Trim(), StringComparison.Ordinal) ||
            !string.Equals(displayName, displayName.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "YAMNet class-map values cannot have leading or trailing whitespace.");
        }

        Index = index;
        Mid = mid;
        DisplayName = displayName;
    }

    /// <summary>The zero-based tensor output index.</summary>
    public int Index { get; }

    /// <summary>The AudioSet Machine Identifier, for example <c>/m/04rlf</c>.</summary>
    public string Mid { get; }

    /// <summary>The human-readable AudioSet label.</summary>
    public string DisplayName { get; }
}

/// <summary>
/// A validated 521-entry immutable AudioSet class map.
/// </summary>
public sealed class YamNetClassMap
{
    public const int ClassCount = 521;

    private readonly ImmutableArray<YamNetClassMapEntry> _entries;

    internal YamNetClassMap(ImmutableArray<YamNetClassMapEntry> entries)
    {
        // IsDefaultOrEmpty is tested first because reading Length on a default ImmutableArray
        // throws, which would hide the contract message.
        if (entries.IsDefaultOrEmpty || entries.Length != ClassCount)
        {
            throw new ArgumentException(
                $"A YAMNet class map must contain exactly {ClassCount} entries.",
                nameof(entries));
        }

        // This requires entries[i].Index == i for every slot, so with exactly 521 slots the
        // indexes run 0 through 520 with no gaps or repeats. A null slot fails before its Index is
        // read.
        for (var expectedIndex = 0; expectedIndex < entries.Length; expectedIndex++)
        {
            var entry = entries[expectedIndex] ?? throw new ArgumentException(
                "A YAMNet class map cannot contain null entries.", nameof(entries));
            if (entry.Index != expectedIndex)
            {
                throw new ArgumentException(
                    "A YAMNet class map must use complete sequential indexes 0 through 520.",
                    nameof(entries));
            }
        }

        _entries = entries;
    }

    /// <summary>Immutable rows ordered by <see cref="YamNetClassMapEntry.Index"/>.</summary>
    public ImmutableArray<YamNetClassMapEntry> Entries => _entries;

    /// <summary>Indexes into the ordered class list.</summary>
    public YamNetClassMapEntry this[int index]
    {
        get
        {
            // An out-of-range index gets the same message as the entry constructor instead of the
            // array's own exception.
            if (index is < 0 or >= ClassCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index,
                    $"A YAMNet class-map index must be between 0 and {ClassCount - 1}.");
            }

            return _entries[index];
        }
    }
}

/// <summary>
/// Reads and validates the YAMNet class-map CSV asset.
/// </summary>
public static class YamNetClassMapAssetReader
{
    /// <summary>
    /// These are the parser states. Unquoted is outside quotes, and Quoted is inside a quoted
    /// field. AfterQuote means a quote was just seen inside a quoted field, and the next character
    /// decides between an escaped quote and the end of the field.
    /// </summary>
    private enum CsvState
    {
        Unquoted,
        Quoted,
        AfterQuote
    }

    private const string ExpectedHeaderIndex = "index";
    private const string ExpectedHeaderMid = "mid";
    private const string ExpectedHeaderDisplayName = "display_name";

    public static YamNetClassMap Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead) throw new ArgumentException("The YAMNet class-map stream must be readable.", nameof(stream));

        try
        {
            // Invalid bytes make decoding throw. This encoding has no preamble and detection is
            // off, so a leading byte-order mark stays in the text as a character and then fails
            // the header comparison. leaveOpen leaves the stream's lifetime to the caller.
            using var reader = new StreamReader(
                stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
                detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
            return BuildClassMap(ParseCanonicalCsv(reader.ReadToEnd()));
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException(
                "The YAMNet class map must use valid UTF-8 without a byte-order mark.", exception);
        }
        catch (ArgumentException exception)
        {
            // This is reached when the entry or map constructors reject their input. The checks in
            // BuildClassMap normally fail first with InvalidDataException, which this clause does
            // not catch.
            throw new InvalidDataException(
                "The YAMNet class map violates the complete 521-class contract.", exception);
        }
    }

    private static YamNetClassMap BuildClassMap(
        List<ImmutableArray<string>> rows)
    {
        // The text must yield 522 rows: one header plus 521 data rows. A blank line at the end
        // adds one more row holding a single empty field, so it fails here.
        if (rows.Count != YamNetClassMap.ClassCount + 1)
        {
            throw new InvalidDataException(
                $"The YAMNet class map must contain one header and exactly {YamNetClassMap.ClassCount} data rows.");
        }

        var header = rows[0];
        // The header names are compared ordinally, so a change of case, added spacing or a fourth
        // column all fail.
        if (header.Length != 3 ||
            !string.Equals(header[0], ExpectedHeaderIndex, StringComparison.Ordinal) ||
            !string.Equals(header[1], ExpectedHeaderMid, StringComparison.Ordinal) ||
            !string.Equals(header[2], ExpectedHeaderDisplayName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The YAMNet class-map header must be exactly 'index,mid,display_name'.");
        }

        var entries = ImmutableArray.CreateBuilder<YamNetClassMapEntry>(YamNetClassMap.ClassCount);
        var seenMids = new HashSet<string>(StringComparer.Ordinal);
        var seenDisplayNames = new HashSet<string>(StringComparer.Ordinal);

        // Row numbers in messages are 1-based file lines that count the header, hence dataIndex +
        // 2. For example, data index 0 is reported as row 2.
        for (var dataIndex = 0; dataIndex < YamNetClassMap.ClassCount; dataIndex++)
        {
            var row = rows[dataIndex + 1];
            if (row.Length != 3)
            {
                throw new InvalidDataException(
                    $"YAMNet class-map row {dataIndex + 2} must contain exactly three columns.");
            }

            // The index text must equal the invariant decimal form of its position. At data index
            // 7, "07", "+7" and " 7" are all rejected.
            var expectedIndex = dataIndex.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(row[0], expectedIndex, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"YAMNet class-map row {dataIndex + 2} must use canonical sequential index {expectedIndex}.");
            }

            var mid = row[1];
            var displayName = row[2];
            if (!IsValidMid(mid))
            {
                throw new InvalidDataException(
                    $"YAMNet class-map row {dataIndex + 2} contains an invalid AudioSet MID.");
            }

            if (string.IsNullOrWhiteSpace(displayName) ||
                !string.Equals(displayName, displayName.Trim(), StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"YAMNet class-map row {dataIndex + 2} contains an invalid display label.");
            }

            // Ordinal sets make uniqueness case-sensitive, so "Music" and "music" count as
            // different labels. Short-circuiting skips the label check when the MID repeats, and
            // either repeat throws.
            if (!seenMids.Add(mid) || !seenDisplayNames.Add(displayName))
            {
                throw new InvalidDataException("The YAMNet class map cannot repeat a MID or display label.");
            }

            entries.Add(new YamNetClassMapEntry(dataIndex, mid, displayName));
        }

        return new YamNetClassMap(entries.MoveToImmutable());
    }

    /// <summary>
    /// At least five characters are required: "/m/0" fails and "/m/04rlf" passes. After the prefix,
    /// the loop accepts '-' and '_' as well as letters and digits.
    /// </summary>
    private static bool IsValidMid(string value)
    {
        // AudioSet MIDs are /m/, /t/ or /g/ followed by an alphanumeric identifier.
        if (value.Length < 5 || value[0] != '/' || value[2] != '/' ||
            value[1] is not ('m' or 't' or 'g'))
        {
            return false;
        }

        for (var index = 3; index < value.Length; index++)
        {
            var character = value[index];
            var allowed = character is >= 'a' and <= 'z'
                or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_';
            if (!allowed) return false;
        }

        return true;
    }

    /// <summary>
    /// Splits the text into rows of raw field strings. A line break ends a row in any state, so an
    /// LF or CRLF inside a quoted field closes the row and CompleteRow reports the field as
    /// unterminated. Quoted fields therefore cannot span lines.
    /// </summary>
    private static List<ImmutableArray<string>> ParseCanonicalCsv(string csv)
    {
        if (string.IsNullOrEmpty(csv)) throw new InvalidDataException("The YAMNet class map cannot be empty.");

        var rows = new List<ImmutableArray<string>>();
        var fields = new List<string>(3);
        var field = new StringBuilder();
        var state = CsvState.Unquoted;
        // This tracks whether the last character consumed closed a row, so that text without a
        // final line break can be rejected after the loop.
        var endedWithRowBoundary = false;

        for (var index = 0; index < csv.Length; index++)
        {
            var character = csv[index];
            if (character == '\r')
            {
                // A bare CR is ambiguous and must not be interpreted as row structure.
                if (index + 1 >= csv.Length || csv[index + 1] != '\n')
                {
                    throw new InvalidDataException("The YAMNet class map cannot contain a bare carriage return.");
                }

                // This skips the LF of a CRLF pair so that the pair closes exactly one row.
                index++;
                CompleteRow(state, fields, field, rows);
                state = CsvState.Unquoted;
                endedWithRowBoundary = true;
                continue;
            }

            if (character == '\n')
            {
                CompleteRow(state, fields, field, rows);
                state = CsvState.Unquoted;
                endedWithRowBoundary = true;
                continue;
            }

            endedWithRowBoundary = false;
            switch (state)
            {
                case CsvState.Unquoted:
                    if (character == ',')
                    {
                        CompleteField(fields, field);
                    }
                    else if (character == '"')
                    {
                        // A quote is accepted only as the first character of a field, so a field
                        // like x"y fails here.
                        if (field.Length != 0)
                        {
                            throw new InvalidDataException(
                                "A YAMNet class-map quote must begin a field.");
                        }

                        state = CsvState.Quoted;
                    }
                    else
                    {
                        field.Append(character);
                    }
                    break;

                case CsvState.Quoted:
                    if (character == '"') state = CsvState.AfterQuote;
                    else field.Append(character);
                    break;

                case CsvState.AfterQuote:
                    // RFC 4180 escapes an embedded quote, e.g. "He said ""hi""".
                    if (character == '"')
                    {
                        field.Append(character);
                        state = CsvState.Quoted;
                    }
                    else if (character == ',')
                    {
                        // A comma after the closing quote ends the quoted field. Any other
                        // character, as in "a"b, reaches the throwing else branch.
                        CompleteField(fields, field);
                        state = CsvState.Unquoted;
                    }
                    else throw new InvalidDataException(
                        "Only a comma or line break may follow a quoted YAMNet class-map field.");
                    break;

                default:
                    throw new InvalidOperationException("Unknown CSV parser state.");
            }
        }

        // Text ending with "\n" after the last row passes. The same text without that final line
        // break fails here, even though every row is complete.
        if (!endedWithRowBoundary)
        {
            throw new InvalidDataException(
                "The YAMNet class map must end with a canonical line break.");
        }

        return rows;
    }

    private static void CompleteRow(
        CsvState state, List<string> fields, StringBuilder field,
        List<ImmutableArray<string>> rows)
    {
        if (state == CsvState.Quoted)
            throw new InvalidDataException("A quoted YAMNet class-map field is not terminated.");

        // A row that ends right after a comma still gets a final empty field. For example,
        // "0,/m/09x0r,\n" yields three fields with an empty third, which BuildClassMap rejects as
        // an invalid label.
        CompleteField(fields, field);
        // The field list is copied into an immutable array before Clear, so the stored row is not
        // affected when fields is reused.
        rows.Add(ImmutableArray.ToImmutableArray(fields));
        fields.Clear();
    }

    private static void CompleteField(List<string> fields, StringBuilder field)
    {
        fields.Add(field.ToString());
        field.Clear();
    }
}
