/*
 * Runs the host side of an online session, once per frame. Update polls the transport, and
 * incoming messages either admit a peer, feed its gamepad input, acknowledge packets, or queue
 * texture requests. EndOfFrame captures the scene once per send tick. For each guest it then
 * builds prediction anchors and packs every entity whose fields that guest still lacks into
 * unreliable snapshot datagrams. Each datagram is recorded in the guest's sequence ring, so a
 * later ack can raise the per-entity ack tick that decides what still needs sending. Descriptors,
 * textures, oversized records, the roster and closing messages go reliably; vibration goes
 * unreliably and is repeated while nonzero.
 */
using System;
using System.Collections.Generic;
using CrawlOnline.Net;
using CrawlOnline.Util;
using UnityEngine;

namespace CrawlOnline.Host
{
    // Owns the transport, the client table and the per tick send. Input from every client is applied to
    // that client's pads. The scene is captured once per tick and each client gets the fields it still
    // needs, re-sent until that client acks them.
    public sealed class HostSession
    {
        /// <summary>
        /// The ring is indexed by seq % RingSize. Because 2^32 is a multiple of 2048, the index
        /// stays continuous when a uint sequence wraps.
        /// </summary>
        const int RingSize = 2048;           // power of two: seq % RingSize
        /// <summary>
        /// Nineteen bytes, matching what BeginPacket writes before the anchors: type U8, sequence,
        /// tick, host time and echoed client time as U32 each, then the age as U16.
        /// </summary>
        const int SnapshotHeader = 1 + 4 + 4 + 4 + 4 + 2;

        public readonly ITransport Transport;
        public readonly SceneCapture Capture = new SceneCapture();
        /// <summary>
        /// Seven fixed slots; a slot index also selects the per-slot ack and sent arrays in
        /// HostEntity. MaxConnections limits how many of them are filled at once.
        /// </summary>
        public readonly Client[] Clients = new Client[7]; // slot index = client slot
        /// <summary>
        /// Mirrors which slots hold a client. It is handed to Capture.ForgetDestroyed.
        /// </summary>
        readonly bool[] m_active = new bool[7];

        readonly ByteReader m_reader = new ByteReader();
        /// <summary>
        /// Holds the datagram currently being filled; only one is open at a time, and EndPacket
        /// copies it out.
        /// </summary>
        readonly ByteWriter m_pkt = new ByteWriter(1500);
        /// <summary>
        /// Holds one entity record at a time. Its length is checked against the datagram limit
        /// before it is appended, or it is sent on its own reliably.
        /// </summary>
        readonly ByteWriter m_rec = new ByteWriter(4096);
        /// <summary>
        /// Shared scratch for small control messages. It is reset before each message is written.
        /// </summary>
        readonly ByteWriter m_msg = new ByteWriter(512);
        /// <summary>
        /// The datagrams finished for the current client in this tick. They are sent only after any
        /// pending descriptors.
        /// </summary>
        readonly List<byte[]> m_outPackets = new List<byte[]>();
        /// <summary>
        /// The eight counter bytes of the pad record being read. HandleInput fills them, and
        /// ApplyPad reads them for the activity test and pad state.
        /// </summary>
        readonly byte[] m_counters = new byte[8];
        float m_nextTick;
        float m_bwTimer;
        float m_nextRoster;
        float m_nextStatsLog;
        bool m_rosterDirty = true;

        public int MaxConnections = 3;
        public int SendRate = 60;
        public int MaxBytesPerTick = 48 * 1024;
        public string HostName = "Host";
        public event Action<string> OnInfo;
        public void MarkRosterDirty() { m_rosterDirty = true; }

        public int ClientCount
        {
            // Counts the filled slots on every call, so it reflects joins and drops immediately.
            get { int n = 0; for (int i = 0; i < Clients.Length; i++) if (Clients[i] != null) n++; return n; }
        }

        void Info(string s)
        {
            Plugin.Log.LogInfo("[Host] " + s);
            if (OnInfo != null) OnInfo(s);
        }

        // Directions of the casts that fill the anchor's free distances.
        static readonly Vector3[] s_dirs = { Vector3.left, Vector3.right, Vector3.down, Vector3.up };

        // One anchor object, refilled and written for every player of every client.
        static readonly PredictionAnchor s_anchor = new PredictionAnchor();
        /// <summary>
        /// Maps a controller index to the player slot its client reserved. The answer is positive
        /// only when the pad is that client's first non-null pad; any other pad of the same client
        /// gives -1.
        /// </summary>
        public int ReservedPlayerFor(eController controllerId)
        {
            NetGamepad pad = DeviceView.FindByDeviceIndex((int)controllerId);
            if (pad == null) return -1;
            Client c = Clients[pad.ClientSlot];
            if (c == null || c.PlayerSlot < 0) return -1;
            for (int i = 0; i < c.Pads.Length; i++)
                if (c.Pads[i] != null)
                    return ReferenceEquals(c.Pads[i], pad) ? c.PlayerSlot : -1;
            return -1;
        }
        /// <summary>
        /// True when any connected client holds player slot p.
        /// </summary>
        public bool IsReserved(int p)
        {
            foreach (Client c in Clients)
            {
                if (c != null && c.PlayerSlot == p) return true;
            }
            return false;
        }
        /// <summary>
        /// Seven fallback colours, one per client slot. They are used when no player colour can be
        /// found for a client.
        /// </summary>
        static readonly Color[] SlotColors = new Color[]
        {
            new Color(0.35f, 0.95f, 0.95f), new Color(0.95f, 0.45f, 0.95f), new Color(0.6f, 0.95f, 0.35f),
            new Color(1f, 0.65f, 0.25f), new Color(0.85f, 0.85f, 0.85f), new Color(1f, 0.95f, 0.4f), new Color(0.6f, 0.6f, 1f),
        };

