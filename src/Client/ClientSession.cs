/*
 * Connects this client to one host peer and keeps the link running. While connecting, Update
 * resends a hello every second and gives up after 25 s; a welcome with a matching version switches
 * to Connected, creates the SceneMirror and starts input capture. Each polled packet from the host
 * is dispatched by its first byte to handlers that feed the mirror, the prediction and the roster.
 * LateUpdate sends input, advances prediction and applies the mirror each drawn frame. Snapshot
 * sequence numbers are folded into a latest-seq plus 64-bit ack mask that every input packet
 * echoes back, and input sequence numbers let the host's acks locate logged inputs for prediction.
 * Close tears everything down once and raises OnClosed.
 */
using System;
using System.Collections.Generic;
using CrawlOnline.Net;
using CrawlOnline.Util;
using UnityEngine;

namespace CrawlOnline.Client
{
    /// <summary>Client connection state machine.</summary>
    public sealed class ClientSession
    {
        public enum States { Connecting, Connected, Closed }

        public States State { get; private set; }

        public readonly ITransport Transport;
        public readonly ulong HostPeer;

        public string HostName = "?";
        /// <summary>
        /// Starts at 100 ms and moves 10% toward each accepted echo sample in HandleSnapshot.
        /// </summary>
        public float Rtt = 0.1f;
        public float BwIn;
        public LinkInfo Link;
        public readonly List<string> Roster = new List<string>();
        public string CloseReason { get; private set; }
        public SceneMirror Mirror { get; private set; }

        /// <summary>Display-side prediction for remote characters.</summary>
        public readonly ClientPrediction Prediction = new ClientPrediction();

        public int MySlot = -1;        // slot assigned by the host
        public int MyPlayerSlot = -1;  // player slot; -1 = unknown
        /// <summary>
        /// Pre-incremented per sent input packet, so the first packet carries 1; the same number
        /// goes to Prediction.RecordInput so an ackSeq from the host can be found in the input log.
        /// </summary>
        private uint m_inputSeq;
        private readonly List<PredictionAnchor> m_anchors =
            new List<PredictionAnchor>(4);

        private readonly string m_name;
        private readonly ByteReader m_reader = new ByteReader();
        private readonly ByteWriter m_out = new ByteWriter(256);

        private float m_start, m_lastHello, m_lastRecv, m_lastSend;
        private float m_bwTimer; private long m_bwAcc;
        /// <summary>
        /// m_latestSeq of 0 means no snapshot has been seen yet; bit n-1 of m_ackBits marks the
        /// snapshot n below m_latestSeq as received.
        /// </summary>
        private uint m_latestSeq; private ulong m_ackBits;   // snapshot ack state
        private int m_lostCounter;

        // Jitter: snapshot inter-arrival gap telemetry (realtime)
        private float m_lastSnapAt;
        /// <summary>
        /// m_maxGap collects the largest gap between snapshots of distinct ticks in the current
        /// one-second window; m_maxGapShown keeps the finished window's value for Jitter.
        /// </summary>
        private float m_maxGap, m_maxGapShown;
        public float Jitter { get { return m_maxGapShown; } }
        public int LostPackets { get { return m_lostCounter; } }
        private int m_snapTick;
        private float m_nextStatsLog;

        public event Action<string> OnClosed;

        public ClientSession(ITransport transport, ulong hostPeer, string name)
        {
            Transport = transport;
            HostPeer = hostPeer;
            m_name = name;
            State = States.Connecting;
            m_start = Time.realtimeSinceStartup;
            // -10 makes the first connecting Update send a hello at once.
            m_lastHello = -10f;
            m_lastRecv = m_start;
            LocalInput.Reset();
        }

