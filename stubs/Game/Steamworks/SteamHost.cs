// Stand-in for the Steam client itself: the game processes of this machine share users, lobbies and
// invitations through a folder (one small file each, written atomically, read again every frame) and
// send P2P packets to each other over UDP on 127.0.0.1. Set by --steam-user, --steam-name, --steam-dir.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace Steamworks
{
    internal static class SteamHost
    {
        internal static bool Ready;
        static bool tried;
        internal static CSteamID Me;
        internal static string Name;
        internal static uint App;
        internal static string Dir;
        internal static UdpClient Udp;
        internal static CSteamID Lobby = CSteamID.Nil;     // the one lobby this user is in
        static readonly int pid = Process.GetCurrentProcess().Id;
        static readonly List<Action> queue = new List<Action>();
        static ulong lastCall;
        static readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();

        internal static bool Init()
        {
            if (tried) return Ready;
            tried = true;
            // Like Steam outside its launcher, the API only starts with the game's app id beside the exe.
            string appFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steam_appid.txt");
            if (!File.Exists(appFile) || !uint.TryParse(File.ReadAllText(appFile).Trim(), out App)) return false;
            // Without --steam-user every game gets the same fixed id, unlike Steam, which gives
            // the id of the logged-in account.
            Me = new CSteamID(ulong.Parse(PlayerLoop.Option("--steam-user", "76561190000000001")));
            Name = PlayerLoop.Option("--steam-name", "Joueur " + Me.m_SteamID % 10000);
            Dir = PlayerLoop.Option("--steam-dir", Path.Combine(Path.GetTempPath(), "wake-steam"));
            Directory.CreateDirectory(Path.Combine(Dir, "users"));
            Directory.CreateDirectory(Path.Combine(Dir, "lobbies"));
            Directory.CreateDirectory(Path.Combine(Dir, "invites"));
            // Users whose game is gone (killed without leaving) are cleared from the folder.
            foreach (string f in Directory.GetFiles(Path.Combine(Dir, "users"), "*.txt"))
            {
                var u = Read(f);
                int p;
                if (u != null && int.TryParse(Get(u, "pid"), out p) && p != pid && Alive(p)) continue;
                string id = Path.GetFileNameWithoutExtension(f);
                foreach (string l in Directory.GetDirectories(Path.Combine(Dir, "lobbies")))
                {
                    File.Delete(Path.Combine(l, id + ".txt"));
                    if (!Directory.GetFiles(l, "*.txt").Any(m => Path.GetFileName(m) != "lobby.txt")) Directory.Delete(l, true);
                }
                foreach (string i in Directory.GetFiles(Path.Combine(Dir, "invites"), id + "_*.txt")) File.Delete(i);
                File.Delete(f);
            }
            Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            WriteUser();
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                SteamMatchmaking.LeaveLobby(Lobby);
                File.Delete(UserFile(Me.m_SteamID));
            };
            Ready = true;
            return true;
        }

        static bool Alive(int p) { try { Process.GetProcessById(p); return true; } catch { return false; } }

        internal static string UserFile(ulong id) { return Path.Combine(Path.Combine(Dir, "users"), id + ".txt"); }
        internal static string LobbyDir(ulong id) { return Path.Combine(Path.Combine(Dir, "lobbies"), id.ToString()); }

        internal static void WriteUser()
        {
            Write(UserFile(Me.m_SteamID), new Dictionary<string, string> {
                { "name", Name }, { "port", ((IPEndPoint)Udp.Client.LocalEndPoint).Port.ToString() },
                { "pid", pid.ToString() }, { "app", App.ToString() }, { "lobby", Lobby.m_SteamID.ToString() } });
        }

        // ---- files: key=value lines, read once per frame ----
        static readonly Dictionary<string, Dictionary<string, string>> files = new Dictionary<string, Dictionary<string, string>>();
        static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        internal static string Text(string path)
        {
            string t;
            if (texts.TryGetValue(path, out t)) return t;
            try { t = File.ReadAllText(path); } catch { t = null; }
            return texts[path] = t;
        }

        internal static Dictionary<string, string> Read(string path)
        {
            Dictionary<string, string> kv;
            if (files.TryGetValue(path, out kv)) return kv;
            string t = Text(path);
            if (t != null)
            {
                kv = new Dictionary<string, string>();
                foreach (string line in t.Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) kv[line.Substring(0, eq)] = Uri.UnescapeDataString(line.Substring(eq + 1));
                }
            }
            return files[path] = kv;
        }

        internal static string Get(Dictionary<string, string> kv, string key)
        {
            string v;
            return kv != null && kv.TryGetValue(key, out v) ? v : "";
        }

        // Written aside then renamed over, so another game never reads half a file.
        internal static void Write(string path, Dictionary<string, string> kv)
        {
            var sb = new StringBuilder();
            foreach (var p in kv) sb.Append(p.Key).Append('=').Append(Uri.EscapeDataString(p.Value ?? "")).Append('\n');
            string tmp = path + "." + pid + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            Forget();
        }

        internal static void Forget() { files.Clear(); texts.Clear(); lobbies.Clear(); friends = null; }

        // ---- users ----
        static List<CSteamID> friends;
        internal static List<CSteamID> Friends()
        {
            if (friends == null)
                friends = Directory.GetFiles(Path.Combine(Dir, "users"), "*.txt")
                    .Select(f => { ulong u; ulong.TryParse(Path.GetFileNameWithoutExtension(f), out u); return u; })
                    .Where(u => u != 0 && u != Me.m_SteamID).OrderBy(u => u).Select(u => new CSteamID(u)).ToList();
            return friends;
        }

        internal static string NameOf(CSteamID id)
        {
            if (id == Me) return Name;
            string n = Get(Read(UserFile(id.m_SteamID)), "name");
            // A user who left keeps the name last seen, as Steam's cache does.
            if (n != "") names[id.m_SteamID] = n;
            return names.TryGetValue(id.m_SteamID, out n) ? n : "";
        }

        // ---- lobbies: a folder each, lobby.txt by its owner and one file per member by that member ----
        internal sealed class LobbyState
        {
            internal Dictionary<string, string> kv;        // owner, type, limit, app, d.<key>
            internal readonly List<ulong> members = new List<ulong>();   // in order of joining
            internal readonly Dictionary<ulong, Dictionary<string, string>> data = new Dictionary<ulong, Dictionary<string, string>>();
            internal ulong Owner
            {
                get { ulong o; return ulong.TryParse(Get(kv, "owner"), out o) && members.Contains(o) ? o : members.Count > 0 ? members[0] : 0; }
            }
        }
        static readonly Dictionary<ulong, LobbyState> lobbies = new Dictionary<ulong, LobbyState>();

        internal static LobbyState Load(ulong id)
        {
            LobbyState l;
            if (lobbies.TryGetValue(id, out l)) return l;
            string dir = LobbyDir(id);
            var kv = Read(Path.Combine(dir, "lobby.txt"));
            if (kv != null)
            {
                l = new LobbyState { kv = kv };
                var joined = new List<KeyValuePair<long, ulong>>();
                string[] all;
                try { all = Directory.GetFiles(dir, "*.txt"); } catch { all = new string[0]; }
                foreach (string f in all)
                {
                    ulong u;
                    var m = ulong.TryParse(Path.GetFileNameWithoutExtension(f), out u) ? Read(f) : null;
                    if (m == null) continue;
                    l.data[u] = m;
                    joined.Add(new KeyValuePair<long, ulong>(long.Parse(Get(m, "joined")), u));
                }
                l.members.AddRange(joined.OrderBy(j => j.Key).Select(j => j.Value));
            }
            return lobbies[id] = l;
        }

        // What this game last saw of its lobby, to tell the others' comings, goings and changes.
        static List<ulong> seenMembers = new List<ulong>();
        static readonly Dictionary<string, string> seenTexts = new Dictionary<string, string>();

        internal static void See()
        {
            var l = Lobby.IsValid() ? Load(Lobby.m_SteamID) : null;
            seenMembers = l != null ? new List<ulong>(l.members) : new List<ulong>();
            seenTexts.Clear();
            if (l == null) return;
            string dir = LobbyDir(Lobby.m_SteamID);
            seenTexts["lobby"] = Text(Path.Combine(dir, "lobby.txt"));
            foreach (ulong m in l.members) seenTexts[m.ToString()] = Text(Path.Combine(dir, m + ".txt"));
        }

        static void Watch()
        {
            if (!Lobby.IsValid()) return;
            ulong id = Lobby.m_SteamID;
            var l = Load(id);
            if (l == null) return;
            string dir = LobbyDir(id);
            foreach (ulong m in l.members.Except(seenMembers))
                Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDUserChanged = m, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered });
            foreach (ulong m in seenMembers.Except(l.members))
                Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDUserChanged = m, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft });
            string old;
            if (seenTexts.TryGetValue("lobby", out old) && old != Text(Path.Combine(dir, "lobby.txt")))
                Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDMember = id });
            foreach (ulong m in l.members)
                if (seenTexts.TryGetValue(m.ToString(), out old) && old != Text(Path.Combine(dir, m + ".txt")))
                    Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDMember = m });
            See();
        }

        // ---- callbacks and call results, run by SteamAPI.RunCallbacks ----
        internal static void Post<T>(T v) { queue.Add(() => Callback<T>.Raise(v)); }
        internal static SteamAPICall_t Result<T>(T v)
        {
            ulong h = ++lastCall;
            queue.Add(() => CallResult<T>.Complete(h, v));
            return new SteamAPICall_t(h);
        }

        internal static void RunCallbacks()
        {
            if (!Init()) return;
            Forget();
            Watch();
            SteamNetworking.Drain();
            var now = queue.ToArray();
            queue.Clear();
            // As in Unity, a failing handler is logged and the others still run.
            foreach (var a in now)
                try { a(); } catch (Exception e) { Console.WriteLine("Steam callback: " + e); }
        }

        // ---- typed commands: the invited player accepts an invitation (the overlay's « Accepter ») ----
        internal static bool Command(string verb, string rest)
        {
            if (verb != "accept-invite") return false;
            string from = (rest ?? "").Trim();
            var inv = Init() ? Directory.GetFiles(Path.Combine(Dir, "invites"), Me.m_SteamID + "_*.txt")
                .Select(f => new { f, kv = Read(f) }).Where(i => i.kv != null)
                .Where(i => from == "" || Get(i.kv, "from") == from || NameOf(new CSteamID(ulong.Parse(Get(i.kv, "from")))) == from)
                .OrderBy(i => File.GetLastWriteTimeUtc(i.f)).LastOrDefault() : null;
            if (inv == null) { Console.WriteLine("steam: no invitation"); return true; }
            File.Delete(inv.f);
            Forget();
            var friend = new CSteamID(ulong.Parse(Get(inv.kv, "from")));
            Console.WriteLine("steam: invitation from " + NameOf(friend) + " accepted");
            Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(ulong.Parse(Get(inv.kv, "lobby"))), m_steamIDFriend = friend });
            return true;
        }
    }
}