        // One datagram and an acknowledgement flag, so acks can find the entities it carried.
        public sealed class SentPacket
        {
            public uint Seq;
            /// <summary>
            /// The capture tick the datagram was built at. An ack raises each carried entity's ack
            /// for this slot to this value.
            /// </summary>
            public int Tick;
            /// <summary>
            /// Send time in realtimeSinceStartup seconds. It is used to measure the round trip when
            /// the ack arrives.
            /// </summary>
            public float Time;
            public bool Acked;
            /// <summary>
            /// The entities whose records went into this datagram, cleared each time the ring entry
            /// is reused.
            /// </summary>
            public readonly List<HostEntity> Ents = new List<HostEntity>(64);
        }

        public sealed class Client
        {
            public int Slot;
            public ulong Peer;
            public string Name = "?";
            public int PlayerSlot = -1;          // game player slot, or -1 for spectators
            public float LastRecv;
            /// <summary>
            /// Starting estimate of 100 ms, used for the resend interval until the first acks
            /// refine it.
            /// </summary>
            public float Rtt = 0.1f;
            /// <summary>
            /// The guest clock from its newest input and the host time it arrived. Both are echoed
            /// in every snapshot, so the guest can measure how old its input was.
            /// </summary>
            public uint LastClientTimeMs;
            public float LastClientTimeAt;
            public long BytesOut, BytesIn;
            public float BwOut, BwIn;
            /// <summary>
            /// Byte totals since the last one-second bandwidth sample; Update turns them into BwOut
            /// and BwIn.
            /// </summary>
            public long BwOutAcc, BwInAcc;
            public float LastHeartbeat;
            public float LastVibSend;
            public int PacketsSent, PacketsAcked;
            public LinkInfo Link;
            public uint NextSeq = 1;
            public uint LastInputSeq;
            /// <summary>
            /// Ticks skipped because the link was backed up, counted since the last stats log.
            /// </summary>
            public int SkippedTicks;
            public bool MouseActive;
            public Vector2 MousePos;
            public float MouseAt;

            /// <summary>
            /// Filled with 2048 entries when the client joins, so Ack and BeginPacket never see a
            /// null.
            /// </summary>
            public readonly SentPacket[] Ring = new SentPacket[RingSize];
            public readonly HostDefs.ClientState Defs = new HostDefs.ClientState();
            public readonly NetGamepad[] Pads = new NetGamepad[8];
            public readonly List<int> TexRequests = new List<int>();
            /// <summary>
            /// Rebuilt before every send to this client. The same bytes are copied into each
            /// snapshot datagram of that tick.
            /// </summary>
            public readonly ByteWriter Anchors = new ByteWriter(256);
            /// <summary>
            /// The last texture version queued for this guest, keyed by texture id.
            /// </summary>
            public readonly Dictionary<int, int> TexSentVersion = new Dictionary<int, int>();
        }

        public HostSession(ITransport transport)
        {
            Transport = transport;
            DeviceView.Activate();
        }

        public void Update()
        {
            // Incoming messages are handled first, so the timeout check below sees the newest
            // LastRecv.
            Transport.Poll(OnReceive);

            float now = Time.realtimeSinceStartup;
            for (int i = 0; i < Clients.Length; i++)
            {
                Client c = Clients[i];
                if (c == null) continue;
                // Twelve seconds with no message of any kind drops the client without telling it.
                if (now - c.LastRecv > 12f) { Drop(c, "timed out", false); continue; }

                // A few texture transfers per tick at most, so starting a game with many guests
                // does not send every texture in the same frame.
                for (int n = 0; c.TexRequests.Count > 0 && n < 4; n++)
                {
                    int id = c.TexRequests[0];
                    c.TexRequests.RemoveAt(0);
                    SendTexture(c, id);
                }
            }

            // A failure in cursor handling is logged and does not stop the rest of the update.
            try { HostCursors.Update(this); }
            catch (Exception e) { Plugin.Log.LogError("[Host] cursors: " + e); }

            m_bwTimer += Time.unscaledDeltaTime;
            if (m_bwTimer >= 1f)
            {
                foreach (Client c in Clients)
                {
                    if (c == null) continue;
                    c.Link = Transport.GetLinkInfo(c.Peer);
                    // Divides by the real elapsed time, not a fixed second. For example, 30720
                    // bytes over 1.2 s gives 25600 B/s.
                    c.BwOut = c.BwOutAcc / m_bwTimer;
                    c.BwIn = c.BwInAcc / m_bwTimer;
                    c.BwOutAcc = 0; c.BwInAcc = 0;
                }
                m_bwTimer = 0f;
            }
            if (now >= m_nextStatsLog)
            {
                // The next log is scheduled ten seconds ahead. SkippedTicks is reset after
                // printing, so each line covers one period.
                m_nextStatsLog = now + 10f;
                foreach (Client c in Clients)
                {
                    if (c == null) continue;
                    Plugin.Log.LogInfo("[Host] stats " + c.Name + ": rtt=" + Mathf.RoundToInt(c.Rtt * 1000f) +
                        "ms out=" + (c.BwOut / 1024f).ToString("F1") + "KB/s in=" + (c.BwIn / 1024f).ToString("F1") +
                        "KB/s relay=" + c.Link.Relay + " queued=" + c.Link.QueuedBytes + "B/" + c.Link.QueuedPackets +
                        " skippedTicks=" + c.SkippedTicks + " capture=" + Capture.LastCaptureMs.ToString("F2") +
                        "ms entities=" + Capture.EntityCount);
                    c.SkippedTicks = 0;
                }
            }
        }

