/*
 * Runs the bridge server against a ControllerTree and calls it over HTTP. xUnit makes a new
 * instance per test, so each test gets a fresh tree, a server started on the fixed port in the
 * constructor and a client aimed at it, all torn down in Dispose. The fixed port is one reason the
 * assembly attribute in ControllerTree turns off parallel test runs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SelnoBex.Models;
using SelnoBex.Services;
using Xunit;

namespace SelnoBex.Tests;

public sealed class BridgeLocalServerTests : IDisposable
{
    /// <summary>
    /// Field initializers run in order, so the tree and its ThisPc exist before the server is
    /// created and started.
    /// </summary>
    private readonly ControllerTree _tree = new();
    private readonly BridgeLocalServer _server = new(new ShellMtpService(), _ => { });
    private readonly HttpClient _http = new() { BaseAddress = new Uri($"http://localhost:{BridgeLocalServer.Port}/") };

    public BridgeLocalServerTests() => _server.Start();

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        _tree.Dispose();
    }

    [Fact]
    public async Task Status_answers_the_last_scan()
    {
        var before = await _http.GetFromJsonAsync<JsonElement>("status");
        Assert.False(before.GetProperty("deviceDetected").GetBoolean());
        // Before any SetScan the server returns its initial scan, with detection false and only
        // the default message.
        Assert.Equal("Nenhuma detecção executada.", before.GetProperty("message").GetString());

        _server.SetScan(new DeviceScanResult { DeviceDetected = true, StorageName = "Armazenamento interno" });
        var after = await _http.GetFromJsonAsync<JsonElement>("status");
        Assert.True(after.GetProperty("deviceDetected").GetBoolean());
        Assert.Equal("Armazenamento interno", after.GetProperty("storageName").GetString());
    }

    [Fact]
    public async Task Missions_lists_the_controller_missions()
    {
        var missions = (await _http.GetFromJsonAsync<JsonElement[]>("missions"))!;

        // MissionA comes first although ControllerTree creates MissionB first, because the listing
        // is sorted by id.
        Assert.Equal(new[] { ControllerTree.MissionA, ControllerTree.MissionB }, missions.Select(m => m.GetProperty("missionId").GetString()));
        Assert.Equal(2, missions[0].GetProperty("imageCount").GetInt32());
    }

    [Fact]
    public async Task Post_replaces_the_main_file_and_answers_its_hash()
    {
        byte[] kmz = "PK nova missao"u8.ToArray();

        var response = await _http.PostAsync("missions/" + ControllerTree.MissionA, new ByteArrayContent(kmz));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The server's hash is compared as uppercase hex, the form Convert.ToHexString produces.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(kmz)), body.GetProperty("sha256").GetString());
        Assert.Equal(kmz, File.ReadAllBytes(_tree.MainFile(ControllerTree.MissionA)));
    }

    [Fact]
    public async Task Post_with_an_invalid_id_answers_400_and_changes_nothing()
    {
        string before = File.ReadAllText(_tree.MainFile(ControllerTree.MissionA));

        var response = await _http.PostAsync("missions/nao-e-guid", new ByteArrayContent("x"u8.ToArray()));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The error text is the ArgumentException message, which appends the parameter name.
        Assert.Equal("ID de missao invalido. (Parameter 'missionId')", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(before, File.ReadAllText(_tree.MainFile(ControllerTree.MissionA)));
    }

    [Fact]
    public async Task A_page_from_another_site_is_refused_and_changes_nothing()
    {
        string before = File.ReadAllText(_tree.MainFile(ControllerTree.MissionA));
        var post = new HttpRequestMessage(HttpMethod.Post, "missions/" + ControllerTree.MissionA) { Content = new ByteArrayContent("x"u8.ToArray()) };
        post.Headers.Add("Origin", "https://example.com");
        var read = new HttpRequestMessage(HttpMethod.Get, "missions");
        read.Headers.Add("Origin", "https://example.com");

        // A foreign Origin is refused for reads as well as writes, and the main file is checked to
        // be untouched.
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(post)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(read)).StatusCode);
        Assert.Equal(before, File.ReadAllText(_tree.MainFile(ControllerTree.MissionA)));
    }
}
