/*
 * Starts Windows Shell as a late-bound Shell.Application COM object, then scans the CsidlDrives
 * namespace for an item named like DjiDeviceName.
 */
using System;

namespace SelnoBex.Services
{
    public sealed partial class ShellMtpService
    {
        private static dynamic CreateShell()
        {
            var type = Type.GetTypeFromProgID("Shell.Application") ?? Type.GetType("Shell.Application");
            if (type is null) throw new InvalidOperationException("Windows Shell.Application não disponível.");
            // A null instance raises the same exception type as a missing ProgID.
            return Activator.CreateInstance(type) ?? throw new InvalidOperationException("Falha ao iniciar Windows Shell.");
        }

        private static dynamic? FindDjiRc2(dynamic shell)
        {
            dynamic folder = shell.NameSpace(CsidlDrives);
            if (folder is null) return null;
            dynamic items = folder.Items();
            // Count arrives as a dynamic COM value, so it is converted before bounding the loop.
            int count = Convert.ToInt32(items.Count);
            for (int i = 0; i < count; i++)
            {
                dynamic item = items.Item(i);
                if (item is null) continue;
                string name = SafeString(() => item.Name);
                // Items are checked in order, so an earlier item whose name only contains
                // DjiDeviceName wins over a later exact match.
                if (name.Equals(DjiDeviceName, StringComparison.OrdinalIgnoreCase)) return item;
                if (name.Contains(DjiDeviceName, StringComparison.OrdinalIgnoreCase)) return item;
            }
            return null;
        }

        /// <summary>
        /// True for any text Guid.TryParse accepts, whether braced, hyphenated or plain hex.
        /// </summary>
        private static bool IsGuidFolderName(string name) => Guid.TryParse(name, out _);
    }
}
