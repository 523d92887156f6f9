// Stand-in for the vendor's update server: serves on 127.0.0.1 the manifest the update check
// reads (GET .../update.json) and the installer files it names (GET or HEAD /files/<name>).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace UpdateServerStub;

public sealed class UpdateServer : IDisposable
{
    /// <summary>The manifest without downloadUrl and sha256, plus "package": the installer's file name.</summary>
    public const string TemplateFileName = "update-template.json";

    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public UpdateServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
    }

    public string BaseAddress { get; }

    public string ManifestUrl => BaseAddress + "update.json";

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        var withBody = context.Request.HttpMethod != "HEAD";
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            if (path.EndsWith("/update.json", StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(_folder, TemplateFileName)))
            {
                var body = Encoding.UTF8.GetBytes(BuildManifest());
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                if (withBody)
                    await response.OutputStream.WriteAsync(body);
            }
            else if (path.StartsWith("/files/", StringComparison.Ordinal)
                     && FindPackage(Uri.UnescapeDataString(path["/files/".Length..])) is { } file)
            {
                await using var stream = File.OpenRead(file);
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = stream.Length;
                if (withBody)
                    await stream.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or HttpListenerException)
        {
            Console.Error.WriteLine($"{context.Request.Url}: {ex.Message}");
            response.StatusCode = (int)HttpStatusCode.InternalServerError;
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>
    /// The template with "package" replaced by the package's address on this server and the
    /// SHA-256 of the package file as it is now.
    /// </summary>
    public string BuildManifest()
    {
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_folder, TemplateFileName)))?.AsObject()
                       ?? throw new InvalidDataException(TemplateFileName + " is empty");
        var package = manifest["package"]?.GetValue<string>()
                      ?? throw new InvalidDataException(TemplateFileName + " names no package");
        var file = FindPackage(package) ?? throw new InvalidDataException("package not found: " + package);
        manifest.Remove("package");

        using (var stream = File.OpenRead(file))
            manifest["sha256"] = Convert.ToHexStringLower(SHA256.HashData(stream));
        manifest["downloadUrl"] = BaseAddress + "files/" + Uri.EscapeDataString(package);
        return manifest.ToJsonString();
    }

    /// <summary>A file directly in the folder, other than the template; null when there is none.</summary>
    private string? FindPackage(string name)
    {
        if (name.Length == 0 || name != Path.GetFileName(name) || name == TemplateFileName)
            return null;
        var path = Path.Combine(_folder, name);
        return File.Exists(path) ? path : null;
    }
}
