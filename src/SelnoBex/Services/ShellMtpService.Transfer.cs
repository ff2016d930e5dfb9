/*
 * Copies items between the DJI RC 2 and the computer through the Windows Shell COM object. Upload
 * uses a hash check to prove that a mission file really arrived. CopyToComputerAsync walks from
 * the device to internal storage, then to the waypoint folder, then to the item at a relative
 * path, and copies that item out. OverwriteMissionMainFileAsync stages and uploads a file, then
 * reads it back with CopyToComputerAsync until its SHA-256 matches.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    public Task<string> CopyToComputerAsync(string relativePath, string destinationFolder)
    {
        return RunMtpAsync(() =>
        {
            // The destination must exist before shell.NameSpace can resolve it as a folder.
            Directory.CreateDirectory(destinationFolder);
            dynamic shell = CreateShell();
            try
            {
                dynamic rc2 = FindDjiRc2(shell) ?? throw new InvalidOperationException("DJI RC 2 não encontrado.");
                dynamic internalStorage = FindStorageContainingAndroid(GetFolder(rc2))
                    ?? throw new InvalidOperationException("Armazenamento interno não encontrado.");
                // The relative path is resolved under the waypoint folder, so callers pass paths
                // such as "id\id".
                dynamic waypointFolder = ResolveWaypointFolder(internalStorage)
                    ?? throw new InvalidOperationException("Diretório waypoint não encontrado.");
                dynamic sourceItem = FindByRelativePath(waypointFolder, relativePath)
                    ?? throw new FileNotFoundException("Arquivo não encontrado no RC 2: " + relativePath);

                string copiedName = SafeString(() => sourceItem.Name);
                bool sourceIsFolder = SafeBool(() => sourceItem.IsFolder);
                dynamic destination = shell.NameSpace(destinationFolder);
                if (destination == null) throw new InvalidOperationException("Não foi possível acessar a pasta de destino.");

                destination.CopyHere(sourceItem, 0x14);
                string copiedPath = Path.Combine(destinationFolder, copiedName);
                // When a folder with a GUID-style name is copied, the wait targets the same-named
                // file inside it, so it returns only once the inner file appears, within three
                // minutes.
                string waitedPath = WaitForCopiedPath(sourceIsFolder && IsGuidFolderName(copiedName) ? Path.Combine(copiedPath, copiedName) : copiedPath, TimeSpan.FromMinutes(3));
                Thread.Sleep(1000);
                // A folder source yields the folder path, and a file source yields the path that
                // WaitForCopiedPath returned.
                return sourceIsFolder ? copiedPath : waitedPath;
            }
            finally
            {
                // The shell is released even when a lookup throws.
                ReleaseCom(shell);
            }
        });
    }


    public async Task<string> OverwriteMissionMainFileAsync(string missionId, string sourceFilePath)
    {
        ValidateMissionId(missionId);
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("Arquivo de missao nao encontrado.", sourceFilePath);

        string expectedHash = CalculateSha256(sourceFilePath);
        string stagingDir = Path.Combine(Path.GetTempPath(), "SelnoBex", "staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDir);
        // The staged copy takes the mission id as its file name, which matches the
        // missionId\missionId path read back below.
        string stagedPath = Path.Combine(stagingDir, missionId);
        File.Copy(sourceFilePath, stagedPath, true);

        await CopyLocalFileToMissionFolderAsync(missionId, stagedPath);

        string verifyRoot = Path.Combine(Path.GetTempPath(), "SelnoBex", "verify", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(verifyRoot);

        Exception? last = null;
        // Up to 8 read-backs, each after a 900 ms delay, give at least 7.2 s of waiting before it
        // fails. Each attempt copies into its own numbered subfolder so earlier results never
        // collide.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            await Task.Delay(900);
            try
            {
                string copiedPath = await CopyToComputerAsync(missionId + "\\" + missionId, Path.Combine(verifyRoot, attempt.ToString()));
                string copiedHash = CalculateSha256(copiedPath);
                if (copiedHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                    return copiedHash;
                last = new InvalidOperationException("Hash do arquivo relido nao confere com o KMZ enviado.");
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        // Only the last attempt's error message is kept.
        throw new InvalidOperationException("A transferencia foi solicitada, mas o Bridge nao conseguiu confirmar o arquivo no DJI RC 2. " + last?.Message);
    }
}
