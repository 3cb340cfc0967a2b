/*
 * Shows a window that fetches a release manifest from a server, lets the user pick one listed
 * application, installs or updates it under a local folder and then adds desktop and Start Menu
 * shortcuts. The load handler creates the update service and routes its status, progress, error
 * and completion events onto the UI thread before loading the manifest. The install handler asks
 * the service which files need downloading and runs the update. Shortcuts are written through a
 * late-bound shell object, and messages go to a colored, timestamped log box.
 */
using AlvaVia.Payloader.Models;
using AlvaVia.Payloader.Services;

namespace AlvaVia.Payloader.Forms;

public class MainForm : Form
{
    private readonly string _baseUrl;
    private readonly string _installPath;
    /// <summary>
    /// Application id to preselect in the list; when _autoStart is also set, the load handler
    /// starts installing it without a click.
    /// </summary>
    private readonly string? _targetApp;
    private readonly bool _autoStart;
    
    /// <summary>
    /// Created in the load handler rather than the constructor, so it stays null until the form has
    /// loaded.
    /// </summary>
    private UpdateService _updateService = null!;
    /// <summary>
    /// Null until the manifest loads, and stays null if loading fails; install and
    /// dependency-shortcut code return early in that case.
    /// </summary>
    private AppManifest? _manifest;
    
    // Controls
    private Panel headerPanel = null!;
    private Label titleLabel = null!;
    private Label versionLabel = null!;
    private ComboBox appComboBox = null!;
    private Label statusLabel = null!;
    private ProgressBar fileProgressBar = null!;
    private ProgressBar totalProgressBar = null!;
    private Label fileLabel = null!;
    private Label bytesLabel = null!;
    private Button installButton = null!;
    private Button cancelButton = null!;
    private Button launchButton = null!;
    private RichTextBox logBox = null!;
    private CheckBox createShortcutCheckBox = null!;
    
    public MainForm(string baseUrl, string installPath, string? targetApp = null, bool autoStart = false)
    {
        _baseUrl = baseUrl;
        _installPath = installPath;
        _targetApp = targetApp;
        _autoStart = autoStart;
        
        InitializeComponent();
    }
    
    /// <summary>
    /// Builds the fixed-size layout in code with absolute positions. Cancel and launch start
    /// disabled, and the install flow toggles them.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "MiraLin Retail Pro - Updater";
        Size = new Size(550, 480);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(245, 247, 250);
        
