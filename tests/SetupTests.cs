/*
 * Drives the WAKE-Setup window and its Core helpers on temp folders set up as the game's. Temp
 * records every folder in made, and Dispose deletes them after each test. Game adds the
 * DIDIBoats.exe that marks a game folder, and FakeInstall adds the plug-in and loader files of an
 * install. MainForm's controls are private fields, so Get reads them by name through reflection.
 * Click presses a button and pumps Windows messages until a condition holds, or fails after 20 s
 * with the form's step text. The registry test writes under HKEY_CURRENT_USER and removes its keys
 * in finally.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WakeSetup;
using Xunit;

// WAKE-Setup's jobs S1–S4 through MainForm as Program.cs starts it, and Core's rules. Windows Forms needs a display
// (xvfb-run). Every folder is a temp folder made to look like the game's (it holds a DIDIBoats.exe).
[Collection("WAKE game")]
public class SetupTests : IDisposable
{
    readonly System.Collections.Generic.List<string> made = new System.Collections.Generic.List<string>();

    public void Dispose()
    {
        // Errors are swallowed so a folder still in use can't fail the test during cleanup.
        foreach (string d in made) try { Directory.Delete(d, true); } catch { }
    }

    string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), "wake-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        made.Add(d);
        return d;
    }

    string Game()
    {
        string d = Temp();
        // An empty file is enough for IsGameFolder, which accepts it below.
        File.WriteAllText(Path.Combine(d, "DIDIBoats.exe"), "");
        return d;
    }

    // A fake installed WAKE: the installer assembly carries version 1.1.0 like the plug-in.
    static void FakeInstall(string d)
    {
        Directory.CreateDirectory(Path.Combine(d, "BepInEx/plugins/WAKE"));
        Directory.CreateDirectory(Path.Combine(d, "BepInEx/core"));
        // The form reports 1.1.0 as the installed version from this copied assembly.
        File.Copy(typeof(MainForm).Assembly.Location, Path.Combine(d, "BepInEx/plugins/WAKE/CircuitCreator.dll"));
        File.WriteAllText(Path.Combine(d, "BepInEx/core/BepInEx.dll"), "");
    }

    /// <summary>
    /// A mistyped field name makes GetField return null, and the call then throws.
    /// </summary>
    static T Get<T>(MainForm f, string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);

    // Shows the form, clicks, and pumps its messages until done; a message box (the uninstall question) is
    // answered « Oui » so the test never blocks on it.
    static void Click(MainForm f, string button, Func<bool> done, Action meanwhile = null)
    {
        if (!f.Visible) f.Show();
        // A Windows Forms timer ticks on the UI thread during DoEvents. Every 50 ms it answers Yes
        // on any open form other than f.
        var answer = new System.Windows.Forms.Timer { Interval = 50 };
        answer.Tick += delegate
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(x => x != f).ToList()) box.DialogResult = DialogResult.Yes;
        };
        answer.Start();
        Get<Button>(f, button).PerformClick();
        // meanwhile runs right after the click, while the work is still under way, to check the
        // form mid-task.
        meanwhile?.Invoke();
        // Pumps messages every 10 ms so the form's work and the timer run, stopping when done()
        // holds or 20 000 ms have passed.
        for (var sw = Stopwatch.StartNew(); !done() && sw.ElapsedMilliseconds < 20000; Thread.Sleep(10)) Application.DoEvents();
        answer.Stop();
        Assert.True(done(), "step: " + Get<Label>(f, "step").Text);
    }

    [Fact]
    public void S1_FindsTheGameAndRechecksATypedPath()
    {
        string d = Game(), other = Path.Combine(d, "BepInEx"), installed = Game();
        Directory.CreateDirectory(other);
        FakeInstall(installed);
        // false opens the install mode on folder d. Each edit of pathBox rechecks the folder at
        // once: the BepInEx subfolder has no DIDIBoats.exe, so install is disabled, and a folder
        // with a fake install turns the button into an update.
        using (var f = new MainForm(false, d))
        {
            Label status = Get<Label>(f, "status");
            Assert.Equal("✓ Jeu trouvé : Design it, Drive it: Speedboats", status.Text);
            Assert.True(Get<Button>(f, "install").Enabled);
            Get<TextBox>(f, "pathBox").Text = other;
            Assert.Equal("Ce dossier ne contient pas DIDIBoats.exe.", status.Text);
            Assert.False(Get<Button>(f, "install").Enabled);
            Get<TextBox>(f, "pathBox").Text = installed;
            Assert.Equal("✓ Jeu trouvé · WAKE 1.1.0 est déjà installé", status.Text);
            Assert.Equal("Mettre à jour WAKE", Get<Button>(f, "install").Text);
        }
    }

    [Fact]
    public void S1_FindsTheGameFromTheRegistryAndTheSteamLibraries()
    {
        string steam = Temp();
        string lib = Path.Combine(steam, "lib2"), d = Path.Combine(lib, "steamapps/common/Design it Drive it Speedboats");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        Directory.CreateDirectory(d);
        File.WriteAllText(Path.Combine(d, "DIDIBoats.exe"), "");
        // Two libraries are listed, the Steam folder itself and lib2. The game sits only under
        // lib2's steamapps/common, so finding it shows that the second entry was read.
        File.WriteAllText(Path.Combine(steam, "steamapps/libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
        const string valve = @"Software\Valve\Steam", uninst = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 1234";
        try
        {
            // SteamPath leads FindGame to the temp Steam folder. A form opened with no folder
            // fills pathBox the same way.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(valve)) k.SetValue("SteamPath", steam);
            Assert.Equal(d, Core.FindGame());
            using (var f = new MainForm(false, null)) Assert.Equal(d, Get<TextBox>(f, "pathBox").Text);
            // FolderFromRegistry reads the InstallLocation of this uninstall entry.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(uninst)) k.SetValue("InstallLocation", d);
            Assert.Equal(d, Core.FolderFromRegistry());
        }
        finally
        {
            // With false, DeleteSubKeyTree doesn't throw on a missing key, so cleanup works even
            // if the test stopped before creating it.
            Registry.CurrentUser.DeleteSubKeyTree(valve, false);
            Registry.CurrentUser.DeleteSubKeyTree(uninst, false);
        }
    }

    [Fact]
    public void S2_InstallsThePayloadAndTheInstallerCopy()
    {
        string d = Game();
        using (var f = new MainForm(false, d))
        {
            // While it installs, the path box can't be edited and the corner cross doesn't close the window.
            Click(f, "install", () => Get<Button>(f, "launch").Visible, () =>
            {
                Assert.False(Get<TextBox>(f, "pathBox").Enabled);
                typeof(MainForm).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 840, 20, 0) });
                Assert.False(f.IsDisposed);
            });
            Assert.True(Get<TextBox>(f, "pathBox").Enabled);
            Assert.StartsWith("WAKE 1.1.0 est installé !", Get<Label>(f, "step").Text);
            // The private progress field reaches exactly 1 when the install ends.
            Assert.Equal(1f, Get<float>(f, "progress"));
        }
        // Every payload file the installer carries lands at its path (none when built with WithPayload=false).
        foreach (string r in typeof(MainForm).Assembly.GetManifestResourceNames().Where(n => n.StartsWith("BepInEx/")))
            Assert.True(File.Exists(Path.Combine(d, r)), r);
        Assert.True(File.Exists(Path.Combine(d, "BepInEx/plugins/WAKE/WAKE-Setup.exe")));
        Assert.True(Directory.Exists(Path.Combine(d, "BepInEx/config")) && Directory.Exists(Path.Combine(d, "BepInEx/cache")));
        // The version is checked only when the plug-in is among the embedded resources.
        if (typeof(MainForm).Assembly.GetManifestResourceNames().Contains("BepInEx/plugins/WAKE/CircuitCreator.dll"))
            Assert.Equal("1.1.0", Core.InstalledVersion(d));
    }

    [Fact]
    public void S3_UninstallModeRemovesWakeItsDataAndTheLoader()
    {
        string d = Game();
        FakeInstall(d);
        Directory.CreateDirectory(Path.Combine(d, "BepInEx/config/CircuitCreator"));
        // true opens the uninstall mode, where the install button is hidden. With keepData
        // unchecked and no other mod present, the whole BepInEx folder goes and only the game's
        // own files remain.
        using (var f = new MainForm(true, d))
        {
            Assert.Equal("Désinstaller WAKE", Get<Button>(f, "uninstall").Text);
            Assert.False(Get<Button>(f, "install").Visible);
            Get<CheckBox>(f, "keepData").Checked = false;
            Click(f, "uninstall", () => Get<Label>(f, "step").Text.StartsWith("WAKE a été désinstallé"));
            // The uninstall button stays disabled once the uninstall is done.
            Assert.False(Get<Button>(f, "uninstall").Enabled);
        }
        Assert.False(Directory.Exists(Path.Combine(d, "BepInEx")));
        Assert.True(File.Exists(Path.Combine(d, "DIDIBoats.exe")));
    }

    [Fact]
    public void S4_LaunchesTheGameAndCloses()
    {
        string d = Game();
        // A game that only says it ran.
        var cp = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(d, "DIDIBoats.exe") },
            "class G { static void Main() { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"ran\"), \"\"); } }");
        Assert.Empty(cp.Errors);
        // This bare folder has no steam_appid.txt and no manifest above it, so no app id is found.
        Assert.Null(Core.SteamAppId(d));
        using (var f = new MainForm(false, d))
        {
            Click(f, "install", () => Get<Button>(f, "launch").Visible);
            Click(f, "launch", () => File.Exists(Path.Combine(d, "ran")));
            // After launching, the window is closed or hidden.
            Assert.True(f.IsDisposed || !f.Visible);
        }
    }

    /// <summary>
    /// Three cases: keep data with no other mod, remove everything, and remove data while another
    /// plug-in folder exists. WAKE's plug-in folder always goes. The circuits, tile cache and the
    /// plug-in's cfg stay only with keepData. BepInEx.dll stays only when another mod is present.
    /// </summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, false)]
    [InlineData(false, true)]
    public void UninstallKeepsDataAndTheLoaderOnlyAsAsked(bool keepData, bool otherMod)
    {
        string d = Game();
        FakeInstall(d);
        string[] data = { "BepInEx/config/CircuitCreator/circuits", "BepInEx/cache/CircuitCreator/tuiles" };
        foreach (string x in data) Directory.CreateDirectory(Path.Combine(d, x));
        File.WriteAllText(Path.Combine(d, "BepInEx/config/fr.quarenix.draledor.circuitcreator.cfg"), "");
        if (otherMod) Directory.CreateDirectory(Path.Combine(d, "BepInEx/plugins/AutreMod"));
        Core.Uninstall(d, true, keepData, (p, s) => { });
        Assert.False(Directory.Exists(Path.Combine(d, "BepInEx/plugins/WAKE")));
        Assert.Null(Core.InstalledVersion(d));
        foreach (string x in data) Assert.Equal(keepData, Directory.Exists(Path.Combine(d, x)));
        Assert.Equal(keepData, File.Exists(Path.Combine(d, "BepInEx/config/fr.quarenix.draledor.circuitcreator.cfg")));
        Assert.Equal(otherMod, File.Exists(Path.Combine(d, "BepInEx/core/BepInEx.dll")));
        Assert.Equal(otherMod, Directory.Exists(Path.Combine(d, "BepInEx/plugins/AutreMod")));
    }

    [Fact]
    public void NotAGameFolder()
    {
        // A folder counts only if it holds DIDIBoats.exe itself: its parent doesn't count, and
        // null or a path with a NUL character gives false instead of throwing.
        string d = Game();
        Assert.True(Core.IsGameFolder(d));
        Assert.False(Core.IsGameFolder(Path.GetDirectoryName(d)));
        Assert.False(Core.IsGameFolder(null));
        Assert.False(Core.IsGameFolder("\0"));
    }

    [Fact]
    public void SteamAppIdFromTheFileOrTheManifest()
    {
        // The appmanifest beside common names the game folder in installdir, giving 555. A
        // steam_appid.txt inside the game folder then wins, and its trailing newline is dropped,
        // so 777\n gives 777.
        string apps = Temp();
        string d = Path.Combine(apps, "common/Speedboats");
        Directory.CreateDirectory(d);
        Assert.Null(Core.SteamAppId(d));
        File.WriteAllText(Path.Combine(apps, "appmanifest_555.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"555\"\n\t\"installdir\"\t\t\"Speedboats\"\n}\n");
        Assert.Equal("555", Core.SteamAppId(d));
        File.WriteAllText(Path.Combine(d, "steam_appid.txt"), "777\n");
        Assert.Equal("777", Core.SteamAppId(d));
    }
}
