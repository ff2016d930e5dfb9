/*
 * Lists an MTP folder's children through late-bound calls, either collecting subfolders whose
 * names pass IsGuidFolderName as mission entries without opening them, or counting items
 * recursively down to a depth limit. Properties are read through the Safe helpers.
 */
using System.Linq;
using SelnoBex.Models;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    private static List<MtpEntry> BuildMissionCandidatesFast(dynamic waypoint)
    {
        var results = new List<MtpEntry>();
        dynamic items = waypoint.Items();
        for (var i = 0; i < Convert.ToInt32(items.Count); i++)
        {
            dynamic item = items.Item(i);
            if (item == null)
            {
                continue;
            }

            string id = SafeString(() => item.Name);
            if (SafeBool(() => item.IsFolder) && IsGuidFolderName(id))
            {
                // Entries carry only listing metadata, with preview and counts left empty, and the
                // display name keeps the first eight characters of the folder id.
                results.Add(new MtpEntry
                {
                    Name = "Missao " + id[..8],
                    MissionId = id,
                    RelativePath = id,
                    Type = "Missao DJI Fly",
                    Size = SafeLong(() => item.Size),
                    Modified = SafeDate(() => item.ModifyDate),
                    IsFolder = true,
                    PreviewRelativePath = "",
                    HasPreview = false,
                    PreviewStatus = "Listagem rapida",
                    MainFilePresent = true,
                    ItemCount = 0,
                    ImageCount = 0,
                    Details = id + " | pasta UUID candidata DJI Fly"
                });
            }
        }

        // Since every name shares the prefix, this orders missions by their id's first eight
        // characters.
        return results.OrderBy(entry => entry.Name).ToList();
    }

    private static int CountFolderItems(dynamic folder, int depth, int maxDepth)
    {
        int count = 0;
        dynamic items = folder.Items();
        for (var i = 0; i < Convert.ToInt32(items.Count); i++)
        {
            dynamic item = items.Item(i);
            if (item == null)
            {
                continue;
            }

            // Each non-null item counts once, so starting at depth 0 with maxDepth 1, a root
            // holding two folders of three files each gives 2 + 6 = 8.
            count++;
            if (depth < maxDepth && SafeBool(() => item.IsFolder))
            {
                try
                {
                    // A subfolder that fails to open or list still counts as one item, and only
                    // its contents are lost.
                    count += CountFolderItems(GetFolder(item), depth + 1, maxDepth);
                }
                catch
                {
                }
            }
        }

        return count;
    }
}
