/*
 * Finds the folder that directly contains an "Android" folder, checking the device folder itself
 * first and then each direct child folder.
 */
using System;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    static object FindStorageContainingAndroid(dynamic deviceFolder)
    {
        if (FindFolder(deviceFolder, "Android") != null)
            return deviceFolder;

        dynamic items = deviceFolder.Items();
        for (int i = 0; i < Convert.ToInt32(items.Count); i++)
        {
            dynamic child = items.Item(i);
            if (child == null || !SafeBool(() => child.IsFolder))
                continue;
            // If opening or searching one child throws, that child is skipped and the scan goes
            // on.
            try
            {
                dynamic childFolder = GetFolder(child);
                if (FindFolder(childFolder, "Android") != null)
                    return childFolder;
            }
            catch { }
        }

        // Null means no "Android" folder was found at either level.
        return null;
    }
}
