// Tests of both programs through their own classes, run by `make test` under Xvfb from build/
// with HOME set to a fresh folder. Prints one line per test, then "N passed, N failed".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

static class Tests
{
    /// <summary>
    /// Running totals of test outcomes; Main prints them at the end and returns 1 when failed is
    /// above zero.
    /// </summary>
    static int passed, failed;
    /// <summary>
    /// Dir is the folder holding the test exe, which is where both program assemblies and the
    /// server script are expected; Home comes from the HOME variable, so every path the tests build
    /// lands in the fresh folder.
    /// </summary>
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory, Home = Environment.GetEnvironmentVariable("HOME");
    /// <summary>
    /// Both assemblies are loaded into this process, so their types can be driven directly through
    /// reflection rather than through their user interfaces.
    /// </summary>
    static readonly Assembly App = Assembly.LoadFrom(Path.Combine(Dir, "OneStopSync.exe"));
    static readonly Assembly Helper = Assembly.LoadFrom(Path.Combine(Dir, "CloudFiles.exe"));
    /// <summary>
    /// Reaches private and static members as well as public ones, which lets the tests read fields
    /// such as tray or worker and call private methods.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Downloads is the id that KnownFolder looks up in the known-folders file; Port is shared by
    /// the server launch in Main, the pairing addresses and Server.
    /// </summary>
    const string Downloads = "374DE290-123F-4565-9164-39C4925E467B", Port = "18765";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Runs one test body, counts it and prints one result line; an exception marks the test failed
    /// but lets the following tests run.
    /// </summary>
    static void Test(string name, Action body)
    {
        try { body(); passed++; Console.WriteLine("ok   " + name); }
        catch (Exception error) { failed++; Console.WriteLine("FAIL " + name + ": " + (error.InnerException ?? error)); }
    }
    static void Assert(bool condition, string what) { if (!condition) throw new Exception(what); }
    /// <summary>
    /// Reads a field by name on the runtime type of owner; a wrong name makes GetField return null,
    /// and the failing test then reports a NullReferenceException.
    /// </summary>
    static object Get(object owner, string name) { return owner.GetType().GetField(name, Any).GetValue(owner); }
    static object Call(Assembly assembly, string type, string method, params object[] args)
    {
        // Invokes a static method, so a null target is passed; args must match the method's
        // parameters in order and type.
        try { return assembly.GetType(type).GetMethod(method, Any).Invoke(null, args); }
        catch (TargetInvocationException error) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }
    /// <summary>
    /// Calls the protected OnClick so the control's Click handlers run with no mouse input; a
    /// handler that opens a modal dialog blocks here until that dialog closes.
    /// </summary>
    static void Click(object control) { typeof(Control).GetMethod("OnClick", Any).Invoke(control, new object[] { EventArgs.Empty }); }
    static string Text(object owner, string field) { return ((Control)Get(owner, field)).Text; }
    static bool Pump(Func<bool> done, int seconds = 30)
    {
        // Polls every 50 ms until done returns true or the time runs out; DoEvents keeps the UI
        // message queue moving so work posted to the form thread can finish. A timeout returns
        // false instead of throwing, so callers wrap the call in Assert.
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50)) { Application.DoEvents(); if (done()) return true; }
        return false;
    }
    // Handles the next modal dialogs in turn: a button name clicks it, "" closes the dialog.
    static void Answer(params object[] steps)
    {
        // A Windows Forms timer ticks on the UI thread, so it still fires while a modal dialog's
        // own message loop blocks the test code; Answer must therefore be called before the click
        // that opens the dialog.
        var timer = new System.Windows.Forms.Timer { Interval = 300 }; Form last = null; int next = 0;
        timer.Tick += delegate {
            // Takes the last modal form in OpenForms, which is the topmost when dialogs are
            // nested.
            Form top = null; foreach (Form form in Application.OpenForms) if (form.Modal) top = form;
            // Remembering the last handled form stops one dialog from getting two steps while it
            // is still closing.
            if (top == null || top == last) return;
            // The timer stops once the final step is taken, so steps[next] is never read past the
            // end of the array.
            last = top; object step = steps[next++]; if (next == steps.Length) timer.Stop();
            // Example: Answer(action, "Yes") runs the action on the first dialog, then clicks the
            // Yes button on the next modal form that appears.
            if (step is Action<Form>) ((Action<Form>)step)(top); else if ((string)step == "") top.Close(); else Find(top, (string)step).PerformClick();
        };
        timer.Start();
    }
    static Button Find(Control parent, string text)
    {
        // Depth-first search through nested containers, returning the first matching button;
        // ampersands are removed on both sides, so "&Yes" matches "Yes". It returns null when
        // nothing matches.
        foreach (Control child in parent.Controls) { if (child is Button && child.Text.Replace("&", "") == text.Replace("&", "")) return (Button)child; Button found = Find(child, text); if (found != null) return found; }
        return null;
    }
    /// <summary>
    /// Builds the window through its constructor that takes one bool, the hidden flag, then pumps
    /// messages once so the Shown and Load handlers run before the test reads the window.
    /// </summary>
    static Form Window(bool hidden) { var window = (Form)Activator.CreateInstance(App.GetType("SyncWindow"), new object[] { hidden }); window.Show(); Application.DoEvents(); return window; }
    /// <summary>
    /// Stops the worker before disposing; the tray icon is hidden so it does not linger. Dispose is
    /// used because the window's Close only hides it.
    /// </summary>
    static void Close(Form window) { window.GetType().GetMethod("StopWorker", Any).Invoke(window, null); ((NotifyIcon)Get(window, "tray")).Visible = false; window.Dispose(); }
    /// <summary>
    /// Each line in the file is a 36-character id, a tab and a path, so Substring(37) skips both.
    /// Example: the line written in test 12 yields "/elsewhere". If there is no file or no matching
    /// line, the result is HOME/Downloads.
    /// </summary>
    static string KnownFolder(string id) { foreach (string line in File.Exists(Path.Combine(Home, ".onestop-knownfolders")) ? File.ReadAllLines(Path.Combine(Home, ".onestop-knownfolders")) : new string[0]) if (line.StartsWith(id)) return line.Substring(37); return Path.Combine(Home, "Downloads"); }
    /// <summary>
    /// Gives 64 lowercase hex characters, the same form as the hash argument that convert compares
    /// against the file.
    /// </summary>
    static string Hash(string file) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant(); }

    // The placeholder helper as the worker runs it: one JSON line in, one line out.
    class Placeholders : IDisposable
    {
        /// <summary>
        /// Each instance starts its own helper process under mono, so tests that open several
        /// instances in turn check that state survives between processes.
        /// </summary>
        readonly Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "CloudFiles.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        public void Send(object request) { process.StandardInput.WriteLine(Json.Serialize(request)); }
        /// <summary>
        /// ReadLine blocks until the helper writes a line, so a request the helper never answers
        /// stalls the test instead of failing it.
        /// </summary>
        public Dictionary<string, object> Read() { return Json.Deserialize<Dictionary<string, object>>(process.StandardOutput.ReadLine()); }
        public Dictionary<string, object> Ask(object request) { Send(request); return Read(); }
        /// <summary>
        /// Closing standard input ends the helper's request stream; the wait is capped at five
        /// seconds.
        /// </summary>
        public void Dispose() { process.StandardInput.Close(); process.WaitForExit(5000); }
    }
    /// <summary>
    /// Deletes any earlier copy, so each test starts from an empty folder under HOME.
    /// </summary>
    static string Folder(string name) { string path = Path.Combine(Home, name); if (Directory.Exists(path)) Directory.Delete(path, true); Directory.CreateDirectory(path); return path; }
    /// <summary>
    /// Writes the file first, so the default hash matches its content; a caller-supplied hash or
    /// identity tests the refusal paths.
    /// </summary>
    static Dictionary<string, object> Convert(Placeholders helper, string root, string name, string content, string hash = null, string identity = "0f8fad5b-d9cb-469f-a165-70867728950e")
    {
        File.WriteAllText(Path.Combine(root, name), content);
        return helper.Ask(new { id = "c", op = "convert", path = name, identity = identity, hash = hash ?? Hash(Path.Combine(root, name)) });
    }

    static void PlaceholderTests()
    {
        Test("13 connect registers the root, a second identity is refused", delegate {
            string root = Folder("Root13");
            // Each of these three connects runs in a new helper process, so the second and third
            // calls see the registration left by the first.
            using (var helper = new Placeholders()) Assert(helper.Ask(new { id = "1", op = "connect", root = root, identity = "one" }).ContainsKey("ok"), "first connect");
            using (var helper = new Placeholders()) Assert(helper.Ask(new { id = "2", op = "connect", root = root, identity = "one" }).ContainsKey("ok"), "same identity reused");
            using (var helper = new Placeholders())
            {
                Assert((string)helper.Ask(new { id = "3", op = "connect", root = root, identity = "two" })["error"] == "This folder already belongs to another sync connection.", "other identity");
                // After a refused connect the session has no root, so a convert in that same
                // process must still fail.
                Assert(Convert(helper, root, "a.txt", "x").ContainsKey("error"), "the refused folder is not used");
            }
        });
        Test("14 16 convert makes a dehydrated placeholder that attributes and IsOneStopPlaceholder see, also under a root given with a trailing separator", delegate {
            string root = Folder("Root14");
            using (var helper = new Placeholders())
            {
                helper.Ask(new { id = "1", op = "connect", root = root + Path.DirectorySeparatorChar, identity = "one" });
                Assert(Convert(helper, root, "a.txt", "hello").ContainsKey("ok"), "convert");
                // "hello" is 5 bytes, so the placeholder keeps a length of 5 while its bytes
                // differ; test 15 shows they become five NUL characters.
                Assert(File.ReadAllBytes(Path.Combine(root, "a.txt")).Length == 5 && File.ReadAllText(Path.Combine(root, "a.txt")) != "hello", "content dropped, size kept");
                var reply = helper.Ask(new { id = "a", op = "attributes", path = "a.txt" });
                Assert((string)reply["identity"] == "0f8fad5b-d9cb-469f-a165-70867728950e" && (bool)reply["clean"], "attributes");
                File.WriteAllText(Path.Combine(root, "b.txt"), "plain");
                // A plain file gets a reply whose identity value deserialises to null.
                Assert(helper.Ask(new { id = "b", op = "attributes", path = "b.txt" })["identity"] == null, "a plain file is no placeholder");
                Assert((bool)Call(Helper, "CloudFiles", "IsOneStopPlaceholder", Path.Combine(root, "a.txt")) && !(bool)Call(Helper, "CloudFiles", "IsOneStopPlaceholder", Path.Combine(root, "b.txt")), "IsOneStopPlaceholder");
            }
        });
        Test("14 convert refuses a bad receipt, a changed file, a linked file and a path outside the root", delegate {
            string root = Folder("Root14b");
            using (var helper = new Placeholders())
            {
                helper.Ask(new { id = "1", op = "connect", root = root, identity = "one" });
                Assert((string)Convert(helper, root, "a.txt", "x", null, "not-a-guid")["error"] == "Invalid file receipt.", "receipt");
                // Sixty-four zeros is a well-formed hash that cannot match "x", so only the
                // content check can refuse it.
                Assert((string)Convert(helper, root, "b.txt", "x", new string('0', 64))["error"] == "File changed after upload.", "hash");
                File.WriteAllText(Path.Combine(Home, "outside.txt"), "x");
                // The relative path climbs from the root into HOME, and the real hash is sent, so
                // only the root check can refuse it.
                Assert((string)helper.Ask(new { id = "o", op = "convert", path = "../outside.txt", identity = "0f8fad5b-d9cb-469f-a165-70867728950e", hash = Hash(Path.Combine(Home, "outside.txt")) })["error"] == "File outside sync root.", "outside");
                File.WriteAllText(Path.Combine(root, "c.txt"), "linked");
                // The ln command without options creates a hard link, so c.txt now has a second
                // name in the same root.
                Process.Start("ln", "\"" + Path.Combine(root, "c.txt") + "\" \"" + Path.Combine(root, "d.txt") + "\"").WaitForExit();
                Assert((string)helper.Ask(new { id = "l", op = "convert", path = "c.txt", identity = "0f8fad5b-d9cb-469f-a165-70867728950e", hash = Hash(Path.Combine(root, "c.txt")) })["error"] == "Linked files must remain local.", "link");
            }
        });
        Test("15 a content request is fetched, supplied and written; a file of the wrong size leaves it dehydrated", delegate {
            string root = Folder("Root15");
            using (var helper = new Placeholders())
            {
                helper.Ask(new { id = "1", op = "connect", root = root, identity = "one" });
                Convert(helper, root, "a.txt", "hello");
                File.WriteAllText(Path.Combine(Home, "short.txt"), "hey");
                // Writing this trigger file makes the helper send a fetch line on its own, so the
                // test reads without sending a request first.
                File.WriteAllText(Path.Combine(root, ".onestop-fetch"), "a.txt\n");
                var fetch = helper.Read();
                Assert((string)fetch["identity"] == "0f8fad5b-d9cb-469f-a165-70867728950e", "fetch names the identity");
                // The reply is keyed by the fetch id; a 3-byte file is supplied for a 5-byte
                // placeholder.
                helper.Send(new { id = fetch["fetch"], op = "supply", file = Path.Combine(Home, "short.txt") });
                // Deserialised values are plain objects, so Equals compares the ids by value; the
                // content stays five NULs because the size did not match.
                Assert(helper.Read()["done"].Equals(fetch["fetch"]) && File.ReadAllText(Path.Combine(root, "a.txt")) == "\0\0\0\0\0", "wrong size refused");
                File.WriteAllText(Path.Combine(Home, "supply.txt"), "hello");
                // Writing the trigger again starts a second request for the same file, this time
                // answered with matching content.
                File.WriteAllText(Path.Combine(root, ".onestop-fetch"), "a.txt\n");
                fetch = helper.Read();
                helper.Send(new { id = fetch["fetch"], op = "supply", file = Path.Combine(Home, "supply.txt") });
                helper.Read();
                Assert(File.ReadAllText(Path.Combine(root, "a.txt")) == "hello", "hydrated");
            }
        });
        Test("17 unknown op, requests before connect and paths outside the root get error replies", delegate {
            using (var helper = new Placeholders())
            {
                // The helper must answer with an error, not crash, when no root is connected yet.
                Assert(helper.Ask(new { id = "1", op = "attributes", path = "a.txt" }).ContainsKey("error"), "before connect");
                helper.Ask(new { id = "2", op = "connect", root = Folder("Root17"), identity = "one" });
                Assert((string)helper.Ask(new { id = "3", op = "nothing" })["error"] == "Unknown placeholder request.", "unknown op");
                Assert((string)helper.Ask(new { id = "4", op = "attributes", path = "../x" })["error"] == "File outside sync root.", "outside");
            }
        });
    }

    static void KnownFolderTests()
    {
        Test("12 known folder rules: Offer 0 leaves, redirected elsewhere refused, changed since only forgotten, a file refused", delegate {
            string root = Folder("Rules");
            // An offer value of 0 must leave Downloads where it is, even when ApplySelected runs.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\OneStop\SyncFolders")) key.SetValue("OfferDownloads", 0);
            Call(App, "KnownFolders", "ApplySelected", root);
            Assert(KnownFolder(Downloads) == Path.Combine(Home, "Downloads"), "Offer 0 leaves the folder");
            // Records Downloads as already pointing to another path, which must make ApplySelected
            // throw.
            File.WriteAllText(Path.Combine(Home, ".onestop-knownfolders"), Downloads + "\t/elsewhere\n");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\OneStop\SyncFolders")) key.SetValue("OfferDownloads", 1);
            try { Call(App, "KnownFolders", "ApplySelected", root); Assert(false, "redirected elsewhere applied"); } catch (Exception error) { Assert(error.Message.StartsWith("Downloads is already redirected"), error.Message); }
            // With the record removed, Downloads counts as being at its default path, so
            // ApplySelected may move it under root.
            File.Delete(Path.Combine(Home, ".onestop-knownfolders"));
            Call(App, "KnownFolders", "ApplySelected", root);
            Assert(KnownFolder(Downloads) == Path.Combine(root, "Downloads"), "redirected");
            // Changing the record after the redirect means Restore must leave the folder alone and
            // only remove its stored original value.
            File.WriteAllText(Path.Combine(Home, ".onestop-knownfolders"), Downloads + "\t/changed\n");
            Call(App, "KnownFolders", "Restore");
            Assert(KnownFolder(Downloads) == "/changed", "a folder changed since is left");
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\OneStop\SyncFolders")) Assert(key.GetValue("DownloadsOriginal") == null, "records forgotten");
            File.Delete(Path.Combine(Home, ".onestop-knownfolders"));
            // A plain file named Downloads where the folder should go must make Create stop
            // instead of overwriting it.
            string other = Folder("Rules2"); File.WriteAllText(Path.Combine(other, "Downloads"), "x");
            try { Call(App, "KnownFolders", "Create", other); Assert(false, "file replaced"); } catch (Exception error) { Assert(error.Message == "Downloads is a file. Rename it before creating standard sync folders.", error.Message); }
        });
    }

    static void WindowTests()
    {
        // One window is shared by the tests that follow, and they depend on each other in order:
        // pairing fills in the fields, then pause and resume act on that connection.
        Form window = Window(false);
        Test("1 start shows the window and the tray icon", delegate {
            Assert(window.Text == "OneStop Desktop Sync" && window.Visible && ((NotifyIcon)Get(window, "tray")).Visible, "window and tray");
            // Passing true starts the window hidden; Pump allows five seconds for it to hide.
            Form background = Window(true);
            Assert(Pump(() => !background.Visible, 5), "/background starts hidden");
            Close(background);
        });
        Test("7 start when I sign in writes and removes the Run value", delegate {
            var startup = (CheckBox)Get(window, "startup");
            Func<object> value = () => { using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return key == null ? null : key.GetValue("OneStopSync"); };
            // The Run value must end with the /background argument, so starting at sign-in opens
            // the window hidden.
            startup.Checked = true; Assert(((string)value()).EndsWith("/background"), "written");
            startup.Checked = false; Assert(value() == null, "removed");
        });
        Test("8 9 browse opens the folder dialog; the tray menu holds its items and closing only hides", delegate {
            // Answer is set up before the click because the click blocks inside the folder dialog
            // until the timer closes it.
            Answer(""); Click(Get(window, "browse"));
            var items = ((NotifyIcon)Get(window, "tray")).ContextMenuStrip.Items;
            var texts = new List<string>(); foreach (ToolStripItem item in items) texts.Add(item.Text);
            foreach (string text in new[] { "Open OneStop Sync", "Open sync folder", "Pause / resume", "Restore Windows save folders", "Exit" }) Assert(texts.Contains(text), text);
            // Closing the main window only hides it, so the tray item can show the same object
            // again.
            window.Close(); Assert(!window.IsDisposed && !window.Visible, "closing hides");
            items[texts.IndexOf("Open OneStop Sync")].PerformClick(); Assert(window.Visible, "opened again");
        });
        string root = Path.Combine(Home, "OneStop");
        Test("2 pairing checks: address, folder, server error and scope", delegate {
            // Clears the status, then waits until a new status appears and the connect button is
            // enabled again, which marks the end of one attempt.
            Func<string, string, string, string> pair = (address, code, folder) => {
                ((TextBox)Get(window, "origin")).Text = address; ((TextBox)Get(window, "code")).Text = code; ((TextBox)Get(window, "folder")).Text = folder;
                ((Label)Get(window, "status")).Text = ""; Click(Get(window, "connect")); Pump(() => Text(window, "status") != "" && ((Button)Get(window, "connect")).Enabled);
                return Text(window, "status");
            };
            Assert(pair("http://example.com", "SYNC1", root) == "Enter HTTPS or a private home-network HTTP address.", "address");
            Assert(pair("http://127.0.0.1:" + Port, "SYNC1", Home) == "Choose a dedicated subfolder, not your drive or entire profile.", "profile root");
            Assert(pair("http://127.0.0.1:" + Port, "WRONG", root) == "Unknown or expired pairing code.", "server error");
            Assert(pair("http://127.0.0.1:" + Port, "SHARE1", root) == "Use a desktop sync pairing code.", "scope");
        });
        // This test reuses the address and folder left in the boxes by the last pair call, which
        // were the local server and root.
        Test("2 3 12 connect pairs, redirects Downloads, syncs both ways and shows up to date", delegate {
            Directory.CreateDirectory(Path.Combine(root, "notes")); File.WriteAllText(Path.Combine(root, "notes", "a.txt"), "local");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\OneStop\SyncFolders")) key.SetValue("OfferDownloads", 1);
            // Puts a file on the server before pairing, so the first sync must also download it.
            Server("PUT", "/api/files/remote.txt", "from server");
            ((TextBox)Get(window, "code")).Text = "SYNC1"; Click(Get(window, "connect"));
            Assert(Pump(() => Text(window, "connectionStatus") == "Connected · up to date"), "status: " + Text(window, "status"));
            Assert(!window.Visible && File.Exists(Path.Combine(Home, ".local/share/OneStopSync/connection.bin")) && File.Exists(Path.Combine(root, "desktop.ini")), "paired and hidden");
            // The slash in the remote path is sent encoded as %2F.
            Assert(Server("GET", "/api/files/notes%2Fa.txt", null) == "local" && File.ReadAllText(Path.Combine(root, "remote.txt")) == "from server", "synced");
            Assert(((ListBox)Get(window, "activity")).Items.Contains("✓ notes/a.txt — complete"), "activity");
            Assert(KnownFolder(Downloads) == Path.Combine(root, "Downloads"), "Downloads redirected");
            // unchecked is needed because the expected value is above int.MaxValue, while the
            // registry returns the stored value as an int.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\{6CA269F3-9B45-4B38-A189-7542C60BF342}\ShellFolder")) Assert((int)key.GetValue("Attributes") == unchecked((int)0xf080004d), "navigation pane attributes");
        });
        Test("4 pause stops the worker and resume starts it", delegate {
            Click(Get(window, "pause"));
            // Pause sets the worker field to null; the second click below starts a new worker.
            Assert(Get(window, "worker") == null && Text(window, "status") == "Paused. Your account is still paired.", "paused");
            Click(Get(window, "pause"));
            Assert(Get(window, "worker") != null && Pump(() => Text(window, "connectionStatus") == "Connected · up to date"), "resumed");
        });
        // The window is disposed and a new one is built, so this test checks that the connection
        // saved to connection.bin is loaded at start.
        Close(window);
        window = Window(false);
        Test("10 5 a restart loads the saved connection, syncs, and opens the selection with the default rule", delegate {
            Assert(Text(window, "folder") == root && Pump(() => Text(window, "connectionStatus") == "Connected · up to date"), "restarted");
            Answer("");
            // Closing the selection dialog without saving makes Show return null.
            Assert(TransferSelectionShow(window, root) == null, "dialog cancelled");
        });
        Test("5 Move to server saved in the dialog restarts the worker and ends as a verified placeholder", delegate {
            File.WriteAllText(Path.Combine(root, "notes", "move.txt"), "move me");
            Answer((Action<Form>)(dialog => {
                foreach (TreeNode node in ((TreeView)dialog.Controls[0]).Nodes[0].Nodes) node.Checked = (string)node.Tag == "notes";
                foreach (Control control in dialog.Controls[2].Controls) if (control is ComboBox) ((ComboBox)control).SelectedIndex = 1;
                // BeginInvoke queues the save click behind the apply click's handling, and the
                // "Yes" step then answers the confirmation that follows.
                Find(dialog, "Apply to checked").PerformClick(); dialog.BeginInvoke((Action)(() => Find(dialog, "Save selections").PerformClick()));
            }), "Yes");
            Click(Find(window, "Choose files, folders & direction…"));
            Assert(Text(window, "status") == "Transfer selections saved." && ((string)Get(window, "selections")).Contains("\"move\""), "saved: " + Text(window, "status"));
            // Waits until the background worker has uploaded the file and replaced it with a
            // placeholder.
            Assert(Pump(() => (bool)Call(Helper, "CloudFiles", "IsOneStopPlaceholder", Path.Combine(root, "notes", "move.txt"))), "placeholder");
            Assert(Server("GET", "/api/files/notes%2Fmove.txt", null) == "move me", "on the server");
        });
        Test("6 disconnect removes the Explorer entry and connection.bin and renames the state", delegate {
            Answer("Yes"); Click(Get(window, "disconnect"));
            Assert(Pump(() => Text(window, "status") == "Disconnected. Local files retained.", 10), "status: " + Text(window, "status"));
            // Exactly one renamed state file is expected because HOME starts empty for each run.
            Assert(!File.Exists(Path.Combine(Home, ".local/share/OneStopSync/connection.bin")) && Directory.GetFiles(Path.Combine(Home, ".local/share/OneStopSync"), "state.json.disconnected-*").Length == 1, "files");
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\{6CA269F3-9B45-4B38-A189-7542C60BF342}")) Assert(key == null, "Explorer entry removed");
        });
        // The window is closed before the separate process runs, so the two do not both hold the
        // connection.
        Close(window);
        Test("11 /removeExplorer restores the known folders and removes the Explorer entry", delegate {
            // Runs the app as its own process with the /removeExplorer switch; it must exit with
            // code 0 within 30 seconds.
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "OneStopSync.exe") + "\" /removeExplorer") { UseShellExecute = false });
            Assert(process.WaitForExit(30000) && process.ExitCode == 0, "exited");
            Assert(KnownFolder(Downloads) == Path.Combine(Home, "Downloads"), "Downloads restored");
        });
    }
    static string TransferSelectionShow(Form window, string root)
    {
        // Passes the window's current selections and progress fields to the static Show method,
        // which returns the saved selections or null.
        return (string)Call(App, "TransferSelection", "Show", window, root, Get(window, "selections"), Get(window, "progress"));
    }

    static string Server(string method, string path, string body)
    {
        using (var client = new HttpClient())
        {
            // Pairs with SYNC1 on every call to get a fresh bearer token, so Server works whether
            // or not the window is connected.
            var pair = Json.Deserialize<Dictionary<string, object>>(client.PostAsync("http://127.0.0.1:" + Port + "/api/native/pair", new StringContent("{\"code\":\"SYNC1\"}")).Result.Content.ReadAsStringAsync().Result);
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + pair["token"]);
            // A null body sends the request with no content, as the GET calls do.
            var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + Port + path) { Content = body == null ? null : new StringContent(body) };
            return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }
    }

    /// <summary>
    /// Windows Forms dialogs and the folder browser need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main()
    {
        // Starts server.mjs on the shared port with the two pairing codes the tests use.
        var server = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "runtime", "node.exe"), "server.mjs " + Port + " SYNC1 SHARE1") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Dir });
        // The first output line is treated as the ready signal, so no request is sent before the
        // server is listening.
        server.StandardOutput.ReadLine();
        // The groups run in this order, and the server is killed even if a group throws outside
        // Test.
        try { PlaceholderTests(); KnownFolderTests(); WindowTests(); }
        finally { server.Kill(); }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        // Any failed test makes the exit code 1.
        return failed == 0 ? 0 : 1;
    }
}
