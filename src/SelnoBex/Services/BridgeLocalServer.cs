/*
 * Serves a local JSON API on localhost:8765. GET /status returns the scan last given to SetScan,
 * GET /missions lists the controller's mission candidates, and POST /missions/{id} writes the
 * request body over that mission's main file. Start opens the listener and runs an accept loop
 * that starts a handler for each request without awaiting it. Dispose closes the listener, which
 * ends the loop. Any request whose Origin header is not loopback is refused before routing.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using SelnoBex.Models;

namespace SelnoBex.Services;

public sealed class BridgeLocalServer : IDisposable
{
    public const int Port = 8765;

    /// <summary>
    /// Web defaults give camelCase names, so DeviceDetected is sent as deviceDetected.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ShellMtpService _mtp;
    private readonly Action<string> _log;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// SetScan replaces this object and only GET /status reads it; until a scan is set, it carries
    /// just this message.
    /// </summary>
    private DeviceScanResult _scan = new() { Message = "Nenhuma detecção executada." };

    public BridgeLocalServer(ShellMtpService mtp, Action<string> log)
    {
        _mtp = mtp;
        _log = log;
        _listener.Prefixes.Add($"http://localhost:{Port}/");
    }

    public void Start()
    {
        _listener.Start();
        _log($"Servidor local ouvindo em http://localhost:{Port}/");
        _ = AcceptAsync();
    }

    public void SetScan(DeviceScanResult scan) => _scan = scan;

    public void Dispose() => _listener.Close();

    /// <summary>
    /// GetContextAsync throws once Dispose closes the listener, and the catch turns that into the
    /// end of this loop.
    /// </summary>
    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            _ = HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        // Trailing slashes are trimmed, so /status/ matches /status, but a bare /missions/ becomes
        // /missions and falls through to 404.
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        _log($"Bridge: {request.HttpMethod} {path}");
        response.AddHeader("Access-Control-Allow-Origin", "*");

        object? body = null;
        try
        {
            string? origin = request.Headers["Origin"];
            if (origin is not null && !(Uri.TryCreate(origin, UriKind.Absolute, out Uri? originUri) && originUri.IsLoopback))
            {
                response.StatusCode = 403;
                body = new { error = "Origem não permitida: " + origin };
            }
            else if (request.HttpMethod == "OPTIONS")
            {
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                response.StatusCode = 204;
            }
            else if (request.HttpMethod == "GET" && path == "/status")
                body = _scan;
            else if (request.HttpMethod == "GET" && path == "/missions")
                body = ShellMtpService.BuildMissionCandidates(await _mtp.ListWaypointAsync());
            else if (request.HttpMethod == "POST" && path.StartsWith("/missions/"))
                body = await ReplaceMainFileAsync(path["/missions/".Length..], request.InputStream);
            else
            {
                response.StatusCode = 404;
                body = new { error = "Rota não encontrada: " + request.HttpMethod + " " + path };
            }
        }
        catch (Exception ex)
        {
            _log("Bridge ERRO: " + ex.Message);
            // ArgumentException, as thrown for a malformed mission id, maps to 400; any other
            // failure maps to 500.
            response.StatusCode = ex is ArgumentException ? 400 : 500;
            body = new { error = ex.Message };
        }

        if (body is not null)
        {
            response.ContentType = "application/json; charset=utf-8";
            await JsonSerializer.SerializeAsync(response.OutputStream, body, JsonOptions);
        }

        response.Close();
    }

    private async Task<object> ReplaceMainFileAsync(string missionId, Stream kmz)
    {
        // The body goes to a temporary file first because the overwrite takes a file path; the
        // finally deletes it whether or not the write succeeds.
        string tempFile = Path.GetTempFileName();
        try
        {
            await using (FileStream file = File.Create(tempFile))
                await kmz.CopyToAsync(file);

            string sha256 = await _mtp.OverwriteMissionMainFileAsync(missionId, tempFile);
            _log($"Bridge: missão {missionId} gravada no DJI RC 2 (SHA-256 {sha256}).");
            return new { missionId, sha256 };
        }
        finally
        {
            File.Delete(tempFile);
        }
    }
}
