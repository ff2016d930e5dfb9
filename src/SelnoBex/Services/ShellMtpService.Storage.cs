using System;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    static object FindStorageContainingAndroid(dynamic deviceFolder)
    {
        dynamic a33 = FindFolder(deviceFolder, "Android");
        if (a33 != null)
            return deviceFolder;

        dynamic items = deviceFolder.Items();
        for (int i = 0; i < (int)Convert.ToInt32(items.Count); i++)
        {
            dynamic child = items.Item(i);
            if (child == null || !SafeBool(() => child.IsFolder))
                continue;
            try
            {
                dynamic childFolder = GetFolder(child);
                dynamic storage = FindFolder(childFolder, "Android");
                if (storage != null)
                    return childFolder;
            }
            catch { }
        }

        return null;
    }
}