        Client FindClient(ulong peer)
        {
            for (int i = 0; i < Clients.Length; i++) if (Clients[i] != null && Clients[i].Peer == peer) return Clients[i];
            return null;
        }

        void OnReceive(ulong peer, byte[] buf, int off, int len, bool reliable)
        {
            // An empty datagram has no type byte and is ignored.
            if (len < 1) return;
            m_reader.Set(buf, off, len);
            int type = m_reader.U8();

            Client c = FindClient(peer);
            // Hello is the only message accepted from an unknown peer. Every other type needs an
            // existing client.
            if (type == (int)CMsg.Hello) { HandleHello(peer, c); return; }
            if (c == null) return;

            // Any message counts as a sign of life, including Close.
            c.LastRecv = Time.realtimeSinceStartup;
            c.BytesIn += len;
            c.BwInAcc += len;

            switch ((CMsg)type)
            {
                case CMsg.Input: HandleInput(c); break;
                case CMsg.Close: Drop(c, "left", false); break;
                case CMsg.TReq:
                    {
                        int tid = (int)m_reader.VarU();
                        // Duplicate requests for the same texture are queued once.
                        if (!c.TexRequests.Contains(tid)) c.TexRequests.Add(tid);
                        break;
                    }
            }
        }

        void HandleHello(ulong peer, Client existing)
        {
            // A missing name becomes "Player" before it is sanitized.
            int proto = m_reader.U16(); string mod = m_reader.Str(); string name = m_reader.Str() ?? "Player";
            // Both the protocol number 2 and the exact mod version must match; otherwise the peer
            // gets a reject message with the reason.
            if (proto != 2 || mod != Plugin.Version)
            {
                SendReject(peer, "Crawl Online version mismatch: host has " + Plugin.Version + ", you have " + mod + ". Use the same version.");
                return;
            }

            // A repeated Hello from a connected peer only repeats the welcome; no new client is
            // created.
            if (existing != null) { SendWelcome(existing); return; }
            if (ClientCount >= MaxConnections) { SendReject(peer, "Session is full"); return; }

            int slot = -1;
            for (int i = 0; i < Clients.Length; i++) if (Clients[i] == null) { slot = i; break; }
            // The seven-slot array can be full even when MaxConnections is set higher.
            if (slot < 0) { SendReject(peer, "Session is full"); return; }

            Client c = new Client { Slot = slot, Peer = peer, Name = Sanitize(name), LastRecv = Time.realtimeSinceStartup };
            // -1 makes the guest a spectator; SendWelcome then sends 255.
            c.PlayerSlot = FreePlayerSlot();
            for (int i = 0; i < RingSize; i++) c.Ring[i] = new SentPacket();
            Clients[slot] = c;
            m_active[slot] = true;
            // The slot may have belonged to an earlier client, so per-slot capture state is reset
            // before anything is sent.
            Capture.ResetClient(slot);
            SendWelcome(c);
            m_rosterDirty = true;
            Info(c.Name + " joined (" + Transport.DescribePeer(peer) + ", mod " + mod + ")" +
                 (c.PlayerSlot >= 0 ? " -> P" + (c.PlayerSlot + 1) : " (spectator)"));
        }

        // Player 0 stays with the host; guests take the first free slot after it.
        int FreePlayerSlot()
        {
            // Guests can take at most players 1 to 3, and fewer when the game allows fewer than
            // four players.
            int maxPlayers = Mathf.Min(4, SystemPlayers.GetMaxPlayers());
            // Takes the lowest free slot. For example, with four players and guests holding 1 and
            // 3, it returns 2.
            for (int p = 1; p < maxPlayers; p++)
            {
                bool taken = false;
                foreach (Client c in Clients)
                    if (c != null && c.PlayerSlot == p) { taken = true; break; }
                if (!taken) return p;
            }
            return -1;
        }

        static string Sanitize(string s)
        {
            // Line breaks become spaces and the result is trimmed, then cut to 24 characters.
            s = s.Replace('\n', ' ').Replace('\r', ' ').Trim();
            return s.Length > 24 ? s.Substring(0, 24) : s;
        }

        void SendWelcome(Client c)
        {
            m_msg.Reset();
            m_msg.U8((byte)SMsg.Welcome);
            m_msg.U16(2);
            m_msg.U8(c.Slot);
            m_msg.Str(HostName);
            m_msg.Str(Plugin.Version);
            // 255 tells the guest it has no player slot.
            m_msg.U8(c.PlayerSlot >= 0 ? c.PlayerSlot : 255);
            Transport.Send(c.Peer, m_msg.Buffer, m_msg.Length, true);
        }

        void SendReject(ulong peer, string reason)
        {
            Info("rejected " + Transport.DescribePeer(peer) + ": " + reason);
            m_msg.Reset();
            m_msg.U8((byte)SMsg.Reject);
            m_msg.Str(reason);
            Transport.Send(peer, m_msg.Buffer, m_msg.Length, true);
        }