        public void Update()
        {
            if (State == States.Closed)
            {
                return;
            }
            // Handlers called from Poll can close the session (reject, host closing, version
            // mismatch), so the state is checked again.
            Transport.Poll(OnReceive);
            if (State == States.Closed)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (State == States.Connecting)
            {
                if (now - m_lastHello > 1f)
                {
                    SendHello(now);
                }
                if (now - m_start > 25f)
                {
                    Close("Could not reach the host (timeout)", false);
                }
                return;
            }
            // Once connected, 12 s without any packet from the host ends the session.
            if (now - m_lastRecv > 12f)
            {
                Close("Host stopped responding", false);
                return;
            }
            m_bwTimer += Time.unscaledDeltaTime;
            // The window uses the real elapsed time, so 30720 bytes over 1.02 s gives about 30118
            // B/s; the jitter window and link info roll over at the same moment.
            if (m_bwTimer >= 1f)
            {
                BwIn = m_bwAcc / m_bwTimer;
                m_bwAcc = 0;
                m_bwTimer = 0f;
                m_maxGapShown = m_maxGap;
                m_maxGap = 0f;
                Link = Transport.GetLinkInfo(HostPeer);
            }
            // m_nextStatsLog starts at 0, so the first connected Update logs and then every 10 s
            // after.
            if (now >= m_nextStatsLog)
            {
                m_nextStatsLog = now + 10f;
                Plugin.Log.LogInfo("[Client] stats: rtt=" + Mathf.RoundToInt(Rtt * 1000f) +
                    "ms in=" + (BwIn / 1024f).ToString("F1") + "KB/s lost=" + m_lostCounter +
                    " maxGap=" + Mathf.RoundToInt(m_maxGapShown * 1000f) + "ms" +
                    " relay=" + Link.Relay + " queued=" + Link.QueuedBytes + "B/" + Link.QueuedPackets + " via " + Transport.Name);
            }
        }

        /// <summary>Per drawn frame: send input, then apply the newest snapshot into the mirror.</summary>
        public void LateUpdate()
        {
            if (State != States.Connected || Mirror == null)
            {
                return;
            }
            // Sending first records the newest input in the prediction log before
            // Prediction.Update replays that log; Mirror.Apply, which was handed this Prediction
            // in HandleWelcome, runs after it.
            SendInput(Time.realtimeSinceStartup);
            // Half the round trip, clamped to 0..0.3 s; an Rtt of 0.8 s gives 0.3.
            Mirror.LatencyEstimate = Mathf.Clamp(Rtt * 0.5f, 0f, 0.3f);
            Mirror.SuppressForeignCamerasAndListeners();
            Prediction.Update(Time.unscaledDeltaTime);
            Mirror.Apply();
            // A pointer failure is logged and the pointer hidden instead of escaping LateUpdate.
            try
            {
                OwnPointer.Update(this);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Client] pointer: " + e);
                OwnPointer.Hide();
            }
        }

        // ------------------------------------------------------------------ receive

        private void SendHello(float now)
        {
            m_lastHello = now;
            // Layout: message id, protocol version 2, plugin version, player name; sent reliably.
            m_out.Reset();
            m_out.U8((byte)CMsg.Hello);
            m_out.U16(2);
            m_out.Str(Plugin.Version);
            m_out.Str(m_name);
            Transport.Send(HostPeer, m_out.Buffer, m_out.Length, true);
        }

        private void OnReceive(ulong peer, byte[] buf, int off, int len, bool reliable)
        {
            // Any accepted packet refreshes the 12 s timeout and counts toward incoming bandwidth.
            if (peer != HostPeer || len < 1 || State == States.Closed)
            {
                return;
            }
            m_lastRecv = Time.realtimeSinceStartup;
            m_bwAcc += len;
            m_reader.Set(buf, off, len);
            switch ((SMsg)m_reader.U8())
            {
                case SMsg.Welcome:
                    HandleWelcome();
                    break;
                case SMsg.Reject:
                    Close("Rejected: " + m_reader.Str(), false);
                    break;
                case SMsg.Closing:
                    Close("Host closed the session: " + m_reader.Str(), false);
                    break;
                case SMsg.Defs:
                    if (Mirror != null)
                    {
                        Mirror.ReadDefs(m_reader);
                    }
                    break;
                case SMsg.Snap:
                    HandleSnapshot();
                    break;
                // Carries its own tick ahead of the records but, unlike a snapshot, no ack, echo
                // or anchor data.
                case SMsg.ForceFull:
                    if (Mirror != null)
                    {
                        int tick = (int)m_reader.U32();
                        Mirror.ReadRecords(m_reader, tick);
                    }
                    break;
                case SMsg.Roster:
                    HandleRoster();
                    break;
                case SMsg.TDef:
                    if (Mirror != null)
                    {
                        Mirror.ReadTextureData(m_reader);
                    }
                    break;
                case SMsg.Vibrate:
                    HandleVibrate();
                    break;
            }
        }

