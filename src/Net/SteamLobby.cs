using System;
using Steamworks;

namespace CrawlOnline.Net {
// One Steam lobby: the host creates it and keeps its data current for the server list, a guest
// joins it to learn whom to connect to. The statics cover what is not tied to a lobby: whether
// Steam is up, invites, and "+connect_lobby" on the command line.
public sealed class SteamLobby {
	// Lobby data keys; LobbyBrowser reads what UpdateHostData and Create write.
	internal const string KeyName = "name";
	internal const string KeyOwner = "owner";
	internal const string KeyPlayers = "players";
	internal const string KeyMax = "max";
	internal const string KeyState = "state";
	internal const string KeyVersion = "version";

	public static bool SteamReady { get { return SteamManager.Initialized; } }

	// Raised with the lobby id when the user accepts an invite or joins a friend through Steam.
	public static event Action<ulong> OnJoinRequested;

	static Callback<GameLobbyJoinRequested_t> s_joinRequested;

	public static void InitGlobalCallbacks() {
		if (s_joinRequested != null) return;
		s_joinRequested = Callback<GameLobbyJoinRequested_t>.Create(delegate(GameLobbyJoinRequested_t r) {
			Plugin.Log.LogInfo("[Steam] join request for lobby " + r.m_steamIDLobby.m_SteamID + " from " + r.m_steamIDFriend.m_SteamID);
			Action<ulong> handler = OnJoinRequested;
			if (handler != null) handler(r.m_steamIDLobby.m_SteamID);
		});
	}

	public static ulong LobbyFromCommandLine() {
		string[] args = Environment.GetCommandLineArgs();
		ulong id;
		for (int i = 0; i + 1 < args.Length; i++)
			if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out id)) return id;
		return 0;
	}

	public static string TypeName(ELobbyType type) {
		if (type == ELobbyType.k_ELobbyTypeFriendsOnly) return "Friends only";
		if (type == ELobbyType.k_ELobbyTypePrivate) return "Invite only";
		return "Public";
	}

	public bool InLobby { get; private set; }
	public CSteamID LobbyId { get; private set; }
	public string Name { get; private set; }
	public ELobbyType Type { get; private set; }

	CallResult<LobbyCreated_t> m_created;
	CallResult<LobbyEnter_t> m_entered;
	// Set by Leave; a lobby that is created or entered after that is left at once.
	bool m_left;

	public void Create(int maxMembers, ELobbyType type, string name, Action<bool, string> done) {
		Name = name;
		Type = type;
		m_created = CallResult<LobbyCreated_t>.Create(delegate(LobbyCreated_t r, bool ioFailure) {
			if (ioFailure || r.m_eResult != EResult.k_EResultOK) {
				if (!m_left) done(false, "Could not create the Steam lobby (" + (ioFailure ? "no answer from Steam" : r.m_eResult.ToString()) + ")");
				return;
			}
			LobbyId = new CSteamID(r.m_ulSteamIDLobby);
			if (m_left) { SteamMatchmaking.LeaveLobby(LobbyId); return; }
			InLobby = true;
			SteamMatchmaking.SetLobbyData(LobbyId, KeyName, Name);
			SteamMatchmaking.SetLobbyData(LobbyId, KeyOwner, SteamMatchmaking.GetLobbyOwner(LobbyId).m_SteamID.ToString());
			SteamMatchmaking.SetLobbyData(LobbyId, KeyVersion, Plugin.Version);
			done(true, null);
		});
		m_created.Set(SteamMatchmaking.CreateLobby(type, maxMembers));
	}

	public void Join(ulong lobbyId, Action<bool, ulong, string> done) {
		LobbyId = new CSteamID(lobbyId);
		m_entered = CallResult<LobbyEnter_t>.Create(delegate(LobbyEnter_t r, bool ioFailure) {
			bool entered = !ioFailure && r.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
			if (m_left) { if (entered) SteamMatchmaking.LeaveLobby(LobbyId); return; }
			if (!entered) {
				string why = ioFailure ? "no answer from Steam"
					: r.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist ? "it no longer exists"
					: r.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseFull ? "it is full"
					: "response " + r.m_EChatRoomEnterResponse;
				done(false, 0, "Could not join the Steam lobby: " + why);
				return;
			}
			InLobby = true;
			Name = SteamMatchmaking.GetLobbyData(LobbyId, KeyName);
			done(true, SteamMatchmaking.GetLobbyOwner(LobbyId).m_SteamID, null);
		});
		m_entered.Set(SteamMatchmaking.JoinLobby(LobbyId));
	}

	public void Leave() {
		m_left = true;
		if (!InLobby) return;
		InLobby = false;
		// After Steam shut down (the game quitting) there is no lobby left to leave.
		if (SteamReady) SteamMatchmaking.LeaveLobby(LobbyId);
	}

	// Steam's invite dialog for this lobby.
	public void Invite() {
		if (InLobby) SteamFriends.ActivateGameOverlayInviteDialog(LobbyId);
	}

	public void SetType(ELobbyType type) {
		Type = type;
		if (InLobby) SteamMatchmaking.SetLobbyType(LobbyId, type);
	}

	public void UpdateHostData(int players, int max, string state) {
		if (!InLobby) return;
		SteamMatchmaking.SetLobbyData(LobbyId, KeyPlayers, players.ToString());
		SteamMatchmaking.SetLobbyData(LobbyId, KeyMax, max.ToString());
		SteamMatchmaking.SetLobbyData(LobbyId, KeyState, state);
	}
}
}
