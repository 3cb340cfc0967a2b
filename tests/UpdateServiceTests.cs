using AlvaVia.Payloader.Services;
using Xunit;

namespace NorveLin.Tests;

/// <summary>
/// The rules that silent and incremental updates rest on, through UpdateService
/// </summary>
public class UpdateServiceTests
{
    private static async Task<(bool Success, List<string> Errors)> UpdateAsync(TestServer server, string dir, string appId)
    {
        var errors = new List<string>();
        using var service = new UpdateService(server.Url, dir);
        service.ErrorOccurred += errors.Add;
        var manifest = await service.GetManifestAsync();
        return (await service.UpdateApplicationAsync(manifest!, appId), errors);
    }

    [Fact]
    public async Task OnlyFilesWhoseChecksumChangedAreDownloadedAgain()
    {
        using var server = TestServer.WithRelease();
        var dir = ProgramTests.NewDir();
        Assert.True((await UpdateAsync(server, dir, "pos")).Success);

        server.Manifest.Applications[0].Files[0] = server.Put("pos", "pos.exe", "pos app 2");
        server.Requests.Clear();
        Assert.True((await UpdateAsync(server, dir, "pos")).Success);
        Assert.Equal(new[] { "pos/pos.exe" }, server.Requests);
        Assert.Equal("pos app 2", File.ReadAllText(Path.Combine(dir, "pos", "pos.exe")));

        // Without the state file the local files' MD5 decides
        File.Delete(Path.Combine(dir, ".miralin-state.json"));
        File.WriteAllText(Path.Combine(dir, "Printer", "printer.exe"), "changed locally");
        server.Requests.Clear();
        Assert.True((await UpdateAsync(server, dir, "pos")).Success);
        Assert.Equal(new[] { "Printer/printer.exe" }, server.Requests);
    }

    [Fact]
    public async Task AFileThatDoesNotMatchItsChecksumIsNeitherInstalledNorRecorded()
    {
        using var server = TestServer.WithRelease();
        var dir = ProgramTests.NewDir();
        server.Put("pos", "pos.exe", "pos a"); // a truncated body; the manifest keeps the whole file's checksum

        var (success, errors) = await UpdateAsync(server, dir, "pos");

        Assert.False(success);
        Assert.Contains("Failed to download pos.exe: Checksum mismatch for pos.exe", errors);
        Assert.False(File.Exists(Path.Combine(dir, "pos", "pos.exe")));

        server.Put("pos", "pos.exe", "pos app");
        server.Requests.Clear();
        Assert.True((await UpdateAsync(server, dir, "pos")).Success);
        Assert.Contains("pos/pos.exe", server.Requests);
    }

    [Fact]
    public async Task APathLeavingTheInstallFolderIsRefused()
    {
        using var server = TestServer.WithRelease();
        var root = ProgramTests.NewDir();
        server.Manifest.Applications[1].Files.Add(server.Put("manager", "../../escaped.txt", "escaped"));

        var (success, errors) = await UpdateAsync(server, Path.Combine(root, "install"), "manager");

        Assert.False(success);
        Assert.Contains("Failed to download escaped.txt: Path 'manager/../../escaped.txt' is outside the install folder", errors);
        Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
    }
}
