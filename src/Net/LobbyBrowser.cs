using System.Collections.Generic;
using Steamworks;

namespace CrawlOnline.Net {
// The server list: Steam's public lobbies that carry this mod's data. Generation counts finished
// searches, so a caller that noted it before Refresh sees the results once it has moved on.
public static class LobbyBrowser {
	// Steam answers a list request within a second or two; past this the search is given up.
	const float Timeout = 10f;

	public static bool Searching { get; private set; }
	public static int Generation { get; private set; }
	public static string Error { get; private set; }
	public static List<LobbyEntry> Results { get { return s_results; } }

	static List<LobbyEntry> s_results = new List<LobbyEntry>();
	static CallResult<LobbyMatchList_t> s_request;
	static float s_started;

	// Starts a search unless one is running. Error is set at once when Steam is not available.
	public static void Refresh() {
		if (!SteamLobby.SteamReady) {
			Error = "Steam is not available";
			s_results.Clear();
			return;
		}
		if (Searching) return;
		Error = null;
		Searching = true;
		s_started = UnityEngine.Time.realtimeSinceStartup;
		if (s_request == null) s_request = CallResult<LobbyMatchList_t>.Create(OnList);
		s_request.Set(SteamMatchmaking.RequestLobbyList());
	}

	public static void Tick() {
		if (!Searching || UnityEngine.Time.realtimeSinceStartup - s_started < Timeout) return;
		Searching = false;
		Error = "Steam did not answer the search";
		Generation++;
	}

	static void OnList(LobbyMatchList_t list, bool ioFailure) {
		if (!Searching) return;
		Searching = false;
		Generation++;
		if (ioFailure) { Error = "The search failed"; return; }
		List<LobbyEntry> results = new List<LobbyEntry>();
		for (int i = 0; i < (int)list.m_nLobbiesMatching; i++) {
			CSteamID id = SteamMatchmaking.GetLobbyByIndex(i);
			string version = SteamMatchmaking.GetLobbyData(id, SteamLobby.KeyVersion);
			// Lobbies without a version are not this mod's (or not set up yet).
			if (version.Length == 0) continue;
			ulong owner;
			ulong.TryParse(SteamMatchmaking.GetLobbyData(id, SteamLobby.KeyOwner), out owner);
			int players, max;
			int.TryParse(SteamMatchmaking.GetLobbyData(id, SteamLobby.KeyPlayers), out players);
			int.TryParse(SteamMatchmaking.GetLobbyData(id, SteamLobby.KeyMax), out max);
			results.Add(new LobbyEntry {
				Id = id.m_SteamID,
				Name = SteamMatchmaking.GetLobbyData(id, SteamLobby.KeyName),
				Players = players,
				Max = max,
				State = SteamMatchmaking.GetLobbyData(id, SteamLobby.KeyState),
				Version = version,
				Friend = owner != 0 && SteamFriends.HasFriend(new CSteamID(owner), EFriendFlags.k_EFriendFlagImmediate),
			});
		}
		s_results = results;
	}
}

public sealed class LobbyEntry {
	public ulong Id;
	public string Name;
	public int Players;
	public int Max;
	public string State;
	public string Version;
	public bool Friend;

	public bool Compatible { get { return Version == Plugin.Version; } }
	// A lobby that has not said its limit yet is not full.
	public bool Full { get { return Max > 0 && Players >= Max; } }
	public bool CanJoin { get { return Compatible && !Full; } }
}
}
