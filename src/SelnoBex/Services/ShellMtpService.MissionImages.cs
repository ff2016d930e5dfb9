/*
 * Walks shell folder objects late-bound through dynamic, counting or picking the items whose
 * IsFolder check, read through SafeBool, is false.
 */
using System;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    /// <summary>
    /// Returns zero when FindFolder finds no "image" subfolder; otherwise counts that subfolder's
    /// direct non-folder entries, without descending further.
    /// </summary>
    private static int CountMissionImages(dynamic missionFolder)
    {
        dynamic imageFolder = FindFolder(missionFolder, "image");
        if (imageFolder == null)
        {
            return 0;
        }

        dynamic items = imageFolder.Items();
        int count = Convert.ToInt32(items.Count);
        int total = 0;
        for (int index = 0; index < count; index++)
        {
            dynamic item = items.Item(index);
            // Null entries are skipped, not counted.
            if (item != null && !SafeBool(() => item.IsFolder))
            {
                total++;
            }
        }

        return total;
    }

    /// <summary>
    /// Returns the first non-folder item in enumeration order, or null when there is none.
    /// </summary>
    private static dynamic? FindFirstFile(dynamic folder)
    {
        dynamic items = folder.Items();
        int count = Convert.ToInt32(items.Count);
        for (int index = 0; index < count; index++)
        {
            dynamic item = items.Item(index);
            if (item == null || SafeBool(() => item.IsFolder))
            {
                continue;
            }

            return item;
        }

        return null;
    }
}
