/*
 * Parses command-line flags into a base URL, an install path, a target application id and the auto
 * and silent switches. It then either runs a console-only update or opens MainForm with those
 * values. In silent mode an UpdateService echoes its status, progress and error events to the
 * console, fetches the manifest, and passes it to UpdateApplicationAsync for the chosen id. The
 * process exit code reports the outcome. Help output ends the program before any window or update
 * starts.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlvaVia.Payloader.Forms;
using AlvaVia.Payloader.Services;

namespace AlvaVia.Payloader;

/// <summary>
/// MiraLin Retail Pro Updater
/// 
/// Usage:
///   NorveLin.exe - Opens the main update window
///   NorveLin.exe -app pos - Opens and auto-updates POS
///   NorveLin.exe -app manager - Opens and auto-updates Manager
///   NorveLin.exe -url http://server/path - Uses custom base URL
///   NorveLin.exe -path D:\MiraLin - Uses custom install path
///   NorveLin.exe -silent - Silent mode (no UI)
/// </summary>
static class Program
{
    private const string DefaultBaseUrl = "https://app.updates.example/uploads/delta";
    private const string DefaultInstallPath = @"C:\MiraLinRetailPro";

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Initialize application
        Application.EnableVisualStyles();
        // This must run before the first window is created, or it throws
        // InvalidOperationException. That is why it comes ahead of argument parsing and form
        // creation.
        Application.SetCompatibleTextRenderingDefault(false);

        // Parse command line arguments
        string baseUrl = DefaultBaseUrl;
        string installPath = DefaultInstallPath;
        string? targetApp = null;
        bool autoStart = false;
        bool silentMode = false;

        // Flags match case-insensitively through ToLower, while the values after them keep their
        // case. Unrecognised arguments are skipped, and a later flag overrides an earlier one:
        // "-pos -app manager" ends with targetApp "manager".
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLower())
            {
                case "-url":
                case "--url":
                    // The i + 1 guard keeps the default when a value flag comes last, so "-url"
                    // alone leaves DefaultBaseUrl. The ++i consumes the value so it is not parsed
                    // again as a flag.
                    if (i + 1 < args.Length) baseUrl = args[++i];
                    break;
                    
                case "-path":
                case "--path":
                case "-install":
                case "--install":
                    if (i + 1 < args.Length) installPath = args[++i];
                    break;
                    
                case "-app":
                case "--app":
                    if (i + 1 < args.Length) targetApp = args[++i];
                    break;
                    
                case "-auto":
                case "--auto":
                    autoStart = true;
                    break;
                    
                case "--silent":
                case "-silent":
                    silentMode = true;
                    autoStart = true;
                    break;
                    
                // Shortcut flags
                case "-pos":
                    targetApp = "pos";
                    break;
                case "-manager":
                    targetApp = "manager";
                    break;
                case "-sync":
                    targetApp = "sync-service";
                    break;
                case "-zatca":
                    targetApp = "zatca-branch";
                    break;
                case "-enterprise":
                    targetApp = "xikeysmb-win";
                    break;
                    
                case "-help":
                case "--help":
                case "/?":
                    // Help returns from Main even when other flags came before it, so nothing else
                    // runs.
                    ShowHelp();
                    return;
            }
        }

        // Silent mode - run update directly
        if (silentMode)
        {
            // GetAwaiter().GetResult() blocks Main until the async update finishes, and it
            // rethrows the original exception rather than an AggregateException.
            RunSilent(baseUrl, installPath, targetApp).GetAwaiter().GetResult();
            return;
        }

        // Normal mode - show UI
        var mainForm = new MainForm(baseUrl, installPath, targetApp, autoStart);
        Application.Run(mainForm);
    }

    private static async Task RunSilent(string baseUrl, string installPath, string? targetApp)
    {
        // Either -app or any shortcut flag satisfies this check. Exit code 1 signals the missing
        // target.
        if (targetApp == null)
        {
            Console.WriteLine("Error: -app parameter required for silent mode");
            Environment.Exit(1);
            return;
        }

        Console.WriteLine("MiraLin Updater - Silent Mode");
        Console.WriteLine($"URL: {baseUrl}");
        Console.WriteLine($"Path: {installPath}");
        Console.WriteLine($"App: {targetApp}");

        using var service = new UpdateService(baseUrl, installPath);
        
        // The handlers are attached before GetManifestAsync, so status and errors raised while the
        // manifest loads are printed too.
        service.StatusChanged += s => Console.WriteLine($"[STATUS] {s}");
        service.ProgressChanged += (cur, total, file) => Console.WriteLine($"[{cur}/{total}] {file}");
        service.ErrorOccurred += msg => Console.WriteLine($"[ERROR] {msg}");

        var manifest = await service.GetManifestAsync();
        // A null manifest ends the process with code 1 before any update is attempted.
        if (manifest == null)
        {
            Console.WriteLine("Failed to load manifest");
            Environment.Exit(1);
            return;
        }

        var success = await service.UpdateApplicationAsync(manifest, targetApp);
        // The exit code is 0 when UpdateApplicationAsync returns true and 1 otherwise, giving
        // scripts a pass or fail result.
        Environment.Exit(success ? 0 : 1);
    }

    private static void ShowHelp()
    {
        Console.WriteLine(@"
MiraLin Retail Pro Updater
========================

Usage: NorveLin.exe [options]

Options:
  -url <url>       Server URL (default: https://app.updates.example/uploads)
  -path <path>     Installation path (default: C:\MiraLinRetailPro)
  -app <id>        Target application ID
  -auto            Auto-start update on launch
  -silent          Silent mode (no UI, requires -app)

App shortcuts:
  -pos             Update POS application
  -manager         Update Manager application
  -sync            Update Sync Service
  -zatca           Update ZATCA Branch Service
  -enterprise      Update MiraLinSMB.Win Enterprise

Examples:
  NorveLin.exe                          # Open UI
  NorveLin.exe -pos -auto               # Auto-update POS
  NorveLin.exe -manager -silent         # Silent update Manager
  NorveLin.exe -app pos -path D:\Apps   # Custom install path
");
    }
}