        // Header
        headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 80,
            BackColor = Color.FromArgb(16, 185, 129)
        };
        Controls.Add(headerPanel);
        
        titleLabel = new Label
        {
            Text = "MiraLin Retail Pro",
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(20, 15),
            AutoSize = true
        };
        headerPanel.Controls.Add(titleLabel);
        
        versionLabel = new Label
        {
            Text = "Updater v1.0",
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.FromArgb(200, 255, 200),
            Location = new Point(22, 50),
            AutoSize = true
        };
        headerPanel.Controls.Add(versionLabel);
        
        // App Selection
        var selectLabel = new Label
        {
            Text = "Select Application:",
            Font = new Font("Segoe UI", 10),
            Location = new Point(20, 100),
            AutoSize = true
        };
        Controls.Add(selectLabel);
        
        appComboBox = new ComboBox
        {
            Location = new Point(20, 125),
            Size = new Size(300, 30),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10)
        };
        Controls.Add(appComboBox);
        
        createShortcutCheckBox = new CheckBox
        {
            Text = "Create Desktop Shortcut",
            Location = new Point(340, 127),
            AutoSize = true,
            Checked = true,
            Font = new Font("Segoe UI", 9)
        };
        Controls.Add(createShortcutCheckBox);
        
        // Status
        statusLabel = new Label
        {
            Text = "Ready",
            Font = new Font("Segoe UI", 10),
            Location = new Point(20, 165),
            Size = new Size(500, 25),
            ForeColor = Color.FromArgb(100, 100, 100)
        };
        Controls.Add(statusLabel);
        
        // File Progress
        fileLabel = new Label
        {
            Text = "File: -",
            Font = new Font("Segoe UI", 9),
            Location = new Point(20, 195),
            Size = new Size(500, 20),
            ForeColor = Color.FromArgb(100, 100, 100)
        };
        Controls.Add(fileLabel);
        
        fileProgressBar = new ProgressBar
        {
            Location = new Point(20, 218),
            Size = new Size(500, 20),
            Style = ProgressBarStyle.Continuous
        };
        Controls.Add(fileProgressBar);
        
        // Total Progress
        bytesLabel = new Label
        {
            Text = "Total: 0 MB / 0 MB",
            Font = new Font("Segoe UI", 9),
            Location = new Point(20, 245),
            Size = new Size(500, 20),
            ForeColor = Color.FromArgb(100, 100, 100)
        };
        Controls.Add(bytesLabel);
        
        totalProgressBar = new ProgressBar
        {
            Location = new Point(20, 268),
            Size = new Size(500, 25),
            Style = ProgressBarStyle.Continuous
        };
        Controls.Add(totalProgressBar);
        
        // Log Box
        logBox = new RichTextBox
        {
            Location = new Point(20, 300),
            Size = new Size(500, 90),
            ReadOnly = true,
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.LightGreen,
            Font = new Font("Consolas", 8),
            BorderStyle = BorderStyle.None
        };
        Controls.Add(logBox);
        
        // Buttons
        installButton = new Button
        {
            Text = "Install / Update",
            Location = new Point(20, 400),
            Size = new Size(150, 35),
            BackColor = Color.FromArgb(16, 185, 129),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        installButton.FlatAppearance.BorderSize = 0;
        installButton.Click += InstallButton_Click;
        Controls.Add(installButton);
        
        cancelButton = new Button
        {
            Text = "Cancel",
            Location = new Point(180, 400),
            Size = new Size(100, 35),
            BackColor = Color.FromArgb(239, 68, 68),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10),
            Enabled = false,
            Cursor = Cursors.Hand
        };
        cancelButton.FlatAppearance.BorderSize = 0;
        cancelButton.Click += CancelButton_Click;
        Controls.Add(cancelButton);
        
        launchButton = new Button
        {
            Text = "Launch App",
            Location = new Point(420, 400),
            Size = new Size(100, 35),
            BackColor = Color.FromArgb(59, 130, 246),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10),
            Enabled = false,
            Cursor = Cursors.Hand
        };
        launchButton.FlatAppearance.BorderSize = 0;
        launchButton.Click += LaunchButton_Click;
        Controls.Add(launchButton);
        
        Load += MainForm_Load;
    }
    
    /// <summary>
    /// Wires the service events before fetching the manifest, so status messages raised during that
    /// fetch already reach the log.
    /// </summary>
    private async void MainForm_Load(object? sender, EventArgs e)
    {
        Log("Initializing...");
        
        _updateService = new UpdateService(_baseUrl, _installPath);
        // Each handler runs through Invoke so the service can raise events from any thread and
        // still update controls on the UI thread.
        _updateService.StatusChanged += (s) => Invoke(() => { statusLabel.Text = s; Log(s); });
        _updateService.ProgressChanged += (cur, total, file) => Invoke(() => 
        {
            fileLabel.Text = $"File ({cur}/{total}): {file}";
            // Per-file percentage from the file counter, e.g. file 3 of 12 gives 3/12*100 = 25.
            fileProgressBar.Value = (int)((double)cur / total * 100);
        });
        _updateService.BytesProgressChanged += (downloaded, total) => Invoke(() =>
        {
            // Bytes to megabytes, e.g. 3,145,728 bytes / 1024 / 1024 = 3.0, shown as "3.0 MB".
            var downloadedMB = downloaded / 1024.0 / 1024.0;
            var totalMB = total / 1024.0 / 1024.0;
            bytesLabel.Text = $"Total: {downloadedMB:F1} MB / {totalMB:F1} MB";
            // With an unknown or zero total the label still updates, but the bar keeps its last
            // value instead of dividing by zero.
            if (total > 0)
                totalProgressBar.Value = (int)((double)downloaded / total * 100);
        });
        _updateService.ErrorOccurred += (msg) => Invoke(() => Log($"ERROR: {msg}", Color.Red));
        // The only place that re-enables the buttons and fills both bars after an update that was
        // started.
        _updateService.UpdateCompleted += () => Invoke(() =>
        {
            installButton.Enabled = true;
            cancelButton.Enabled = false;
            launchButton.Enabled = true;
            fileProgressBar.Value = 100;
            totalProgressBar.Value = 100;
        });
        
        await LoadManifestAsync();
        
        // Auto-start needs both the flag and a matching id; if no list item matches, the form
        // simply waits for the user.
        if (_autoStart && _targetApp != null)
        {
            for (int i = 0; i < appComboBox.Items.Count; i++)
            {
                if (appComboBox.Items[i] is AppItem item && item.App.Id == _targetApp)
                {
                    appComboBox.SelectedIndex = i;
                    // Called directly and not awaited; the async handler runs until its first
                    // await and then returns control here.
                    InstallButton_Click(this, EventArgs.Empty);
                    break;
                }
            }
        }
    }
    
    /// <summary>
    /// On failure it logs and returns with the list left empty.
    /// </summary>
    private async Task LoadManifestAsync()
    {
        _manifest = await _updateService.GetManifestAsync();
        
        if (_manifest == null)
        {
            Log("Failed to load manifest. Check your internet connection.", Color.Red);
            return;
        }
        
        Log($"Manifest loaded: v{_manifest.Version}");
        versionLabel.Text = $"Server: v{_manifest.Version}";
        
        // Clears the list first so that reloading never leaves duplicate entries.
        appComboBox.Items.Clear();
        foreach (var app in _manifest.Applications)
        {
            appComboBox.Items.Add(new AppItem(app));
        }
        
        if (appComboBox.Items.Count > 0)
        {
            if (_targetApp != null)
            {
                for (int i = 0; i < appComboBox.Items.Count; i++)
                {
                    if (appComboBox.Items[i] is AppItem item && item.App.Id == _targetApp)
                    {
                        appComboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
            
            // Falls back to the first item when there is no target id or no item matches it.
            if (appComboBox.SelectedIndex < 0)
                appComboBox.SelectedIndex = 0;
        }
        
        installButton.Enabled = true;
    }
    
    private async void InstallButton_Click(object? sender, EventArgs e)
    {
        // Does nothing until both the service and the manifest exist.
        if (_manifest == null || _updateService == null) return;

        if (appComboBox.SelectedItem is not AppItem selected)
        {
            Log("Please select an application", Color.Yellow);
            return;
        }

        var app = selected.App;
        Log($"Starting update for {app.Name}...");

        // Locks the install button and resets both bars before any work, so a second click cannot
        // start a parallel update.
        installButton.Enabled = false;
        cancelButton.Enabled = true;
        launchButton.Enabled = false;
        fileProgressBar.Value = 0;
        totalProgressBar.Value = 0;

        // The count of returned files decides between the already-up-to-date path and a real
        // download.
        var filesToUpdate = _updateService.GetFilesToUpdate(_manifest, app.Id, true);
        Log($"Files to update: {filesToUpdate.Count}");

        // Nothing to download: buttons are restored here, because UpdateCompleted is not raised on
        // this path.
        if (filesToUpdate.Count == 0)
        {
            Log("Application is already up to date!", Color.LightGreen);
            installButton.Enabled = true;
            cancelButton.Enabled = false;
            launchButton.Enabled = true;
            
            if (createShortcutCheckBox.Checked)
                CreateShortcut(app);
            return;
        }

        // Uses the compressed size when the manifest has one, else the plain size; e.g. a file of
        // 5 MB compressed to 2 MB counts as 2 MB.
        var totalSize = filesToUpdate.Sum(f => f.CompressedSize ?? f.Size);
        Log($"Total download size: {totalSize / 1024.0 / 1024.0:F1} MB");
        
        // The result only decides whether shortcuts are made; button states after the update come
        // from the UpdateCompleted handler.
        bool success = await _updateService.UpdateApplicationAsync(_manifest, app.Id);

        if (success)
        {
            if (createShortcutCheckBox.Checked)
                CreateShortcut(app);
        }
    }

    /// <summary>
    /// Restores the install button right away and does not wait for the service to stop.
    /// </summary>
    private void CancelButton_Click(object? sender, EventArgs e)
    {
        _updateService?.Cancel();
        installButton.Enabled = true;
        cancelButton.Enabled = false;
        Log("Update cancelled by user", Color.Yellow);
    }

    /// <summary>
    /// Builds the path as install folder, app folder, executable; if that file is missing, only an
    /// error is logged.
    /// </summary>
    private void LaunchButton_Click(object? sender, EventArgs e)
    {
        if (appComboBox.SelectedItem is not AppItem selected) return;

        var app = selected.App;
        var exePath = Path.Combine(_installPath, app.Folder, app.Executable);

        if (File.Exists(exePath))
        {
            Log($"Launching {app.Name}...");
            // Shell execute starts the executable as if the user had opened it, then the updater
            // closes itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true
            });
            Close();
        }
        else
        {
            Log($"Executable not found: {exePath}", Color.Red);
        }
    }

    /// <summary>
    /// Any exception, including the IOException from CreateShortcutFile, ends the whole batch;
    /// shortcuts written before it stay in place and the error is logged as a warning.
    /// </summary>
    private void CreateShortcut(ApplicationInfo app)
    {
        try
        {
            // If the shell ProgID is not registered, the method returns and no shortcut is created
            // and nothing is logged.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            
            // Late binding through dynamic lets the COM object's methods be called without an
            // interop assembly.
            dynamic? shell = Activator.CreateInstance(shellType);
            var exePath = Path.Combine(_installPath, app.Folder, app.Executable);
            var workingDir = Path.GetDirectoryName(exePath)!;
            
            // Desktop shortcut
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var shortcutPath = Path.Combine(desktopPath, $"{app.Name}.lnk");
            CreateShortcutFile(shell, shortcutPath, exePath, workingDir, app.Name, "");
            Log($"Desktop shortcut: {app.Name}", Color.LightGreen);
            
            // Start Menu shortcut with utilities
            var programsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MiraLin Solutions");
            var utilitiesFolder = Path.Combine(programsPath, "MiraLin Utilities");
            // CreateDirectory returns without error when the folder already exists, so repeated
            // installs can reuse the same Start Menu folders.
            Directory.CreateDirectory(programsPath);
            Directory.CreateDirectory(utilitiesFolder);
            
            var startMenuShortcut = Path.Combine(programsPath, $"{app.Name}.lnk");
            CreateShortcutFile(shell, startMenuShortcut, exePath, workingDir, app.Name, "");
            Log($"Start Menu: MiraLin Solutions\\{app.Name}", Color.LightGreen);
            
            // Create utility shortcuts
            if (app.Id == "pos" || app.Id == "pos-ar")
            {
                // Utility shortcuts depend on the app id: these two ids get the POS set, the two
                // below the Manager set, and any other id gets none.
                CreatePosUtilityShortcuts(shell, utilitiesFolder, exePath, workingDir, app);
            }
            else if (app.Id == "manager" || app.Id == "manager-ar")
            {
                CreateManagerUtilityShortcuts(shell, utilitiesFolder, exePath, workingDir, app);
            }
            
            // Create shortcuts for dependencies
            CreateDependencyUtilityShortcuts(shell, utilitiesFolder, app);
            
            // Create standard web shortcuts
            CreateWebShortcuts(utilitiesFolder);
            
            Log("Start Menu utilities created", Color.LightGreen);
        }
        catch (Exception ex)
        {
            Log($"Failed to create shortcuts: {ex.Message}", Color.Yellow);
        }
    }
    
    /// <summary>
    /// Links only dependencies that appear among the manifest utilities and whose executable is
    /// already on disk; other ids are skipped.
    /// </summary>
    private void CreateDependencyUtilityShortcuts(dynamic shell, string utilitiesFolder, ApplicationInfo app)
    {
        if (_manifest == null) return;
        
        foreach (var depId in app.Dependencies)
        {
            var dep = _manifest.Utilities.FirstOrDefault(u => u.Id == depId);
            if (dep == null) continue;
            
            var depPath = Path.Combine(_installPath, dep.Folder, dep.Executable);
            if (!File.Exists(depPath)) continue;
            
            var depWorkingDir = Path.GetDirectoryName(depPath)!;
            var shortcutPath = Path.Combine(utilitiesFolder, $"{dep.Name}.lnk");
            
            // Only create if not already exists (avoid duplicates)
            if (!File.Exists(shortcutPath))
            {
                // The dependency's description, not its name, becomes the shortcut's tooltip text.
                CreateShortcutFile(shell, shortcutPath, depPath, depWorkingDir, dep.Description, "");
                Log($"  Utility: {dep.Name}", Color.LightGreen);
            }
        }
    }
    
    /// <summary>
    /// Rewritten on every run, since File.WriteAllText overwrites existing files.
    /// </summary>
    private void CreateWebShortcuts(string utilitiesFolder)
    {
        CreateUrlShortcut(utilitiesFolder, "Documentation.url", "https://docs.miralin.example");
        CreateUrlShortcut(utilitiesFolder, "Help & Support.url", "https://support.miralin.example");
        CreateUrlShortcut(utilitiesFolder, "MiraLin Portal.url", "https://app.miralin.example");
    }
    
    /// <summary>
    /// Arguments and icon are set only when given, and the icon only if its file exists, so callers
    /// pass "" for no arguments.
    /// </summary>
    private void CreateShortcutFile(dynamic shell, string shortcutPath, string targetPath, string workingDir, string description, string arguments, string? iconPath = null)
    {
        try
        {
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDir;
            shortcut.Description = description;
            if (!string.IsNullOrEmpty(arguments))
                shortcut.Arguments = arguments;
            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
                shortcut.IconLocation = iconPath;
            shortcut.Save();
        }
        catch (Exception ex)
        {
            // Wraps any failure with the shortcut's file name so the caller's log shows which
            // shortcut broke.
            throw new IOException($"{Path.GetFileName(shortcutPath)}: {ex.Message}", ex);
        }
    }
    
    private void CreatePosUtilityShortcuts(dynamic shell, string utilitiesFolder, string exePath, string workingDir, ApplicationInfo app)
    {
        // The prefix comes from a substring test, e.g. "pos-ar" contains "ar" and gets the longer
        // label while "pos" does not.
        var prefix = app.Id.Contains("ar") ? "POS (Arabic)" : "POS";
        
        // Schema Update Utility
        CreateShortcutFile(shell, Path.Combine(utilitiesFolder, $"{prefix} - Schema Update.lnk"), 
            exePath, workingDir, "Update database schema", "-schemaupdate");
        
        // Admin Mode
        CreateShortcutFile(shell, Path.Combine(utilitiesFolder, $"{prefix} - Admin Mode.lnk"), 
            exePath, workingDir, "Run in administrator mode", "-admin");
        
        // Sync Mode
        CreateShortcutFile(shell, Path.Combine(utilitiesFolder, $"{prefix} - Sync.lnk"), 
            exePath, workingDir, "Synchronization mode", "-sync");
        
        // Settings
        CreateShortcutFile(shell, Path.Combine(utilitiesFolder, $"{prefix} - Settings.lnk"), 
            exePath, workingDir, "Open settings", "-settings");
    }
    
    private void CreateManagerUtilityShortcuts(dynamic shell, string utilitiesFolder, string exePath, string workingDir, ApplicationInfo app)
    {
        var prefix = app.Id.Contains("ar") ? "Manager (Arabic)" : "Manager";
        
        // Schema Update Utility
        CreateShortcutFile(shell, Path.Combine(utilitiesFolder, $"{prefix} - Schema Update.lnk"), 
            exePath, workingDir, "Update database schema", "-schemaupdate");
        
        // Admin Mode
        CreateShortcutFile(shell, Path.Combine(utilitiesFolder, $"{prefix} - Admin Mode.lnk"), 
            exePath, workingDir, "Run in administrator mode", "-admin");
        
        // Reports Mode
        CreateShortcutFile(shell, Path.Combine(utilitiesFolder, $"{prefix} - Reports.lnk"), 
            exePath, workingDir, "Reports only mode", "-reports");
    }
    
    /// <summary>
    /// Failures are swallowed, so a missing web shortcut never stops the rest of the install.
    /// </summary>
    private void CreateUrlShortcut(string folder, string filename, string url)
    {
        try
        {
            var urlPath = Path.Combine(folder, filename);
            // Writes the minimal INI-style body of a .url file: a section header and a URL key.
            File.WriteAllText(urlPath, $"[InternetShortcut]\nURL={url}\n");
        }
        catch { }
    }

    private void Log(string message, Color? color = null)
    {
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        // Moving the selection to the end first makes SelectionColor apply to the text appended
        // next rather than to older lines.
        logBox.SelectionStart = logBox.TextLength;
        logBox.SelectionColor = color ?? Color.LightGreen;
        logBox.AppendText($"[{timestamp}] {message}\n");
        logBox.ScrollToCaret();
    }
    
    /// <summary>
    /// Wraps a manifest entry so the combo box shows its name and version while the handlers read
    /// back the full ApplicationInfo.
    /// </summary>
    private class AppItem
    {
        public ApplicationInfo App { get; }
        public AppItem(ApplicationInfo app) => App = app;
        /// <summary>
        /// The combo box displays this string, e.g. "Manager (v2.1)".
        /// </summary>
        public override string ToString() => $"{App.Name} (v{App.Version})";
    }
}
