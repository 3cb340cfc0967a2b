using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AlvaVia.Payloader.Models;
using Newtonsoft.Json;

namespace NorveLin.Tests;

/// <summary>
/// An update server for the tests: serves Manifest as manifest.json and the files put on it,
/// on 127.0.0.1 at a free port, and records every file asked for
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();

    public AppManifest Manifest { get; } = new() { Version = "3.0.0" };
    public List<string> Requests { get; } = new();
    public TimeSpan Delay { get; set; } // before each file is served
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public TestServer()
    {
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(ServeAsync);
    }

    /// <summary>
    /// A release: app "pos" with a shared file, a well-compressed file and the utility "printer"; app "manager"
    /// </summary>
    public static TestServer WithRelease()
    {
        var server = new TestServer();
        server.Manifest.Shared.Files.Add(server.Put("shared", "common.ini", "[common]\nserver=local\n"));
        server.Manifest.Utilities.Add(new UtilityInfo
        {
            Id = "printer", Name = "Printer", Folder = "Printer", Executable = "printer.exe",
            Files = { server.Put("Printer", "printer.exe", "printer tool") }
        });
        server.Manifest.Applications.Add(new ApplicationInfo
        {
            Id = "pos", Name = "POS", Version = "2.0.0", Folder = "pos", Executable = "pos.exe", Dependencies = { "printer" },
            Files = { server.Put("pos", "pos.exe", "pos app"), server.Put("pos", "data/notes.txt", new string('n', 7000), compressed: true) }
        });
        server.Manifest.Applications.Add(new ApplicationInfo
        {
            Id = "manager", Name = "Manager", Version = "1.0.0", Folder = "manager", Executable = "manager.exe",
            Files = { server.Put("manager", "manager.exe", "manager app") }
        });
        return server;
    }

    /// <summary>
    /// Puts a file on the server as folder/path (folder/path.gz when compressed) and returns its manifest entry
    /// </summary>
    public FileEntry Put(string folder, string path, string text, bool compressed = false)
    {
        var data = Encoding.UTF8.GetBytes(text);
        using var md5 = MD5.Create();
        var entry = new FileEntry
        {
            Name = Path.GetFileName(path), Path = path, Size = data.Length, Compressed = compressed,
            Checksum = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant()
        };
        if (compressed)
        {
            var gz = new MemoryStream();
            using (var zip = new GZipStream(gz, CompressionMode.Compress)) zip.Write(data, 0, data.Length);
            data = gz.ToArray();
            entry.CompressedSize = data.Length;
            path += ".gz";
        }
        _files[$"{folder}/{path}"] = data;
        return entry;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            var key = context.Request.Url.AbsolutePath.TrimStart('/');
            byte[]? data;
            if (key == "manifest.json")
                data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Manifest));
            else
            {
                await Task.Delay(Delay);
                lock (Requests) { Requests.Add(key); _files.TryGetValue(key, out data); }
            }

            if (data == null) context.Response.StatusCode = 404;
            else context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
