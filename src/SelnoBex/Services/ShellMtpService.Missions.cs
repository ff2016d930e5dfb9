/*
 * Finds the DJI RC 2 controller through the Windows Shell and lists what sits under its waypoint
 * folder. The public listing calls each wrap their work in RunMtpAsync. Each creates a Shell
 * object, then walks from the controller to the storage holding the Android folder and on to the
 * waypoint folder, and releases the Shell in a finally block. BuildMissionCandidates works only on
 * an already-fetched flat entry list and turns its GUID-named top-level folders into one mission
 * summary each.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using SelnoBex.Models;
using IO = System.IO;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    private const int CsidlDrives = 0x0011;

    public const string DjiDeviceName = "DJI RC 2";
    /// <summary>
    /// Shown here only as the message of the DirectoryNotFoundException when the waypoint folder
    /// cannot be resolved.
    /// </summary>
    public const string LogicalWaypointPath = @"Android\data\dji.go.v5\files\waypoint";

    public Task<DeviceScanResult> DetectAsync() =>
        RunMtpAsync(DetectInternal);

    public Task<List<MtpEntry>> ListWaypointAsync() =>
        RunMtpAsync(() =>
        {
            var shell = CreateShell();
            try
            {
                // Each lookup in the chain turns a null result into an exception, so the lambda
                // never returns a partial list and the finally still releases the Shell.
                var rc = FindDjiRc2(shell) ?? throw new InvalidOperationException("DJI RC 2 não encontrado.");
                var rootFolder = GetFolder(rc);
                var storage = FindStorageContainingAndroid(rootFolder) ?? throw new InvalidOperationException("Armazenamento interno do DJI RC 2 não encontrado.");
                var waypoint = ResolveWaypointFolder(storage) ?? throw new IO.DirectoryNotFoundException(LogicalWaypointPath);
                var entries = new List<MtpEntry>();
                EnumerateRecursive(waypoint, "", 0, 4, entries, 2500);
                return entries;
            }
            finally
            {
                ReleaseCom(shell);
            }
        });

    public Task<List<MtpEntry>> ListMissionCandidatesAsync() =>
        RunMtpAsync(() =>
        {
            var shell = CreateShell();
            try
            {
                var rc = FindDjiRc2(shell) ?? throw new InvalidOperationException("DJI RC 2 nao encontrado.");
                var rootFolder = GetFolder(rc);
                var storage = FindStorageContainingAndroid(rootFolder) ?? throw new InvalidOperationException("Armazenamento interno do DJI RC 2 nao encontrado.");
                var waypoint = ResolveWaypointFolder(storage) ?? throw new IO.DirectoryNotFoundException(LogicalWaypointPath);
                // The cast means BuildMissionCandidatesFast must actually return a List, or this
                // throws InvalidCastException.
                return (List<MtpEntry>)BuildMissionCandidatesFast(waypoint);
            }
            finally
            {
                ReleaseCom(shell);
            }
        });

    public static List<MtpEntry> BuildMissionCandidates(IReadOnlyCollection<MtpEntry> entries)
    {
        // Only direct children of the waypoint root qualify, because any backslash in RelativePath
        // marks a nested entry; ordering is by folder name.
        var folders = entries
            .Where(entry => entry.IsFolder && !entry.RelativePath.Contains('\\') && IsGuidFolderName(entry.Name))
            .OrderBy(entry => entry.Name)
            .ToList();

        var result = new List<MtpEntry>();
        foreach (var folder in folders)
        {
            var prefix = folder.Name + "\\";
            // Counts every nested entry under the folder, files and subfolders alike, so it is
            // zero for an empty folder.
            var items = entries.Count(entry => entry.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            var images = entries.Count(entry => !entry.IsFolder && entry.RelativePath.StartsWith(prefix + "image\\", StringComparison.OrdinalIgnoreCase));
            // The main file is a file inside the folder that has the folder's own name, e.g.
            // "X\X".
            var kmz = entries.Any(entry =>
                !entry.IsFolder &&
                entry.RelativePath.Equals(prefix + folder.Name, StringComparison.OrdinalIgnoreCase));
            // Previews live in a sibling map_preview tree keyed by mission id; the first matching
            // file wins, or an empty string when there is none.
            var previewFilePath = entries
                .Where(entry => !entry.IsFolder && entry.RelativePath.StartsWith("map_preview\\" + folder.Name + "\\", StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.RelativePath)
                .FirstOrDefault() ?? "";
            // Unlike previewFilePath this also matches folders, so HasPreview can be true while
            // PreviewRelativePath is empty.
            var preview = entries.Any(entry =>
                entry.RelativePath.StartsWith("map_preview\\" + folder.Name + "\\", StringComparison.OrdinalIgnoreCase));
            // The display name takes the first eight characters of the folder name, which assumes
            // IsGuidFolderName rejected shorter names.
            result.Add(new MtpEntry
            {
                Name = $"Missão {folder.Name[..8]}",
                MissionId = folder.Name,
                RelativePath = folder.RelativePath,
                Type = "Missão DJI Fly",
                Size = folder.Size,
                Modified = folder.Modified,
                IsFolder = true,
                PreviewRelativePath = previewFilePath,
                HasPreview = preview,
                PreviewStatus = preview ? "Preview DJI Fly detectado" : "Sem preview",
                MainFilePresent = kmz,
                ItemCount = items,
                ImageCount = images,
                Details = $"{folder.Name} | {items} itens | {images} imagens | " +
                          $"arquivo principal: {(kmz ? "sim" : "não")} | " +
                          $"preview: {(preview ? "sim" : "não")}"
            });
        }
        return result;
    }
}
