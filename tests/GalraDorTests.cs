/*
 * End-to-end and unit tests for the GalraDor bootstrap and its update engine, each working in a
 * fresh temp folder. End-to-end tests build an installation there, publish files into a channel
 * folder, start the CDN script with Serve, then run GalraDor copies through Start or Run and check
 * files, logs and firewall rules afterwards. Serve must come before Start for a copy to receive
 * the channel URL and key. Engine tests publish signed envelopes with Publish and call Engine
 * directly, while the Cleanup and LauncherProcessGuard tests use no processes at all.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using CelestialComponents;
using Xunit;

public sealed class GalraDorTests : IDisposable
{
    private const string ChannelName = "static-20260922-r11";
    /// <summary>
    /// Folder of the test assembly, where the built GalraDor.exe and Mir4Launcher.exe are copied
    /// from.
    /// </summary>
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four levels above the output folder; Start puts it first on PATH and Serve runs cdn.py from
    /// it, so moving the build output breaks both.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"));
    /// <summary>
    /// xUnit creates a new class instance per test, so every test gets its own folder, named by a
    /// fresh GUID.
    /// </summary>
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galrador-" + Guid.NewGuid().ToString("N"))).FullName;
    private string Channel { get { return Path.Combine(temp, "channel"); } }
    private Process cdn;
    /// <summary>
    /// Both stay null until Serve runs; Start passes them on only when url is set.
    /// </summary>
    private string url, key;

    public void Dispose()
    {
        // The CDN process would otherwise outlive the test run.
        if (cdn != null) { cdn.Kill(); cdn.Dispose(); }
        // A handed-over copy may still be ending; its folder goes with the machine's temp.
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    /// <summary>
    /// Creates missing parent folders first and returns the path, so calls can be nested inside
    /// File.SetLastWriteTimeUtc or Publish.
    /// </summary>
    private static string Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// The source is taken from Bin; File.Copy throws if target already exists, so each target is
    /// copied once per test.
    /// </summary>
    private static string Copy(string file, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(Path.Combine(Bin, file), target);
        return target;
    }

    /// <summary>
    /// A game installation as GalraDor finds it: the launcher (the stand-in) and an empty client folder.
    /// </summary>
    private string Installation()
    {
        string root = Path.Combine(temp, "install");
        Copy("Mir4Launcher.exe", Path.Combine(root, "Mir4Launcher", "Mir4Launcher.exe"));
        Directory.CreateDirectory(Path.Combine(root, "Mir4Client"));
        return root;
    }

    /// <summary>
    /// Starts the stand-in CDN on the channel folder; it signs each mode folder there with a key of its own.
    /// </summary>
    private void Serve()
    {
        Directory.CreateDirectory(Channel);
        // Output is redirected because the first line the script prints is the channel URL.
        cdn = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" \"{2}\"", Path.Combine(Stubs, "cdn.py"), Channel, Path.Combine(temp, "key"))) { UseShellExecute = false, RedirectStandardOutput = true });
        url = cdn.StandardOutput.ReadLine();
        // The key file is read only after the URL line arrives, so the script must have written it
        // by then.
        key = File.ReadAllText(Path.Combine(temp, "key"));
    }

    /// <summary>
    /// Starts a GalraDor copy as a person would, pointed at the stand-in CDN, with its own LocalApplicationData and stubs/ on
    /// PATH.
    /// </summary>
    private Process Start(string exe, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(exe, arguments) { UseShellExecute = false };
        // The child's environment starts as a copy of this process's, so these additions reach
        // only the started copy.
        if (url != null) { start.EnvironmentVariables["CELESTIAL_CHANNEL_URL"] = url; start.EnvironmentVariables["CELESTIAL_CHANNEL_KEY"] = key; }
        // The test writes the remembered folder under data/GalraDor, the path InstallFolder uses
        // when LocalApplicationData resolves here.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(temp, "data");
        // Points the netsh found through PATH at the rules file the tests write and read back.
        start.EnvironmentVariables["NETSH_RULES"] = Path.Combine(temp, "rules");
        start.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(start);
    }

    private int Run(string exe, string arguments)
    {
        using (Process process = Start(exe, arguments))
        {
            // A failure shows an error box that waits for a person.
            bool ended = process.WaitForExit(60000);
            // The process is killed before the assert so a failing test leaves no copy running.
            if (!ended) process.Kill();
            Assert.True(ended, exe + " " + arguments + " did not end");
            return process.ExitCode;
        }
    }

    private static void WaitFor(string file)
    {
        // Polls at most 600 times, 100 ms apart, about 60 seconds; it returns silently on timeout,
        // so the next read fails instead, and an existing but empty file does not count.
        for (int wait = 0; wait < 600 && !(File.Exists(file) && new FileInfo(file).Length > 0); wait++) Thread.Sleep(100);
    }

    [Fact]
    public void PlainStartAnchorsSyncsAndHandsOverToTheLauncher()
    {
        string root = Installation(), launcher = Path.Combine(root, "Mir4Launcher", "Mir4Launcher.exe");
        Write(Path.Combine(Channel, "components", "Celestial", "config", "launcher", "Mir4Launcher", "Mir4Launcher.exe.config"), "<configuration root=\"%ROOT%\"/>");
        Serve();
        // Eight days old, so the assertion below expects cleanup to have removed it.
        File.SetLastWriteTimeUtc(Write(Path.Combine(root, "GalraDor.exe.previous"), "old"), DateTime.UtcNow.AddDays(-8));
        Write(Path.Combine(temp, "data", "GalraDor", "install-folder"), root);
        // Tab-separated rule name and program; one rule matches this installation's launcher, the
        // other a launcher elsewhere.
        Write(Path.Combine(temp, "rules"), "Celestial egress\t" + launcher + "\nCelestial egress\t/elsewhere/Mir4Launcher/Mir4Launcher.exe\n");
        // The copy runs from a download folder outside the installation and is expected to exit 0
        // after handing over.
        Assert.Equal(0, Run(Copy("GalraDor.exe", Path.Combine(temp, "download", "GalraDor.exe")), ""));
        // The external copy hands over to the anchored one, which ends by starting the launcher.
        string log = Path.Combine(root, "Mir4Launcher", "stand-in.log");
        WaitFor(log);
        // The launcher program appends its file name, a space, its joined arguments and " ready="
        // plus CELESTIAL_COMPONENTS_READY; with no arguments that gives two spaces, and the value
        // must equal root.
        Assert.Equal("CelestialLauncher.exe  ready=" + root, File.ReadAllText(log).Trim());
        Assert.True(File.Exists(Path.Combine(root, "GalraDor.exe")));
        // %ROOT% in the published config is replaced by the installation folder, and the file
        // lands beside CelestialLauncher.exe.
        Assert.Equal("<configuration root=\"" + root + "\"/>", File.ReadAllText(Path.Combine(root, "Mir4Launcher", "CelestialLauncher.exe.config")));
        Assert.False(File.Exists(Path.Combine(root, "GalraDor.exe.previous")));
        // Only the rule for this installation's launcher is deleted; the other installation's rule
        // stays.
        Assert.Equal("Celestial egress\t/elsewhere/Mir4Launcher/Mir4Launcher.exe\n", File.ReadAllText(Path.Combine(temp, "rules")));
    }

    [Fact]
    public void CheckGameSyncsTheGameAndRunsThePrerequisitesOnce()
    {
        string root = Installation(), redist = Path.Combine("Mir4Client", "Engine", "Extras", "Redist", "en-us"), ini = Path.Combine(root, "Mir4Client", "MirMobile", "Saved", "Config", "WindowsNoEditor", "Game.ini");
        Write(Path.Combine(Channel, "game", "Mir4Client", "Content", "data.pak"), "pak");
        Write(Path.Combine(Channel, "game", "Celestial", "config", "game", "Mir4Client", "client.ini"), "root=%ROOT%");
        // The launcher program is published as the prerequisite installer so each run leaves a
        // line in its log.
        Copy("Mir4Launcher.exe", Path.Combine(Channel, "game", redist, "UE4PrereqSetup_x64.exe"));
        Write(ini, "[Other]\nKeep=1\n");
        Serve();
        string bootstrap = Copy("GalraDor.exe", Path.Combine(root, "GalraDor.exe"));
        Assert.Equal(0, Run(bootstrap, "--check-game"));
        // The second run proves the prerequisite installer is skipped when its digest is
        // unchanged.
        Assert.Equal(0, Run(bootstrap, "--check-game"));
        Assert.Equal("pak", File.ReadAllText(Path.Combine(root, "Mir4Client", "Content", "data.pak")));
        Assert.Equal("root=" + root, File.ReadAllText(Path.Combine(root, "Mir4Client", "client.ini")));
        // The existing section is kept and the title section is appended after it.
        Assert.Equal(new[] { "[Other]", "Keep=1", "[/Script/EngineSettings.GeneralProjectSettings]", "ProjectDisplayedTitle=GalraDor" }, File.ReadAllLines(ini));
        // One line means one installer run over both checks; ready= is empty because nothing set
        // the variable.
        Assert.Equal(new[] { "UE4PrereqSetup_x64.exe /quiet /norestart ready=" }, File.ReadAllLines(Path.Combine(root, redist, "stand-in.log")));
    }

    [Fact]
    public void UpdaterCopyBringsTheLauncherChannel()
    {
        string root = Installation();
        Write(Path.Combine(Channel, "launcher", "Mir4Launcher", "launcher.dat"), "v2");
        Serve();
        // Named and placed as the launcher's updater, the copy synchronizes the launcher channel
        // instead of the components.
        Assert.Equal(0, Run(Copy("GalraDor.exe", Path.Combine(root, "Mir4Launcher", "updater", "Mir4LauncherUpdater.exe")), ""));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(root, "Mir4Launcher", "launcher.dat")));
    }

    [Fact]
    public void UnknownArgumentIsRefusedBeforeAnySync()
    {
        string root = Installation(), log = Path.Combine(root, ".celestial-updates", "bootstrap.log");
        using (Process process = Start(Copy("GalraDor.exe", Path.Combine(root, "GalraDor.exe")), "--repair"))
        {
            // The error box waits for a person, so the trace tells that the refusal came.
            WaitFor(log);
            // Killing is needed because the refused copy keeps waiting on its error box.
            process.Kill();
        }
        Assert.Contains("update_failed type=ArgumentException", File.ReadAllText(log));
        // No lock file shows the refusal came before any synchronization started.
        Assert.False(File.Exists(Path.Combine(root, ".celestial-updates", "engine.lock")));
    }

    private static Entry Entry(string path, string content)
    {
        // size is the character count, which equals the UTF-8 byte count only for ASCII content
        // like every value passed here.
        using (SHA256 hash = SHA256.Create()) return new Entry { path = path, size = content.Length, sha256 = Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(content))) };
    }

    /// <summary>
    /// Writes a release for mode, signed with the given key, where the stand-in CDN serves it.
    /// </summary>
    private string Publish(string mode, RSACryptoServiceProvider signer, Release release)
    {
        byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
        // The signature covers the exact payload bytes, and both are Base64 in the envelope
        // written to the channel as mode.json.
        return Write(Path.Combine(Channel, mode + ".json"), new JavaScriptSerializer().Serialize(new SignedEnvelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signer.SignData(payload, "SHA256")) }));
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("channel")]
    [InlineData("format")]
    [InlineData("expired")]
    [InlineData("revision")]
    [InlineData("digest")]
    [InlineData("outside")]
    public void EngineRefusesAReleaseAndLeavesRootAsItWas(string fault)
    {
        string root = Path.Combine(temp, "install"), state = Path.Combine(root, ".celestial-updates");
        Write(Path.Combine(Channel, "refuse", "data", "file.bin"), "new");
        Write(Path.Combine(Channel, "file.bin"), "new");
        Write(Path.Combine(root, "data", "file.bin"), "old");
        // A stored revision of 4 is above the published revision 3.
        if (fault == "revision") Write(Path.Combine(state, "refuse.revision"), "4");
        Serve();
        using (RSACryptoServiceProvider signer = new RSACryptoServiceProvider(2048), stranger = new RSACryptoServiceProvider(2048))
        {
            // Each fault changes one input: a stranger's key signs, the file expires a day ago,
            // the entry points outside root, or the digest is of "other" while the CDN serves
            // "new".
            Publish("refuse", fault == "signature" ? stranger : signer, new Release { format = 2, channel = ChannelName, revision = 3, expiresUtc = DateTime.UtcNow.AddDays(fault == "expired" ? -1 : 1).ToString("o"), files = new[] { Entry(fault == "outside" ? "../file.bin" : "data/file.bin", fault == "digest" ? "other" : "new") } });
            // The channel and format faults change what the engine expects rather than what is
            // published.
            Engine engine = new Engine(root, url, fault == "channel" ? "static-20260101-r1" : ChannelName, signer.ToXmlString(false), null, fault == "format" ? 3 : 2);
            Assert.Throws<InvalidDataException>(() => engine.Synchronize("refuse"));
        }
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "data", "file.bin")));
        // The outside path resolves from root to temp/file.bin, and the channel serves a file.bin
        // there to fetch, so its absence shows nothing was written outside root.
        Assert.False(File.Exists(Path.Combine(temp, "file.bin")));
        // No staging folder may remain after a refusal.
        Assert.Empty(Directory.GetDirectories(state));
        Assert.False(File.Exists(Path.Combine(state, "journal.json")));
    }

    [Fact]
    public void NextSynchronizeFinishesAnInterruptedJournal()
    {
        // The staging folder is named by the transaction id that the journal records.
        string root = Path.Combine(temp, "install"), transaction = Guid.NewGuid().ToString("N"), staging = Path.Combine(root, ".celestial-updates", transaction);
        Serve();
        using (RSACryptoServiceProvider signer = new RSACryptoServiceProvider(2048))
        {
            // The CDN has no file for the entry, so only the journal can bring it into root.
            string envelope = File.ReadAllText(Publish("resume", signer, new Release { format = 2, channel = ChannelName, revision = 1, expiresUtc = DateTime.UtcNow.AddDays(1).ToString("o"), files = new[] { Entry("data/file.bin", "new") } }));
            Write(Path.Combine(staging, "data", "file.bin"), "new");
            // The journal holds the whole signed envelope, the mode, the transaction and the paths
            // staged for moving into root.
            Write(Path.Combine(root, ".celestial-updates", "journal.json"), new JavaScriptSerializer().Serialize(new Journal { envelope = envelope, mode = "resume", transaction = transaction, paths = new[] { "data/file.bin" } }));
            new Engine(root, url, ChannelName, signer.ToXmlString(false), null, 2).Synchronize("resume");
        }
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "data", "file.bin")));
        Assert.False(Directory.Exists(staging));
        Assert.False(File.Exists(Path.Combine(root, ".celestial-updates", "journal.json")));
    }

    [Fact]
    public void CleanupKeepsYoungAndShippedLeftovers()
    {
        DateTime now = DateTime.UtcNow;
        File.SetLastWriteTimeUtc(Write(Path.Combine(temp, "GalraDor.exe.install-young"), ""), now.AddHours(-12));
        File.SetLastWriteTimeUtc(Write(Path.Combine(temp, "GalraDor.exe.install-shipped"), ""), now.AddDays(-2));
        File.SetLastWriteTimeUtc(Write(Path.Combine(temp, "GalraDor.exe.install-old"), ""), now.AddDays(-2));
        // temp acts as root, so each file's root-relative path is just its name, which is how the
        // shipped entry is matched.
        Cleanup.Run(temp, Cleanup.Load(), new Release { files = new[] { new Entry { path = "GalraDor.exe.install-shipped" } } }, now, delegate { });
        // Young (12 hours) and shipped (2 days but listed in the release) stay; the unlisted file
        // of 2 days is deleted.
        Assert.Equal(new[] { "GalraDor.exe.install-shipped", "GalraDor.exe.install-young" }, Directory.GetFiles(temp).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void UpdaterWaitsOnlyForThisInstallationsLauncher()
    {
        string owned = Path.Combine(temp, "Mir4Launcher", "CelestialLauncher.exe");
        // Another folder's launcher is not waited for; this one's must end within the wait, and one whose path can't be read
        // while it runs is not taken for gone.
        LauncherProcessGuard.WaitForOwnedExit(owned, delegate { return false; }, delegate { return "/elsewhere/Mir4Launcher/CelestialLauncher.exe"; }, delegate(int timeout) { throw new InvalidOperationException("waited"); });
        // The path matches owned and the wait returns false, which must raise IOException.
        Assert.Throws<IOException>(() => LauncherProcessGuard.WaitForOwnedExit(owned, delegate { return false; }, delegate { return owned; }, delegate(int timeout) { return false; }));
        // Reading the path fails with access denied; even though the wait would report success,
        // IOException is expected.
        Assert.Throws<IOException>(() => LauncherProcessGuard.WaitForOwnedExit(owned, delegate { return false; }, delegate { throw new Win32Exception(5); }, delegate(int timeout) { return true; }));
    }
}
