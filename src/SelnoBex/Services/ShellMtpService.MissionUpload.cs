/*
 * Copies a local file into an existing mission folder on the connected controller through the
 * Windows Shell COM object. It also hashes local files and checks that mission IDs parse as GUIDs.
 * Every shell operation goes through RunMtpAsync, so only one device operation runs at a time.
 */
using System.IO;
using System.Security.Cryptography;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    private async Task<T> RunMtpAsync<T>(Func<T> action)
    {
        // Holding the gate for the whole shell call keeps concurrent callers from touching the
        // device at once.
        await _mtpGate.WaitAsync();
        try
        {
            return await StaTask.Run(action);
        }
        finally
        {
            // Releasing in finally means a thrown lookup error does not leave the gate held and
            // block later calls.
            _mtpGate.Release();
        }
    }

    private Task CopyLocalFileToMissionFolderAsync(string missionId, string localFilePath)
    {
        return RunMtpAsync(() =>
        {
            dynamic shell = CreateShell();
            try
            {
                // Each step narrows the search: device, storage, waypoint folder, then mission
                // folder. A missing level throws, so the lambda either returns true or fails.
                dynamic device = FindDjiRc2(shell) ?? throw new InvalidOperationException("DJI RC 2 nao encontrado.");
                dynamic deviceFolder = GetFolder(device);
                var storage = FindStorageContainingAndroid(deviceFolder) ?? throw new InvalidOperationException("Armazenamento interno nao encontrado.");
                var waypointFolderItem = ResolveWaypointFolder(storage) ?? throw new InvalidOperationException("Diretorio waypoint nao encontrado.");
                var missionFolderItem = FindByRelativePath(waypointFolderItem, missionId) ?? throw new DirectoryNotFoundException("Missao DJI Fly nao encontrada: " + missionId);
                if (!SafeBool(() => missionFolderItem.IsFolder))
                {
                    throw new InvalidOperationException("A missao selecionada nao e uma pasta DJI Fly.");
                }

                dynamic targetFolder = GetFolder(missionFolderItem);
                // The source is opened as a shell namespace item, because CopyHere takes a shell
                // item rather than a file path.
                dynamic tempFolder = shell.NameSpace(Path.GetDirectoryName(localFilePath));
                if (tempFolder == null)
                {
                    throw new InvalidOperationException("Nao foi possivel acessar a pasta temporaria local.");
                }

                var sourceItem = tempFolder.ParseName(Path.GetFileName(localFilePath));
                if (sourceItem == null)
                {
                    throw new InvalidOperationException("Nao foi possivel preparar o arquivo local para copia.");
                }

                targetFolder.CopyHere(sourceItem, 1556);
                // The pause gives the shell copy time to run before the finally block releases the
                // shell object.
                Thread.Sleep(1800);
                return true;
            }
            finally
            {
                ReleaseCom(shell);
            }
        });
    }

    public static string CalculateSha256(string path)
    {
        if (!File.Exists(path))
        {
            // A missing file yields an empty string instead of an exception. Otherwise the result
            // is 64 uppercase hex characters.
            return "";
        }
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    private static void ValidateMissionId(string missionId)
    {
        if (!Guid.TryParse(missionId, out _))
        {
            throw new ArgumentException("ID de missao invalido.", nameof(missionId));
        }
    }
}
