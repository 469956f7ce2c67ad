using System;
using System.Collections.Generic;
using Steamworks;

namespace CrawlOnline.Net {
// Steam P2P transport. Steam does the reliability, ordering and fragmentation itself, so all this
// adds is two channels: unreliable sends go out on one and reliable sends on the other, which is
// how the receiving side knows which kind a packet was. Peer ids are Steam ids.
public sealed class SteamTransport : ITransport {
	public SteamTransport() {
		m_sessionRequest = Callback<P2PSessionRequest_t>.Create(OnSessionRequest);
	}

	const int ChannelUnreliable = 0;
	const int ChannelReliable = 1;

	// Decides which Steam users may open a session with us; anyone else's packets stay unread.
	public Func<ulong, bool> AcceptFilter;

	public string Name { get { return "Steam"; } }
	public int MaxUnreliableSize { get { return 1200; } }

	readonly Callback<P2PSessionRequest_t> m_sessionRequest;
	readonly HashSet<ulong> m_peers = new HashSet<ulong>();
	byte[] m_recv = new byte[64 * 1024];
	bool m_closed;

	// Steam shuts down with the game, possibly before the session's own shutdown runs.
	bool Up { get { return !m_closed && SteamLobby.SteamReady; } }

	void OnSessionRequest(P2PSessionRequest_t request) {
		ulong id = request.m_steamIDRemote.m_SteamID;
		if (!Up || AcceptFilter == null || !AcceptFilter(id)) {
			Plugin.Log.LogInfo("[Steam] ignored P2P session request from " + id);
			return;
		}
		SteamNetworking.AcceptP2PSessionWithUser(request.m_steamIDRemote);
		m_peers.Add(id);
	}

	public void Poll(PacketHandler onReceive) {
		if (!Up) return;
		// Reliable first, so descriptors are in before the snapshots that use them.
		for (int channel = ChannelReliable; channel >= ChannelUnreliable; channel--) {
			uint size;
			while (Up && SteamNetworking.IsP2PPacketAvailable(out size, channel)) {
				if (size > m_recv.Length) m_recv = new byte[System.Math.Max(size, (uint)m_recv.Length * 2)];
				uint n;
				CSteamID from;
				if (!SteamNetworking.ReadP2PPacket(m_recv, (uint)m_recv.Length, out n, out from, channel)) break;
				m_peers.Add(from.m_SteamID);
				try { onReceive(from.m_SteamID, m_recv, 0, (int)n, channel == ChannelReliable); }
				catch (Exception e) { Plugin.Log.LogError("[Steam] packet handling failed: " + e); }
			}
		}
	}

	public bool Send(ulong peerId, byte[] data, int length, bool reliable) {
		if (!Up) return false;
		// Sending to a user also accepts their session, so the host's answers reach a guest without
		// a session request on the guest's side.
		m_peers.Add(peerId);
		return SteamNetworking.SendP2PPacket(new CSteamID(peerId), data, (uint)length,
			reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliable,
			reliable ? ChannelReliable : ChannelUnreliable);
	}

	public void ClosePeer(ulong peerId) {
		if (!m_peers.Remove(peerId) || !Up) return;
		SteamNetworking.CloseP2PSessionWithUser(new CSteamID(peerId));
	}

	public void Shutdown() {
		if (m_closed) return;
		m_closed = true;
		m_sessionRequest.Dispose();
		if (SteamLobby.SteamReady)
			foreach (ulong peer in m_peers) SteamNetworking.CloseP2PSessionWithUser(new CSteamID(peer));
		m_peers.Clear();
	}

	public LinkInfo GetLinkInfo(ulong peerId) {
		P2PSessionState_t state;
		if (!Up || !SteamNetworking.GetP2PSessionState(new CSteamID(peerId), out state)) return new LinkInfo();
		return new LinkInfo { Relay = state.m_bUsingRelay != 0, QueuedBytes = state.m_nBytesQueuedForSend, QueuedPackets = state.m_nPacketsQueuedForSend };
	}

	public string DescribePeer(ulong peerId) { return "Steam " + peerId; }
}
}
