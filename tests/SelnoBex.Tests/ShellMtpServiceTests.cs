/*
 * Exercises ShellMtpService directly over a ControllerTree. It covers detection at each level of
 * the controller's folders, the mission listing and its counts, copying a mission to the computer,
 * and overwriting a main file. Each test builds its own tree with using, so ThisPc points at that
 * tree only for that test.
 */
using SelnoBex.Services;
using Xunit;

namespace SelnoBex.Tests;

public class ShellMtpServiceTests
{
    private readonly ShellMtpService _mtp = new();

    [Fact]
    public async Task DetectAsync_finds_the_controller_and_the_waypoint_folder()
    {
        using var tree = new ControllerTree();

        var scan = await _mtp.DetectAsync();

        Assert.True(scan.DeviceDetected && scan.StorageDetected && scan.AndroidDetected && scan.DjiFlyDetected && scan.WaypointDetected);
        Assert.Equal("DJI RC 2", scan.DeviceName);
        Assert.Equal("Armazenamento interno", scan.StorageName);
    }

    [Fact]
    public async Task DetectAsync_stops_at_the_first_missing_part()
    {
        using var tree = new ControllerTree(withDjiFly: false);

        var scan = await _mtp.DetectAsync();
        Assert.True(scan.AndroidDetected);
        Assert.False(scan.DjiFlyDetected || scan.WaypointDetected);
        Assert.Equal("DJI Fly (dji.go.v5) não encontrado.", scan.Message);

        // Removing the device folder makes detection fail at its first step, with the USB hint
        // message.
        Directory.Delete(Path.Combine(Shell.Application.ThisPc, "DJI RC 2"), true);
        scan = await _mtp.DetectAsync();
        Assert.False(scan.DeviceDetected);
        Assert.Equal("DJI RC 2 não encontrado. Conecte o controle via USB.", scan.Message);
    }

    [Fact]
    public async Task ListMissionCandidatesAsync_lists_each_uuid_folder_sorted()
    {
        using var tree = new ControllerTree();

        var missions = await _mtp.ListMissionCandidatesAsync();

        Assert.Equal(new[] { ControllerTree.MissionA, ControllerTree.MissionB }, missions.Select(m => m.MissionId));
        // The display name is expected to be Missao followed by the first eight characters of the
        // id.
        Assert.Equal("Missao 0b6f2a4e", missions[0].Name);
    }

    [Fact]
    public async Task BuildMissionCandidates_counts_items_images_main_file_and_preview()
    {
        using var tree = new ControllerTree();

        // BuildMissionCandidates takes the raw waypoint listing, the same pair of calls the
        // bridge's GET /missions makes.
        var missions = ShellMtpService.BuildMissionCandidates(await _mtp.ListWaypointAsync());

        Assert.Equal(2, missions.Count);
        var mission = missions[0];
        Assert.Equal(ControllerTree.MissionA, mission.MissionId);
        Assert.Equal(4, mission.ItemCount);
        Assert.Equal(2, mission.ImageCount);
        Assert.True(mission.MainFilePresent);
        // The preview path is relative to the waypoint folder and uses backslashes.
        Assert.Equal(@"map_preview\" + ControllerTree.MissionA + @"\preview", mission.PreviewRelativePath);
        // MissionB has an empty image folder and no map_preview entry.
        Assert.Equal(0, missions[1].ImageCount);
        Assert.False(missions[1].HasPreview);
    }

    [Fact]
    public async Task CopyToComputerAsync_copies_a_mission_folder_and_fails_on_a_missing_path()
    {
        using var tree = new ControllerTree();
        string destination = Path.Combine(tree.Root, "backup");

        // A path relative to the waypoint folder is copied into the destination under its own
        // name, and the returned path is that copy.
        string copied = await _mtp.CopyToComputerAsync(ControllerTree.MissionA, destination);

        Assert.Equal(Path.Combine(destination, ControllerTree.MissionA), copied);
        Assert.Equal(File.ReadAllText(tree.MainFile(ControllerTree.MissionA)), File.ReadAllText(Path.Combine(copied, ControllerTree.MissionA)));
        Assert.True(File.Exists(Path.Combine(copied, "image", "2.jpg")));
        // The cache folder exists but the file under it does not, so the copy throws
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => _mtp.CopyToComputerAsync(@"cache\nada.kmz", destination));
    }

    [Fact]
    public async Task OverwriteMissionMainFileAsync_writes_the_file_and_returns_its_hash()
    {
        using var tree = new ControllerTree();
        string source = Path.Combine(tree.Root, "nova.kmz");
        File.WriteAllText(source, "nova missao");

        string hash = await _mtp.OverwriteMissionMainFileAsync(ControllerTree.MissionB, source);

        Assert.Equal("nova missao", File.ReadAllText(tree.MainFile(ControllerTree.MissionB)));
        Assert.Equal(ShellMtpService.CalculateSha256(source), hash);
        // A mission id that is not GUID-shaped is rejected with ArgumentException, which the
        // bridge answers with 400.
        await Assert.ThrowsAsync<ArgumentException>(() => _mtp.OverwriteMissionMainFileAsync("nao-e-guid", source));
    }
}
