/*
 * Flattens a folder tree reached through late-bound dynamic calls into a list of entries, and
 * waits for a requested copy to show up on disk. EnumerateRecursive reads each item's properties
 * through the Safe* wrappers, which turn any failure into a default value. It then descends into
 * subfolders via GetFolder. WaitForCopiedPath polls ResolveCopiedPath until a path matches or time
 * runs out, and ReleaseCom frees COM wrappers.
 */
using System.IO;
using System.Runtime.InteropServices;
using SelnoBex.Models;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    /// <summary>
    /// One permit, so only one caller can hold this gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _mtpGate = new(1, 1);

    /// <summary>
    /// The same destination list is shared across the whole recursion, so maxItems caps the total
    /// and not each folder. Starting at depth 0 with maxDepth 1 lists the top level and its
    /// subfolders' contents, but nothing deeper.
    /// </summary>
    private static void EnumerateRecursive(
        dynamic folder,
        string relativeBase,
        int depth,
        int maxDepth,
        List<MtpEntry> destination,
        int maxItems)
    {
        if (destination.Count >= maxItems)
            return;

        dynamic items = folder.Items();
        int count = Convert.ToInt32(items.Count);

        for (int index = 0; index < count; index++)
        {
            // Checked again for each item because recursive calls may have filled the shared list.
            if (destination.Count >= maxItems)
                return;

            dynamic item = items.Item(index);
            if (item is null)
                continue;

            string name = SafeString(() => item.Name);
            bool isFolder = SafeBool(() => item.IsFolder);
            // Paths are joined with backslashes, e.g. "DCIM" then "DCIM\Camera".
            string relativePath = string.IsNullOrWhiteSpace(relativeBase)
                ? name
                : relativeBase + @"\" + name;

            long size = SafeLong(() => item.Size);
            DateTime? modified = SafeDate(() => item.ModifyDate);
            // Folders get "Pasta", files without an extension get "Arquivo", and other files get
            // the upper-cased extension with its dot, such as ".JPG".
            string type = isFolder
                ? "Pasta"
                : Path.GetExtension(name).Trim().Length == 0
                    ? "Arquivo"
                    : Path.GetExtension(name).ToUpperInvariant();

            destination.Add(new MtpEntry
            {
                Name = name,
                RelativePath = relativePath,
                Type = type,
                Size = size,
                Modified = modified,
                IsFolder = isFolder
            });

            // Each entry is added before its children, so a parent always precedes them. A failing
            // subfolder is skipped, and entries already added from it are kept.
            if (isFolder && depth < maxDepth)
            {
                try
                {
                    dynamic? child = GetFolder(item);
                    if (child is not null)
                        EnumerateRecursive(child, relativePath, depth + 1, maxDepth, destination, maxItems);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Reads GetFolder as a property first, and calls it as a method only if that throws.
    /// </summary>
    private static dynamic? GetFolder(dynamic item)
    {
        try
        {
            return item.GetFolder;
        }
        catch
        {
            return item.GetFolder();
        }
    }

    /// <summary>
    /// Any exception from the getter gives "", and so does a null value.
    /// </summary>
    private static string SafeString(Func<object?> getter)
    {
        try
        {
            return getter()?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static bool SafeBool(Func<object?> getter)
    {
        try
        {
            return Convert.ToBoolean(getter());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Both a null value and a failed conversion give 0.
    /// </summary>
    private static long SafeLong(Func<object?> getter)
    {
        try
        {
            object? value = getter();
            return value is null ? 0 : Convert.ToInt64(value);
        }
        catch
        {
            return 0;
        }
    }

    private static DateTime? SafeDate(Func<object?> getter)
    {
        try
        {
            object? value = getter();
            return value is null ? null : Convert.ToDateTime(value);
        }
        catch
        {
            return null;
        }
    }

    private static string WaitForCopiedPath(string expectedPath, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;

        // Polls every 500 ms against a deadline based on UtcNow.
        while (DateTime.UtcNow < deadline)
        {
            string? actualPath = ResolveCopiedPath(expectedPath);
            if (actualPath is not null)
            {
                // Adds a one-second pause after a match before returning the path, which may
                // differ from expectedPath.
                Thread.Sleep(1000);
                return actualPath;
            }

            Thread.Sleep(500);
        }

        throw new TimeoutException("A cópia foi solicitada ao Windows, mas não foi possível confirmar sua conclusão.");
    }

    private static string? ResolveCopiedPath(string expectedPath)
    {
        if (File.Exists(expectedPath) || Directory.Exists(expectedPath))
            return expectedPath;

        string? directory = Path.GetDirectoryName(expectedPath);
        string fileName = Path.GetFileName(expectedPath);

        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName) || !Directory.Exists(directory))
            return null;

        // Falls back to the same name with any added extension, e.g. "photo" matches "photo.jpg",
        // and takes the first match enumerated.
        return Directory.EnumerateFileSystemEntries(directory, fileName + ".*").FirstOrDefault();
    }

    /// <summary>
    /// Non-COM objects are ignored, and release errors are swallowed.
    /// </summary>
    private static void ReleaseCom(object? value)
    {
        if (value is null)
            return;

        try
        {
            if (Marshal.IsComObject(value))
                Marshal.FinalReleaseComObject(value);
        }
        catch
        {
        }
    }
}