        private void HandleWelcome()
        {
            // A repeated welcome is ignored so the mirror is not rebuilt.
            if (State == States.Connected)
            {
                return;
            }
            int version = m_reader.U16();
            MySlot = m_reader.U8();
            HostName = m_reader.Str() ?? "Host";
            string mod = m_reader.Str();
            // The player-slot byte is optional; 255 maps to -1 (unknown).
            if (m_reader.Remaining > 0)
            {
                int mps = m_reader.U8();
                MyPlayerSlot = mps == 255 ? -1 : mps;
            }
            // Both the protocol number and the plugin version string must match; a mismatch closes
            // and tells the host.
            if (version != 2 || mod != Plugin.Version)
            {
                Close("Crawl Online version mismatch: host has " + mod +
                      ", you have " + Plugin.Version, true);
                return;
            }
            State = States.Connected;
            ClientStage.Enter();
            Mirror = new SceneMirror();
            // The mirror asks for missing textures with a reliable TReq message carrying the id as
            // a variable-length integer.
            Mirror.RequestTexture = delegate(int id)
            {
                ByteWriter w = new ByteWriter(16);
                w.U8((byte)CMsg.TReq);
                w.VarU((uint)id);
                Transport.Send(HostPeer, w.Buffer, w.Length, true);
            };
            Mirror.MasterVolume = Plugin.CfgClientVolume.Value;
            Mirror.Prediction = Prediction;
            Mirror.HiddenOwnerA = Host.HostCursors.CursorBaseSlot + MySlot;
            Mirror.HiddenOwnerB = Host.HostCursors.ArrowBaseSlot + MySlot;
            LocalInput.Capturing = true;
            Plugin.Log.LogInfo("[Client] connected to " + HostName + " (mod " + mod + ")");
        }

        private void HandleSnapshot()
        {
            if (Mirror == null)
            {
                return;
            }
            // Fields must be read in wire order: seq, tick, a skipped word, echo, hold time,
            // anchor count, then ackSeq and anchors only when the count is nonzero, then records.
            uint snapSeq = m_reader.U32();
            int tick = (int)m_reader.U32();
            m_reader.U32();   // unused field
            uint echo = m_reader.U32();
            int holdMs = m_reader.U16();
            int anchorCount = m_reader.U8();
            if (anchorCount > 0)
            {
                uint ackSeq = m_reader.U32();
                // The list is reused between snapshots and only refilled, and passed on, when
                // anchors are present.
                m_anchors.Clear();
                for (int i = 0; i < anchorCount; i++)
                {
                    m_anchors.Add(PredictionAnchor.Read(m_reader));
                }
                Prediction.OnAnchors(tick, ackSeq, holdMs, m_anchors);
            }
            if (echo != 0)
            {
                // echo is a millisecond clock value from one of our input packets; subtracting it
                // as uint before the int cast tolerates counter wraparound, and holdMs is the
                // host's holding time. Now 10250, echo 10100, hold 30 gives 0.12 s; results
                // outside 0..5 s are dropped.
                float sample = ((int)(((uint)(Time.realtimeSinceStartup * 1000f)) - echo) - holdMs) / 1000f;
                if (sample >= 0f && sample < 5f)
                {
                    Rtt = Mathf.Lerp(Rtt, sample, 0.1f);
                }
            }
            TrackAck(snapSeq);
            // Gaps are measured only on a new tick, so duplicate snapshots of one tick do not
            // shorten them.
            if (tick != m_snapTick)
            {
                m_snapTick = tick;
                float now = Time.realtimeSinceStartup;
                if (m_lastSnapAt > 0f)
                {
                    m_maxGap = Mathf.Max(m_maxGap, now - m_lastSnapAt);
                }
                m_lastSnapAt = now;
            }
            // Records follow the anchors in the buffer, so they are read last.
            Mirror.ReadRecords(m_reader, tick);
        }

