// Stand-in for Steam's client API (Steamworks): the SteamAPI, SteamFriends, SteamMatchmaking and
// SteamNetworking calls the plug-in makes, over the shared state in Hub.cs. Before SteamAPI.Init
// succeeds every call but Init and RunCallbacks throws, as the real wrapper does.
using System;

namespace Steamworks
{
    /// <summary>
    /// Every call except Init and RunCallbacks first passes Hub.Check, and then reads or changes
    /// Hub's shared state. Lobby edits go through Hub.ChangeLobby, so membership and owner rules
    /// run under the folder lock. Asynchronous calls answer through Hub.PostResult, so the answer
    /// arrives on the next RunCallbacks.
    /// </summary>
    public static class SteamAPI
    {
        public static bool Init() { return Hub.Init(); }
        public static void RunCallbacks() { Hub.RunCallbacks(); }
        public static void Shutdown() { Hub.Shutdown(); }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            Hub.Check();
            return Hub.MyName;
        }

        // Every other signed-in user counts as a friend.
        public static bool HasFriend(CSteamID steamIDFriend, EFriendFlags iFriendFlags)
        {
            Hub.Check();
            // iFriendFlags is ignored here, unlike Steam, which checks the friend against those
            // flags.
            return steamIDFriend.m_SteamID != Hub.Me && Hub.ReadUser(steamIDFriend.m_SteamID) != null;
        }

        // There is no overlay: opening it is only logged.
        public static void ActivateGameOverlay(string pchDialog)
        {
            Hub.Check();
            Console.WriteLine("[Steam stand-in] overlay opened: " + pchDialog);
        }

