// Stand-in for Steamworks.NET's API classes (SteamAPI, SteamUser, SteamFriends, SteamUtils,
// SteamMatchmaking, SteamNetworking): the calls the plug-in makes, served by the local SteamHost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using static Steamworks.SteamHost;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Init() { return SteamHost.Init(); }
        public static bool IsSteamRunning() { return SteamHost.Init(); }
        public static void RunCallbacks() { SteamHost.RunCallbacks(); }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() { return SteamHost.Init() ? Me : CSteamID.Nil; }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() { return new AppId_t(App); }
    }

    // Friends are the other users of the shared folder.
    public static class SteamFriends
    {
        public static string GetPersonaName() { return Name; }
        public static string GetFriendPersonaName(CSteamID id) { return NameOf(id); }
        /// <summary>
        /// The flags are ignored: every other user file in the shared folder is counted, unlike
        /// Steam, which counts only the friends that match the flags.
        /// </summary>
        public static int GetFriendCount(EFriendFlags flags) { return Friends().Count; }
        /// <summary>
        /// The flags are ignored here too, and an index outside the list throws instead of giving
        /// an invalid id as Steam does.
        /// </summary>
        public static CSteamID GetFriendByIndex(int i, EFriendFlags flags) { return Friends()[i]; }

        /// <summary>
        /// This gives true whenever the friend's user file can be read, even outside any game,
        /// where Steam gives true only for a friend who is in a game. The game id is taken from
        /// that file's app, and the lobby id from its lobby, which is 0 outside a lobby.
        /// </summary>
        public static bool GetFriendGamePlayed(CSteamID id, out FriendGameInfo_t info)
        {
            var u = Read(UserFile(id.m_SteamID));
            info = new FriendGameInfo_t();
            if (u == null) return false;
            info.m_gameID = new CGameID(new AppId_t(uint.Parse(Get(u, "app"))));
            info.m_steamIDLobby = new CSteamID(ulong.Parse(Get(u, "lobby")));
            return true;
        }

        // The overlay would let the player pick friends: every friend gets the invitation here.
        public static void ActivateGameOverlayInviteDialog(CSteamID lobby)
        {
            foreach (var f in Friends())
                Write(Path.Combine(Path.Combine(Dir, "invites"), f.m_SteamID + "_" + lobby.m_SteamID + ".txt"),
                    new Dictionary<string, string> { { "from", Me.m_SteamID.ToString() }, { "lobby", lobby.m_SteamID.ToString() } });
            Console.WriteLine("steam: invitation sent to " + string.Join(", ", Friends().Select(NameOf)));
        }
    }

    public static class SteamMatchmaking
    {
        static Dictionary<string, string> mine = new Dictionary<string, string>();   // my member file
        static readonly List<KeyValuePair<string, string>> filters = new List<KeyValuePair<string, string>>();
        static int maxResults = 50;
        static List<ulong> found = new List<ulong>();
        static readonly Random ids = new Random(Environment.TickCount ^ System.Diagnostics.Process.GetCurrentProcess().Id);

        static void WriteMine() { Write(Path.Combine(LobbyDir(SteamHost.Lobby.m_SteamID), Me.m_SteamID + ".txt"), mine); }

        static void Enter(ulong id)
        {
            SteamHost.Lobby = new CSteamID(id);
            WriteUser();
            See();
        }

        public static SteamAPICall_t CreateLobby(ELobbyType type, int max)
        {
            ulong id;
            do id = 109775240000000000UL + (ulong)ids.Next(1, int.MaxValue); while (Directory.Exists(LobbyDir(id)));
            Directory.CreateDirectory(LobbyDir(id));
            Write(Path.Combine(LobbyDir(id), "lobby.txt"), new Dictionary<string, string> {
                { "owner", Me.m_SteamID.ToString() }, { "type", type.ToString() }, { "limit", max.ToString() }, { "app", App.ToString() } });
            mine = new Dictionary<string, string> { { "joined", DateTime.UtcNow.Ticks.ToString() } };
            SteamHost.Lobby = new CSteamID(id);
            WriteMine();
            Enter(id);
            Post(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            return Result(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
        }

        public static SteamAPICall_t JoinLobby(CSteamID lobby)
        {
            var l = Load(lobby.m_SteamID);
            var r = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (l == null || l.members.Count == 0) r = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            else if (l.members.Count >= int.Parse(Get(l.kv, "limit"))) r = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            else
            {
                mine = new Dictionary<string, string> { { "joined", DateTime.UtcNow.Ticks.ToString() } };
                SteamHost.Lobby = lobby;
                // The last member may have just closed it.
                try { WriteMine(); Enter(lobby.m_SteamID); }
                catch (IOException) { SteamHost.Lobby = CSteamID.Nil; r = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist; }
            }
            var e = new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = (uint)r };
            Post(e);
            return Result(e);
        }

        public static void LeaveLobby(CSteamID lobby)
        {
            if (!lobby.IsValid() || lobby != SteamHost.Lobby) return;
            string dir = LobbyDir(lobby.m_SteamID);
            File.Delete(Path.Combine(dir, Me.m_SteamID + ".txt"));
            Forget();
            var l = Load(lobby.m_SteamID);
            // The last one out closes the lobby.
            if (l != null && l.members.Count == 0) try { Directory.Delete(dir, true); } catch (IOException) { }
            Enter(0);
        }

        public static CSteamID GetLobbyOwner(CSteamID lobby)
        {
            var l = Load(lobby.m_SteamID);
            return new CSteamID(l != null ? l.Owner : 0);
        }

        public static int GetNumLobbyMembers(CSteamID lobby)
        {
            var l = Load(lobby.m_SteamID);
            return l != null ? l.members.Count : 0;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int i)
        {
            var l = Load(lobby.m_SteamID);
            return new CSteamID(l != null && i < l.members.Count ? l.members[i] : 0);
        }

        public static int GetLobbyMemberLimit(CSteamID lobby)
        {
            int n;
            var l = Load(lobby.m_SteamID);
            return l != null && int.TryParse(Get(l.kv, "limit"), out n) ? n : 0;
        }

        public static string GetLobbyData(CSteamID lobby, string key)
        {
            var l = Load(lobby.m_SteamID);
            return l != null ? Get(l.kv, "d." + key) : "";
        }

        // Only the owner writes lobby.txt; one who became owner when the first left takes it over.
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            var l = Load(lobby.m_SteamID);
            if (l == null || l.Owner != Me.m_SteamID) return false;
            var kv = new Dictionary<string, string>(l.kv);
            kv["owner"] = Me.m_SteamID.ToString();
            kv["d." + key] = value;
            Write(Path.Combine(LobbyDir(lobby.m_SteamID), "lobby.txt"), kv);
            return true;
        }

        public static string GetLobbyMemberData(CSteamID lobby, CSteamID user, string key)
        {
            var l = Load(lobby.m_SteamID);
            Dictionary<string, string> m;
            return l != null && l.data.TryGetValue(user.m_SteamID, out m) ? Get(m, "d." + key) : "";
        }

        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            if (lobby != SteamHost.Lobby || !lobby.IsValid()) return;
            mine["d." + key] = value;
            WriteMine();
        }

        // Every lobby file is at hand: the data is "received" at the next RunCallbacks.
        public static bool RequestLobbyData(CSteamID lobby)
        {
            Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.m_SteamID, m_ulSteamIDMember = lobby.m_SteamID });
            return true;
        }

        /// <summary>
        /// The comparison is ignored, so every string filter is an exact match on the lobby data
        /// key, unlike Steam, which honours the comparison given.
        /// </summary>
        public static void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison cmp)
        {
            filters.Add(new KeyValuePair<string, string>(key, value));
        }

        // Every game here is on this one machine, so any distance takes every lobby.
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter filter) { }

        public static void AddRequestLobbyListResultCountFilter(int max) { maxResults = max; }

        // Public lobbies of this game with members, matching the filters; the filters then reset, as in Steam.
        public static SteamAPICall_t RequestLobbyList()
        {
            found = Directory.GetDirectories(Path.Combine(Dir, "lobbies"))
                .Select(d => { ulong u; ulong.TryParse(Path.GetFileName(d), out u); return u; })
                .Where(u =>
                {
                    var l = Load(u);
                    return l != null && l.members.Count > 0 && Get(l.kv, "app") == App.ToString()
                        && Get(l.kv, "type") == ELobbyType.k_ELobbyTypePublic.ToString()
                        && filters.All(f => Get(l.kv, "d." + f.Key) == f.Value);
                })
                .Take(maxResults).ToList();
            filters.Clear();
            maxResults = 50;
            return Result(new LobbyMatchList_t { m_nLobbiesMatching = (uint)found.Count });
        }

        public static CSteamID GetLobbyByIndex(int i) { return new CSteamID(i < found.Count ? found[i] : 0); }
    }

    // Packets are UDP datagrams on 127.0.0.1: the sender's id (8 bytes), the channel (4), the data.
    public static class SteamNetworking
    {
        struct Packet { public ulong from; public int channel; public byte[] data; }
        static readonly List<Packet> inbox = new List<Packet>();
        static readonly HashSet<ulong> accepted = new HashSet<ulong>();
        static readonly HashSet<ulong> asked = new HashSet<ulong>();

        internal static void Drain()
        {
            while (Udp.Available > 0)
            {
                IPEndPoint ep = null;
                byte[] d;
                try { d = Udp.Receive(ref ep); } catch { break; }
                if (d.Length < 12) continue;
                var p = new Packet { from = BitConverter.ToUInt64(d, 0), channel = BitConverter.ToInt32(d, 8), data = d };
                inbox.Add(p);
                // A stranger's first packet asks for a session; its packets wait until it is accepted.
                if (!accepted.Contains(p.from) && asked.Add(p.from))
                    Post(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(p.from) });
            }
        }

        /// <summary>
        /// The send type is ignored: every packet goes out as one UDP datagram, so even a reliable
        /// send can be lost or reordered here, unlike in Steam. A user with no readable port in
        /// their file gives false.
        /// </summary>
        public static bool SendP2PPacket(CSteamID to, byte[] data, uint len, EP2PSend send, int channel)
        {
            int port;
            if (!int.TryParse(Get(Read(UserFile(to.m_SteamID)), "port"), out port)) return false;
            accepted.Add(to.m_SteamID);   // sending opens the session from this side
            var d = new byte[12 + len];
            BitConverter.GetBytes(Me.m_SteamID).CopyTo(d, 0);
            BitConverter.GetBytes(channel).CopyTo(d, 8);
            Buffer.BlockCopy(data, 0, d, 12, (int)len);
            Udp.Send(d, d.Length, new IPEndPoint(IPAddress.Loopback, port));
            return true;
        }

        static int Next(int channel)
        {
            Drain();
            return inbox.FindIndex(p => p.channel == channel && accepted.Contains(p.from));
        }

        public static bool IsP2PPacketAvailable(out uint size, int channel)
        {
            int i = Next(channel);
            size = i < 0 ? 0 : (uint)inbox[i].data.Length - 12;
            return i >= 0;
        }

        public static bool ReadP2PPacket(byte[] dest, uint cubDest, out uint read, out CSteamID remote, int channel)
        {
            int i = Next(channel);
            read = 0; remote = CSteamID.Nil;
            if (i < 0) return false;
            var p = inbox[i];
            inbox.RemoveAt(i);
            read = (uint)Math.Min(cubDest, p.data.Length - 12);
            Buffer.BlockCopy(p.data, 12, dest, 0, (int)read);
            remote = new CSteamID(p.from);
            return true;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID user) { asked.Remove(user.m_SteamID); accepted.Add(user.m_SteamID); return true; }

        public static bool CloseP2PSessionWithUser(CSteamID user)
        {
            accepted.Remove(user.m_SteamID);
            asked.Remove(user.m_SteamID);
            inbox.RemoveAll(p => p.from == user.m_SteamID);
            return true;
        }
    }
}