        void HandleInput(Client c)
        {
            // An acknowledgement header: the newest snapshot sequence the guest received and a
            // 64-bit mask of the ones before it.
            uint newestSeq = m_reader.U32();
            ulong mask = m_reader.U64();
            uint clientTime = m_reader.U32();
            uint seq = m_reader.U32();
            // A restarted guest starts its sequence again, so the time mapping follows it
            // instead of continuing the old sender clock.
            if (seq > c.LastInputSeq || c.LastInputSeq - seq > 1000000)
            {
                c.LastInputSeq = seq;
                c.LastClientTimeMs = clientTime;
                c.LastClientTimeAt = Time.realtimeSinceStartup;
            }

            int count = m_reader.U8();
            // Zero means the guest has received no snapshot yet, which is why EndPacket never
            // issues sequence 0.
            if (newestSeq != 0)
            {
                Ack(c, newestSeq);
                // Bit i acknowledges newestSeq - 1 - i. For example, newestSeq 100 with mask 0b101
                // acknowledges 100, 99 and 97.
                for (int i = 0; i < 64; i++)
                    if ((mask >> i & 1) != 0) Ack(c, newestSeq - 1 - (uint)i);
            }
            for (int k = 0; k < count; k++)
            {
                int slot = m_reader.U8();
                int flags = m_reader.U8();
                int buttons = m_reader.U8();
                // The stick byte is read as signed and scaled, so 127 gives 1.0 and 0xFF (-1)
                // gives about -0.008.
                float x = (sbyte)m_reader.U8() / 127f;
                float y = (sbyte)m_reader.U8() / 127f;
                // The counters go to the shared scratch array before ApplyPad reads it.
                for (int i = 0; i < 8; i++) m_counters[i] = (byte)m_reader.U8();
                ApplyPad(c, slot, (flags & 1) != 0, buttons, x, y);
                NetGamepad pad = slot < c.Pads.Length ? c.Pads[slot] : null;
                // Flag bit 1 marks keyboard input and bit 2 marks mouse mode; the mode is only
                // applied to a pad that already exists.
                if (pad != null) pad.MouseMode = (flags & 2) != 0;
            }
            // The mouse trailer is optional, so shorter packets leave the mouse state unchanged.
            if (m_reader.Remaining >= 1)
            {
                bool hasMouse = m_reader.U8() != 0;
                if (hasMouse && m_reader.Remaining >= 4)
                {
                    // Each axis is a U16 scaled to the range 0 to 1.
                    Vector2 pos = new Vector2(m_reader.U16() / 65535f, m_reader.U16() / 65535f);
                    // The guest repeats its pointer every packet in mouse mode; only a move restarts the idle clock.
                    if (!c.MouseActive || pos != c.MousePos) c.MouseAt = Time.realtimeSinceStartup;
                    c.MousePos = pos;
                    c.MouseActive = true;
                }
                else
                {
                    c.MouseActive = false;
                }
            }

            foreach (NetGamepad p in c.Pads)
            {
                if (p == null) continue;
                p.MousePos = c.MousePos;
                // MouseValid stays true once any pointer has ever arrived, even after MouseActive
                // goes false.
                p.MouseValid = c.MouseAt > 0f;
            }
        }

        void Ack(Client c, uint seq)
        {
            // The ring entry is reused every 2048 packets. The stored Seq filters acks for an
            // older packet that mapped to the same entry, and Acked ignores duplicates.
            SentPacket sp = c.Ring[seq % RingSize];
            if (sp.Seq != seq || sp.Acked) return;
            sp.Acked = true;
            c.PacketsAcked++;
            float rtt = Time.realtimeSinceStartup - sp.Time;
            // A smoothed estimate that moves 10 % toward each sample. For example, 0.1 s with a
            // sample of 0.2 s gives 0.11 s.
            c.Rtt = Mathf.Lerp(c.Rtt, rtt, 0.1f);
            int slot = c.Slot;
            for (int i = 0; i < sp.Ents.Count; i++)
            {
                HostEntity e = sp.Ents[i];
                // Acks can arrive out of order, so the per-slot ack tick only ever rises.
                if (e.Ack[slot] < sp.Tick) e.Ack[slot] = sp.Tick;
            }
        }

        void ApplyPad(Client c, int slot, bool fromKeyboard, int buttons, float x, float y)
        {
            // Out-of-range slots from the guest are ignored.
            if (slot < 0 || slot >= c.Pads.Length) return;
            // Slots from 4 upward are always keyboard.
            fromKeyboard = fromKeyboard || slot >= 4;
            NetGamepad pad = c.Pads[slot];
            if (pad == null)
            {
                // A client may probe slots it never uses before any real input arrives; creating a
                // pad for those would occupy a controller index and cut into what is left over.
                bool active = buttons != 0;
                for (int i = 0; i < 8 && !active; i++) active = m_counters[i] != 0;
                if (!active) return;

                // The device id is unique per client and slot. For example, client slot 2 with pad
                // slot 3 gives 1000035.
                pad = new NetGamepad("Online " + c.Name + " " + (slot + 1), c.Slot, slot, 1000000 + c.Slot * 16 + slot);
                pad.FromKeyboard = fromKeyboard;
                int index = DeviceView.AddVirtual(pad);
                c.Pads[slot] = pad;
                m_rosterDirty = true;
                // Only device indices 0 to 3 can drive a game player; a higher index still
                // receives state but controls nothing.
                if (index > 3)
                    Info(c.Name + ": controller #" + (slot + 1) + " has no free controller slot (index " + index + "); unplug unused gamepads on the host");
                else
                    Info(c.Name + ": controller #" + (slot + 1) + " -> Controller" + (index + 1));
            }
            pad.SetState(buttons, x, y, m_counters);
        }

        public void Kick(int slot)
        {
            Client c = Clients[slot];
            if (c != null) Drop(c, "kicked by host", true);
        }

