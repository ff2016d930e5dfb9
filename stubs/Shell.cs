// Stand-in for the Windows Shell (the Shell.Application COM object) and the DJI RC 2 it reaches over MTP.
// Off Windows, Type.GetTypeFromProgID finds no Shell and ShellMtpService falls back to Type.GetType("Shell.Application"),
// which finds this class where it is compiled in (the tests). "This PC" is the local folder Application.ThisPc;
// each folder in it stands for a device, the storage under it and their files. Only what ShellMtpService calls is here.
namespace Shell;

public class Application
{
    public static string ThisPc { get; set; } = "";

    public Folder? NameSpace(object location)
    {
        // Here any int location gives ThisPc, whereas the Windows Shell maps each special-folder
        // number to its own folder.
        string path = location is int ? ThisPc : (string)location;
        return Directory.Exists(path) ? new Folder(path) : null;
    }
}

public class Folder(string path)
{
    public string Title => Path.GetFileName(path);

    public FolderItems Items() =>
        new(Directory.GetFileSystemEntries(path).Order(StringComparer.Ordinal).Select(entry => new FolderItem(entry)).ToList());

    public FolderItem? ParseName(string name)
    {
        string entry = Path.Combine(path, name);
        return File.Exists(entry) || Directory.Exists(entry) ? new FolderItem(entry) : null;
    }

    /// <summary>
    /// The options argument is ignored here and the copy finishes before returning. The Windows
    /// Shell's CopyHere can return while the copy is still running.
    /// </summary>
    public void CopyHere(FolderItem item, object options) => Copy(item.FullPath, Path.Combine(path, item.Name));

    private static void Copy(string source, string target)
    {
        if (File.Exists(source))
        {
            File.Copy(source, target, true);
            return;
        }

        Directory.CreateDirectory(target);
        foreach (string entry in Directory.GetFileSystemEntries(source))
            Copy(entry, Path.Combine(target, Path.GetFileName(entry)));
    }
}

public class FolderItems(List<FolderItem> items)
{
    public int Count => items.Count;

    public FolderItem Item(int index) => items[index];
}

public class FolderItem(string path)
{
    internal string FullPath => path;
    public string Name => Path.GetFileName(path);
    public bool IsFolder => Directory.Exists(path);
    public long Size => IsFolder ? 0 : new FileInfo(path).Length;
    public DateTime ModifyDate => File.GetLastWriteTime(path);
    public Folder GetFolder => new(path);
}