        // The dialog invites every other signed-in user.
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            Hub.Check();
            Hub.Invite(steamIDLobby.m_SteamID);
        }
    }

    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            Hub.Check();
            Hub.Lobby lobby = new Hub.Lobby { Owner = Hub.Me, Type = eLobbyType, Limit = cMaxMembers };
            lobby.Members.Add(Hub.Me);
            Hub.Locked(delegate
            {
                lobby.Id = Hub.NewLobbyId();
                Hub.WriteLobby(lobby);
            });
            // Only LobbyCreated_t is posted, while Steam also sends LobbyEnter_t for the creator.
            return Hub.PostResult(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.Id });
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            Hub.Check();
            EChatRoomEnterResponse response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            bool found = Hub.ChangeLobby(steamIDLobby.m_SteamID, delegate(Hub.Lobby lobby)
            {
                if (lobby.Members.Contains(Hub.Me)) return false;
                if (lobby.Members.Count >= lobby.Limit) { response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull; return false; }
                lobby.Members.Add(Hub.Me);
                return true;
            });
            if (!found) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            return Hub.PostResult(new LobbyEnter_t { m_EChatRoomEnterResponse = (uint)response });
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            Hub.Check();
            Hub.ChangeLobby(steamIDLobby.m_SteamID, delegate(Hub.Lobby lobby)
            {
                if (!lobby.Members.Contains(Hub.Me)) return false;
                Hub.RemoveMember(lobby, Hub.Me);
                return true;
            });
        }

        // Only the owner may change a lobby's data and type.
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            Hub.Check();
            bool ok = false;
            // No LobbyDataUpdate_t is posted here, though Steam sends it to the members when lobby
            // data changes.
            Hub.ChangeLobby(steamIDLobby.m_SteamID, delegate(Hub.Lobby lobby)
            {
                ok = lobby.Owner == Hub.Me;
                if (ok) lobby.Data[pchKey] = pchValue ?? "";
                return ok;
            });
            return ok;
        }

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
        {
            Hub.Check();
            bool ok = false;
            Hub.ChangeLobby(steamIDLobby.m_SteamID, delegate(Hub.Lobby lobby)
            {
                ok = lobby.Owner == Hub.Me;
                if (ok) lobby.Type = eLobbyType;
                return ok;
            });
            return ok;
        }

        // "" for a key the lobby lacks or a lobby that is gone.
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            Hub.Check();
            Hub.Lobby lobby = Hub.ReadLobby(steamIDLobby.m_SteamID);
            string value;
            return lobby != null && lobby.Data.TryGetValue(pchKey, out value) ? value : "";
        }

        // Known to the lobby's members only; others get the nil id (0).
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            Hub.Check();
            Hub.Lobby lobby = Hub.ReadLobby(steamIDLobby.m_SteamID);
            return new CSteamID(lobby != null && lobby.Members.Contains(Hub.Me) ? lobby.Owner : 0);
        }

        // The public lobbies, answered as LobbyMatchList_t; GetLobbyByIndex reads the matches.
        public static SteamAPICall_t RequestLobbyList()
        {
            Hub.Check();
            Hub.s_lobbyList.Clear();
            foreach (ulong id in Hub.LobbyIds())
            {
                Hub.Lobby lobby = Hub.ReadLobby(id);
                if (lobby != null && lobby.Type == ELobbyType.k_ELobbyTypePublic) Hub.s_lobbyList.Add(id);
            }
            return Hub.PostResult(new LobbyMatchList_t { m_nLobbiesMatching = (uint)Hub.s_lobbyList.Count });
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            Hub.Check();
            return new CSteamID(iLobby >= 0 && iLobby < Hub.s_lobbyList.Count ? Hub.s_lobbyList[iLobby] : 0);
        }
    }

    public static class SteamNetworking
    {
        // Up to 1200 bytes unreliable, 1 MB reliable. False when the user is not signed in.
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            Hub.Check();
            if (cubData > (eP2PSendType == EP2PSend.k_EP2PSendReliable ? Hub.MaxReliable : Hub.MaxUnreliable)) return false;
            return Hub.Send(steamIDRemote.m_SteamID, pubData, (int)cubData, nChannel);
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            Hub.Check();
            int i = Hub.FindPacket(nChannel);
            pcubMsgSize = i < 0 ? 0 : (uint)Hub.s_held[i].Data.Length;
            return i >= 0;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            Hub.Check();
            int i = Hub.FindPacket(nChannel);
            pcubMsgSize = 0;
            psteamIDRemote = new CSteamID(0);
            if (i < 0 || Hub.s_held[i].Data.Length > cubDest) return false;
            Hub.Message m = Hub.s_held[i];
            Hub.s_held.RemoveAt(i);
            Buffer.BlockCopy(m.Data, 0, pubDest, 0, m.Data.Length);
            pcubMsgSize = (uint)m.Data.Length;
            psteamIDRemote = new CSteamID(m.From);
            return true;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
        {
            Hub.Check();
            Hub.Session session;
            if (!Hub.s_sessions.TryGetValue(steamIDRemote.m_SteamID, out session)) return false;
            session.Accepted = true;
            return true;
        }

        // Forgets the session and what it still held; the user's next packet asks again.
        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
        {
            Hub.Check();
            Hub.TakeArrivals();
            ulong id = steamIDRemote.m_SteamID;
            Hub.s_held.RemoveAll(delegate(Hub.Message m) { return m.From == id; });
            return Hub.s_sessions.Remove(id);
        }

        // Packets leave at once over loopback: nothing is ever queued or relayed.
        public static bool GetP2PSessionState(CSteamID steamIDRemote, out P2PSessionState_t pConnectionState)
        {
            Hub.Check();
            // m_bConnectionActive, m_bConnecting and the remote address stay 0 here, though Steam
            // fills them in.
            pConnectionState = new P2PSessionState_t { m_bUsingRelay = 0, m_nBytesQueuedForSend = 0, m_nPacketsQueuedForSend = 0 };
            return Hub.s_sessions.ContainsKey(steamIDRemote.m_SteamID);
        }
    }
}