        void Drop(Client c, string reason, bool notify)
        {
            if (notify)
            {
                // Sent reliably, before the peer is closed below.
                m_msg.Reset(); m_msg.U8((byte)SMsg.Closing); m_msg.Str(reason);
                Transport.Send(c.Peer, m_msg.Buffer, m_msg.Length, true);
            }
            for (int i = 0; i < c.Pads.Length; i++)
            {
                NetGamepad pad = c.Pads[i];
                if (pad == null) continue;
                // The player is released before the virtual pad is removed from the device list.
                ReleasePlayer(pad.DeviceIndex);
                DeviceView.RemoveVirtual(pad);
                c.Pads[i] = null;
            }
            // Clearing the slot lets a later Hello reuse it; HandleHello resets the capture state
            // then.
            Clients[c.Slot] = null;
            m_active[c.Slot] = false;
            Transport.ClosePeer(c.Peer);
            m_rosterDirty = true;
            Info(c.Name + " disconnected: " + reason);
        }

        // During play the player is handed to a bot; in menus it is unassigned so the controller
        // can be picked again.
        static void ReleasePlayer(int deviceIndex)
        {
            // Only device indices 0 to 3 can have a player bound.
            if (deviceIndex < 0 || deviceIndex > 3) return;
            try
            {
                SystemPlayers players = Singleton<SystemPlayers>.m_instance;
                if (players == null) return;
                PlayerData data = SystemPlayers.GetPlayerWithController((eController)deviceIndex);
                if (data == null) return;
                if (SystemMain.GetIsGameLevel())
                {
                    players.DropOut(data.Id);
                    Plugin.Log.LogInfo("[Host] player " + data.Id + " handed to a bot");
                }
                else
                {
                    players.UnassignPlayer(data.Id);
                    Plugin.Log.LogInfo("[Host] player " + data.Id + " unassigned");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("ReleasePlayer failed: " + e); }
        }

        public void Shutdown(string reason)
        {
            // Each client gets the reason reliably through Drop before the transport is shut down.
            for (int i = 0; i < Clients.Length; i++) if (Clients[i] != null) Drop(Clients[i], reason, true);
            // Pumps the transport once with a handler that ignores everything received.
            Transport.Poll((p, b, o, l, r) => { });
            HostCursors.Clear();
            Capture.Dispose();
            // Deactivated after Drop has removed every virtual pad.
            DeviceView.Deactivate();
            Transport.Shutdown();
        }

        // ---------------------------------------------------------------- capture & send

        public void EndOfFrame()
        {
            float now = Time.realtimeSinceStartup;
            // m_nextTick starts at zero, so the first call sends at once. The catch-up rule below
            // then re-bases the schedule to real time.
            if (now < m_nextTick) return;
            // The rate is clamped to 10 to 120 ticks per second; the default 60 gives about 16.7
            // ms.
            float interval = 1f / Mathf.Clamp(SendRate, 10, 120);
            m_nextTick += interval;
            if (m_nextTick < now) m_nextTick = now + interval;   // long pause: do not burst to catch up

            // With no guests the tick is spent but nothing is captured.
            if (ClientCount == 0) return;

            Capture.Capture();

            for (int ci = 0; ci < Clients.Length; ci++)
            {
                Client c = Clients[ci];
                if (c == null) continue;
                // If this guest's link is backed up, send it nothing this tick; unacked data is
                // sent again later.
                if (Transport.GetLinkInfo(c.Peer).QueuedBytes > 12*1024) { c.SkippedTicks++; continue; }
                try { SendTo(c, now); }
                catch (Exception e) { Plugin.Log.LogError("[Host] send to " + c.Name + " failed: " + e); }
                SendVibration(c, now);
            }

            // Every 60th capture tick, destroyed entities are pruned using the set of active
            // slots.
            if (Capture.Tick % 60 == 0) Capture.ForgetDestroyed(m_active);

            // The roster goes out when something changed, and every two seconds otherwise.
            if (m_rosterDirty || now >= m_nextRoster) SendRoster(now);
        }

        void BeginPacket(Client c, float now)
        {
            m_pkt.Reset();
            m_pkt.U8((byte)SMsg.Snap);
            m_pkt.U32(c.NextSeq);
            m_pkt.U32((uint)Capture.Tick);
            m_pkt.U32((uint)(now * 1000));
            m_pkt.U32(c.LastClientTimeMs);
            // How long ago the newest input arrived, in milliseconds, capped to fit a U16.
            int age = (int)((now - c.LastClientTimeAt) * 1000f);
            m_pkt.U16(Mathf.Clamp(age, 0, 65535));
            // The same anchor bytes are placed in every datagram of this tick.
            m_pkt.Bytes(c.Anchors.Buffer, 0, c.Anchors.Length);

            // The ring entry for the new sequence is overwritten here. An ack for the packet that
            // used it 2048 sequences earlier is then rejected by the Seq check.
            SentPacket sp = c.Ring[c.NextSeq % RingSize];
            sp.Seq = c.NextSeq; sp.Tick = Capture.Tick; sp.Time = now; sp.Acked = false;
            sp.Ents.Clear();
        }

        // Anchors describe where the host's own simulation has put each player's body and which camera
        // entity is live, so a guest can predict player motion locally instead of waiting a round trip
        // for the server state.
        void BuildAnchors(Client c)
        {
            // Layout: a count byte, then, only when the count is above zero, the guest's newest
            // input sequence and the anchors.
            ByteWriter a = c.Anchors;
            a.Reset();
            // Placeholder count, rewritten at the end once the number of written anchors is known.
            a.U8(0);
            int count = 0;
            try
            {
                for (int s = 0; s < c.Pads.Length; s++)
                {
                    NetGamepad pad = c.Pads[s];
                    // Pads without a game device index 0 to 3 have no player to anchor.
                    if (pad == null || pad.DeviceIndex < 0 || pad.DeviceIndex > 3) continue;
                    PlayerData d = SystemPlayers.GetPlayerWithController((eController)pad.DeviceIndex);
                    if (d == null || d.GameObject == null) continue;
                    GameObject go = d.GameObject;
                    PlayerMovement pm = go.GetComponent<PlayerMovement>();
                    if (pm == null) continue;

                    // The shared instance is filled and written immediately, so no object is
                    // created per player.
                    PredictionAnchor anchor = s_anchor;
                    Rigidbody body = pm.m_body;
                    anchor.Player = d.Id; anchor.RemoteSlot = s;
                    anchor.Pos = body != null ? (Vector2)body.position : (Vector2)go.transform.position;
                    // Velocity includes any pending impulse.
                    anchor.Vel = (body != null ? (Vector2)body.velocity : pm.m_velocity) + pm.m_impulse;
                    anchor.Face = pm.m_faceDirection;
                    // Each value with a "Final" variant uses it when positive and falls back to
                    // the base value otherwise.
                    anchor.SpeedMax = pm.m_speedMaxFinal > 0f ? pm.m_speedMaxFinal : pm.m_speedMax;
                    anchor.Accel = pm.m_accelerationFinal > 0f ? pm.m_accelerationFinal : pm.m_acceleration;
                    anchor.AccelRev = pm.m_accelerationReverse;
                    anchor.Decel = pm.m_decelerationFinal > 0f ? pm.m_decelerationFinal : pm.m_deceleration;
                    anchor.Friction = pm.m_frictionFinal > 0f ? pm.m_frictionFinal : pm.m_friction;
                    anchor.InputMul = pm.m_inputMultiplier;
                    anchor.AnimTagVel = pm.m_animTagVelocity;
                    bool move = pm.enabled && go.activeInHierarchy && !SystemTime.Paused && pm.m_dontMoveList.Empty()
                        && !pm.m_inputOverrideEnabled;
                    // Bit 1 means the body may move, bit 2 alive, bit 4 the animation's free-move
                    // state, and bit 8 game paused.
                    anchor.Flags = (move ? 1 : 0)
                        | (d.IsAlive ? 2 : 0)
                        | (pm.m_animMoveFree ? 4 : 0)
                        | (SystemTime.Paused ? 8 : 0);
                    anchor.FixedDt = Time.fixedDeltaTime;
                    // The delay is clamped to the range 0 to 0.1 s.
                    anchor.ApplyDelay = Mathf.Clamp(Time.smoothDeltaTime, 0f, 0.1f);
                    anchor.CameraId = Capture.CameraEntityId(SystemMain.GetCameraMain());
                    Player player = go.GetComponent<Player>();
                    anchor.AimOffsetY = player != null ? player.GetAttackSpawnNode(-1).y : 0f;
                    SystemInput inp = Singleton<SystemInput>.m_instance;
                    anchor.MouseEdge = inp != null
                        ? Utils.NormalizeScreenRatioTo1080X(SystemMain.GetCameraMenu(), inp.m_mouseEdgeScreenWidthMult)
                        : 0f;
                    FreeSpace(go, d.IsAlive, anchor);
                    anchor.Write(a);
                    count++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Host] anchors: " + e.Message); }

            // With no anchors the buffer is the single zero byte, so the guest reads no sequence.
            if (count == 0) { a.Reset(); a.U8(0); return; }
            byte[] written = a.ToArray();
            a.Reset();
            a.U8(count);
            a.U32(c.LastInputSeq);
            // Copies the anchors written after the placeholder byte, which is why the copy starts
            // at index 1.
            a.Bytes(written, 1, written.Length - 1);
        }

        // How far free space extends in each direction from the player.
        static void FreeSpace(GameObject go, bool alive, PredictionAnchor a)
        {
            // 1000 means no wall was found. Dead players keep that value in all four directions.
            a.FreeLeft = a.FreeRight = a.FreeDown = a.FreeUp = 1000f;
            if (!alive) return;
            float r = 3f;
            Collider c = go.GetComponent<Collider>();
            // The cast radius is 90 % of the smaller collider extent, at least 0.5. For example,
            // extents 0.4 and 0.6 give 0.36, which becomes 0.5. Without a collider the radius is
            // 3.
            if (c != null) r = Mathf.Max(0.5f, Mathf.Min(c.bounds.extents.x, c.bounds.extents.y) * 0.9f);
            Vector3 centre = c != null ? c.bounds.center : go.transform.position;
            for (int i = 0; i < 4; i++)
            {
                RaycastHit hit;
                float d = 1000f;
                // Casts up to 96 units against the wall mask plus layer 4. The hit distance
                // replaces the 1000 default.
                if (Physics.SphereCast(centre, r, s_dirs[i], out hit, 96f, Constants.COL_MASK_WALLS | (1 << 4)))
                    d = hit.distance;
                switch (i)
                {
                    case 0: a.FreeLeft = d; break;
                    case 1: a.FreeRight = d; break;
                    case 2: a.FreeDown = d; break;
                    case 3: a.FreeUp = d; break;
                }
            }
        }

        void EndPacket(Client c)
        {
            // Copies the datagram out, so m_pkt can be reused for the next one.
            m_outPackets.Add(m_pkt.ToArray());
            c.NextSeq++;
            if (c.NextSeq == 0) c.NextSeq = 1; // 0 is reserved for "no input yet"
        }

        void SendTo(Client c, float now)
        {
            int slot = c.Slot;
            int max = Transport.MaxUnreliableSize;
            // The interval after which an unacked entity is sent again. For example, Rtt 0.1 s
            // gives 0.16 s; the result is kept between 0.05 and 0.6 s.
            float resend = Mathf.Clamp(c.Rtt * 1.25f + 0.035f, 0.05f, 0.6f);
            int budget = MaxBytesPerTick;

            m_outPackets.Clear();
            // Anchors must be built before BeginPacket copies them into the header.
            BuildAnchors(c);
            BeginPacket(c, now);

            int used = 0;
            SentPacket sp = c.Ring[c.NextSeq % RingSize];

            // Global state goes first, then cameras and materials, ahead of the bulk of renderers
            // and audio.
            bool spill = false;
            // Pass 0 handles the single global entity, so no list is chosen for it. Exceeding the
            // byte budget ends all remaining passes.
            for (int pass = 0; pass < 5 && !spill; pass++)
            {
                List<HostEntity> list = null;
                switch (pass)
                {
                    case 1: list = Capture.Cameras; break;
                    case 2: list = Capture.Materials; break;
                    case 3: list = Capture.Renderers; break;
                    case 4: list = Capture.Audio; break;
                }
                int pn = pass == 0 ? 1 : list.Count;
                for (int pi = 0; pi < pn; pi++)
                {
                    HostEntity e = pass == 0 ? Capture.Global : list[pi];
                    uint mask = e.MaskFor(slot);
                    // A zero mask means this guest needs no fields from the entity.
                    if (mask == 0) continue;
                    int mark = e.Destroyed ? e.DestroyTick : e.MaxTick;
                    // Skips the entity if nothing newer than what was last sent exists and the
                    // resend interval has not passed since it was last sent.
                    if (mark <= e.SentTick[slot] && now - e.SentTime[slot] < resend) continue;

                    // Materials and textures this guest does not know about yet are queued with the
                    // snapshot that first references them.
                    if (!e.Destroyed)
                        for (int k = 0; k < e.DefRefs.Count; k++)
                        {
                            // The top 8 bits carry the descriptor kind and the low 24 bits the id.
                            int tag = e.DefRefs[k] >> 24, id = e.DefRefs[k] & 0xFFFFFF;
                            Capture.Defs.Ensure(c.Defs, (byte)tag, id);
                            if ((byte)tag == (byte)DefKind.Texture) PushDynamicTexture(c, id);
                        }

                    m_rec.Reset();
                    // Kind takes the low three bits. For example, id 10 of kind 2 gives 82.
                    m_rec.VarU((uint)((e.Id << 3) | e.Kind));
                    m_rec.VarU(mask);
                    if (!e.Destroyed)
                        for (int f = 1; f < e.State.FieldCount; f++)
                            if ((mask >> f & 1) != 0) e.State.Write(f, m_rec);

                    int recLen = m_rec.Length;
                    // The check counts the header and anchors that any datagram carrying the
                    // record would also hold.
                    if (recLen + SnapshotHeader + c.Anchors.Length > max)
                    {
                        // A record bigger than one datagram goes reliably on its own.
                        SendReliableRecord(c);
                        // A reliable send is treated as already acknowledged at this tick.
                        e.Ack[slot] = Math.Max(e.Ack[slot], Capture.Tick);
                        e.SentTick[slot] = mark; e.SentTime[slot] = now; budget -= recLen;
                        continue;
                    }
                    // A full datagram is closed, and a new one with the next sequence takes the
                    // record.
                    if (m_pkt.Length + recLen > max)
                    {
                        EndPacket(c);
                        BeginPacket(c, now);
                        sp = c.Ring[c.NextSeq % RingSize];
                        used = 0;
                    }
                    m_pkt.Bytes(m_rec.Buffer, 0, m_rec.Length);
                    sp.Ents.Add(e); used++;
                    e.SentTick[slot] = mark; e.SentTime[slot] = now; budget -= recLen;
                    // When the budget runs out the tick ends. Entities not reached keep their old
                    // sent tick and are picked up next time.
                    if (budget <= 0) { spill = true; break; }
                }
            }

            // && binds tighter than ||. With nothing to send, an empty snapshot still goes out
            // once 0.1 s has passed since the last send, carrying fresh anchors and timing.
            if (used > 0 || m_outPackets.Count == 0 && now - c.LastHeartbeat > 0.1f)
                EndPacket(c);

            // Descriptors go first (reliable), ahead of the snapshots that use them.
            ByteWriter defs;
            // Pending descriptors are sent ahead of the snapshots that refer to them.
            if (Capture.Defs.TakePending(c.Defs, out defs))
            {
                Transport.Send(c.Peer, defs.Buffer, defs.Length, true);
                c.BytesOut += defs.Length; c.BwOutAcc += defs.Length;
            }

            for (int i = 0; i < m_outPackets.Count; i++)
            {
                byte[] p = m_outPackets[i];
                Transport.Send(c.Peer, p, p.Length, false);
                c.BytesOut += p.Length; c.BwOutAcc += p.Length; c.PacketsSent++;
            }
            // The heartbeat clock only restarts when a datagram actually went out.
            if (m_outPackets.Count > 0) c.LastHeartbeat = now;
        }

        // ------------------------------------------------------------ texture transport

        // Resends a texture whose host side version moved since the guest last got it.
        void PushDynamicTexture(Client c, int id)
        {
            int ver = TextureVersions.Get(Capture.Defs.GetTextureObject(id));
            // Version 0 means the texture is not tracked, so nothing is queued.
            if (ver == 0) return;
            // A texture never sent reads as version 0, so any tracked version queues it.
            int sent; c.TexSentVersion.TryGetValue(id, out sent);
            if (sent >= ver) return;
            c.TexSentVersion[id] = ver;
            if (!c.TexRequests.Contains(id)) c.TexRequests.Add(id);
        }

        void SendTexture(Client c, int id)
        {
            Texture tex = Capture.Defs.GetTextureObject(id);
            byte[] bytes = null;
            // Encoding errors are logged and leave an empty payload.
            try { bytes = TextureExport.EncodePng(tex); }
            catch (Exception e) { Plugin.Log.LogWarning("[Host] cannot export texture " + (tex != null ? tex.name : "?") + ": " + e.Message); }
            if (bytes == null) bytes = new byte[0];

            int offset = 0;
            // Runs at least once, so even an empty payload sends one message. Chunks are 204800
            // bytes; for example, 500 KB becomes 204800, 204800 and 90400.
            do
            {
                int take = Math.Min(204800, bytes.Length - offset);
                ByteWriter w = new ByteWriter(take + 32);
                w.U8((byte)SMsg.TDef);
                w.VarU((uint)id);
                w.U8(tex != null ? (int)tex.filterMode : 0);
                w.U8(tex != null ? (int)tex.wrapMode : 0);
                // Every chunk carries the total length and its own offset.
                w.VarU((uint)bytes.Length);
                w.VarU((uint)offset);
                w.Bytes(bytes, offset, take);
                Transport.Send(c.Peer, w.Buffer, w.Length, true);
                c.BwOutAcc += w.Length;
                offset += take;
            } while (offset < bytes.Length);

            Plugin.Log.LogInfo("[Host] sent texture " + (tex != null ? tex.name : "?") + " (" + bytes.Length / 1024 + " KB) to " + c.Name);
        }

        // Sends the current record reliably, after any pending descriptors.
        void SendReliableRecord(Client c)
        {
            ByteWriter defs;
            // Descriptors must precede the record that needs them.
            if (Capture.Defs.TakePending(c.Defs, out defs)) Transport.Send(c.Peer, defs.Buffer, defs.Length, true);

            m_msg.Reset();
            m_msg.U8((byte)SMsg.ForceFull);
            m_msg.U32((uint)Capture.Tick);
            // m_rec still holds the oversized record built in SendTo.
            m_msg.Bytes(m_rec.Buffer, 0, m_rec.Length);
            Transport.Send(c.Peer, m_msg.Buffer, m_msg.Length, true);
            c.BwOutAcc += m_msg.Length;
        }

        internal static Color ClientColor(Client c)
        {
            // Preference order: the colour of the player on the client's first bound pad, then the
            // reserved player slot's colour, then the colour for the client slot.
            foreach (NetGamepad pad in c.Pads)
            {
                if (pad == null || pad.DeviceIndex < 0 || pad.DeviceIndex > 3) continue;
                PlayerData d = SystemPlayers.GetPlayerWithController((eController)pad.DeviceIndex);
                if (d != null && d.Setup != null) { Color col = d.Setup.m_colour; col.a = 1f; return col; }
            }
            if (c.PlayerSlot >= 0)
            {
                PlayerData d = SystemPlayers.GetPlayer(c.PlayerSlot);
                if (d != null && d.Setup != null) { Color col = d.Setup.m_colour; col.a = 1f; return col; }
            }
            return SlotColors[c.Slot % SlotColors.Length];
        }

        void SendVibration(Client c, float now)
        {
            // Every 0.25 s, nonzero vibration is repeated, because these messages are unreliable.
            // Changed values go out right away.
            bool sweep = now - c.LastVibSend > 0.25f;
            for (int i = 0; i < c.Pads.Length; i++)
            {
                NetGamepad p = c.Pads[i];
                if (p == null) continue;
                bool nonzero = p.VibLeft > 0f || p.VibRight > 0f;
                if (!p.VibDirty && !(sweep && nonzero)) continue;
                p.VibDirty = false;
                m_msg.Reset();
                m_msg.U8((byte)SMsg.Vibrate);
                m_msg.U8(i);
                m_msg.F32(p.VibLeft);
                m_msg.F32(p.VibRight);
                Transport.Send(c.Peer, m_msg.Buffer, m_msg.Length, false);
            }
            if (sweep) c.LastVibSend = now;
        }

        void SendRoster(float now)
        {
            m_rosterDirty = false;
            // Resets both triggers: the dirty flag and the two-second timer.
            m_nextRoster = now + 2f;
            m_msg.Reset();
            m_msg.U8((byte)SMsg.Roster);
            m_msg.Str(HostName);
            m_msg.U8(ClientCount);
            foreach (Client c in Clients)
            {
                if (c == null) continue;
                m_msg.Str(c.Name);
                m_msg.U16(Mathf.Clamp((int)(c.Rtt * 1000), 0, 65535));
                int pads = 0; foreach (NetGamepad p in c.Pads) if (p != null) pads++;
                m_msg.U8(pads);
                m_msg.U8(c.Slot);
                // Alpha is forced to 1 when a player colour is used.
                m_msg.Col32(ClientColor(c));
            }
            foreach (Client c in Clients)
                if (c != null) Transport.Send(c.Peer, m_msg.Buffer, m_msg.Length, true);
        }
    }

}
