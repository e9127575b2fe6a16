using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace WakeTests
{
    /// <summary>
    /// A game folder made from the stand-in game's build, optionally with WAKE installed by WAKE-Setup's Core,
    /// and runs of the game in it driven by typed commands, as a player runs it.
    /// </summary>
    public sealed class GameRun : IDisposable
    {
        public readonly string Dir;

        public GameRun(bool install = true)
        {
            Dir = Path.Combine(Path.GetTempPath(), "wake-game-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Dir);
            string from = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string f in new[] { "DIDIBoats.exe", "Newtonsoft.Json.dll" })
                if (File.Exists(Path.Combine(from, f))) File.Copy(Path.Combine(from, f), Path.Combine(Dir, f));
            if (install) WakeSetup.Core.Install(Dir, (p, s) => { });
        }

        public string Path2(params string[] parts) { return Path.Combine(Dir, Path.Combine(parts)); }

        /// <summary>WAKE's settings file in this game folder.</summary>
        public string Cfg { get { return Path2("BepInEx", "config", "fr.quarenix.draledor.circuitcreator.cfg"); } }
        public string ReadCfg() { return File.ReadAllText(Cfg); }

        /// <summary>Settings written before the first start: the controller screen skipped, then these lines.</summary>
        public GameRun StraightToGarage(string more = "")
        {
            File.WriteAllText(Cfg, "[Commandes]\nPasserEcranManette = true\n" + more);
            return this;
        }

        /// <summary>Runs the game with these commands on its standard input; returns what it printed.</summary>
        public string Play(string commands, string args = "", int timeoutSec = 120)
        {
            var psi = new ProcessStartInfo("mono", "DIDIBoats.exe --fast 1 " + args)
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            var output = new StringBuilder();
            using (var p = Process.Start(psi))
            {
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                p.StandardInput.Write(commands.Replace("\r", "") + "\nquit\n");
                p.StandardInput.Close();
                if (!p.WaitForExit(timeoutSec * 1000)) { p.Kill(); throw new TimeoutException(output.ToString()); }
                p.WaitForExit();
            }
            lock (output) return output.ToString();
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
