/*
 * Provides ITransport over one non-blocking IPv4 UDP socket. A host (null hostAddress) creates a
 * peer for each new sender endpoint. A client pre-registers the host as peer 1 and ignores
 * datagrams from anywhere else. Send prefixes every datagram with a type byte; reliable messages
 * are split into fragments with 16-bit sequences and kept in Unacked until an ack covers them.
 * Poll must be called regularly: it releases simulated delayed datagrams, drains the socket into
 * HandlePacket, retransmits on an RTT-based timeout and sends at most one coalesced ack per peer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace CrawlOnline.Net {
// Zero-dependency UDP transport with two logical channels:
//
// * **Unreliable**: we just send the datagram. Lost datagrams are not retried.
// * **Reliable**: selective acknowledgements with 1100-byte fragmentation so the path MTU doesn't
//   matter. Any gap in the receive window holds back delivery until repaired, preserving ordering.
public sealed class UdpTransport : ITransport {
	/// <summary>
	/// A bindPort of 0 lets the OS choose the port, which LocalPort then reports.
	/// </summary>
	public UdpTransport(int bindPort, string hostAddress, int hostPort) {
		m_isHost = hostAddress == null;
		m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		m_socket.Blocking = false;
		try {
			// Windows: don't surface ICMP port-unreachable as WSAECONNRESET on the socket.
			m_socket.IOControl(unchecked((int)0x9800000c), new byte[4], null);
		} catch { }
		m_socket.ReceiveBufferSize = 1 << 20;
		m_socket.SendBufferSize = 1 << 20;
		m_socket.Bind(new IPEndPoint(IPAddress.Any, bindPort));
		LocalPort = ((IPEndPoint)m_socket.LocalEndPoint).Port;
		if (!m_isHost) {
			try {
				IPAddress address;
				// Name lookups keep only the first IPv4 address, because the socket is
				// InterNetwork only.
				if (!IPAddress.TryParse(hostAddress, out address)) {
					IPAddress[] all = Dns.GetHostAddresses(hostAddress);
					address = null;
					foreach (IPAddress candidate in all)
						if (candidate.AddressFamily == AddressFamily.InterNetwork) { address = candidate; break; }
					if (address == null) throw new Exception("Cannot resolve " + hostAddress);
				}
				// m_nextPeerId starts at 1, so this first peer receives HostPeerId.
				GetOrAddPeer(new IPEndPoint(address, hostPort));
			} catch {
				// The bound socket is released here, since no caller ever sees this transport.
				m_socket.Close();
				throw;
			}
		}
	}

	public const ulong HostPeerId = 1;

	const byte PktUnreliable = 1;
	const byte PktReliable = 2;
	const byte PktAck = 3;
	const int FragmentSize = 1100;
	/// <summary>
	/// Reliable packets more than 1023 sequences ahead of NextRecvSeq are dropped unacknowledged;
	/// the sender retransmits them later.
	/// </summary>
	const int Window = 1024;
	const byte FragBegin = 1;
	const byte FragEnd = 2;

	public string Name { get { return "UDP"; } }
	/// <summary>
	/// Send only rejects unreliable payloads that cannot fit in the 2048-byte m_send buffer.
	/// </summary>
	public int MaxUnreliableSize { get { return 1200; } }
	public int LocalPort { get; private set; }

	readonly Socket m_socket;
	readonly bool m_isHost;
	bool m_closed;
	readonly byte[] m_recv = new byte[2048];
	readonly byte[] m_send = new byte[2048];

	readonly Dictionary<ulong, Peer> m_peers = new Dictionary<ulong, Peer>();
	readonly Dictionary<string, ulong> m_peerByEndpoint = new Dictionary<string, ulong>();
	ulong m_nextPeerId = 1;

	Peer GetOrAddPeer(EndPoint ep) {
		string key = ep.ToString();
		ulong id;
		if (m_peerByEndpoint.TryGetValue(key, out id)) return m_peers[id];
		Peer p = new Peer { Id = m_nextPeerId++, EndPoint = ep };
		m_peers[p.Id] = p;
		m_peerByEndpoint[key] = p.Id;
		return p;
	}

	// Simulated conditions, for exercising the repair path on loopback where loss never
	// happens. Not a substitute for a real impairment tool - there's no head-of-line coupling
	// between datagrams queued in the same `Poll()`, so reordering here is stronger than a real link.
	public static float SimLatencyMs, SimJitterMs, SimLossPercent;
	readonly List<Delayed> m_delayed = new List<Delayed>();
	readonly Random m_simRandom = new Random();

	public void Poll(PacketHandler onReceive) {
		if (m_closed) return;
		float now = UnityEngine.Time.realtimeSinceStartup;
		if (m_delayed.Count > 0) FlushDelayed(now);
		// At most 4096 receive attempts per Poll, so a steady flood cannot keep this loop running.
		// Skipped errors count toward the cap.
		for (int guard = 0; guard++ < 4096;) {
			int n;
			EndPoint from = new IPEndPoint(IPAddress.Any, 0);
			try {
				if (m_closed || m_socket.Available <= 0) break;
				n = m_socket.ReceiveFrom(m_recv, ref from);
			} catch (SocketException) { continue; }
			if (n <= 0) continue;
			Peer peer;
			if (!m_isHost) {
				Peer host;
				// Only the registered host endpoint is accepted, so GetOrAddPeer only ever returns
				// that existing peer here.
				if (!m_peers.TryGetValue(HostPeerId, out host) || host.EndPoint.ToString() != from.ToString()) continue;
				peer = GetOrAddPeer(from);
			} else peer = GetOrAddPeer(from);
			try { HandlePacket(peer, m_recv, n, now, onReceive); }
			catch (Exception e) { Plugin.Log.LogError("[UDP] packet handling failed: " + e); }
		}
		if (m_closed) return;
		foreach (Peer p in m_peers.Values) {
			// Rtt 0.1 s gives 0.18 s; Rtt 0.01 s gives 0.045 s, raised to 0.06 s; Rtt 1 s gives
			// 1.53 s, capped at 1 s.
			float timeout = UnityEngine.Mathf.Clamp(p.Rtt * 1.5f + 0.03f, 0.06f, 1f);
			foreach (Pending q in p.Unacked)
				if (now - q.LastSend >= timeout) {
					q.LastSend = now;
					q.Sends++;
					// Sends above 1 marks the packet as retransmitted, which excludes it from RTT
					// sampling.
					RawSend(p, q.Data, q.Length);
				}
			if (p.AckPending) SendAck(p);
		}
	}

	void HandlePacket(Peer p, byte[] buf, int n, float now, PacketHandler onReceive) {
		byte type = buf[0];
		if (type == PktUnreliable) {
			onReceive(p.Id, buf, 1, n - 1, false);
			return;
		}
		if (type == PktReliable) {
			// The reliable header is 4 bytes: type, sequence low byte, sequence high byte,
			// fragment flags.
			if (n < 4) return;
			ushort seq = (ushort)(buf[1] | buf[2] << 8);
			// The signed 16-bit difference survives wraparound: NextRecvSeq 65535 and seq 2 give
			// rel 3.
			int rel = (short)(seq - p.NextRecvSeq);
			// Duplicates and out-of-window packets still trigger an ack, so a sender whose ack was
			// lost stops retransmitting.
			p.AckPending = true;
			// rel < 0 means the packet was already delivered.
			if (rel < 0 || rel >= Window) return;
			if (rel > 0) {
				// Out-of-order - hold it until the gap before it is repaired.
				if (!p.OutOfOrder.ContainsKey(seq)) {
					byte[] copy = new byte[n];
					Buffer.BlockCopy(buf, 0, copy, 0, n);
					p.OutOfOrder[seq] = copy;
				}
				return;
			}
			DeliverFragment(p, buf, n, onReceive);
			p.NextRecvSeq++;
			byte[] held;
			// Each in-order delivery may close a gap, so held packets that are now next are
			// released in sequence.
			while (p.OutOfOrder.TryGetValue(p.NextRecvSeq, out held)) {
				p.OutOfOrder.Remove(p.NextRecvSeq);
				DeliverFragment(p, held, held.Length, onReceive);
				p.NextRecvSeq++;
			}
			return;
		}
		if (type == PktAck) {
			if (n < 7) return;
			ushort ackBase = (ushort)(buf[1] | buf[2] << 8);
			uint mask = (uint)(buf[3] | buf[4] << 8 | buf[5] << 16 | (uint)buf[6] << 24);
			LinkedListNode<Pending> node = p.Unacked.First;
			while (node != null) {
				LinkedListNode<Pending> next = node.Next;
				int rel = (short)(node.Value.Seq - ackBase);
				// Everything before ackBase is acknowledged cumulatively. Bit i-1 covers
				// ackBase+i. With ackBase 10 and mask 0b101, sequences below 10 and also 11 and 13
				// are removed, while 10 and 12 stay pending.
				if (rel < 0 || (rel > 0 && rel <= 32 && (mask & (1u << (rel - 1))) != 0)) {
					// Only first-send samples are used, since a retransmitted packet's ack cannot
					// be matched to a single send. The estimate moves 20% towards each sample.
					if (node.Value.Sends == 1) p.Rtt = UnityEngine.Mathf.Lerp(p.Rtt, now - node.Value.LastSend, 0.2f);
					p.Unacked.Remove(node);
				}
				node = next;
			}
		}
	}

	void DeliverFragment(Peer p, byte[] buf, int n, PacketHandler onReceive) {
		byte flags = buf[3];
		int len = n - 4;
		// A fragment marked FragBegin discards any partial assembly left by an earlier message.
		if ((flags & FragBegin) != 0) p.AssemblyLen = 0;
		if (p.AssemblyLen + len > p.Assembly.Length) {
			// Growth at least doubles the buffer, so repeated appends copy only logarithmically
			// often.
			byte[] grown = new byte[Math.Max(p.Assembly.Length * 2, p.AssemblyLen + len)];
			Buffer.BlockCopy(p.Assembly, 0, grown, 0, p.AssemblyLen);
			p.Assembly = grown;
		}
		Buffer.BlockCopy(buf, 4, p.Assembly, p.AssemblyLen, len);
		p.AssemblyLen += len;
		if ((flags & FragEnd) != 0) {
			int full = p.AssemblyLen;
			// Reset before the callback. The same Assembly array is overwritten by later
			// fragments, so onReceive must copy any data it keeps.
			p.AssemblyLen = 0;
			onReceive(p.Id, p.Assembly, 0, full, true);
		}
	}

	void SendAck(Peer p) {
		p.AckPending = false;
		uint mask = 0;
		for (int i = 1; i <= 32; i++)
			if (p.OutOfOrder.ContainsKey((ushort)(p.NextRecvSeq + i))) mask |= (uint)(1 << (i - 1));
		m_send[0] = PktAck;
		m_send[1] = (byte)p.NextRecvSeq;
		m_send[2] = (byte)(p.NextRecvSeq >> 8);
		m_send[3] = (byte)mask;
		m_send[4] = (byte)(mask >> 8);
		m_send[5] = (byte)(mask >> 16);
		m_send[6] = (byte)(mask >> 24);
		RawSend(p, m_send, 7);
	}

	void RawSend(Peer p, byte[] data, int len) {
		if (SimLatencyMs > 0 || SimJitterMs > 0 || SimLossPercent > 0) {
			if (SimLossPercent > 0 && m_simRandom.NextDouble() * 100 < SimLossPercent) return;
			byte[] copy = new byte[len];
			Buffer.BlockCopy(data, 0, copy, 0, len);
			// With 50 ms latency and 20 ms jitter, each datagram is delayed between 50 and 70 ms.
			float delay = (SimLatencyMs + (float)m_simRandom.NextDouble() * SimJitterMs) / 1000f;
			m_delayed.Add(new Delayed { Due = UnityEngine.Time.realtimeSinceStartup + delay, To = p.EndPoint, Data = copy });
			return;
		}
		try { m_socket.SendTo(data, 0, len, SocketFlags.None, p.EndPoint); } catch (SocketException) { /* ICMP churn; reliable data is resent */ }
	}

	void FlushDelayed(float now) {
		for (int i = 0; i < m_delayed.Count; i++) {
			Delayed d = m_delayed[i];
			if (d.Due > now) continue;
			try { m_socket.SendTo(d.Data, 0, d.Data.Length, SocketFlags.None, d.To); } catch (SocketException) { }
			// Stepping the index back keeps the loop from skipping the element that shifted into
			// slot i.
			m_delayed.RemoveAt(i--);
		}
	}

	public bool Send(ulong peerId, byte[] data, int length, bool reliable) {
		if (m_closed) return false;
		Peer p;
		if (!m_peers.TryGetValue(peerId, out p)) return false;
		if (!reliable) {
			if (length + 1 > m_send.Length) return false;
			m_send[0] = PktUnreliable;
			Buffer.BlockCopy(data, 0, m_send, 1, length);
			RawSend(p, m_send, length + 1);
			return true;
		}
		float now = UnityEngine.Time.realtimeSinceStartup;
		int sent = 0;
		bool first = true;
		// The do-while sends one fragment carrying both flags even for a zero-length message.
		do {
			int len = Math.Min(FragmentSize, length - sent);
			byte[] pkt = new byte[len + 4];
			ushort seq = p.NextSendSeq++;
			pkt[0] = PktReliable;
			pkt[1] = (byte)seq;
			pkt[2] = (byte)(seq >> 8);
			byte fl = 0;
			if (first) fl |= FragBegin;
			if (sent + len >= length) fl |= FragEnd;
			pkt[3] = fl;
			Buffer.BlockCopy(data, sent, pkt, 4, len);
			// Each fragment owns its array because it is kept for retransmission, unlike the
			// shared m_send buffer.
			Pending pending = new Pending { Seq = seq, Data = pkt, Length = pkt.Length, LastSend = now, Sends = 1 };
			p.Unacked.AddLast(pending);
			RawSend(p, pkt, pkt.Length);
			sent += len;
			first = false;
		} while (sent < length);
		return true;
	}

	public void ClosePeer(ulong peerId) {
		Peer p;
		if (!m_peers.TryGetValue(peerId, out p)) return;
		m_peers.Remove(peerId);
		// Unacked data is dropped with the peer. On a host, a later datagram from the same
		// endpoint creates a new peer with a new id.
		m_peerByEndpoint.Remove(p.EndPoint.ToString());
	}

	public void Shutdown() {
		if (m_closed) return;
		// Best-effort drain of anything still awaiting repair so the far end's quit lands
		// even if the datagram that carried it happened to be lost.
		foreach (Peer p in m_peers.Values)
			foreach (Pending q in p.Unacked) RawSend(p, q.Data, q.Length);
		// From here on, Poll and Send return immediately.
		m_closed = true;
		try { m_socket.Close(); } catch { }
		m_peers.Clear();
		m_peerByEndpoint.Clear();
	}

	public LinkInfo GetLinkInfo(ulong peerId) { return new LinkInfo(); }
	public string DescribePeer(ulong peerId) { Peer p; return m_peers.TryGetValue(peerId, out p) ? p.EndPoint.ToString() : peerId.ToString(); }

	sealed class Pending {
		public ushort Seq;
		public byte[] Data;
		public int Length;
		public float LastSend;
		public int Sends;
	}

	sealed class Peer {
		public ulong Id;
		public EndPoint EndPoint;
		public ushort NextSendSeq;
		public ushort NextRecvSeq;
		public int AssemblyLen;
		public bool AckPending;
		public readonly LinkedList<Pending> Unacked = new LinkedList<Pending>();
		public readonly Dictionary<ushort, byte[]> OutOfOrder = new Dictionary<ushort, byte[]>();
		public byte[] Assembly = new byte[4096];
		/// <summary>
		/// Initial estimate in seconds, used until first-send acks refine it.
		/// </summary>
		public float Rtt = 0.1f;
	}

	struct Delayed {
		public float Due;
		public EndPoint To;
		public byte[] Data;
	}
}
}
