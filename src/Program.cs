/*
 * Launches the desktop game. It resolves a data root and holds one named mutex per root, then
 * shows a small portal window. Off the UI thread, the portal either points at a configured server
 * or unpacks the embedded zip bundle into a hash-named folder and starts its node.exe on a
 * loopback port, polling the health endpoint until it is ready. It then opens Edge in app mode on
 * the game URL with a random exit token in the fragment, hides itself, and closes once the browser
 * is gone or its RequestedExit check with that token succeeds. The static Server is shared state:
 * Prepare sets it, StopServer clears and shuts it down, and Main calls StopServer on every exit. A
 * --smoke-test run skips the mutex and window, runs Prepare in isolated mode with extra endpoint
 * checks, and returns 0 or 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Reflection;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;

internal static class Program {
    /// <summary>
    /// Read during type initialization, so a missing Ecos.Build resource makes the first use of
    /// Program fail with a TypeInitializationException wrapping ReadResource's error.
    /// </summary>
    static readonly string Build = ReadResource("Ecos.Build").Trim();
    /// <summary>
    /// Set once in Main as an absolute path; the install folders, server data, browser profile and
    /// result files are all built under it.
    /// </summary>
    internal static string Root;
    /// <summary>
    /// The node process Prepare started, or null when a configured or already running server is
    /// used.
    /// </summary>
    internal static Process Server;
    /// <summary>
    /// Filled by Prepare and read by OpenGame, so Prepare must succeed first.
    /// </summary>
    internal static string GameUrl, HealthUrl;
    /// <summary>
    /// Kept in a static so the mutex stays owned for the whole Application.Run and can be released
    /// in Main's finally.
    /// </summary>
    static Mutex instance;
    [STAThread]
    static int Main(string[] args) {
        // With these switches off, System.IO accepts long paths under Root instead of rejecting
        // them.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // A non-blank ECOS_DESKTOP_DATA_ROOT overrides the default
        // LocalApplicationData\EcosDeAzeroth.
        Root = Environment.GetEnvironmentVariable("ECOS_DESKTOP_DATA_ROOT");
        if (String.IsNullOrWhiteSpace(Root)) Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EcosDeAzeroth");
        // Normalized once, so the mutex hash and Install's prefix check both work on the same
        // canonical form.
        Root = Path.GetFullPath(Root);
        // The smoke test takes no mutex and shows no window; a failure message goes to
        // smoke-error.txt, and finally stops any server Prepare started.
        if (Array.IndexOf(args, "--smoke-test") >= 0) {
            try {
                Prepare(true);
                return 0;
            } catch (Exception exception) {
                // Prepare may have failed before creating Root, so it is created here before the
                // error file is written.
                Directory.CreateDirectory(Root);
                File.WriteAllText(Path.Combine(Root, "smoke-error.txt"), exception.Message);
                return 1;
            } finally { StopServer(); }
        }
        bool created;
        // The Local\ prefix scopes the mutex to the current Windows session.
        string name = @"Local\EcosDeAzerothDesktop";
        // With a custom root, the first 20 hex chars of SHA-256 over the upper-cased root are
        // appended, so copies with different roots run side by side, while the same root in any
        // letter case is still refused.
        if (!String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ECOS_DESKTOP_DATA_ROOT"))) {
            using (var sha = SHA256.Create())
                name += "_" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant()))).Replace("-", "").Substring(0, 20);
        }
        // This asks for initial ownership; created is false when another process already holds the
        // name.
        instance = new Mutex(true, name, out created);
        if (!created) {
            MessageBox.Show("El juego ya está abierto. Vuelve a su ventana desde la barra de tareas de Windows.", "Ecos de Azeroth");
            instance.Dispose();
            return 0;
        }
        // The server is stopped before the mutex is released, so an instance that gets the mutex
        // next does not find this server still on the port.
        try { Application.Run(new PortalWindow()); return 0; }
        finally { StopServer(); instance.ReleaseMutex(); instance.Dispose(); }
    }
    /// <summary>
    /// StopServer swaps Server to null first, so a repeat call returns at once. It writes
    /// "shutdown" to stdin, waits 6.5 s, then kills and waits up to 5 s more; every error is
    /// swallowed and the Process is always disposed.
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The process object remains owned by this class; standard output is consumed until exit.")]
    internal static void StopServer() {
        Process server = Server; Server = null;
        if (server == null) return;
        try {
            if (!server.HasExited) {
                // The write is guarded on its own so that a closed pipe still falls through to the
                // wait and kill.
                try { server.StandardInput.WriteLine("shutdown"); server.StandardInput.Flush(); server.StandardInput.Close(); } catch { }
                if (!server.WaitForExit(6500)) {
                    server.Kill(); server.WaitForExit(5000);
                }
            }
        } catch { } finally { server.Dispose(); }
    }
    /// <summary>
    /// Returns the named manifest resource as UTF-8 text, or throws InvalidOperationException when
    /// the resource is absent.
    /// </summary>
    internal static string ReadResource(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            if (stream == null) throw new InvalidOperationException("El paquete del juego está incompleto.");
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
    // Read and validate the embedded bundle completely before replacing anything.
    // A failed update therefore keeps the previous runtime untouched.
    internal static string Install() {
        // Build goes into the stamp and the smoke file; only 1 to 64 letters, digits, underscores
        // or hyphens pass.
        if (!Regex.IsMatch(Build, "^[a-zA-Z0-9_-]{1,64}$")) throw new InvalidOperationException("Versión de juego no válida.");
        // Lower-cased so it compares equal to the lower-case hex computed from the bundle below.
        string bundleHash = ReadResource("Ecos.BundleSha256").Trim().ToLowerInvariant();
        if (!Regex.IsMatch(bundleHash, "^[a-f0-9]{64}$")) throw new InvalidOperationException("La huella del paquete del juego no es válida.");
        string stamp = Build + "\n" + bundleHash;
        string targetName;
        // The folder name is the first 24 hex chars of SHA-256 over "Build\nhash", so a change to
        // either value gives a new folder under Root\r.
        using (SHA256 sha = SHA256.Create()) targetName = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(stamp))).Replace("-", "").Substring(0, 24).ToLowerInvariant();
        string target = Path.Combine(Root, "r", targetName), marker = Path.Combine(target, "complete.txt");
        // A folder is reused only when complete.txt holds exactly this stamp. The marker is
        // written last inside the temporary folder, so its presence means extraction finished.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == stamp) return target;
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // The temporary folder sits directly under Root with a random 8-hex suffix, next to
        // Root\r, ready for the final Directory.Move.
        string temporary = Path.Combine(Root, "s" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(temporary);
        try {
            using (Stream bundle = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ecos.Bundle")) {
                if (bundle == null) throw new InvalidOperationException("El paquete del juego está incompleto.");
                string actual;
                // Hashing reads the stream to its end, which is why Position is reset before the
                // zip is opened.
                using (SHA256 sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(bundle)).Replace("-", "").ToLowerInvariant();
                if (actual != bundleHash) throw new InvalidOperationException("El paquete del juego está dañado. Los datos anteriores se conservan.");
                bundle.Position = 0;
                using (ZipArchive zip = new ZipArchive(bundle, ZipArchiveMode.Read)) {
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        // Each entry is resolved to a full path. For example, an entry "../x"
                        // resolves to Root\x, fails the prefix test and aborts the install. The
                        // trailing separator keeps a sibling folder that shares the prefix from
                        // passing.
                        string destination = Path.GetFullPath(Path.Combine(temporary, entry.FullName));
                        if (!destination.StartsWith(temporary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("El paquete contiene una ruta no válida.");
                        // An entry with an empty Name is a directory entry, since its FullName
                        // ends in a slash.
                        if (String.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination); }
                    }
                }
            }
            File.WriteAllText(Path.Combine(temporary, "complete.txt"), stamp);
            // An existing target without a matching marker is stale or partial, so it is removed
            // before the move.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(temporary, target);
        } catch {
            // On any failure the temporary folder is deleted and the original exception is
            // rethrown.
            if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
            throw;
        }
        return target;
    }
    /// <summary>
    /// Fetch does a GET with 1.2 s timeouts and no proxy, so loopback calls go direct. Any failure,
    /// including a non-success status that makes GetResponse throw, yields null.
    /// </summary>
    static string Fetch(string url) {
        try {
            var request = (HttpWebRequest)WebRequest.Create(url); request.Timeout = 1200; request.ReadWriteTimeout = 1200; request.Proxy = null;
            using (WebResponse response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        } catch { return null; }
    }
    // Start the embedded runtime on a predefined or validated same-machine address.
    internal static void Prepare(bool isolated, CancellationToken cancellation = default(CancellationToken)) {
        cancellation.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Root);
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string external = Path.Combine(dir, "servidor.txt");
        // Only outside isolated mode: the first line in servidor.txt beside the executable that is
        // not blank and not a # comment wins, and no local server is started.
        if (!isolated && File.Exists(external)) foreach (string line in File.ReadAllLines(external)) {
            string value = line.Trim(); if (value.Length == 0 || value.StartsWith("#")) continue;
            // Accepts https on any host, or http only on a loopback host, with no user info; a bad
            // line throws rather than being skipped.
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback) || !String.IsNullOrEmpty(uri.UserInfo))) throw new InvalidOperationException("La dirección del servidor debe usar HTTPS; en este ordenador también se permite localhost.");
            // When the path is "/", /spiresofazeroth/ is appended; any other path is used as
            // written, while health is always /api/arena/health at the host root.
            GameUrl = uri.AbsolutePath == "/" ? new Uri(uri, "/spiresofazeroth/").AbsoluteUri : uri.AbsoluteUri;
            HealthUrl = new Uri(uri, "/api/arena/health").AbsoluteUri;
            return;
        }
        string data = Path.Combine(Root, "server-data", "arena.json");
        // Defaults to port 47631 with data under Root. Outside isolated mode, a managed QA file
        // takes precedence (port 8877), then a legacy one (port 8766).
        int port = 47631;
        if (!isolated) {
            string managedQa = Path.GetFullPath(Path.Combine(dir, "..", "work", "arena-qa.json"));
            string legacyQa = Path.Combine(dir, "spiresofazeroth", "server-data", "arena.json");
            if (File.Exists(managedQa)) { data = managedQa; port = 8877; }
            else if (File.Exists(legacyQa)) { data = legacyQa; port = 8766; }
        }
        GameUrl = "http://127.0.0.1:" + port + "/spiresofazeroth/";
        HealthUrl = "http://127.0.0.1:" + port + "/api/arena/health";
        // If anything already answers on the port, an outside-isolated launch reuses it when the
        // JSON text has protocol 1 and socialProtocol 3, leaving Server null. Any other answer,
        // and every answer in isolated mode, throws. The checks match exact unspaced substrings.
        string health = Fetch(HealthUrl);
        if (health != null) {
            if (!isolated && health.Contains("\"protocol\":1") && health.Contains("\"socialProtocol\":3")) return;
            throw new InvalidOperationException("El puerto del juego está ocupado. Cierra la otra instancia antes de abrir esta copia.");
        }
        // Install runs only once the port is known to be free.
        string app = Install();
        Directory.CreateDirectory(Path.GetDirectoryName(data));
        cancellation.ThrowIfCancellationRequested();
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(app, "node.exe"), "\"" + Path.Combine(app, "tools", "spires", "dev-server.mjs") + "\" " + port);
        info.WorkingDirectory = app; info.UseShellExecute = false; info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden;
        info.RedirectStandardInput = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
        info.EnvironmentVariables["HOST"] = "127.0.0.1"; info.EnvironmentVariables["PORT"] = port.ToString();
        info.EnvironmentVariables["NODE_ENV"] = "production"; info.EnvironmentVariables["ARENA_DATA_FILE"] = data;
        // EnvironmentVariables starts as a copy of this process's environment, so empty strings
        // here replace any inherited values.
        info.EnvironmentVariables["ARENA_ORIGIN"] = ""; info.EnvironmentVariables["ARENA_TRUST_PROXY"] = "";
        info.EnvironmentVariables["ECOS_DATABASE_FILE"] = Path.Combine(Path.GetDirectoryName(data), "ecos.sqlite");
        info.EnvironmentVariables["ECOS_DESKTOP_PARENT"] = "1";
        Server = Process.Start(info);
        var errors = new StringBuilder();
        // Both output streams are redirected and read asynchronously so the child never blocks on
        // a full pipe. stdout is discarded and stderr is kept until it reaches about 5000 chars.
        Server.OutputDataReceived += (s, e) => { };
        Server.ErrorDataReceived += (s, e) => {
            // The handler runs on a worker thread, hence the lock around the shared builder.
            if (e.Data != null) lock (errors) if (errors.Length < 5000) errors.AppendLine(e.Data);
        };
        Server.BeginOutputReadLine(); Server.BeginErrorReadLine();
        // Up to 100 polls 200 ms apart, so at least 20 s of waiting plus any fetch timeouts. The
        // server counts as ready only when health reports "requestGuards":true.
        for (int attempt = 0; attempt < 100; attempt++) {
            cancellation.ThrowIfCancellationRequested();
            // An early exit saves the captured stderr to server-error.txt before failing.
            if (Server.HasExited) { File.WriteAllText(Path.Combine(Root, "server-error.txt"), errors.ToString()); throw new InvalidOperationException("No se pudo abrir el servidor del juego. Los datos anteriores se conservan."); }
            health = Fetch(HealthUrl); if (health != null && health.Contains("\"requestGuards\":true")) {
                if (isolated) {
                    // Smoke checks require an unauthenticated account state, a page marked
                    // data-standalone, and a reachable es locale.
                    string state = Fetch("http://127.0.0.1:" + port + "/api/account/state"), page = Fetch(GameUrl), translation = Fetch("http://127.0.0.1:" + port + "/spiresofazeroth/locales/es.json");
                    if (state == null || !state.Contains("\"authenticated\":false") || page == null || !page.Contains("data-standalone=\"true\"") || translation == null) throw new InvalidOperationException("La comprobación del juego empaquetado no se ha completado.");
                    // Here success means the fetch fails: any response for the test page or the
                    // data file throws.
                    if (Fetch("http://127.0.0.1:" + port + "/tests/settings-preview.html") != null || Fetch("http://127.0.0.1:" + port + "/server-data/arena.json") != null) throw new InvalidOperationException("El paquete expone un archivo privado o de pruebas.");
                    File.WriteAllText(Path.Combine(Root, "smoke-ok.txt"), Build + "\n" + health + "\n" + state + "\nJuego, traducción y archivos privados comprobados.");
                }
                return;
            }
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("El servidor tarda demasiado en abrirse. Vuelve a intentarlo.");
    }
    /// <summary>
    /// 16 random bytes become 32 lower-case hex chars, exactly the form WithExitToken accepts.
    /// </summary>
    internal static string CreateExitToken() {
        byte[] bytes = new byte[16];
        using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
    internal static string WithExitToken(string address, string token) {
        if (!Regex.IsMatch(token ?? "", "^[a-f0-9]{32}$")) throw new InvalidOperationException("Señal de salida no válida.");
        UriBuilder builder = new UriBuilder(address);
        var fragments = new System.Collections.Generic.List<string>();
        // Rebuilds the fragment, dropping empty pieces and any earlier ecosDesktopExit entry in
        // any case, then appends the new token. For example, "#a=1&ecosDesktopExit=old" becomes
        // "a=1&ecosDesktopExit=<token>". The fragment is not sent in HTTP requests.
        foreach (string fragment in builder.Fragment.TrimStart('#').Split('&')) if (fragment.Length > 0 && !fragment.StartsWith("ecosDesktopExit=", StringComparison.OrdinalIgnoreCase)) fragments.Add(fragment);
        fragments.Add("ecosDesktopExit=" + token);
        builder.Fragment = String.Join("&", fragments.ToArray());
        return builder.Uri.AbsoluteUri;
    }
    internal static GameBrowser OpenGame(string exitToken) {
        string browser = null;
        // Looks under Program Files (x86) first, then Program Files.
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }) {
            string candidate = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe"); if (File.Exists(candidate)) { browser = candidate; break; }
        }
        if (browser == null) throw new InvalidOperationException("Instala Microsoft Edge para abrir el juego en su propia ventana.");
        string profile = Path.Combine(Root, "browser");
        ProcessStartInfo info = new ProcessStartInfo(
            browser,
            "--app=\"" + WithExitToken(GameUrl, exitToken) + "\" --user-data-dir=\"" + profile.TrimEnd('\\') + "\" --no-first-run --disable-background-mode --start-fullscreen");
        info.UseShellExecute = false; info.CreateNoWindow = true;
        Process process = Process.Start(info);
        // The process and a window-class prefix go to GameBrowser, which the portal waits on and
        // then polls.
        return new GameBrowser(process, "Chrome_WidgetWin_");
    }
}

/// <summary>
/// A splash form that runs startup off the UI thread, then hides and governs the game's lifetime.
/// </summary>
sealed class PortalWindow : Form {
    readonly string exitToken;
    /// <summary>
    /// Cancelled on the first close request; Prepare checks it between its steps.
    /// </summary>
    readonly CancellationTokenSource lifetime;
    /// <summary>
    /// A Forms timer ticks on the UI thread, so its handler can call Close directly.
    /// </summary>
    readonly System.Windows.Forms.Timer monitor;
    GameBrowser browser;
    /// <summary>
    /// Until this is set, closing is cancelled so the Shown handler can finish; its catch blocks
    /// then call Close again.
    /// </summary>
    bool startupComplete;

    internal PortalWindow() {
        exitToken = Program.CreateExitToken();
        lifetime = new CancellationTokenSource();
        monitor = new System.Windows.Forms.Timer { Interval = 250 };
        Text = "Ecos de Azeroth"; Width = 460; Height = 190; StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; BackColor = Color.FromArgb(18, 14, 10); ForeColor = Color.FromArgb(234, 204, 140);
        Label title = new Label { Text = "ECOS DE AZEROTH", Font = new Font("Georgia", 20), Dock = DockStyle.Top, Height = 66, TextAlign = ContentAlignment.MiddleCenter };
        Label message = new Label { Text = "Preparando tu aventura…", Font = new Font("Segoe UI", 11), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        Controls.Add(message); Controls.Add(title);
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Shown += async (s, e) => {
            try {
                await Task.Run(() => Program.Prepare(false, lifetime.Token));
                lifetime.Token.ThrowIfCancellationRequested();
                // The window wait cannot be cancelled; closing is checked only after it returns.
                browser = Program.OpenGame(exitToken); await Task.Run(() => browser.WaitForWindow(CancellationToken.None)); lifetime.Token.ThrowIfCancellationRequested();
                browser.EnterFullScreen();
                startupComplete = true;
                // Hiding rather than closing keeps Application.Run alive while the monitor polls.
                Hide(); monitor.Start();
            } catch (OperationCanceledException) {
                startupComplete = true;
                Close();
            } catch (Exception exception) {
                startupComplete = true;
                // No error box appears when the failure follows a close request.
                if (!lifetime.IsCancellationRequested) MessageBox.Show(exception.Message, "Ecos de Azeroth", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        };
        monitor.Tick += (s, e) => { if (browser == null || !browser.IsOpen || browser.RequestedExit(exitToken)) Close(); };
        FormClosing += (s, e) => {
            lifetime.Cancel();
            // A close during startup only cancels and shows the closing text; the second Close
            // issued once startup ends goes through.
            if (!startupComplete) { e.Cancel = true; message.Text = "Cerrando el juego…"; return; }
            monitor.Stop(); if (browser != null) browser.CloseWindow();
        };
        // Resources are released only after the form has actually closed.
        FormClosed += (s, e) => { monitor.Dispose(); if (browser != null) browser.Dispose(); lifetime.Dispose(); };
    }
}
