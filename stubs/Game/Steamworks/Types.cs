// Stand-in for Steamworks.NET's value types, callback structs, enums and callback registration
// (Callback<T>, CallResult<T>): just the ones the plug-in uses; SteamAPI.RunCallbacks dispatches them.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        /// <summary>
        /// Any non-zero id counts as valid in this stub, while Steamworks.NET's IsValid also checks
        /// the account type and universe packed into the id.
        /// </summary>
        public bool IsValid() { return m_SteamID != 0; }
        public bool Equals(CSteamID o) { return m_SteamID == o.m_SteamID; }
        public override bool Equals(object o) { return o is CSteamID && Equals((CSteamID)o); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
        public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
        public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
    }

    public struct AppId_t
    {
        public uint m_AppId;
        public AppId_t(uint id) { m_AppId = id; }
    }

    public struct CGameID
    {
        public ulong m_GameID;
        public CGameID(AppId_t app) { m_GameID = app.m_AppId; }
        public AppId_t AppID() { return new AppId_t((uint)(m_GameID & 0xFFFFFF)); }   // the low 24 bits
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong h) { m_SteamAPICall = h; }
    }

    public struct FriendGameInfo_t { public CGameID m_gameID; public CSteamID m_steamIDLobby; }
    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby, m_ulSteamIDUserChanged; public uint m_rgfChatMemberStateChange; }
    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby, m_ulSteamIDMember; }
    public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby, m_steamIDFriend; }
    public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }

    public enum EResult { k_EResultOK = 1 }
    public enum ELobbyType { k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }
    public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }
    public enum ELobbyDistanceFilter { k_ELobbyDistanceFilterWorldwide = 3 }
    public enum EP2PSend { k_EP2PSendUnreliableNoDelay = 1, k_EP2PSendReliable = 2 }
    public enum EFriendFlags { k_EFriendFlagImmediate = 4 }
    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4 }
    [Flags] public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2 }

    // A callback stays registered for the whole run (the plug-in keeps them in static fields).
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);
        static readonly List<DispatchDelegate> all = new List<DispatchDelegate>();
        /// <summary>
        /// Registration here is permanent: the handler joins a static list and the returned object
        /// has no Dispose or Unregister, unlike Steamworks.NET.
        /// </summary>
        public static Callback<T> Create(DispatchDelegate func) { all.Add(func); return new Callback<T>(); }
        internal static void Raise(T v) { foreach (var f in all.ToArray()) f(v); }
    }

    // A call result answers the one call it was last Set to.
    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        static readonly List<CallResult<T>> waiting = new List<CallResult<T>>();
        APIDispatchDelegate func;
        ulong call;
        public static CallResult<T> Create(APIDispatchDelegate func) { return new CallResult<T> { func = func }; }
        public void Set(SteamAPICall_t h) { call = h.m_SteamAPICall; if (!waiting.Contains(this)) waiting.Add(this); }
        /// <summary>
        /// Handlers here always get bIOFailure false, whereas Steamworks.NET passes true when the
        /// call failed on I/O.
        /// </summary>
        internal static void Complete(ulong h, T v)
        {
            foreach (var r in waiting.ToArray())
                if (r.call == h) { waiting.Remove(r); r.func(v, false); }
        }
    }
}