        private void TrackAck(uint seq)
        {
            // The first snapshot only sets the base; its own bit is implied by m_latestSeq.
            if (m_latestSeq == 0)
            {
                m_latestSeq = seq;
                m_ackBits = 0;
                return;
            }
            if (seq > m_latestSeq)
            {
                // Latest 10, seq 13: gap 3, two counted lost, the mask shifts by 3 and bit 2 marks
                // 10 as received. Losses are capped at 64 per jump, and a jump of 64 or more
                // clears the mask.
                uint gap = seq - m_latestSeq;
                if (gap > 1)
                {
                    m_lostCounter += (int)Math.Min(gap - 1, 64);
                }
                m_ackBits = gap >= 64 ? 0UL : m_ackBits << (int)gap;
                if (gap <= 64)
                {
                    m_ackBits |= 1UL << (int)(gap - 1);
                }
                m_latestSeq = seq;
            }
            else if (seq < m_latestSeq)
            {
                // A late snapshot sets its bit if within 64 but does not reduce the lost counter;
                // an equal seq changes nothing.
                uint behind = m_latestSeq - seq;
                if (behind <= 64)
                {
                    m_ackBits |= 1UL << (int)(behind - 1);
                }
            }
        }

        private void HandleRoster()
        {
            Roster.Clear();
            // Str returning null keeps the previous host name.
            HostName = m_reader.Str() ?? HostName;
            int count = m_reader.U8();
            for (int i = 0; i < count; i++)
            {
                string name = m_reader.Str();
                int rtt = m_reader.U16();
                int ctrl = m_reader.U8();
                // Per-entry slot and colour (1 + 4 bytes) are optional; our own entry sets the
                // local pointer colour.
                if (m_reader.Remaining >= 5) // slot + color tail
                {
                    int rosterSlot = m_reader.U8();
                    Color32 c = m_reader.Col32();
                    if (rosterSlot == MySlot)
                    {
                        OwnPointer.MyColor = Host.HostCursors.PointerColor(c);
                    }
                }
                Roster.Add(name + "  " + rtt + " ms  (" + ctrl + " controller" + (ctrl == 1 ? "" : "s") + ")");
            }
        }

        /// <summary>The local mouse position as normalized 0..1 (letterbox-relative), if mouse intent exists.</summary>
        private bool LocalPointer(out Vector2 norm)
        {
            norm = Vector2.zero;
            if (Mirror == null || LocalInput.Suppress)
            {
                return false;
            }
            if (!LocalInput.MouseMode && (Time.realtimeSinceStartup - LocalInput.MouseMovedAt) >= 3f)
            {
                return false;   // recent mouse intent only; don't echo a stale cursor while on a stick/pad
            }
            Rect box = Mirror.Letterbox;
            // Pixels become screen fractions, then fractions of the letterbox: x 960 of 1920 with
            // box x 0.125 and width 0.75 gives (0.5-0.125)/0.75 = 0.5.
            float nx = (LocalInput.MousePx.x / Mathf.Max(1, Screen.width) - box.x) / Mathf.Max(0.0001f, box.width);
            float ny = (LocalInput.MousePx.y / Mathf.Max(1, Screen.height) - box.y) / Mathf.Max(0.0001f, box.height);
            norm = new Vector2(Mathf.Clamp01(nx), Mathf.Clamp01(ny));
            return true;
        }

        // ------------------------------------------------------------ controller feedback

        // The host asks to rumble the controller in one of our slots.
        private void HandleVibrate()
        {
            int slot = m_reader.U8();
            float fl = m_reader.F32();
            float fr = m_reader.F32();
            if (!Plugin.CfgClientVibration.Value)
            {
                return;
            }
            // Only the first four devices can rumble, and only if that many exist; errors from
            // Vibrate are ignored.
            if (slot >= 0 && slot < 4 && slot < InControl.InputManager.Devices.Count)
            {
                try { InControl.InputManager.Devices[slot].Vibrate(fl, fr); }
                catch { }
            }
        }

        // ------------------------------------------------------------ send

