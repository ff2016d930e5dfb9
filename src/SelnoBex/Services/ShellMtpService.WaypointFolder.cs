/*
 * Finds the waypoint folder on a device by walking a fixed chain of subfolders from a storage
 * folder, one FindFolder call per level. A missing level ends the walk with null.
 */
using System;

namespace SelnoBex.Services
{
    /// <summary>
    /// Shell.Application-based MTP file access for the DJI RC 2.
    /// </summary>
    public sealed partial class ShellMtpService
    {
        static object? ResolveWaypointFolder(dynamic storageFolder)
        {
            // Storage folder → Android → data → dji.go.v5 → files → waypoint
            dynamic? android = FindFolder(storageFolder, "Android");
            // Each lookup needs the folder found one level up, so it stops at the first missing
            // level rather than passing null onward.
            if (android == null) return null;
            dynamic? data = FindFolder(android, "data");
            if (data == null) return null;
            dynamic? djiDir = FindFolder(data, "dji.go.v5");
            if (djiDir == null) return null;
            dynamic? filesDir = FindFolder(djiDir, "files");
            if (filesDir == null) return null;
            return FindFolder(filesDir, "waypoint");
        }

        static object? FindFolder(dynamic parentFolder, string folderName)
        {
            dynamic items = parentFolder.Items();
            int count = Convert.ToInt32(items.Count);
            for (int i = 0; i < count; i++)
            {
                dynamic item = items.Item(i);
                if (item == null) continue;
                // Only folders match, and names compare case-insensitively, so "ANDROID" also
                // matches "Android". The loop returns on the first match.
                if (SafeBool(() => item.IsFolder) && SafeString(() => item.Name).Equals(folderName, StringComparison.OrdinalIgnoreCase))
                {
                    // If opening the matched folder throws, the result is null, and later items
                    // with the same name are not tried.
                    try { return GetFolder(item); }
                    catch { return null; }
                }
            }
            // An empty listing or no matching folder gives null.
            return null;
        }
    }
}
