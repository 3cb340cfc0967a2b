using System.Diagnostics;
using AlvaVia.Payloader.Forms;
using Xunit;

namespace NorveLin.Tests;

/// <summary>
/// The window's jobs, through MainForm as Program starts it, under Xvfb and a WindowsFormsSynchronizationContext as Application.Run gives it
/// </summary>
public sealed class MainFormTests : IDisposable
{
    private readonly SynchronizationContext? _previousContext = SynchronizationContext.Current;
    private readonly TestServer _server = TestServer.WithRelease();
    private readonly string _dir = ProgramTests.NewDir();
    private MainForm? _form;

    private MainForm Open(string? targetApp = null, bool autoStart = false, string? url = null)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _form = new MainForm(url ?? _server.Url, _dir, targetApp, autoStart);
        _form.Show();
        return _form;
    }

    private string LogText => _form!.Controls.OfType<RichTextBox>().Single().Text;

    private Button Button(string text) => _form!.Controls.OfType<Button>().Single(b => b.Text == text);

    private void PumpUntil(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done(), LogText);
    }

    [Fact]
    public void Load_ListsTheAppsAndSelectsTheTargetApp()
    {
        var form = Open("manager");
        var apps = form.Controls.OfType<ComboBox>().Single();
        PumpUntil(() => apps.Items.Count > 0);

        Assert.Equal(new[] { "POS (v2.0.0)", "Manager (v1.0.0)" }, apps.Items.Cast<object>().Select(i => i.ToString()));
        Assert.Equal("Manager (v1.0.0)", apps.SelectedItem?.ToString());
        Assert.Contains(form.Controls.OfType<Panel>().Single().Controls.OfType<Label>(), l => l.Text == "Server: v3.0.0");
    }

    [Fact]
    public void Load_UnreachableServerIsLogged()
    {
        Open(url: $"http://127.0.0.1:{TestServer.FreePort()}");
        PumpUntil(() => LogText.Contains("Failed to load manifest. Check your internet connection."));
    }

    [Fact]
    public void AutoStart_InstallsTheAppAndAClickAfterItFindsItUpToDate()
    {
        Open("pos", autoStart: true);
        PumpUntil(() => LogText.Contains("Update completed successfully!") && Button("Launch App").Enabled);

        Assert.Equal(new string('n', 7000), File.ReadAllText(Path.Combine(_dir, "pos", "data", "notes.txt")));
        Assert.True(File.Exists(Path.Combine(_dir, "Printer", "printer.exe")));

        Button("Install / Update").PerformClick();
        PumpUntil(() => LogText.Contains("Application is already up to date!"));
    }

    [Fact]
    public void Install_WithNoAppsInTheList_AsksForOne()
    {
        _server.Manifest.Applications.Clear();
        Open();
        PumpUntil(() => LogText.Contains("Manifest loaded"));

        Button("Install / Update").PerformClick();

        Assert.Contains("Please select an application", LogText);
    }

    [Fact]
    public void Cancel_StopsTheUpdateAndEnablesInstall()
    {
        _server.Delay = TimeSpan.FromSeconds(5);
        Open("manager");
        PumpUntil(() => LogText.Contains("Manifest loaded"));

        Button("Install / Update").PerformClick();
        Button("Cancel").PerformClick();
        PumpUntil(() => LogText.Contains("Failed to download"));

        Assert.Contains("Update cancelled by user", LogText);
        Assert.True(Button("Install / Update").Enabled);
        Assert.False(File.Exists(Path.Combine(_dir, ".miralin-state.json")));
        Assert.False(File.Exists(Path.Combine(_dir, "manager", "manager.exe")));
    }

    [Fact]
    public void Launch_WithTheExecutableMissing_LogsIt()
    {
        _server.Manifest.Applications[1].Executable = "missing.exe";
        Open("manager", autoStart: true);
        PumpUntil(() => Button("Launch App").Enabled);

        Button("Launch App").PerformClick();

        Assert.Contains($"Executable not found: {Path.Combine(_dir, "manager", "missing.exe")}", LogText);
    }

    public void Dispose()
    {
        _form?.Dispose();
        _server.Dispose();
        SynchronizationContext.SetSynchronizationContext(_previousContext);
    }
}
