using System.IO;
using System.Security;

namespace ValdeNo.App.Wpf.Services;

/// <summary>
/// Checks storage paths before they are used as data folders or moved between, throwing with
/// Chinese messages that reach the user.
/// </summary>
internal sealed class StorageDirectoryPathPolicy
{
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    private readonly Func<string, FileAttributes?> _tryGetAttributes;

    public StorageDirectoryPathPolicy()
        : this(TryGetPhysicalAttributes)
    {
    }

    internal StorageDirectoryPathPolicy(Func<string, FileAttributes?> tryGetAttributes)
    {
        ArgumentNullException.ThrowIfNull(tryGetAttributes);
        _tryGetAttributes = tryGetAttributes;
    }

    public string NormalizeAbsoluteLocalDirectory(string path, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path, parameterName);
        // A drive-relative path such as "C:data" is not fully qualified, so it is rejected here
        // rather than resolved against the current directory.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "存储目录必须是绝对的本机驱动器路径，不能使用相对路径或网络 UNC 路径。",
                parameterName);
        }

        // Trimming the trailing separator keeps "D:\Noise\" and "D:\Noise" equal under the
        // comparisons below; a drive root keeps its separator.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var root = Path.GetPathRoot(normalized);
        // Only a letter followed by a colon passes, so UNC and device roots such as "\\?\" fail
        // even when fully qualified.
        if (string.IsNullOrWhiteSpace(root)
            || root.StartsWith(@"\\", StringComparison.Ordinal)
            || root.Length < 2
            || root[1] != ':'
            || !char.IsAsciiLetter(root[0]))
        {
            throw new ArgumentException("存储目录必须位于本机盘符根目录下。", parameterName);
        }

        // For "D:\" the trimmed root is "D:" while normalized stays "D:\", so this match relies on
        // the trimmed forms being compared as the code produces them.
        if (PathComparer.Equals(Path.TrimEndingDirectorySeparator(root), normalized))
        {
            throw new ArgumentException("不能将整个驱动器根目录作为高噪记录数据目录。", parameterName);
        }

        return normalized;
    }

    public void EnsureNoReparsePointInExistingAncestors(string normalizedPath, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(normalizedPath, parameterName);
        var root = Path.GetPathRoot(normalizedPath);
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("无法确定存储目录的盘符根目录。", parameterName);
        }

        // A missing root (null attributes) is allowed; only a root that exists and is a reparse
        // point is refused.
        var rootAttributes = _tryGetAttributes(root);
        if (rootAttributes is not null && (rootAttributes.Value & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("存储目录的盘符根目录是重解析点，不能安全使用。");
        }

        var relative = normalizedPath[root.Length..]
            .Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (relative.Length == 0)
        {
            return;
        }

        // Walks from the root down, so a junction anywhere above the target is caught, not only on
        // the last segment.
        var current = root;
        foreach (var segment in relative.Split(
                     [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            var attributes = _tryGetAttributes(current);
            if (attributes is null)
            {
                // Once a segment does not exist, nothing below it can exist yet, so the rest of
                // the walk is skipped.
                break;
            }

            if ((attributes.Value & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("存储目录或其祖先包含重解析点/联接点，不能安全使用。");
            }
        }
    }

    public void EnsureExistingPathIsNotReparsePoint(string path, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path, parameterName);
        EnsureNoReparsePointInExistingAncestors(path, parameterName);
        // Unlike the ancestor walk, a missing final path is an error here, since the item being
        // moved is expected to exist.
        var attributes = _tryGetAttributes(path);
        if (attributes is null)
        {
            throw new IOException("预期的迁移文件或目录已不存在。");
        }

        if ((attributes.Value & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("迁移文件或目录是重解析点/联接点，操作已停止。");
        }
    }

    public void EnsureMigrationRootsAreSeparate(
        string sourceDirectory,
        string targetDirectory,
        string controlDirectory)
    {
        EnsureSeparate(
            sourceDirectory,
            targetDirectory,
            "源目录和目标目录不能相同，也不能互为祖先目录。");
        // Both the old and new data folders must stay clear of the control folder, on top of being
        // clear of each other.
        EnsureDataDirectoryIsSeparateFromControl(sourceDirectory, controlDirectory);
        EnsureDataDirectoryIsSeparateFromControl(targetDirectory, controlDirectory);
    }

    public void EnsureDataDirectoryIsSeparateFromControl(
        string dataDirectory,
        string controlDirectory)
    {
        EnsureSeparate(dataDirectory, controlDirectory, "控制目录不能位于数据目录内，也不能包含数据目录。");
    }

    public void EnsureControlDirectoryIsSiblingOfDefaultDataDirectory(
        string controlDirectory,
        string defaultDataDirectory)
    {
        var controlParent = Path.GetDirectoryName(controlDirectory);
        var defaultParent = Path.GetDirectoryName(defaultDataDirectory);
        if (string.IsNullOrWhiteSpace(controlParent)
            || string.IsNullOrWhiteSpace(defaultParent)
            || !PathComparer.Equals(controlParent, defaultParent)
            || PathComparer.Equals(controlDirectory, defaultDataDirectory))
        {
            throw new ArgumentException(
                "固定控制目录必须与默认数据目录位于同一父目录下，且两者不能相同。");
        }

        // Siblings with different names can still nest through odd names, so the general
        // separation check runs too.
        EnsureDataDirectoryIsSeparateFromControl(defaultDataDirectory, controlDirectory);
    }

    internal static bool AreOnDifferentVolumes(string firstDirectory, string secondDirectory)
    {
        var firstRoot = Path.GetPathRoot(firstDirectory);
        var secondRoot = Path.GetPathRoot(secondDirectory);
        return !PathComparer.Equals(firstRoot, secondRoot);
    }

    internal static bool IsSameOrDescendant(string candidate, string possibleAncestor)
    {
        // Example: candidate "D:\a\b", ancestor "D:\a" gives "b" (descendant); "D:\c" against
        // "D:\a" gives "..\c" (not). A different drive gives a rooted result, which counts as not
        // a descendant.
        var relative = Path.GetRelativePath(possibleAncestor, candidate);
        return relative == "."
            || (!Path.IsPathRooted(relative)
                && !relative.Equals("..", StringComparison.Ordinal)
                && !relative.StartsWith(
                    ".." + Path.DirectorySeparatorChar,
                    StringComparison.Ordinal)
                && !relative.StartsWith(
                    ".." + Path.AltDirectorySeparatorChar,
                    StringComparison.Ordinal));
    }

    private static void EnsureSeparate(string first, string second, string message)
    {
        // Checked both ways so neither path may contain the other, and equal paths are refused
        // too.
        if (IsSameOrDescendant(first, second) || IsSameOrDescendant(second, first))
        {
            throw new ArgumentException(message);
        }
    }

    private static FileAttributes? TryGetPhysicalAttributes(string path)
    {
        try
        {
            // Missing paths map to null so callers can tell "not there" from "cannot check".
            return File.GetAttributes(path);
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or SecurityException)
        {
            // Access failures become IOException so callers that catch IO errors treat an
            // unreadable attribute as unsafe instead of skipping the check.
            throw new IOException("无法安全检查存储目录的重解析点属性。", exception);
        }
    }
}
