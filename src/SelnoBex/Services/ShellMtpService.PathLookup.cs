/*
 * Resolves a relative path with forward or back slashes against a dynamic shell folder, matching
 * each segment by name, ignoring case, among the children of the folder reached so far.
 */
using SelnoBex.Models;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    private static object? FindItem(object parentFolder, string itemName)
    {
        dynamic items = ((dynamic)parentFolder).Items();
        int count = Convert.ToInt32(items.Count);
        for (int i = 0; i < count; i++)
        {
            dynamic item = items.Item(i);
            if (item is null)
            {
                continue;
            }

            // The first child whose name matches ignoring case wins, so of two names that differ
            // only in case, the earlier one is returned.
            if (SafeString(() => item.Name).Equals(itemName, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }

        return null;
    }

    private static object? FindByRelativePath(object root, string relativePath)
    {
        // For example "/a//b/" becomes ["a","b"]; an empty path or one of only separators yields
        // no parts, and the method returns null rather than root.
        string[] parts = relativePath.Replace('/', '\\').Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        object current = root;
        for (int i = 0; i < parts.Length; i++)
        {
            object? child = FindItem(current, parts[i]);
            if (child is null)
            {
                return null;
            }

            // Only the final segment may be a non-folder; intermediate segments must be folders to
            // descend.
            if (i == parts.Length - 1)
            {
                return child;
            }

            if (!SafeBool(() => ((dynamic)child).IsFolder))
            {
                return null;
            }

            current = GetFolder(child);
        }

        return null;
    }
}
