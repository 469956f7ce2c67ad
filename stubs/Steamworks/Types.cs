// Stand-in for Steam's client API (Steamworks): the ids, enums and callback structs the plug-in uses.
namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong call) { m_SteamAPICall = call; }
    }

    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }

    /// <summary>
    /// Only the OK result is defined here; the real Steamworks EResult has many more result codes.
    /// </summary>
    public enum EResult { k_EResultOK = 1 }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseFull = 4,
    }

    public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendReliable = 2 }

    public enum EFriendFlags { k_EFriendFlagImmediate = 0x04 }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    public struct P2PSessionState_t
    {
        public byte m_bUsingRelay;
        public int m_nBytesQueuedForSend;
        public int m_nPacketsQueuedForSend;
    }
}
