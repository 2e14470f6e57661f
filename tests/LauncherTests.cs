/*
 * Integration tests for the launcher in Program and GameBrowser, run one at a time because several
 * of them use the game server's fixed local ports. Each test instance gets a fresh temporary data
 * root, handed to Program.Root for in-process calls and to child launchers through
 * ECOS_DESKTOP_DATA_ROOT, and Dispose stops any server Prepare started before deleting that root.
 * Some tests run the built Ecos.exe or the stubs/ecos script as child processes and check the
 * files and ports they leave behind. The browser check scans /proc for processes on the test's own
 * browser profile, and the remaining tests call the token, caption, Prepare and OpenGame helpers
 * directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The game server's ports are shared by the tests that start it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Afterwards, a null answer here shows that nothing is still serving the game on this port.
    /// </summary>
    const string Health = "http://127.0.0.1:47631/api/arena/health";
    /// <summary>
    /// Ecos.exe, servidor.txt and the relative paths to stubs and work are all resolved from the
    /// folder holding Program's assembly.
    /// </summary>
    static readonly string Here = Path.GetDirectoryName(typeof(Program).Assembly.Location);
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each test gets its own folder name.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ecos-" + Guid.NewGuid().ToString("N"));

    public LauncherTests()
    {
        Directory.CreateDirectory(root);
        Program.Root = root;
    }

    public void Dispose()
    {
        Program.StopServer();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// WebClient throws WebException both when the connection is refused and on an error status, so
    /// null means no successful answer.
    /// </summary>
    static string Get(string url)
    {
        try
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(url);
            }
        }
        catch (WebException)
        {
            return null;
        }
    }

    int SmokeTest()
    {
        // UseShellExecute must be false for EnvironmentVariables to reach the child.
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Here, "Ecos.exe"), "--smoke-test") { UseShellExecute = false };
        info.EnvironmentVariables["ECOS_DESKTOP_DATA_ROOT"] = root;
        using (Process ecos = Process.Start(info))
        {
            Assert.True(ecos.WaitForExit(60000));
            return ecos.ExitCode;
        }
    }

    // The process on this test's browser profile whose command line has "--type=" + type, or none for "".
    int Browser(string type)
    {
        // The trailing space stops a longer path that shares this prefix from matching. The last
        // argument also ends in a space, because cmdline ends with a NUL.
        string profile = "--user-data-dir=" + Path.Combine(root, "browser") + " ";
        foreach (string folder in Directory.GetDirectories("/proc"))
        {
            string line;
            try
            {
                // Some folders have no readable cmdline, for example processes that exit during
                // the scan or folders that are not processes. They are skipped.
                line = File.ReadAllText(Path.Combine(folder, "cmdline")).Replace('\0', ' ');
            }
            catch (Exception)
            {
                continue;
            }
            // With "" the match is the process with no --type= switch at all, and otherwise the
            // one with exactly "--type=<type>".
            if (line.Contains(profile) && (type == "" ? !line.Contains("--type=") : line.Contains("--type=" + type + " ")))
            {
                return Int32.Parse(Path.GetFileName(folder));
            }
        }
        // Zero means no match, and callers test for it.
        return 0;
    }

    [Fact]
    public void SmokeTestInstallsChecksAndStopsTheGame()
    {
        Assert.Equal(0, SmokeTest());
        Assert.Equal(new[] { "dev", "{\"ok\":true,\"protocol\":1,\"socialProtocol\":3,\"requestGuards\":true}", "{\"authenticated\":false}", "Juego, traducción y archivos privados comprobados." },
            File.ReadAllLines(Path.Combine(root, "smoke-ok.txt")));
        // The install lives in exactly one folder under root/r, named with 24 lowercase hex digits
        // and holding a complete.txt marker.
        string marker = Path.Combine(Assert.Single(Directory.GetDirectories(Path.Combine(root, "r"))), "complete.txt");
        Assert.Matches("^[0-9a-f]{24}$", Path.GetFileName(Path.GetDirectoryName(marker)));
        DateTime installed = File.GetLastWriteTimeUtc(marker);
        Assert.Null(Get(Health));

        Assert.Equal(0, SmokeTest());
        // The marker's unchanged write time shows that the second run reused the install instead
        // of rewriting it.
        Assert.Equal(installed, File.GetLastWriteTimeUtc(marker));
        Assert.Null(Get(Health));
    }

    [Fact]
    public void SmokeTestRefusesAPortThatSomethingElseAnswers()
    {
        // A foreign listener holds the game port and answers every request with JSON that is not
        // the expected health reply. The smoke test must exit with 1 and explain why in
        // smoke-error.txt.
        using (HttpListener other = new HttpListener())
        {
            other.Prefixes.Add("http://127.0.0.1:47631/");
            other.Start();
            Task.Run(() =>
            {
                while (other.IsListening)
                {
                    HttpListenerContext context = other.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"otro\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            Assert.Equal(1, SmokeTest());
        }
        Assert.Equal("El puerto del juego está ocupado. Cierra la otra instancia antes de abrir esta copia.", File.ReadAllText(Path.Combine(root, "smoke-error.txt")));
    }

    [Fact]
    public void PlayEndsWhenTheGameWindowGoesAway()
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.GetFullPath(Path.Combine(Here, "..", "..", "..", "..", "stubs", "ecos"))) { UseShellExecute = false };
        info.EnvironmentVariables["ECOS_DESKTOP_DATA_ROOT"] = root;
        using (Process ecos = Process.Start(info))
        {
            try
            {
                DateTime end = DateTime.UtcNow.AddSeconds(60);
                // The test polls every 200 ms, for up to 60 s, until both the main browser process
                // and a renderer exist.
                while ((Browser("") == 0 || Browser("renderer") == 0) && DateTime.UtcNow < end)
                {
                    Thread.Sleep(200);
                }
                Assert.NotNull(Get("http://127.0.0.1:47631/spiresofazeroth/"));
                // The launcher looks for the game window every 100 ms once the page is there.
                Thread.Sleep(2000);
                // Killing the main browser process makes the game window disappear. The launcher
                // must then exit with code 0 within 10 s and leave the port silent.
                Process.GetProcessById(Browser("")).Kill();
                Assert.True(ecos.WaitForExit(10000));
                Assert.Equal(0, ecos.ExitCode);
                Assert.Null(Get(Health));
            }
            finally
            {
                // Cleanup runs even after a failed assertion. Browser("") may already be 0 here if
                // the kill above succeeded.
                if (!ecos.HasExited)
                {
                    ecos.Kill();
                }
                int browser = Browser("");
                if (browser != 0)
                {
                    Process.GetProcessById(browser).Kill();
                }
            }
        }
    }

    [Fact]
    public void ExitTokenReplacesTheEarlierOneAndKeepsTheRestOfTheFragment()
    {
        string token = new string('a', 32);
        // The old ecosDesktopExit=bbb… parameter is dropped, vista=mapa keeps its place, and the
        // new token is appended last.
        Assert.Equal("http://127.0.0.1:47631/spiresofazeroth/#vista=mapa&ecosDesktopExit=" + token,
            Program.WithExitToken("http://127.0.0.1:47631/spiresofazeroth/#ecosDesktopExit=" + new string('b', 32) + "&vista=mapa", token));
        // An uppercase token is refused with this message.
        InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Program.WithExitToken("http://127.0.0.1:47631/", token.ToUpperInvariant()));
        Assert.Equal("Señal de salida no válida.", error.Message);
    }

    [Fact]
    public void ExitCaptionNeedsTheWholeWellFormedToken()
    {
        string token = new string('c', 32);
        // The caption must start with ECOS_EXIT: and the whole token. A following " - …" suffix is
        // allowed, but an extra character right after the token is not, and an empty token never
        // matches.
        Assert.True(GameBrowser.IsExitCaption("ECOS_EXIT:" + token, token));
        Assert.True(GameBrowser.IsExitCaption("ECOS_EXIT:" + token + " - Ecos de Azeroth", token));
        Assert.False(GameBrowser.IsExitCaption("ECOS_EXIT:" + token + "0", token));
        Assert.False(GameBrowser.IsExitCaption("ECOS_EXIT:", ""));
    }

    [Fact]
    public void PrepareUsesTheFirstAddressOfServidorTxtAndRefusesPlainHttpElsewhere()
    {
        string file = Path.Combine(Here, "servidor.txt");
        try
        {
            // The blank line and the # line come first, so the expected result shows that they are
            // passed over and the first address wins.
            File.WriteAllLines(file, new[] { "", "# servidor de pruebas", "https://juego.example/", "https://otro.example/" });
            Program.Prepare(false);
            Assert.Equal("https://juego.example/spiresofazeroth/", Program.GameUrl);
            Assert.Equal("https://juego.example/api/arena/health", Program.HealthUrl);
            // A remote address means Prepare starts no local server.
            Assert.Null(Program.Server);

            // Plain HTTP to a host other than localhost is rejected, even with a path.
            File.WriteAllText(file, "http://juego.example/partida/");
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Program.Prepare(false));
            Assert.Equal("La dirección del servidor debe usar HTTPS; en este ordenador también se permite localhost.", error.Message);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void PrepareStartsTheQaServerOnceAndReusesIt()
    {
        // When this QA data file exists, Prepare starts a local server on port 8877 and passes it
        // the file through ARENA_DATA_FILE. Dispose stops that server.
        string qa = Path.GetFullPath(Path.Combine(Here, "..", "work", "arena-qa.json"));
        Directory.CreateDirectory(Path.GetDirectoryName(qa));
        File.WriteAllText(qa, "{}");
        try
        {
            Program.Prepare(false);
            Process server = Program.Server;
            Assert.Equal("http://127.0.0.1:8877/spiresofazeroth/", Program.GameUrl);
            Assert.Equal(qa, server.StartInfo.EnvironmentVariables["ARENA_DATA_FILE"]);
            Assert.NotNull(Get("http://127.0.0.1:8877/api/arena/health"));

            Program.Prepare(false);
            // The second Prepare keeps the very same Process instead of starting another one.
            Assert.Same(server, Program.Server);
        }
        finally
        {
            File.Delete(qa);
        }
    }

    [Fact]
    public void OpenGameAsksForEdgeWhenThereIsNone()
    {
        string before = Environment.CurrentDirectory;
        // The current directory is process-wide, so it is pointed at the empty root only inside
        // try and restored in finally.
        Environment.CurrentDirectory = root;
        try
        {
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Program.OpenGame(Program.CreateExitToken()));
            Assert.Equal("Instala Microsoft Edge para abrir el juego en su propia ventana.", error.Message);
        }
        finally
        {
            Environment.CurrentDirectory = before;
        }
    }
}
