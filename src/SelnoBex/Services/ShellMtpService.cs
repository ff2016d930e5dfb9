/*
 * Walks a connected controller's storage through a dynamic shell object, folder by folder down to
 * Android/data/dji.go.v5/files/waypoint. Each level found sets a flag on DeviceScanResult, and the
 * first missing level ends the walk with a status message. The shell object is released in the
 * finally block on every exit.
 */
using SelnoBex.Models;

namespace SelnoBex.Services;

public sealed partial class ShellMtpService
{
    private DeviceScanResult DetectInternal()
    {
        var result = new DeviceScanResult();
        // Created before the try so the finally block can release it even when a later lookup
        // throws.
        dynamic shell = CreateShell();

        try
        {
            var device = FindDjiRc2(shell);

            if (device == null)
            {
                result.Message = "DJI RC 2 não encontrado. Conecte o controle via USB.";
                return result;
            }

            result.DeviceDetected = true;
            // The read is passed as a lambda, so SafeString decides when the property is read.
            result.DeviceName = SafeString(() => device.Name);

            var rootFolder = GetFolder(device);
            // The storage is chosen by whether it holds an Android folder, not by its title.
            dynamic storage = FindStorageContainingAndroid(rootFolder);

            if (storage == null)
            {
                result.Message = "DJI RC 2 encontrado, mas o armazenamento interno não pôde ser acessado.";
                return result;
            }

            result.StorageDetected = true;
            result.StorageName = SafeString(() => storage.Title);

            dynamic? androidFolder = FindFolder(storage, "Android");
            if (androidFolder == null)
            {
                result.Message = "Pasta Android não encontrada.";
                return result;
            }

            result.AndroidDetected = true;

            dynamic? dataFolder = FindFolder(androidFolder, "data");
            if (dataFolder == null)
            {
                result.Message = "Pasta Android/data não encontrada.";
                return result;
            }

            // A missing package folder leaves AndroidDetected true but DjiFlyDetected false.
            dynamic? djiFlyFolder = FindFolder(dataFolder, "dji.go.v5");
            if (djiFlyFolder == null)
            {
                result.Message = "DJI Fly (dji.go.v5) não encontrado.";
                return result;
            }

            result.DjiFlyDetected = true;

            dynamic? filesFolder = FindFolder(djiFlyFolder, "files");
            if (filesFolder == null)
            {
                result.Message = "Pasta DJI Fly/files não encontrada.";
                return result;
            }

            dynamic? waypointFolder = FindFolder(filesFolder, "waypoint");
            if (waypointFolder == null)
            {
                result.Message = "Pasta waypoint não encontrada.";
                return result;
            }

            result.WaypointDetected = true;
            result.Message = "DJI RC 2 e diretório de missões detectados.";
            return result;
        }
        finally
        {
            // Runs on every early return as well as on exceptions.
            ReleaseCom(shell);
        }
    }
}
