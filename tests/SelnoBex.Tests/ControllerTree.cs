/*
 * Builds a throwaway "This PC" folder that the Shell classes read through
 * Shell.Application.ThisPc. It holds a local disk and a DJI RC 2 with two missions, and Dispose
 * deletes it all. Parallel runs are off because ThisPc is static and every tree overwrites it.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoBex.Tests;

// A temporary "This PC" for the Shell stand-in, with a DJI RC 2 laid out like the controller's storage.
public sealed class ControllerTree : IDisposable
{
    public const string MissionA = "0b6f2a4e-1c3d-4e5f-8a9b-0c1d2e3f4a5b";
    public const string MissionB = "9a8b7c6d-5e4f-4a3b-2c1d-0e9f8a7b6c5d";

    public string Root { get; } = Directory.CreateTempSubdirectory("selnobex-").FullName;
    public string Waypoint { get; }

    public ControllerTree(bool withDjiFly = true)
    {
        Shell.Application.ThisPc = Path.Combine(Root, "ThisPc");
        Directory.CreateDirectory(Path.Combine(Shell.Application.ThisPc, "Disco Local (C:)"));
        string data = Path.Combine(Shell.Application.ThisPc, "DJI RC 2", "Armazenamento interno", "Android", "data");
        Directory.CreateDirectory(data);
        Waypoint = Path.Combine(data, "dji.go.v5", "files", "waypoint");
        // Without DJI Fly, the tree stops at Android/data, so dji.go.v5 and everything below it
        // are absent.
        if (!withDjiFly)
            return;

        // MissionB is created first, so creation order differs from the sorted order the tests
        // expect.
        foreach (string mission in new[] { MissionB, MissionA })
        {
            Directory.CreateDirectory(Path.Combine(Waypoint, mission, "image"));
            File.WriteAllText(Path.Combine(Waypoint, mission, mission), "kmz " + mission);
        }
        File.WriteAllText(Path.Combine(Waypoint, MissionA, "image", "1.jpg"), "a");
        File.WriteAllText(Path.Combine(Waypoint, MissionA, "image", "2.jpg"), "b");
        Directory.CreateDirectory(Path.Combine(Waypoint, "map_preview", MissionA));
        File.WriteAllText(Path.Combine(Waypoint, "map_preview", MissionA, "preview"), "p");
        Directory.CreateDirectory(Path.Combine(Waypoint, "cache"));
    }

    public string MainFile(string mission) => Path.Combine(Waypoint, mission, mission);

    public void Dispose() => Directory.Delete(Root, true);
}
