/*
 * Runs peer-to-peer multiplayer over Steam lobbies. It creates, searches and joins lobbies, keeps
 * a roster of the other members, relays the host's chosen place and circuit, and mirrors other
 * players' boats from received positions. Callbacks registered by Init feed lobby events into
 * Players and Found. Update, called every frame, drains incoming packets through Handle, runs a
 * pending setup once no scene is loading, reports readiness and streams the local boat's state
 * about fifteen times a second. A race follows a fixed order: the host sends a setup, members load
 * it and report ready with its session number, then the host sends the start order and each client
 * takes a grid slot from the sorted member list. Remote boats are drawn about 120 ms in the past
 * by interpolating buffered snapshots against a per-player clock offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Multijoueur entre potes via Steam (boussole « Amis »). Un joueur crée un salon ; ses amis le rejoignent
    /// directement avec Steam, sans port ni modem : la connexion passe par les serveurs Steam. L'hôte du salon
    /// choisit le lieu / circuit, les autres participent.
    ///
    /// Réseau pair-à-pair, un petit message (position du bateau) environ quinze fois par seconde. Les bateaux
    /// des autres sont de simples coques, suivies à partir des positions reçues.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// Also passed to CreateLobby as the lobby's member limit, so it caps the whole lobby, the
        /// host included.
        /// </summary>
        public const int MaxPlayers = 8;

        /// <summary>
        /// First byte of every packet; Handle switches on it. State packets travel unreliably and
        /// every other message reliably, and SendTo picks the channel from that flag.
        /// </summary>
        const byte MsgState = 1;
        const byte MsgSetup = 2;
        const byte MsgReady = 3;
        const byte MsgGo = 4;
        const byte MsgFinish = 5;
        const byte MsgToMenu = 6;
        const byte MsgHello = 7;
        /// <summary>
        /// Receive polls channels from ChState up to ChCtrl in one loop, so these two values must
        /// stay consecutive.
        /// </summary>
        const int ChState = 0;
        const int ChCtrl = 1;

        /// <summary>
        /// Indexed by the colour number each member publishes as lobby member data "c"; SetColor
        /// and NetPlayer.Col clamp the index into the eight entries.
        /// </summary>
        public static readonly Color[] Colors =
        {
            Theme.Hex(0x35D0FF), Theme.Hex(0xEC4899), Theme.Hex(0xFF9F1C), Theme.Hex(0x34D399),
            Theme.Hex(0x8B5CF6), Theme.Hex(0xFFD23F), Theme.Hex(0xFF5A6A), Theme.Hex(0xF1F5FB),
        };
        /// <summary>
        /// Parallel to Colors, one name per index.
        /// </summary>
        public static readonly string[] ColorNames = { "Cyan", "Rose", "Orange", "Vert", "Violet", "Jaune", "Rouge", "Blanc" };

        /// <summary>
        /// Keyed by SteamID and holding the other lobby members; the local player is never added
        /// because RefreshMembers skips Me.
        /// </summary>
        public static readonly Dictionary<ulong, NetPlayer> Players = new Dictionary<ulong, NetPlayer>();

        // --- Salon Steam ---
        public static Steamworks.CSteamID Lobby = Steamworks.CSteamID.Nil;
        /// <summary>
        /// Lobby is set only when OnLobbyEnter reports success, so InLobby stays false while a
        /// create or join is still pending.
        /// </summary>
        public static bool InLobby => Lobby.m_SteamID != 0;
        public static bool IsHost
        {
            // Any Steam exception reads as not host.
            get { try { return InLobby && Steamworks.SteamMatchmaking.GetLobbyOwner(Lobby) == Me; } catch { return false; } }
        }
        public static Steamworks.CSteamID Me => Steamworks.SteamUser.GetSteamID();
        /// <summary>
        /// True only while the race module reports an active multiplayer race.
        /// </summary>
        public static bool InRace => Race.Active && Race.Multi;

        /// <summary>
        /// One row of the friends page list. Friend entries start as placeholders with zero members
        /// and an empty place until RefreshFound replaces them with lobby data.
        /// </summary>
        public class LobbyInfo
        {
            public Steamworks.CSteamID id;
            public string name, place, version;
            public int members, max;
            public bool friend;
        }
        /// <summary>Salons trouvés par la dernière recherche (page « Amis »).</summary>
        public static readonly List<LobbyInfo> Found = new List<LobbyInfo>();
        /// <summary>
        /// Last user-facing message, set by failed calls and callbacks; null clears it.
        /// </summary>
        public static string Error;
        /// <summary>
        /// Busy spans from a create or join request until its Steam callback; Searching spans from
        /// Search until OnLobbyList.
        /// </summary>
        public static bool Busy, Searching;

        /// <summary>
        /// Set only after every registration below succeeds; Update retries Init until then.
        /// </summary>
        static bool inited;
        /// <summary>
        /// Held in static fields so the registrations stay referenced for as long as the process
        /// runs.
        /// </summary>
        static Steamworks.Callback<Steamworks.LobbyEnter_t> cbEnter;
        static Steamworks.Callback<Steamworks.LobbyChatUpdate_t> cbChat;
        static Steamworks.Callback<Steamworks.GameLobbyJoinRequested_t> cbJoinReq;
        static Steamworks.Callback<Steamworks.P2PSessionRequest_t> cbP2P;
        static Steamworks.Callback<Steamworks.LobbyDataUpdate_t> cbData;
        /// <summary>
        /// Call results receive the answer to the specific request handed to Set.
        /// </summary>
        static Steamworks.CallResult<Steamworks.LobbyCreated_t> crCreated;
        static Steamworks.CallResult<Steamworks.LobbyMatchList_t> crList;

        // --- État de la session ---
        static float sendAt;
        /// <summary>
        /// Copy of realtimeSinceStartup taken at the top of Update and written into each state
        /// packet as the sender's timestamp.
        /// </summary>
        static float clock;
        /// <summary>
        /// Per-session flags. readySent and finishSent stop duplicate messages, pendingExec marks a
        /// setup waiting to load, and arrived means the local player is in the setup's scene.
        /// EndSession resets all of them.
        /// </summary>
        static bool readySent, finishSent, pendingExec, arrived;
        /// <summary>
        /// Counts start orders: the host increments it and sends it in MsgGo, and receivers adopt
        /// the host's value.
        /// </summary>
        static int goCount;
        /// <summary>
        /// While true, Update calls HoldOnGrid each frame so the boat stays pinned to gridPos and
        /// gridRot.
        /// </summary>
        static bool frozen;
        static Vector3 gridPos;
        static Quaternion gridRot;
        /// <summary>
        /// Parent for remote boat models. It is created on demand and dropped on scene change
        /// because it disappears with the scene.
        /// </summary>
        static GameObject root;
        /// <summary>
        /// Host only: SteamIDs that reported ready for the current session, the host's own
        /// included.
        /// </summary>
        static readonly HashSet<ulong> readyIds = new HashSet<ulong>();
        /// <summary>
        /// Host only: the time the setup was sent, or -1 when no automatic start is pending.
        /// Positive values arm the readiness check in Update.
        /// </summary>
        static float setupSentAt = -1f;
        /// <summary>
        /// Supplies the last digit of the session number, so consecutive launches differ even when
        /// the tick part repeats.
        /// </summary>
        static int nextSession = 1;

        public static bool SteamReady
        {
            get
            {
                // Needs both a running Steam client and a valid logged-in user ID; any exception
                // counts as not ready.
                try { return Steamworks.SteamAPI.IsSteamRunning() && Steamworks.SteamUser.GetSteamID().IsValid(); }
                catch { return false; }
            }
        }

        public static void Init()
        {
            // Does nothing when Steam is missing. Callers check inited afterwards and report the
            // error themselves.
            if (inited || !SteamReady) return;
            try
            {
                cbEnter = Steamworks.Callback<Steamworks.LobbyEnter_t>.Create(OnLobbyEnter);
                cbChat = Steamworks.Callback<Steamworks.LobbyChatUpdate_t>.Create(OnLobbyChat);
                cbJoinReq = Steamworks.Callback<Steamworks.GameLobbyJoinRequested_t>.Create(OnJoinRequested);
                cbP2P = Steamworks.Callback<Steamworks.P2PSessionRequest_t>.Create(OnP2PRequest);
                cbData = Steamworks.Callback<Steamworks.LobbyDataUpdate_t>.Create(OnLobbyData);
                crCreated = Steamworks.CallResult<Steamworks.LobbyCreated_t>.Create(OnLobbyCreated);
                crList = Steamworks.CallResult<Steamworks.LobbyMatchList_t>.Create(OnLobbyList);
                inited = true;
                Plugin.Log.LogInfo("Multijoueur : Steam prêt (" + Steamworks.SteamFriends.GetPersonaName() + ").");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Multijoueur indisponible : " + e.Message); }
        }

        /// <summary>Crée un salon (visible seulement des amis, ou public selon le réglage) et y entre.</summary>
        public static void CreateLobby()
        {
            // Initialises lazily so the lobby buttons still work if Steam became available after
            // startup.
            Init();
            if (!inited) { Error = "Steam n'est pas disponible : lance le jeu depuis Steam."; return; }
            // Only one lobby at a time. The previous one is left first, which also clears the
            // players and the session.
            if (InLobby) Leave();
            Error = null; Busy = true;
            // Friends-only unless the public setting is on. In both cases OnLobbyCreated tags the
            // lobby so Search can find it.
            var vis = Settings.NetPublic.Value ? Steamworks.ELobbyType.k_ELobbyTypePublic
                                               : Steamworks.ELobbyType.k_ELobbyTypeFriendsOnly;
            crCreated.Set(Steamworks.SteamMatchmaking.CreateLobby(vis, MaxPlayers));
        }

        public static void Join(Steamworks.CSteamID lobby)
        {
            Init();
            if (!inited) { Error = "Steam n'est pas disponible."; return; }
            // Joining the lobby already entered does nothing, so a repeated join request does not
            // tear down the running session.
            if (InLobby && Lobby == lobby) return;
            if (InLobby) Leave();
            Error = null; Busy = true;
            // The outcome arrives in OnLobbyEnter, which sets either Lobby or Error.
            Steamworks.SteamMatchmaking.JoinLobby(lobby);
        }

        public static void Leave()
        {
            if (!InLobby) return;
            try
            {
                // P2P sessions are closed while the roster is still known. Failures are only
                // logged, and the local state below is reset regardless.
                foreach (var p in Players.Values) Steamworks.SteamNetworking.CloseP2PSessionWithUser(new Steamworks.CSteamID(p.id));
                Steamworks.SteamMatchmaking.LeaveLobby(Lobby);
            }
            catch (Exception e) { Plugin.Log.LogWarning(e.Message); }
            Lobby = Steamworks.CSteamID.Nil;
            // ClearPlayers runs before EndSession, so EndSession's per-player reset loops over an
            // empty roster.
            ClearPlayers();
            EndSession();
            Busy = false;
        }

        /// <summary>Ouvre l'overlay Steam pour inviter des amis dans le salon.</summary>
        public static void InviteFriends()
        {
            if (!InLobby) return;
            // Needs the Steam overlay; a failure only sets Error.
            try { Steamworks.SteamFriends.ActivateGameOverlayInviteDialog(Lobby); }
            catch (Exception e) { Error = "Overlay Steam indisponible : " + e.Message; }
        }

        /// <summary>Salons de WAKE en cours : amis d'abord, puis tout le monde.</summary>
        public static void Search()
        {
            Init();
            if (!inited) { Error = "Steam n'est pas disponible."; return; }
            Searching = true;
            // Results are rebuilt from scratch. Friend lobbies are added synchronously here, and
            // the public list arrives later in OnLobbyList.
            Found.Clear();

            // Amis qui jouent au même jeu avec un salon ouvert.
            try
            {
                // A friend qualifies only when playing this same app ID with a valid lobby; the
                // lobby the player is already in is skipped.
                uint app = Steamworks.SteamUtils.GetAppID().m_AppId;
                int n = Steamworks.SteamFriends.GetFriendCount(Steamworks.EFriendFlags.k_EFriendFlagImmediate);
                for (int i = 0; i < n; i++)
                {
                    var f = Steamworks.SteamFriends.GetFriendByIndex(i, Steamworks.EFriendFlags.k_EFriendFlagImmediate);
                    Steamworks.FriendGameInfo_t gi;
                    if (!Steamworks.SteamFriends.GetFriendGamePlayed(f, out gi)) continue;
                    if (gi.m_gameID.AppID().m_AppId != app || !gi.m_steamIDLobby.IsValid()) continue;
                    if (InLobby && gi.m_steamIDLobby == Lobby) continue;
                    // Asks Steam for the lobby's metadata. When it arrives, OnLobbyData calls
                    // RefreshFound, which replaces this placeholder entry.
                    Steamworks.SteamMatchmaking.RequestLobbyData(gi.m_steamIDLobby);
                    Found.Add(new LobbyInfo
                    {
                        id = gi.m_steamIDLobby,
                        name = "Salon de " + Steamworks.SteamFriends.GetFriendPersonaName(f),
                        place = "", friend = true, members = 0, max = MaxPlayers,
                    });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Amis : " + e.Message); }

            // Puis tous les salons WAKE déclarés, filtrés par tag.
            Steamworks.SteamMatchmaking.AddRequestLobbyListStringFilter("wake", "1",
                Steamworks.ELobbyComparison.k_ELobbyComparisonEqual);
            // Tag match, worldwide distance and a cap of 30 results all apply to the
            // RequestLobbyList call that follows.
            Steamworks.SteamMatchmaking.AddRequestLobbyListDistanceFilter(Steamworks.ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
            Steamworks.SteamMatchmaking.AddRequestLobbyListResultCountFilter(30);
            crList.Set(Steamworks.SteamMatchmaking.RequestLobbyList());
        }

        static void OnLobbyList(Steamworks.LobbyMatchList_t r, bool ioFail)
        {
            Searching = false;
            if (ioFail) { Error = "Recherche des salons impossible."; return; }
            // Lobbies already in Found from the friends pass are not added again, so they keep
            // their friend flag and friend-based name.
            for (int i = 0; i < (int)r.m_nLobbiesMatching; i++)
            {
                var id = Steamworks.SteamMatchmaking.GetLobbyByIndex(i);
                if (InLobby && id == Lobby) continue;
                if (Found.Exists(x => x.id == id)) continue;
                // Public entries are filled straight from cached lobby data instead of waiting for
                // a data update.
                Found.Add(Info(id, false));
            }
            RefreshFound();
        }

        static LobbyInfo Info(Steamworks.CSteamID id, bool friend)
        {
            // GetLobbyData yields an empty string for a missing key. max is floored at 1.
            return new LobbyInfo
            {
                id = id, friend = friend,
                name = Steamworks.SteamMatchmaking.GetLobbyData(id, "name"),
                place = Steamworks.SteamMatchmaking.GetLobbyData(id, "place"),
                version = Steamworks.SteamMatchmaking.GetLobbyData(id, "v"),
                members = Steamworks.SteamMatchmaking.GetNumLobbyMembers(id),
                max = Mathf.Max(1, Steamworks.SteamMatchmaking.GetLobbyMemberLimit(id)),
            };
        }

        static void OnLobbyData(Steamworks.LobbyDataUpdate_t d)
        {
            // An update whose member ID equals the lobby ID concerns lobby-level data, which the
            // found list displays. Updates for the current lobby refresh member names and colours.
            if (d.m_ulSteamIDLobby == d.m_ulSteamIDMember) RefreshFound();
            if (InLobby && d.m_ulSteamIDLobby == Lobby.m_SteamID) RefreshMembers();
        }

        static void RefreshFound()
        {
            for (int i = 0; i < Found.Count; i++)
            {
                var f = Found[i];
                // A friend entry whose metadata has not arrived yet keeps its placeholder instead
                // of being blanked.
                if (string.IsNullOrEmpty(Steamworks.SteamMatchmaking.GetLobbyData(f.id, "name")) && f.friend) continue;
                var n = Info(f.id, f.friend);
                // Keeps the earlier name when the lobby publishes none.
                if (string.IsNullOrEmpty(n.name)) n.name = f.name;
                Found[i] = n;
            }
            // Public entries stay only while their lobby still carries wake=1; this step never
            // removes friend entries.
            Found.RemoveAll(x => !x.friend && Steamworks.SteamMatchmaking.GetLobbyData(x.id, "wake") != "1");
        }

        static void OnLobbyCreated(Steamworks.LobbyCreated_t r, bool ioFail)
        {
            Busy = false;
            if (ioFail || r.m_eResult != Steamworks.EResult.k_EResultOK)
            {
                Error = "Création du salon impossible (" + r.m_eResult.ToString() + ").";
                return;
            }
            var id = new Steamworks.CSteamID(r.m_ulSteamIDLobby);
            // Search filters on these keys, and Info, OnLobbyEnter and the friends page read them
            // back. HostLaunch and HostBackToMenu later rewrite "place".
            Steamworks.SteamMatchmaking.SetLobbyData(id, "wake", "1");
            Steamworks.SteamMatchmaking.SetLobbyData(id, "v", Plugin.VERSION);
            Steamworks.SteamMatchmaking.SetLobbyData(id, "name", "Salon de " + Steamworks.SteamFriends.GetPersonaName());
            Steamworks.SteamMatchmaking.SetLobbyData(id, "place", "Au menu");
            Plugin.Log.LogInfo("Salon créé : " + id.m_SteamID);
        }

        static void OnLobbyEnter(Steamworks.LobbyEnter_t e)
        {
            Busy = false;
            // A failed entry leaves InLobby false, so Update and the send helpers stay idle.
            if (e.m_EChatRoomEnterResponse != (uint)Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                Error = "Impossible de rejoindre ce salon (complet ou fermé).";
                Lobby = Steamworks.CSteamID.Nil;
                return;
            }
            Lobby = new Steamworks.CSteamID(e.m_ulSteamIDLobby);
            Error = null;
            // Member data lets the other clients read this player's colour and version in
            // RefreshMembers.
            Steamworks.SteamMatchmaking.SetLobbyMemberData(Lobby, "c", Settings.NetColor.Value.ToString());
            Steamworks.SteamMatchmaking.SetLobbyMemberData(Lobby, "v", Plugin.VERSION);
            RefreshMembers();
            string hv = Steamworks.SteamMatchmaking.GetLobbyData(Lobby, "v");
            // Only a warning: the join still proceeds when versions differ, and nothing is
            // compared if the host published no version.
            if (!string.IsNullOrEmpty(hv) && hv != Plugin.VERSION)
                Error = "Attention : l'hôte utilise WAKE " + hv + " (toi " + Plugin.VERSION + "). Mettez-vous à la même version.";
            // A joiner asks the host for the current setup; the host replies in Handle only if a
            // setup is active.
            if (!IsHost) SendTo(Steamworks.SteamMatchmaking.GetLobbyOwner(Lobby), new byte[] { MsgHello }, 1, true);
            Plugin.Instance.Toast(IsHost ? "Salon créé ! Invite tes amis Steam." : "Tu as rejoint le salon de " + HostName + ".", 3f);
        }

        static void OnLobbyChat(Steamworks.LobbyChatUpdate_t u)
        {
            if (!InLobby || u.m_ulSteamIDLobby != Lobby.m_SteamID) return;
            ulong who = u.m_ulSteamIDUserChanged;
            // Any change other than entering, such as leaving or disconnecting, counts as a
            // departure. The player's model is destroyed and their ready mark removed.
            if ((u.m_rgfChatMemberStateChange & (uint)Steamworks.EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0)
                Plugin.Instance.Toast(Steamworks.SteamFriends.GetFriendPersonaName(new Steamworks.CSteamID(who)) + " a rejoint le salon.", 2.5f);
            else
            {
                NetPlayer p;
                if (Players.TryGetValue(who, out p))
                {
                    Plugin.Instance.Toast(p.name + " a quitté le salon.", 2.5f);
                    if (p.go != null) UnityEngine.Object.Destroy(p.go);
                    Players.Remove(who);
                }
                readyIds.Remove(who);
            }
            // Runs in both cases, adding newcomers and dropping anyone the roster still holds.
            RefreshMembers();
        }

        // Clic droit sur un ami Steam → « Rejoindre » dans l'overlay.
        static void OnJoinRequested(Steamworks.GameLobbyJoinRequested_t r)
        {
            Plugin.Instance.Toast("Connexion au salon de " + Steamworks.SteamFriends.GetFriendPersonaName(r.m_steamIDFriend) + "…", 3f);
            Join(r.m_steamIDLobby);
        }

        // Accepter les connexions P2P des membres du salon uniquement.
        static void OnP2PRequest(Steamworks.P2PSessionRequest_t r)
        {
            if (InLobby && IsMember(r.m_steamIDRemote)) Steamworks.SteamNetworking.AcceptP2PSessionWithUser(r.m_steamIDRemote);
        }

        static bool IsMember(Steamworks.CSteamID id)
        {
            // Linear scan over the lobby's member list.
            int n = Steamworks.SteamMatchmaking.GetNumLobbyMembers(Lobby);
            for (int i = 0; i < n; i++) if (Steamworks.SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i) == id) return true;
            return false;
        }

        /// <summary>Met la liste des membres à jour (crée les emplacements, supprime les partis).</summary>
        public static void RefreshMembers()
        {
            if (!InLobby) return;
            // Collects the current member IDs so the second pass can find roster entries for
            // people who have left.
            var here = new HashSet<ulong>();
            int n = Steamworks.SteamMatchmaking.GetNumLobbyMembers(Lobby);
            for (int i = 0; i < n; i++)
            {
                var id = Steamworks.SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i);
                if (id == Me) continue;
                here.Add(id.m_SteamID);
                NetPlayer p;
                if (!Players.TryGetValue(id.m_SteamID, out p))
                {
                    // lastHeard starts at the moment of joining, so a silent newcomer is not
                    // treated as stale right away.
                    p = new NetPlayer { id = id.m_SteamID, lastHeard = Time.realtimeSinceStartup };
                    Players[id.m_SteamID] = p;
                }
                p.name = Steamworks.SteamFriends.GetFriendPersonaName(id);
                int col;
                // The colour changes only when the published value parses and differs. An existing
                // model is retinted, so no respawn is needed.
                if (int.TryParse(Steamworks.SteamMatchmaking.GetLobbyMemberData(Lobby, id, "c"), out col) && col != p.color)
                {
                    p.color = col;
                    if (p.go != null) Race.Tint(p.go, p.Col);
                }
            }
            // Removals are collected first because Players cannot be modified while it is being
            // enumerated.
            var gone = new List<ulong>();
            foreach (var kv in Players) if (!here.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var k in gone)
            {
                if (Players[k].go != null) UnityEngine.Object.Destroy(Players[k].go);
                Players.Remove(k);
            }
        }

        /// <summary>Participants (y compris soi) dans l'ordre stable du salon : sert à placer les bateaux.</summary>
        public static List<ulong> SortedMembers()
        {
            // Sorting by numeric SteamID gives every client the same order whatever Steam's member
            // index order, so grid slots agree everywhere. Example: IDs 30, 10 and 20 sort to 10,
            // 20, 30, and the player with ID 20 takes slot 1.
            var ids = new List<ulong>();
            if (!InLobby) return ids;
            int n = Steamworks.SteamMatchmaking.GetNumLobbyMembers(Lobby);
            for (int i = 0; i < n; i++) ids.Add(Steamworks.SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i).m_SteamID);
            // The local ID is added if Steam's list lacks it, so IndexOf in ApplyGo finds a slot.
            if (!ids.Contains(Me.m_SteamID)) ids.Add(Me.m_SteamID);
            ids.Sort();
            return ids;
        }

        public static string HostName
        {
            get { try { return InLobby ? Steamworks.SteamFriends.GetFriendPersonaName(Steamworks.SteamMatchmaking.GetLobbyOwner(Lobby)) : ""; } catch { return "l'hôte"; } }
        }

        public static string LobbyPlace
        {
            get { try { return InLobby ? Steamworks.SteamMatchmaking.GetLobbyData(Lobby, "place") : ""; } catch { return ""; } }
        }

        /// <summary>Change la couleur du bateau dans le salon.</summary>
        public static void SetColor(int c)
        {
            // The value is clamped into the colour table and saved even outside a lobby, so the
            // next OnLobbyEnter publishes it.
            Settings.NetColor.Value = Mathf.Clamp(c, 0, Colors.Length - 1);
            if (InLobby) Steamworks.SteamMatchmaking.SetLobbyMemberData(Lobby, "c", Settings.NetColor.Value.ToString());
        }

        // --- Envoi ---
        static void ClearPlayers()
        {
            foreach (var p in Players.Values) if (p.go != null) UnityEngine.Object.Destroy(p.go);
            Players.Clear();
        }

        /// <summary>
        /// Errors are logged, not thrown, so one failing peer does not abort the rest of SendAll.
        /// </summary>
        static void SendTo(Steamworks.CSteamID to, byte[] data, int len, bool reliable)
        {
            try
            {
                Steamworks.SteamNetworking.SendP2PPacket(to, data, (uint)len,
                    reliable ? Steamworks.EP2PSend.k_EP2PSendReliable : Steamworks.EP2PSend.k_EP2PSendUnreliableNoDelay,
                    reliable ? ChCtrl : ChState);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Envoi : " + e.Message); }
        }

        /// <summary>Envoie à tous les autres membres du salon.</summary>
        static void SendAll(byte[] data, int len, bool reliable)
        {
            if (!InLobby) return;
            int n = Steamworks.SteamMatchmaking.GetNumLobbyMembers(Lobby);
            for (int i = 0; i < n; i++)
            {
                var id = Steamworks.SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i);
                // Only the local player is skipped. Members who are still loading receive packets
                // too, and they filter them by session.
                if (id != Me) SendTo(id, data, len, reliable);
            }
        }

        /// <summary>
        /// BinaryWriter writes little-endian values and length-prefixed strings, which the
        /// BinaryReader in Handle and ReadSetup decodes in the same order. ToArray returns exactly
        /// the bytes written.
        /// </summary>
        static byte[] Pack(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                write(w); w.Flush();
                return ms.ToArray();
            }
        }

        // --- Sélection côté hôte : tout le salon se retrouve au même endroit ---
        public static NetSetup Current;         // dernière sélection reçue/envoyée, jouée au chargement de la scène

        /// <summary>L'hôte lance le lieu choisi pour tous les participants, et sa course.</summary>
        public static void HostLaunch(string lake, WorldPlace place, int mode, CircuitData circuit, int laps)
        {
            // Only the lobby owner may launch; the other members receive the setup through
            // MsgSetup.
            if (!IsHost) return;
            // The session number is the current ticks modulo 1,000,000, times ten, plus a rolling
            // digit. Example: ticks ending in 123456 with nextSession 3 give 1234563. The largest
            // possible value, 9999999, fits an int.
            var s = new NetSetup
            {
                session = (int)(DateTime.Now.Ticks % 1000000) * 10 + (nextSession++ % 10),
                mode = mode,
                lake = lake ?? "",
                place = place,
                circuit = circuit != null ? circuit.Clone() : null,
                laps = Mathf.Clamp(laps, 1, 50),
            };
            // Race mode (1) needs a circuit; free ride (0) may carry none.
            if (s.mode == 1 && s.circuit == null) { Error = "Choisis un circuit pour la course."; return; }
            if (s.circuit != null)
            {
                // Laps, cleared best times and the scene ID are set on the setup's circuit, so
                // every member races the same configuration.
                s.circuit.laps = s.laps;
                s.circuit.bestLap = 0f; s.circuit.bestTotal = 0f;
                s.circuit.scene = s.SceneId;
            }
            var data = Pack(w => WriteSetup(w, s));
            SendAll(data, data.Length, true);
            // Sets the lobby place text shown in the found list. In race mode s.circuit is
            // non-null here because of the check above.
            Steamworks.SteamMatchmaking.SetLobbyData(Lobby, "place", s.PlaceName + (s.mode == 1 ? " · course « " + s.circuit.name + " »" : " · balade"));
            // Apply calls EndSession, which resets setupSentAt to -1 and empties readyIds. The
            // timestamp must be set afterwards, or the host would never start the countdown
            // automatically.
            Apply(s);
            readyIds.Clear();
            setupSentAt = Time.realtimeSinceStartup;
        }

        static void WriteSetup(BinaryWriter w, NetSetup s)
        {
            // The field order here must match ReadSetup exactly. Handle's switch consumes the tag
            // byte before ReadSetup runs.
            w.Write(MsgSetup);
            w.Write(s.session); w.Write((byte)s.mode); w.Write(s.lake ?? "");
            // Boolean flags announce the optional place and circuit blocks.
            w.Write(s.place != null);
            if (s.place != null)
            {
                w.Write(s.place.name ?? ""); w.Write(s.place.lat); w.Write(s.place.lon);
                w.Write(s.place.sizeKm); w.Write(s.place.waterOffset);
            }
            w.Write(s.circuit != null);
            if (s.circuit != null) Share.WriteCircuit(w, s.circuit);
            // Laps travel as one byte; HostLaunch clamps them to 1..50, so they fit.
            w.Write((byte)s.laps);
        }

        static NetSetup ReadSetup(BinaryReader r)
        {
            var s = new NetSetup { session = r.ReadInt32(), mode = r.ReadByte(), lake = r.ReadString() };
            if (r.ReadBoolean())
            {
                // lat and lon are read as 8-byte doubles and sizeKm and waterOffset as 4-byte
                // singles, so the writer's fields must have those widths.
                s.place = new WorldPlace { name = r.ReadString(), lat = r.ReadDouble(), lon = r.ReadDouble(), sizeKm = r.ReadSingle(), waterOffset = r.ReadSingle() };
            }
            if (r.ReadBoolean()) s.circuit = Share.ReadCircuit(r);
            s.laps = r.ReadByte();
            // Scene and laps are recomputed locally instead of being read from the circuit data,
            // matching what HostLaunch stamped on the host's side.
            if (s.circuit != null) { s.circuit.scene = s.SceneId; s.circuit.laps = s.laps; }
            return s;
        }

        public static void HostBackToMenu()
        {
            if (!IsHost) return;
            // Members act on MsgToMenu only when it comes from the owner.
            SendAll(new byte[] { MsgToMenu }, 1, true);
            Steamworks.SteamMatchmaking.SetLobbyData(Lobby, "place", "Au menu");
            BackToMenu();
        }

        public static void HostRematch()
        {
            // A rematch reuses the current race setup: no new session and no readiness wait, just
            // a fresh start order.
            if (!IsHost || Current == null || Current.mode != 1) return;
            readyIds.Clear();
            SendGo();
        }

        static void SendGo()
        {
            // The 5-second countdown travels with the order, so every client counts down for the
            // same length.
            goCount++;
            float countdown = 5f;
            int session = Current.session;
            var data = Pack(w => { w.Write(MsgGo); w.Write(session); w.Write(goCount); w.Write(countdown); });
            SendAll(data, data.Length, true);
            ApplyGo(goCount, countdown);
            // Disarms the readiness check in Update so this start is not sent again on the next
            // frame.
            setupSentAt = -1f;
        }

        // --- Application des consignes (chez tout le monde) ---
        static void Apply(NetSetup s)
        {
            // The previous session is cleared first, so its flags and buffered snapshots cannot
            // carry into the new one.
            EndSession();
            Current = s;
            // Loading is deferred to Update, which runs Execute only when no scene load or world
            // generation is in progress.
            pendingExec = true;
            // Saving the place is best effort; failures are swallowed.
            if (s.place != null) { try { s.place.Save(); } catch { } }
        }

        static void Execute()
        {
            pendingExec = false;
            var s = Current;
            if (s == null) return;
            var mp = Plugin.Instance.Menu;
            // Only race setups pass a circuit to the loader.
            var circuit = (s.mode == 1 && s.circuit != null) ? s.circuit.Clone() : null;
            if (s.place != null)
            {
                // A generated place goes to the world generator. Otherwise the lake name selects
                // one of two built-in scenes in free-ride mode from start index 0, and any name
                // other than GlenCanyon falls back to LotusLake.
                WorldGen.StayActive = false;
                mp.PlayWorld(s.place, circuit);
                Plugin.Instance.Toast("Préparation de " + s.place.name + " (même lieu pour tout le salon)…", 4f);
            }
            else
            {
                var lake = s.lake == ActiveScene.GlenCanyon.ToString() ? ActiveScene.GlenCanyon : ActiveScene.LotusLake;
                LocationAndCourseAbstract.courseMode = CourseMode.FreeRide;
                if (lake == ActiveScene.GlenCanyon) LocationAndCourseAbstract.glenFreeStartIndex = 0;
                else LocationAndCourseAbstract.lotusFreeStartIndex = 0;
                mp.LaunchScene(lake, circuit, false);
            }
        }

        /// <summary>Tout efface : état de course, drapeaux de l'ancienne session.</summary>
        static void EndSession()
        {
            // Stops only a multiplayer race; a solo race keeps running.
            if (Race.Multi) Race.Stop();
            Current = null;
            pendingExec = false;
            arrived = false; readySent = false; finishSent = false; frozen = false;
            readyIds.Clear(); setupSentAt = -1f;
            foreach (var p in Players.Values)
            {
                // progress -9999 means no progress. Handle only replaces it with values above
                // -9000.
                p.ready = false; p.finished = false; p.finishTime = -1f; p.progress = -9999f;
                // Clearing hasOffset forces a fresh clock offset from the player's next state
                // packet.
                p.snaps.Clear(); p.hasOffset = false;
            }
        }

        static void BackToMenu()
        {
            EndSession();
            // The scene changes only when not already in the hull designer. The default designer
            // scene is used when none was recorded.
            if (!Plugin.Instance.Menu.InDesignerScene)
            {
                string designer = string.IsNullOrEmpty(GameManager.lastHullDesignerSceneName) ? "HullDesignerVeeBottomOutboard" : GameManager.lastHullDesignerSceneName;
                Plugin.Instance.LoadScene(designer, "Retour au garage…");
            }
        }

        // --- Départ : l'hôte donne l'ordre, chacun se place à sa case ---
        static void ApplyGo(int go, float countdown)
        {
            // Start orders are ignored outside race mode and whenever the course manager or the
            // player's boat is missing.
            if (Current == null || Current.mode != 1) return;
            goCount = go;
            // Prefers the circuit already active in the scene, then the one from the setup.
            var circuit = CourseBuilder.Active ?? Current.circuit;
            if (circuit == null || CourseManager.staticCourseManager == null || CourseBuilder.PlayerBoat == null) return;
            // Play returns a reason string on failure and null on success.
            string why = CourseBuilder.Play(circuit);
            if (why != null) { Plugin.Instance.Toast("Départ impossible : " + why, 5f); return; }

            var course = CourseBuilder.ActiveCourse;
            Race.StartMulti(course, "Course en ligne — « " + circuit.name + " »", circuit.laps, countdown);
            Plugin.Instance.HudUi.OnRaceStarted();
            finishSent = false;
            foreach (var p in Players.Values) { p.finished = false; p.finishTime = -1f; p.progress = -9999f; }

            // Case de grille : ordre stable du salon, deux colonnes derrière le départ du circuit.
            var ids = SortedMembers();
            // The slot is this player's index in the sorted member list, or 0 if the ID is absent.
            int slot = Mathf.Max(0, ids.IndexOf(Me.m_SteamID));
            var sp = course.startPositions[0].transform;
            var fwd = sp.forward; fwd.y = 0f; fwd.Normalize();
            // side is fwd turned 90 degrees about the vertical axis: fwd (0,0,1) gives side
            // (1,0,0).
            var side = new Vector3(fwd.z, 0f, -fwd.x);
            // Even slots go 6 units to one side and odd slots 6 to the other, and each pair sits
            // 12 units further back. Slot 0 is at (-6, 0), slot 3 at (+6, 12 back) and slot 4 at
            // (-6, 24 back).
            float lateral = (slot % 2 == 0 ? -1f : 1f) * 6f;
            float recul = (slot / 2) * 12f;
            gridPos = sp.position + side * lateral - fwd * recul;
            gridRot = Quaternion.LookRotation(fwd, Vector3.up);
            frozen = true;
            HoldOnGrid();
        }

        /// <summary>Tant que le compte à rebours dure, le bateau reste calé sur sa case (comme solo).</summary>
        static void HoldOnGrid()
        {
            var boat = CourseBuilder.PlayerBoat;
            if (boat == null) return;
            // The boat keeps its current height, so only its horizontal position and heading are
            // forced.
            var t = boat.gameObjectBoat.transform;
            t.position = new Vector3(gridPos.x, t.position.y, gridPos.z);
            t.rotation = gridRot;
            // Zeroed velocities stop the physics from drifting the boat between frames.
            if (boat.rigidBodyBoat != null) { boat.rigidBodyBoat.velocity = Vector3.zero; boat.rigidBodyBoat.angularVelocity = Vector3.zero; }
            if (CourseBuilder.ActiveCourse != null && CourseBuilder.ActiveCourse.courseTimer != null)
                CourseBuilder.ActiveCourse.courseTimer.timerStartRace = 0d;   // remis à zéro à chaque image
        }

        // --- Boucle ---
        public static void Update()
        {
            // Until Steam is ready, Init is retried once every 120 frames instead of on every
            // frame.
            if (!inited) { if (Time.frameCount % 120 == 0) Init(); return; }
            if (!InLobby) return;
            clock = Time.realtimeSinceStartup;

            // Incoming packets are handled first, so a setup or start order received this frame
            // takes effect in the same frame.
            try { Receive(); } catch (Exception e) { Plugin.Log.LogWarning("Réception : " + e.Message); }
            if (!InLobby) return;

            // Jouer la consigne reçue (chargement du lieu au bon moment).
            if (pendingExec && Current != null && !Plugin.Instance.IsLoading && !WorldGen.Busy)
            {
                // From the hull designer the setup runs at once. From a course scene the designer
                // is loaded first while pendingExec stays true, so Execute runs on a later frame
                // once loading ends. Any other scene simply waits.
                if (Plugin.Instance.Menu.InDesignerScene) Execute();
                else if (CourseManager.staticCourseManager != null)
                {
                    string designer = string.IsNullOrEmpty(GameManager.lastHullDesignerSceneName) ? "HullDesignerVeeBottomOutboard" : GameManager.lastHullDesignerSceneName;
                    Plugin.Instance.LoadScene(designer, "Le salon part pour " + Current.PlaceName + "…");
                }
            }

            // Suis-je arrivé sur le lieu du salon (prêt à envoyer ma position) ?
            arrived = CourseManager.staticCourseManager != null && CourseBuilder.PlayerBoat != null && Current != null && !pendingExec
                      && (Current.mode == 0 || (CourseBuilder.IsActive && CourseBuilder.Active.scene == Current.SceneId))
                      && (Current.place == null || WorldGen.ActiveId == Current.place.Id);
            // Arrival is announced once per setup or scene change. The host marks itself; the
            // others send MsgReady with the session number to the owner.
            if (arrived && !readySent)
            {
                readySent = true;
                int session = Current.session;
                if (IsHost) readyIds.Add(Me.m_SteamID);
                else
                {
                    var r = Pack(w => { w.Write(MsgReady); w.Write(session); });
                    SendTo(Steamworks.SteamMatchmaking.GetLobbyOwner(Lobby), r, r.Length, true);
                }
            }
            // Hôte : tout le monde est prêt (ou délai passé) → le décompte commence.
            if (IsHost && Current != null && Current.mode == 1 && setupSentAt > 0f && arrived)
            {
                // The host starts the race when every sorted member, itself included, is in
                // readyIds, or 45 seconds after sending the setup regardless of stragglers. The
                // host must have arrived itself first.
                var members = SortedMembers();
                bool all = true;
                foreach (var id in members) if (!readyIds.Contains(id)) { all = false; break; }
                if (all || clock - setupSentAt > 45f) SendGo();
            }
            // Fin du compte à rebours : libérer le bateau.
            if (frozen)
            {
                // Holding ends as soon as the countdown is over or the race stops.
                if (Race.Active && Race.Multi && Race.CountdownLeft > 0f) HoldOnGrid();
                else frozen = false;
            }
            // Arrivée sur la ligne : prévenir tout le monde (classement affiché partout).
            if (InRace && Race.PlayerFinishTime >= 0f && !finishSent)
            {
                // Sent once per start, reliably, so every client can show the ranking. Session 0
                // is written when no setup is current.
                finishSent = true;
                float ft = Race.PlayerFinishTime;
                int session = Current != null ? Current.session : 0;
                var d = Pack(w => { w.Write(MsgFinish); w.Write(session); w.Write(ft); });
                SendAll(d, d.Length, true);
            }

            // Envoi des positions (≈15 par seconde).
            if (arrived && clock >= sendAt)
            {
                // Schedules the next send 1/15 s (about 0.067 s) later; positions are sent only
                // after arriving.
                sendAt = clock + 1f / 15f;
                SendState();
            }

            // Bateaux des autres.
            UpdateRemoteBoats();
        }

        static void SendState()
        {
            var boat = CourseBuilder.PlayerBoat;
            if (boat == null || Current == null) return;
            var t = boat.gameObjectBoat.transform;
            var pos = t.position - CourseBuilder.OriginOffset;   // coordonnée de partage
            var rot = t.rotation;
            float speed = boat.rigidBodyBoat != null ? boat.rigidBodyBoat.velocity.magnitude : 0f;
            // -9999 marks not racing, and receivers ignore values at or below -9000.
            float prog = InRace ? Race.PlayerProgress : -9999f;
            int session = Current.session;
            // Bit 0 marks a finished player.
            byte flags = (Race.PlayerFinishTime >= 0f && InRace) ? (byte)1 : (byte)0;
            // Layout: tag, session, timestamp, position, rotation, speed, progress and flags,
            // 1+4+4+12+16+4+4+1 = 46 bytes. It matches the MsgState reader in Handle field for
            // field.
            var data = Pack(w =>
            {
                w.Write(MsgState); w.Write(session); w.Write(clock);
                w.Write(pos.x); w.Write(pos.y); w.Write(pos.z);
                w.Write(rot.x); w.Write(rot.y); w.Write(rot.z); w.Write(rot.w);
                w.Write(speed); w.Write(prog); w.Write(flags);
            });
            // Sent unreliably: a lost state packet is simply superseded by the next one.
            SendAll(data, data.Length, false);
        }

        // --- Réception ---
        static readonly byte[] buf = new byte[64 * 1024];

        static void Receive()
        {
            for (int ch = ChState; ch <= ChCtrl; ch++)
            {
                uint size;
                int guard = 0;
                // At most 400 packets are read per channel per frame, so a flood cannot stall a
                // frame.
                while (Steamworks.SteamNetworking.IsP2PPacketAvailable(out size, ch) && guard++ < 400)
                {
                    // The shared 64 KiB buffer serves ordinary packets; anything larger gets its
                    // own array.
                    byte[] data = size <= buf.Length ? buf : new byte[(int)size];
                    Steamworks.CSteamID from;
                    uint read;
                    if (!Steamworks.SteamNetworking.ReadP2PPacket(data, size, out read, out from, ch)) break;
                    // Empty packets and anything that arrives after leaving the lobby are drained
                    // but not handled.
                    if (read == 0 || !InLobby) continue;
                    // A malformed packet loses only itself, and the loop carries on.
                    try { Handle(from, data, (int)read); }
                    catch (Exception e) { Plugin.Log.LogWarning("Message réseau : " + e.Message); }
                }
            }
        }

        static void Handle(Steamworks.CSteamID from, byte[] data, int len)
        {
            NetPlayer p;
            if (!Players.TryGetValue(from.m_SteamID, out p))
            {
                // Pas encore comptabilisé (message qui a devancé l'annonce d'entrée).
                RefreshMembers();
                // Senders that are still not lobby members are dropped.
                if (!Players.TryGetValue(from.m_SteamID, out p)) return;
            }
            p.lastHeard = Time.realtimeSinceStartup;
            // Setup, start and back-to-menu orders are obeyed only when they come from the current
            // lobby owner.
            bool fromHost = Steamworks.SteamMatchmaking.GetLobbyOwner(Lobby) == from;
            using (var ms = new MemoryStream(data, 0, len))
            using (var r = new BinaryReader(ms))
            {
                switch (r.ReadByte())
                {
                    case MsgState:
                    {
                        int session = r.ReadInt32();
                        float t = r.ReadSingle();
                        var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        var rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        float spd = r.ReadSingle();
                        float prog = r.ReadSingle();
                        byte flags = r.ReadByte();
                        p.session = session;
                        // A state from another session empties that player's buffer, so stale
                        // positions are never drawn.
                        if (Current == null || session != Current.session) { p.snaps.Clear(); return; }
                        // Décalage d'horloge : on garde le plus petit, un paquet en retard ne fausse pas l'horloge.
                        float off = (Time.realtimeSinceStartup - t);
                        if (!p.hasOffset) { p.clockOffset = off; p.hasOffset = true; }
                        else p.clockOffset = off < p.clockOffset ? off : Mathf.Lerp(p.clockOffset, off, 0.02f);
                        // A packet older than the newest snapshot still updates the offset but is
                        // not inserted, which keeps snaps sorted by t.
                        if (p.snaps.Count > 0 && t <= p.snaps[p.snaps.Count - 1].t) return;
                        p.snaps.Add(new Snap { t = t, p = pos, q = rot, speed = spd });
                        // The buffer is capped at 30 snapshots, about two seconds at 15 per
                        // second.
                        if (p.snaps.Count > 30) p.snaps.RemoveAt(0);
                        if (prog > -9000f) p.progress = prog;
                        if ((flags & 1) != 0) p.finished = true;
                        break;
                    }
                    case MsgHello:
                    {
                        // The host replies only to the sender, with the same bytes a launch
                        // broadcast would carry.
                        if (!IsHost || Current == null) break;
                        var s = Current;
                        var d = Pack(w => WriteSetup(w, s));
                        SendTo(from, d, d.Length, true);
                        break;
                    }
                    case MsgSetup:
                    {
                        if (!fromHost) break;
                        var s = ReadSetup(r);
                        Apply(s);
                        Plugin.Instance.Toast(HostName + " lance : " + Current.PlaceName + (Current.mode == 1 ? " — course « " + Current.circuit.name + " »" : " — balade libre"), 4f);
                        break;
                    }
                    case MsgReady:
                    {
                        if (!IsHost || Current == null) break;
                        // Ready marks from an older session are ignored.
                        if (r.ReadInt32() == Current.session) { readyIds.Add(from.m_SteamID); p.ready = true; }
                        break;
                    }
                    case MsgGo:
                    {
                        if (!fromHost || Current == null) break;
                        int session = r.ReadInt32();
                        int go = r.ReadInt32();
                        float countdown = r.ReadSingle();
                        // An order for another session is ignored, for example one that arrives
                        // before this client has received the newer setup.
                        if (session == Current.session) ApplyGo(go, countdown);
                        break;
                    }
                    case MsgFinish:
                    {
                        int session = r.ReadInt32();
                        float t = r.ReadSingle();
                        // Finish reports are accepted from any member, but only for the current
                        // session.
                        if (Current != null && session == Current.session) { p.finished = true; p.finishTime = t; }
                        break;
                    }
                    case MsgToMenu:
                        if (fromHost) { Plugin.Instance.Toast(HostName + " ramène le salon au menu.", 3f); BackToMenu(); }
                        break;
                }
            }
        }

        /// <summary>Bateaux des autres : coque affichée à l'endroit calculé à l'instant, interpolée dans le passé.</summary>
        static void UpdateRemoteBoats()
        {
            Boat me = CourseBuilder.PlayerBoat;
            // Remote boats appear only once this client has arrived and has its own boat, because
            // their models are cloned from it.
            bool show = arrived && me != null;
            if (show && root == null) root = new GameObject("WAKE_Joueurs");
            var origin = CourseBuilder.OriginOffset;
            float now = Time.realtimeSinceStartup;
            foreach (var p in Players.Values)
            {
                // A player is shown when in the same session, with at least one snapshot and heard
                // from within 6 seconds. Otherwise the model is hidden, not destroyed.
                bool here = show && p.session == (Current != null ? Current.session : -2) && p.snaps.Count > 0 && (now - p.lastHeard) < 6f;
                if (!here && p.go != null && p.go.activeSelf) p.go.SetActive(false);
                if (!here) continue;

                // While spawning keeps failing, go stays null and the spawn is retried each frame.
                if (p.go == null) Spawn(p, me);
                if (p.go == null) continue;
                if (!p.go.activeSelf) p.go.SetActive(true);

                // Render time on the sender's clock: local now minus the offset, held 120 ms back
                // so that two snapshots usually surround it.
                float target = now - p.clockOffset - 0.12f;   // 120 ms de retard
                Snap a = p.snaps[0], b = p.snaps[0];
                // Searches from newest to oldest for the latest snapshot at or before target; a is
                // that snapshot and b the one after it. Example: snapshots at 5.000 and 5.066 with
                // target 5.033 give k = 0.5, halfway between them.
                for (int i = p.snaps.Count - 1; i >= 0; i--)
                {
                    if (p.snaps[i].t <= target)
                    {
                        a = p.snaps[i];
                        b = (i + 1 < p.snaps.Count) ? p.snaps[i + 1] : p.snaps[i];
                        break;
                    }
                }
                Vector3 pos; Quaternion rot;
                if (b.t > a.t)
                {
                    float k = Mathf.Clamp01((target - a.t) / (b.t - a.t));
                    pos = Vector3.Lerp(a.p, b.p, k);
                    rot = Quaternion.Slerp(a.q, b.q, k);
                }
                else
                {
                    // En avance sur les données : petite extrapolation à partir de la vitesse.
                    float extra = Mathf.Clamp(target - a.t, 0f, 0.25f);
                    // When target is past the newest snapshot, the velocity between the two newest
                    // snapshots carries the boat forward by at most 0.25 s. When target precedes
                    // every snapshot, extra clamps to 0 and the boat shows the oldest snapshot.
                    var dir = Vector3.zero;
                    if (p.snaps.Count >= 2)
                    {
                        Snap prev = p.snaps[p.snaps.Count - 2];
                        float dt = a.t - prev.t;
                        if (dt > 0.001f) dir = (a.p - prev.p) / dt;
                    }
                    pos = a.p + dir * extra;
                    rot = a.q;
                }
                // Positions travel relative to OriginOffset, so adding the local offset maps them
                // into this client's world.
                var abs = pos + origin;
                // A kinematic body is moved through MovePosition and MoveRotation, so its
                // interpolation setting applies; without one the transform is set directly.
                if (p.rb != null) { p.rb.MovePosition(abs); p.rb.MoveRotation(rot); }
                else { p.go.transform.position = abs; p.go.transform.rotation = rot; }
            }
        }

        static void Spawn(NetPlayer p, Boat me)
        {
            try
            {
                // The model is built from the local player's own boat, so every remote hull shares
                // its shape and bounds, tinted in the player's colour.
                var go = Race.BuildModel(me.gameObjectBoat);
                var b = Race.ModelBounds;
                go.name = "Joueur_" + p.name;
                go.transform.SetParent(root.transform, false);
                Race.Tint(go, p.Col);
                // Coque rigide si le réglage le demande : les bateaux d'un salon ne se passent pas au travers.
                if (Settings.NetCollisions.Value)
                {
                    // A collider sized to the model bounds is added only when collisions are
                    // enabled. The kinematic rigidbody lets the local boat hit it while the hull
                    // still follows received positions.
                    var box = go.AddComponent<BoxCollider>();
                    box.center = b.center;
                    box.size = b.size;
                    p.rb = go.AddComponent<Rigidbody>();
                    p.rb.isKinematic = true;      // on suit la position reçue, pas la physique
                    p.rb.interpolation = RigidbodyInterpolation.Interpolate;
                }
                Race.AddWake(go, b);
                p.go = go;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bateau de " + p.name + " : " + e.Message); }
        }

        /// <summary>Changement de scène : les objets des bateaux ont disparu avec l'ancienne scène.</summary>
        public static void OnSceneChanged()
        {
            // Only references are cleared, since the objects went away with the old scene.
            // Resetting readySent makes the player announce readiness again after arriving in the
            // new scene.
            root = null;
            foreach (var p in Players.Values) { p.go = null; p.rb = null; }
            readySent = false;
            arrived = false;
            frozen = false;
        }

        /// <summary>Joueurs présents dans la session en cours.</summary>
        public static IEnumerable<NetPlayer> InSession()
        {
            // Membership is judged by the session last seen in each player's state packets.
            if (Current == null) yield break;
            foreach (var p in Players.Values)
                if (p.session == Current.session) yield return p;
        }

        // --- Rendu : pastille du nom au-dessus de chaque bateau ---
        public static void DrawTags(GUIStyle tag)
        {
            var cam = Camera.main;
            if (cam == null) return;
            foreach (var p in Players.Values)
            {
                if (p.go == null || !p.go.activeSelf) continue;
                // The label anchor sits 1.4 units above the model's top. Points behind the camera
                // (z <= 0) or more than 600 units away are skipped.
                var h = cam.WorldToScreenPoint(p.go.transform.position + Vector3.up * (Race.ModelBounds.max.y + 1.4f));
                if (h.z <= 0f || h.z > 600f) continue;
                // GUI coordinates count from the top of the screen and screen points from the
                // bottom, hence Screen.height - h.y. The 140 by 22 box is centred horizontally and
                // raised 24 pixels.
                var r = new Rect(h.x - 70f, Screen.height - h.y - 24f, 140f, 22f);
                Theme.Fill(r, new Color(0f, 0f, 0f, 0.55f));
                // A 4-pixel strip in the player's colour along the left edge.
                Theme.Fill(new Rect(r.x, r.y, 4f, r.height), p.Col);
                GUI.Label(r, p.name, tag);
            }
        }

        public static int Ping(NetPlayer p)
        {
            // Returns 0 once a clock offset exists for the player, and -1 before the first
            // current-session state packet arrives.
            return p.hasOffset ? 0 : -1;
        }
    }

    /// <summary>Une position reçue d'un autre joueur, datée à son horloge.</summary>
    public struct Snap
    {
        /// <summary>
        /// The sender's realtimeSinceStartup at send time, mapped to the receiver's clock through
        /// clockOffset.
        /// </summary>
        public float t;
        /// <summary>
        /// Position in shared coordinates, with the sender's OriginOffset removed.
        /// </summary>
        public Vector3 p;
        public Quaternion q;
        /// <summary>
        /// Magnitude of the sender's velocity.
        /// </summary>
        public float speed;
    }

    /// <summary>Un autre membre du salon, et son bateau quand il roule avec nous.</summary>
    public class NetPlayer
    {
        public ulong id;
        public string name = "";
        /// <summary>
        /// Index into Net.Colors as published in member data; Col clamps it.
        /// </summary>
        public int color;
        /// <summary>
        /// Session from this player's latest state packet. It decides whether their boat is shown
        /// and whether they count in InSession.
        /// </summary>
        public int session;
        public GameObject go;
        /// <summary>
        /// Set only when collisions are enabled, and always kinematic.
        /// </summary>
        public Rigidbody rb;
        /// <summary>
        /// Snapshots ordered by t, at most 30.
        /// </summary>
        public readonly List<Snap> snaps = new List<Snap>();
        /// <summary>
        /// lastHeard is the local time of the last packet of any kind; clockOffset is valid only
        /// while hasOffset is true.
        /// </summary>
        public float lastHeard, clockOffset;
        public bool hasOffset, ready, finished;
        /// <summary>
        /// -1 and -9999 mean not finished and no progress.
        /// </summary>
        public float finishTime = -1f, progress = -9999f;
        public Color Col { get { return Net.Colors[Mathf.Clamp(color, 0, Net.Colors.Length - 1)]; } }
    }

    /// <summary>Ce que l'hôte lance pour tout le salon : lieu, mode (0 balade, 1 course), circuit et tours.</summary>
    public class NetSetup
    {
        /// <summary>
        /// mode is 0 for free ride and 1 for a race; laps are clamped to 1..50 when the host
        /// launches.
        /// </summary>
        public int session, mode, laps;
        public string lake;
        public WorldPlace place;
        public CircuitData circuit;

        /// <summary>
        /// A generated place is identified by its own Id. Otherwise the lake name maps to one of
        /// two lake scenes, and any name other than GlenCanyon counts as LotusLake.
        /// </summary>
        public string SceneId
        {
            get { return place != null ? place.Id : MainMenu.LakeScene(lake == ActiveScene.GlenCanyon.ToString() ? ActiveScene.GlenCanyon : ActiveScene.LotusLake); }
        }
        public string PlaceName
        {
            // Falls back to the lake's display name when there is no generated place.
            get { return place != null ? place.name : Theme.LakeName(SceneId); }
        }
    }
}
