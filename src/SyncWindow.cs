using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
internal class SyncWindow : Form {
    [DllImport("shell32.dll")] private static extern void SHChangeNotify(uint id, uint flags, IntPtr item1, IntPtr item2);
    const string ExplorerId = "{6CA269F3-9B45-4B38-A189-7542C60BF342}";
    readonly string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OneStopSync");
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    string selections = null;
    string selectionRoot = null;
    readonly Dictionary<string,string> progress = new Dictionary<string,string>();
    ListBox activity = new ListBox();
    TextBox origin = new TextBox(), code = new TextBox(), folder = new TextBox();
    Label status = new Label(), connectionStatus = new Label();
    Button connect = new Button(), pause = new Button(), browse = new Button(), disconnect = new Button();
    ToolStripMenuItem trayStatus = new ToolStripMenuItem("Not connected") { Enabled = false };
    CheckBox startup = new CheckBox();
    NotifyIcon tray;
    Process worker;
    bool exiting = false;
    string connection;
    bool background;

    public SyncWindow(bool hidden) {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        background = hidden; Text = "OneStop Desktop Sync"; ClientSize = new Size(620, 600); MinimumSize = new Size(636, 639); Font = new Font("Segoe UI", 10);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        AddLabel("OneStop server address", 20, 18); origin.SetBounds(20, 43, 570, 28); origin.Text = "https://";
        AddLabel("Pairing code from OneStop > Settings > Pair desktop sync", 20, 80); code.SetBounds(20, 105, 570, 28); code.UseSystemPasswordChar = true;
        AddLabel("Local folder — choose transfer directions below", 20, 145); folder.SetBounds(20, 170, 470, 28); folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneStop");
        browse.Text = "Browse"; browse.SetBounds(500, 168, 90, 30); browse.Click += delegate {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) { dialog.Description = "Choose a dedicated OneStop sync folder"; if (dialog.ShowDialog() == DialogResult.OK) folder.Text = dialog.SelectedPath; }
        };
        connect.Text = "Connect"; connect.SetBounds(20, 212, 120, 34); connect.Click += async delegate {
            connect.Enabled = false;
            try {
                Uri uri = new Uri(origin.Text.Trim());
                if (uri.AbsoluteUri.TrimEnd('/') != origin.Text.Trim() || uri.AbsolutePath != "/" || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || (uri.Scheme != "https" && (uri.Scheme != "http" || (uri.Host != "localhost" && uri.Host != "127.0.0.1" && !PrivateIPv4(uri.Host))))) throw new Exception("Enter HTTPS or a private home-network HTTP address.");
                // Whole drives and the profile root are refused. For example, "C:\" trims to "C:",
                // which equals its path root.
                string root = Path.GetFullPath(folder.Text); if (root.TrimEnd('\\') == Path.GetPathRoot(root).TrimEnd('\\') || root == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) throw new Exception("Choose a dedicated subfolder, not your drive or entire profile.");
                // Selections are relative to the folder they were chosen for, so a changed folder
                // invalidates them. The comparison ignores case, matching Windows paths.
                if (selections != null && !string.Equals(selectionRoot, root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Local folder changed. Choose files and directions again before connecting.");
                if (connection != null) throw new Exception("Disconnect this client before pairing a different folder or account.");
                // The folder is created before its attributes are read, because GetAttributes
                // throws on a missing path. Junctions and symlinks are refused.
                Directory.CreateDirectory(root); if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new Exception("Choose a real local folder, not a link.");
                // Redirects are off so the pairing code is posted only to the host the user typed.
                HttpClientHandler handler = new HttpClientHandler(); handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler)) { client.Timeout = TimeSpan.FromSeconds(30); var content = new StringContent(json.Serialize(new { code = code.Text.Trim(), device = Environment.MachineName }), Encoding.UTF8, "application/json"); HttpResponseMessage response = await client.PostAsync(uri.GetLeftPart(UriPartial.Authority) + "/api/native/pair", content); Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                // The error body is read before the status is checked, so a non-JSON reply or a
                // reply without "error" surfaces as an exception message in the status label.
                if (!response.IsSuccessStatusCode) throw new Exception(Convert.ToString(result["error"])); if (Convert.ToString(result["scope"]) != "sync") throw new Exception("Use a desktop sync pairing code.");
                // With no saved selections, the whole folder (empty relative path) syncs in both
                // directions.
                connection = json.Serialize(new { origin = uri.GetLeftPart(UriPartial.Authority), root = root, token = Convert.ToString(result["token"]), state = Path.Combine(home, "state.json"), selections = selections == null ? new object[] { new { path = "", mode = "two-way" } } : json.DeserializeObject(selections) });
                // The stored connection is encrypted with DPAPI for the current Windows user, so
                // only that user can read it back in Shown. The code box is cleared once the token
                // is saved.
                Directory.CreateDirectory(home); File.WriteAllBytes(Path.Combine(home, "connection.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(connection), null, DataProtectionScope.CurrentUser)); code.Clear();
                SetupExplorer(root);
                // Known-folder changes are best effort. A failure here is reported but does not
                // undo pairing.
                try { KnownFolders.ApplySelected(root); } catch (Exception folderError) { MessageBox.Show("Sync connected. Default folders were not fully changed: " + folderError.Message, "OneStop folders"); }
                StartWorker();
                // The window hides only if the helper actually started. Otherwise it stays visible
                // with the start error.
                if (worker != null) { Hide(); tray.ShowBalloonTip(4000, "OneStop Desktop Sync", "Connected. Sync continues in the notification area.", ToolTipIcon.Info); }
                }
            } catch (Exception error) { status.Text = error.Message; } finally { UpdateConnection(); }
        };
        pause.Text = "Pause / resume"; pause.SetBounds(155, 212, 145, 34); pause.Click += delegate { if (worker != null) { StopWorker(); status.Text = "Paused. Your account is still paired."; } else StartWorker(); UpdateConnection(); };
        disconnect.Text = "Disconnect"; disconnect.SetBounds(315, 212, 130, 34); disconnect.Click += delegate {
            if (MessageBox.Show("Stop sync and forget this connection? Local and server files are retained. Revoke the device in OneStop Settings as well.", "Disconnect", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            StopWorker(); RemoveExplorer(); connection = null;
            // Only the credential file is deleted. Sync state files are renamed with a tick
            // suffix, so nothing is lost and repeated disconnects do not collide.
            foreach (string name in new string[] { "connection.bin", "state.json", "state.json.tmp" }) { string path = Path.Combine(home, name); if (File.Exists(path)) { if (name == "connection.bin") File.Delete(path); else File.Move(path, path + ".disconnected-" + DateTime.UtcNow.Ticks); } }
            status.Text = "Disconnected. Local files retained."; UpdateConnection();
        };
        startup.Text = "Start sync when I sign in to Windows"; startup.SetBounds(20, 260, 500, 28);
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) startup.Checked = run != null && run.GetValue("OneStopSync") != null;
        // The path is quoted because the executable path may contain spaces. "/background" makes
        // the next start hide the window. DeleteValue is passed false so unticking does not throw
        // when the value is already gone.
        startup.CheckedChanged += delegate { using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { if (startup.Checked) run.SetValue("OneStopSync", '"' + Application.ExecutablePath + "\" /background"); else run.DeleteValue("OneStopSync", false); } };
        connectionStatus.SetBounds(20, 298, 575, 27); connectionStatus.Font = new Font(Font, FontStyle.Bold);
        status.SetBounds(20, 330, 575, 68); status.Text = "Changes sync while this client is running. Closing this window keeps it in the tray.";
        Button choose = new Button { Text = "Choose files, folders & direction…", Left = 20, Top = 405, Width = 320, Height = 34 };
        // The helper is stopped before selections change and restarted only when paired, so it
        // never runs with stale selections. The updated selections are written back into the
        // encrypted connection file. A null return from the dialog means no change.
        choose.Click += delegate { try { string newSelections = TransferSelection.Show(this, folder.Text, selections, progress); if (newSelections == null) return; StopWorker(); selections = newSelections; selectionRoot = Path.GetFullPath(folder.Text); if (connection != null) { Dictionary<string, object> state = json.Deserialize<Dictionary<string, object>>(connection); state["selections"] = json.DeserializeObject(newSelections); connection = json.Serialize(state); File.WriteAllBytes(Path.Combine(home, "connection.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(connection), null, DataProtectionScope.CurrentUser)); StartWorker(); } status.Text = "Transfer selections saved."; } catch (Exception error) { status.Text = error.Message; } };
        activity.SetBounds(20, 450, 575, 130);
        Controls.Add(choose); Controls.Add(activity);
        Controls.AddRange(new Control[] { origin, code, folder, browse, connect, pause, disconnect, startup, connectionStatus, status });
        tray = new NotifyIcon { Icon = Icon, Text = "OneStop Desktop Sync", Visible = true };
        ContextMenuStrip menu = new ContextMenuStrip(); menu.Items.Add("Open OneStop Sync", null, delegate { Show(); Activate(); });
        menu.Items.Add("Restore Windows save folders", null, delegate { try { KnownFolders.Restore(); MessageBox.Show("Windows folder locations restored where still managed by OneStop. Files remain in their current locations."); } catch (Exception error) { MessageBox.Show(error.Message); } });
        menu.Items.Add("Exit", null, delegate { exiting = true; Close(); }); menu.Items.Insert(1, new ToolStripMenuItem("Open sync folder", null, delegate { if (Directory.Exists(folder.Text)) Process.Start(new ProcessStartInfo { FileName = folder.Text, UseShellExecute = true }); })); menu.Items.Insert(2, new ToolStripMenuItem("Pause / resume", null, delegate { pause.PerformClick(); })); menu.Items.Insert(0, trayStatus); tray.ContextMenuStrip = menu; UpdateConnection(); tray.DoubleClick += delegate { Show(); Activate(); };
        // Closing the window with the title-bar button only hides it. The helper is stopped and
        // the tray icon removed only on Exit or a system-initiated close, such as shutdown.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } else { StopWorker(); tray.Dispose(); } };
        // Loading happens in Shown rather than the constructor, so status text and hiding apply to
        // a created window. A corrupt or foreign-user connection file lands in the catch block and
        // asks the user to reconnect.
        Shown += delegate { try { string file = Path.Combine(home, "connection.bin"); if (File.Exists(file)) { connection = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)); Dictionary<string,object> state = json.Deserialize<Dictionary<string,object>>(connection); origin.Text = Convert.ToString(state["origin"]); folder.Text = Convert.ToString(state["root"]); if (state.ContainsKey("selections")) { selections = json.Serialize(state["selections"]); selectionRoot = Path.GetFullPath(folder.Text); } SetupExplorer(folder.Text); StartWorker(); } if (background) Hide(); } catch (Exception error) { status.Text = "Reconnect this client: " + error.Message; UpdateConnection(); } };
    }
    static bool PrivateIPv4(string host) { IPAddress address; if (!IPAddress.TryParse(host, out address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false; byte[] b = address.GetAddressBytes(); return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168); }
    static void SetRegistry(string path, string name, object value, RegistryValueKind kind) { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) key.SetValue(name, value, kind); }
    static void RemoveExplorer() {
        // Passing false to DeleteSubKeyTree means missing keys do not throw, so removal can repeat
        // safely.
        foreach (string path in new string[] { @"Software\Classes\CLSID\" + ExplorerId, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + ExplorerId }) Registry.CurrentUser.DeleteSubKeyTree(path, false);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", true)) if (key != null) key.DeleteValue(ExplorerId, false);
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }
    void SetupExplorer(string root) {
        try {
            KnownFolders.Create(root);
            string key = @"Software\Classes\CLSID\" + ExplorerId;
            SetRegistry(key, "", "OneStop", RegistryValueKind.String); SetRegistry(key, "System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord); SetRegistry(key, "SortOrderIndex", 66, RegistryValueKind.DWord);
            SetRegistry(key + @"\DefaultIcon", "", Application.ExecutablePath + ",0", RegistryValueKind.String); SetRegistry(key + @"\InProcServer32", "", "%SystemRoot%\\System32\\shell32.dll", RegistryValueKind.ExpandString);
            SetRegistry(key + @"\Instance", "CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}", RegistryValueKind.String);
            SetRegistry(key + @"\Instance\InitPropertyBag", "Attributes", 0x11, RegistryValueKind.DWord); SetRegistry(key + @"\Instance\InitPropertyBag", "TargetFolderPath", root, RegistryValueKind.String);
            SetRegistry(key + @"\ShellFolder", "FolderValueFlags", 40, RegistryValueKind.DWord); SetRegistry(key + @"\ShellFolder", "Attributes", unchecked((int)0xf080004d), RegistryValueKind.DWord);
            SetRegistry(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + ExplorerId, "", "OneStop", RegistryValueKind.String);
            SetRegistry(@"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", ExplorerId, 1, RegistryValueKind.DWord);
            string desktop = Path.Combine(root, "desktop.ini");
            // desktop.ini is written only when absent, so a user's own file is kept. It is written
            // as UTF-16, and the folder needs ReadOnly set for Explorer to read desktop.ini.
            if (!File.Exists(desktop)) { File.WriteAllText(desktop, "[.ShellClassInfo]\r\nIconResource=" + Application.ExecutablePath + ",0\r\nInfoTip=OneStop private cloud sync folder\r\n", Encoding.Unicode); File.SetAttributes(desktop, FileAttributes.Hidden | FileAttributes.System); File.SetAttributes(root, File.GetAttributes(root) | FileAttributes.ReadOnly); }
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        } catch (Exception error) { status.Text = "Sync folder integration: " + error.Message; }
    }
    /// <summary>
    /// NotifyIcon.Text must stay under 64 characters. "OneStop: " is 9 characters, hence
    /// Math.Min(63, 9 + length). The label turns green only for states starting with "Connected",
    /// which come from helper output.
    /// </summary>
    void UpdateConnection(string state = null) { bool connected = connection != null; connect.Enabled = !connected; connect.Text = connected ? "Already paired" : "Connect"; pause.Enabled = connected; disconnect.Enabled = connected; origin.ReadOnly = connected; folder.ReadOnly = connected; code.Enabled = !connected; browse.Enabled = !connected; pause.Text = worker == null ? "Resume sync" : "Pause sync"; connectionStatus.Text = state ?? (connected ? (worker == null ? "Paired · sync paused" : "Paired · checking connection…") : "Not connected"); connectionStatus.ForeColor = connectionStatus.Text.StartsWith("Connected") ? Color.DarkGreen : Color.FromArgb(55, 65, 81); trayStatus.Text = connectionStatus.Text; if (tray != null) tray.Text = ("OneStop: " + connectionStatus.Text).Substring(0, Math.Min(63, 9 + connectionStatus.Text.Length)); }
    void AddLabel(string text, int x, int y) { Label label = new Label { Text = text, AutoSize = true }; label.Location = new Point(x, y); Controls.Add(label); }
    void StartWorker() {
        // At most one helper runs, and only while paired.
        if (worker != null || connection == null) return;
        Process process = new Process(); process.StartInfo = new ProcessStartInfo { FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe"), Arguments = "--use-system-ca \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sync.mjs") + "\"", UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        // Output handlers run on a pool thread, so each line is marshalled to the UI thread. The
        // "worker != process" check drops late lines from a process that was already stopped or
        // replaced. "@transfer " is 10 characters, which is why Substring(10) yields the JSON
        // payload. Malformed transfer lines are ignored, and the list is kept to the newest 100
        // entries.
        process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null && !IsDisposed) BeginInvoke((Action)delegate { if (worker != process) return; if (e.Data.StartsWith("@transfer ")) { try { Dictionary<string,string> detail = json.Deserialize<Dictionary<string,string>>(e.Data.Substring(10)); progress[detail["path"]] = detail["state"]; activity.Items.Insert(0, (detail["state"] == "complete" ? "✓ " : detail["state"] == "error" ? "! " : "↻ ") + detail["path"] + " — " + detail["state"]); while (activity.Items.Count > 100) activity.Items.RemoveAt(activity.Items.Count - 1); } catch {} } else { status.Text = e.Data; UpdateConnection(e.Data.StartsWith("Up to date") ? "Connected · up to date" : e.Data.StartsWith("Needs attention") ? "Connected · some files need attention" : "Connection issue · retrying"); tray.Text = ("OneStop: " + e.Data).Substring(0, Math.Min(63, 9 + e.Data.Length)); } }); };
        process.ErrorDataReceived += delegate {};
        process.EnableRaisingEvents = true;
        // Exited fires on a pool thread too. The identity check means a Kill from StopWorker,
        // which has already cleared worker, does not overwrite the status with "Sync stopped".
        process.Exited += delegate { if (!IsDisposed) BeginInvoke((Action)delegate { if (worker == process) { worker = null; status.Text = "Sync stopped. Use Resume to retry."; UpdateConnection(); } }); };
        // The connection JSON, including the token, reaches the helper only through stdin, which
        // is closed right after, so it never appears on the command line. worker is assigned
        // before the streams are used, so the output handler's identity check accepts the first
        // lines.
        try { process.Start(); worker = process; process.StandardInput.WriteLine(connection); process.StandardInput.Close(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); status.Text = "Synchronizing…"; UpdateConnection("Paired · connecting to server…"); }
        catch (Exception error) { worker = null; status.Text = error.Message; UpdateConnection(); }
    }
    void StopWorker() {
        // worker is cleared before Kill so the Exited and output callbacks see a mismatch and stay
        // quiet. WaitForExit is capped at 5 seconds so the UI thread cannot hang on a stuck
        // helper.
        Process process = worker; worker = null;
        if (process != null) { try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch {} process.Dispose(); }
    }
    [STAThread]
    static void Main(string[] args) {
        // This is an uninstall-style entry. It restores folders, clears the Explorer entry and
        // exits without taking the single-instance mutex.
        if (args.Length > 0 && args[0] == "/removeExplorer") { try { KnownFolders.Restore(); } catch (Exception error) { MessageBox.Show("Restore Windows folder locations manually: " + error.Message); } RemoveExplorer(); return; }
        bool createdNew;
        // The named mutex keeps one instance per session. The using block holds it for the whole
        // Application.Run.
        using (Mutex mutex = new Mutex(true, "Local\\OneStopDesktopSync", out createdNew)) {
            if (!createdNew) { MessageBox.Show("OneStop Sync is already running in the system tray."); return; }
            // Tls12 is forced for HTTPS pairing calls, since older framework defaults may not
            // enable it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SyncWindow(args.Length > 0 && args[0] == "/background"));
        }
    }
}