        private void SendInput(float now)
        {
            // changed input goes out at most every 4 ms, unchanged input as a 60 Hz
            // keepalive; an overrun transport queue skips keepalives (changes still go)
            bool changed = LocalInput.Changed;
            float gap = changed ? 0.004f : 1f / 60f;
            if (now - m_lastSend < gap)
            {
                return;
            }
            if (!changed && Transport.GetLinkInfo(HostPeer).QueuedBytes > 4096)
            {
                return;
            }
            m_lastSend = now;
            LocalInput.Changed = false;
            m_out.Reset();
            m_out.U8((byte)CMsg.Input);
            // Every input packet carries the snapshot ack state and a millisecond echo for the
            // host's RTT reply.
            m_out.U32(m_latestSeq);
            m_out.U64(m_ackBits);
            m_out.U32((uint)(now * 1000f)); // echo for RTT
            m_out.U32(++m_inputSeq);
            // The slot count is written as a placeholder and patched after the loop, once the
            // number of engaged slots is known.
            int slotCountPos = m_out.Position;
            m_out.U8(0);
            int count = 0;
            for (int i = 0; i < LocalInput.Slots.Length; i++)
            {
                LocalInput.Slot s = LocalInput.Slots[i];
                if (!s.Engaged)
                {
                    continue;
                }
                m_out.U8(i);
                // Bit 0 marks slots 4 and up; bit 1 marks slot 4 while mouse mode is on.
                int flags = (i >= 4 ? 1 : 0) | (i == 4 && LocalInput.MouseMode ? 2 : 0);
                m_out.U8(flags);
                m_out.U8(s.Buttons);
                // Axes are quantized to -127..127 the same way ClientPrediction.Quantize does, so
                // replays use the values the host received.
                m_out.U8(unchecked((byte)(sbyte)Mathf.Clamp(Mathf.RoundToInt(s.X * 127f), -127, 127)));
                m_out.U8(unchecked((byte)(sbyte)Mathf.Clamp(Mathf.RoundToInt(s.Y * 127f), -127, 127)));
                for (int c = 0; c < 8; c++)
                {
                    m_out.U8(s.Counters[c]);
                }
                count++;
            }
            int end = m_out.Position;
            m_out.Position = slotCountPos;
            m_out.U8(count);
            m_out.Position = end;
            Vector2 norm;
            // Pointer tail: a presence byte, then x and y as 16-bit fractions of the letterbox.
            if (LocalPointer(out norm))
            {
                m_out.U8(1);
                m_out.U16(Mathf.RoundToInt(norm.x * 65535f));
                m_out.U16(Mathf.RoundToInt(norm.y * 65535f));
            }
            else
            {
                m_out.U8(0);
            }
            // Input goes unreliably, then is logged for prediction under the same sequence number
            // and send time.
            Transport.Send(HostPeer, m_out.Buffer, m_out.Length, false);
            Prediction.RecordInput(m_inputSeq, now, Mirror);
        }

        // ------------------------------------------------------------ close

        public void Close(string reason, bool notifyHost)
        {
            // Repeated calls are ignored, so teardown and OnClosed happen once.
            if (State == States.Closed)
            {
                return;
            }
            bool wasConnected = State == States.Connected;
            State = States.Closed;
            CloseReason = reason;
            Plugin.Log.LogInfo("[Client] session closed: " + reason);
            if (notifyHost)
            {
                try
                {
                    m_out.Reset();
                    m_out.U8((byte)CMsg.Close);
                    m_out.Str(reason);
                    Transport.Send(HostPeer, m_out.Buffer, m_out.Length, true);
                    // One poll with an empty handler gives the goodbye a chance to leave; any
                    // failure is swallowed.
                    Transport.Poll(delegate { return; }); // flush the goodbye
                }
                catch { }
            }
            LocalInput.Capturing = false;
            OwnPointer.Destroy();
            if (Mirror != null)
            {
                Mirror.Dispose();
                Mirror = null;
            }
            // ClientStage.Exit is paired with the Enter made only on a successful welcome.
            if (wasConnected)
            {
                ClientStage.Exit();
            }
            try { Transport.Shutdown(); } catch { }
            Action<string> handler = OnClosed;
            if (handler != null)
            {
                handler(reason);
            }
        }
    }
}
