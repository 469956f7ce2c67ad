using System.Collections.Generic;
using CrawlOnline.Net;
using UnityEngine;

namespace CrawlOnline.Client
{
    /// <summary>
    /// Client-side prediction of remote characters we control.
    ///
    /// Every sent input packet is logged. Every drawn frame the movement step is
    /// replayed from the newest server anchor (position/velocity/facing/speeds)
    /// over the logged inputs newer than that anchor.
    ///
    /// Reconciliation remembers what we showed. When the anchor (or the
    /// predicting state) changes, the difference between the previous replay and
    /// the new one is added to an error offset which decays with τ≈100 ms:
    ///
    ///     offset += replay(previous anchor) − replay(new anchor);
    ///     offset *= exp(−dt/τ);
    ///
    /// An offset larger than the snap distance (or negligibly small) is dropped,
    /// and the shown position never leads the anchor by more than a fixed limit.
    /// </summary>
    public sealed class ClientPrediction
    {
        /// <summary>Master switch.</summary>
        public static bool Enabled = true;

        private const int InputRing = 256;
        private const float MaxAnchorAge = 0.5f;
        private const float MaxReplay = .6f;
        private const float CorrectionTime = 0.1f;
        private const float SnapDistance = 40f;
        // Gross-error clamp: the predicted position may never drift further than
        // this from the authoritative one
        private const float MaxLead = 48f;
        private const int PosHistory = 128;

        /// <summary>One outbound input packet.</summary>
        private sealed class InputRec
        {
            public uint Seq;
            public float T;                        // client realtime we captured it
            public readonly Vector2[] Move = new Vector2[8];
            public bool Mouse;                     // a move button was mouse-routed
            public bool MouseWorldValid;
            public Vector2 MouseWorld;
            public bool MouseEdge;
        }

        /// <summary>Per-character (per-player) prediction state.</summary>
        private sealed class Track
        {
            public PredictionAnchor Anchor;
            public float AnchorTime;               // client realtime the anchor was emitted
            public float ReceivedAt;
            public PredictionAnchor Used;          // anchor last displayed
            public float UsedTime;
            public bool UsedActive;
            public bool HasDisplay;                // first frame only initializes Error
            public Vector2 Error;                  // prediction error being decayed
            public Vector2 Display;                // last shown (for instrumentation/offset)
            public bool Active;
            // correction instrumentation (drained into the stats line)
            public float CorrMax, CorrSum;
            public int CorrCount;
            // ring of recently reported positions for PosAt(tick) queries
            public int AnchorTick = -1;
            public readonly int[] Ticks = new int[PosHistory];
            public readonly Vector2[] Positions = new Vector2[PosHistory];
            public int Next, Count;

            public void Store(int tick, Vector2 pos)
            {
                Ticks[Next] = tick;
                Positions[Next] = pos;
                Next = (Next + 1) % PosHistory;
                if (Count < PosHistory)
                {
                    Count++;
                }
            }

            /// <summary>
            /// The reported position for the newest stored tick not after this
            /// tick; the oldest stored position if every stored tick is later.
            /// </summary>
            public Vector2 PosAt(int tick)
            {
                int best = -1, oldest = -1;
                for (int i = 0; i < Count; i++)
                {
                    int t = Ticks[i];
                    // Newest tick not after the query. Entries past Count are unwritten and never
                    // examined.
                    if (t <= tick && (best < 0 || t > Ticks[best]))
                    {
                        best = i;
                    }
                    if (oldest < 0 || t < Ticks[oldest])
                    {
                        oldest = i;
                    }
                }
                // With nothing stored, fall back to the current anchor position, or zero.
                return best >= 0 ? Positions[best]
                    : oldest >= 0 ? Positions[oldest]
                    : (Anchor != null ? Anchor.Pos : Vector2.zero);
            }
        }

        private readonly InputRec[] m_ring = new InputRec[InputRing];
        private readonly Track[] m_tracks = new Track[4];
        private int m_head;                        // logical start of the log
        private int m_count;                       // records in the log
        private float m_mouseEdge;

        // ------------------------------------------------------------------ input side

        public ClientPrediction()
        {
            for (int i = 0; i < InputRing; i++)
            {
                m_ring[i] = new InputRec();
            }
        }

        private InputRec Rec(int logical)
        {
            return m_ring[(m_head + logical) % InputRing];
        }

        /// <summary>
        /// Record the input packet just sent and map the local pointer into host
        /// space so mouse-routed move intent can be predicted later.
        /// </summary>
        public void RecordInput(uint seq, float now, SceneMirror mirror)
        {
            InputRec rec;
            // Append while the ring has room. Once it holds 256 records the oldest is overwritten
            // and the logical start advances.
            if (m_count < InputRing)
            {
                rec = m_ring[(m_head + m_count++) % InputRing];
            }
            else
            {
                rec = m_ring[m_head];
                m_head = (m_head + 1) % InputRing;
            }
            rec.Seq = seq;
            rec.T = now;
            for (int q = 0; q < 8; q++)
            {
                LocalInput.Slot s = LocalInput.Slots[q];
                // Same rounding as the wire encoding in SendInput, so replay uses the stick values
                // the host receives. Example: 0.5 becomes 64/127≈0.504.
                rec.Move[q] = s.Engaged ? new Vector2(Quantize(s.X), Quantize(s.Y)) : Vector2.zero;
            }
            rec.Mouse = LocalInput.MouseMode && !LocalInput.Suppress;
            rec.MouseWorldValid = false;
            rec.MouseEdge = false;
            if (rec.Mouse && mirror != null)
            {
                Vector2 hostPx, norm;
                mirror.PointerToHost(LocalInput.MousePx, out hostPx, out norm);
                Camera gameCamera;
                if (mirror.TryGetCamera(mirror.GameCameraId, out gameCamera))
                {
                    rec.MouseWorld = (Vector2)gameCamera.ScreenToWorldPoint(hostPx);
                    rec.MouseWorldValid = true;
                    // The edge width comes from the most recent anchor and is 0 until one arrives.
                    rec.MouseEdge = norm.x <= m_mouseEdge || norm.x >= (1f - m_mouseEdge);
                }
            }
        }

        private static float Quantize(float v)
        {
            return Mathf.Clamp(Mathf.RoundToInt(v * 127f), -127, 127) / 127f;
        }

        private InputRec FindSeq(uint seq)
        {
            // Newest-first scan. Sequences only grow, so it stops at the first older one. Returns
            // null when the acked packet has already left the ring.
            for (int i = m_count - 1; i >= 0; i--)
            {
                InputRec r = Rec(i);
                if (r.Seq == seq)
                {
                    return r;
                }
                if (r.Seq < seq)
                {
                    break;
                }
            }
            return null;
        }

        /// <summary>Fold this scan's anchors into the per-character track.</summary>
        public void OnAnchors(int tick, uint ackSeq, int holdMs, List<PredictionAnchor> anchors)
        {
            float now = Time.realtimeSinceStartup;
            InputRec ackRec = FindSeq(ackSeq);
            for (int i = 0; i < anchors.Count; i++)
            {
                PredictionAnchor a = anchors[i];
                if (a.Player < 0 || a.Player >= m_tracks.Length)
                {
                    continue;
                }
                Track t = m_tracks[a.Player] ?? (m_tracks[a.Player] = new Track());
                t.Store(tick, a.Pos);
                // Store runs first so PosAt also sees late scans. An equal or older tick never
                // replaces the anchor.
                if (tick <= t.AnchorTick)
                {
                    continue;   // older reordered scan
                }
                t.AnchorTick = tick;
                t.Anchor = a;
                t.ReceivedAt = now;
                // Estimated client realtime of the anchor's state: when the acked input was
                // captured, plus the host's hold, minus the anchor's apply delay, never later than
                // now. Example: T=10.000, holdMs=30, ApplyDelay=0.010 gives 10.020. An unknown ack
                // yields -1000, which fails the MaxReplay test in Update, so that anchor is shown
                // unpredicted.
                t.AnchorTime = ackRec != null
                    ? Mathf.Min(now, ackRec.T + holdMs * 0.001f - a.ApplyDelay)
                    : -1000f;
                m_mouseEdge = a.MouseEdge;
            }
        }

        // ------------------------------------------------------------------ the prediction

        /// <summary>Per drawn frame: replay, reconcile, and fill the track's display position.</summary>
        public void Update(float dt)
        {
            float now = Time.realtimeSinceStartup;
            for (int pl = 0; pl < m_tracks.Length; pl++)
            {
                Track t = m_tracks[pl];
                if (t == null || t.Anchor == null)
                {
                    continue;
                }
                // Prediction needs both a recently received anchor and an anchor time within the
                // replay window.
                bool want = Enabled && (now - t.ReceivedAt) < MaxAnchorAge
                    && (now - t.AnchorTime) < MaxReplay;
                Vector2 target = want ? Replay(t.Anchor, t.AnchorTime, now) : t.Anchor.Pos;
                // The first frame has no previous display to reconcile against.
                if (!t.HasDisplay)
                {
                    t.HasDisplay = true;
                    t.Error = Vector2.zero;
                }
                else if (!ReferenceEquals(t.Used, t.Anchor) || t.UsedActive != want)
                {
                    // reconcile what we showed last frame against what we show now
                    Vector2 previous = t.UsedActive ? Replay(t.Used, t.UsedTime, now) : t.Used.Pos;
                    // Offsetting by the jump keeps this frame's shown position where last frame's
                    // replay put it. Example: previous (100,0) and target (96,0) add (4,0), which
                    // then decays away.
                    t.Error += previous - target;
                    float mag = (previous - target).magnitude;
                    t.CorrMax = Mathf.Max(t.CorrMax, mag);
                    t.CorrSum += mag;
                    t.CorrCount++;
                }
                t.Used = t.Anchor;
                t.UsedTime = t.AnchorTime;
                t.UsedActive = want;

                // Frame-rate independent decay. At dt=16 ms the factor is exp(-0.16)≈0.85. A
                // negative dt is treated as zero so the error never grows.
                t.Error *= Mathf.Exp(-Mathf.Max(0f, dt) / CorrectionTime);
                // Errors beyond 40 units jump straight to the new replay. Below 0.01 units they
                // are zeroed, which also lets an idle track reach the retirement test.
                if (t.Error.sqrMagnitude > (SnapDistance * SnapDistance) || t.Error.sqrMagnitude < 1e-4f)
                {
                    t.Error = Vector2.zero;   // snap: accept the new replay
                }
                Vector2 display = target + t.Error;
                Vector2 lead = display - t.Anchor.Pos;
                // Final clamp on the total: whatever the error, the display stays within 48 units
                // of the host-reported position.
                if (lead.sqrMagnitude > (MaxLead * MaxLead))
                {
                    display = t.Anchor.Pos + lead.normalized * MaxLead;
                }
                t.Display = display;
                t.Active = want;
                // A stale, settled track is dropped. The next anchor for this player recreates it
                // empty, with a fresh first frame.
                if (!want && (now - t.ReceivedAt) > 3f && t.Error == Vector2.zero)
                {
                    m_tracks[pl] = null;   // retire an idle track
                }
            }
        }

        /// <summary>Per-frame predicted-vs-reported diagnostic text; drains the correction window.</summary>
        public string Describe()
        {
            var sb = new System.Text.StringBuilder();
            float now = Time.realtimeSinceStartup;
            for (int pl = 0; pl < m_tracks.Length; pl++)
            {
                Track t = m_tracks[pl];
                if (t == null || t.Anchor == null)
                {
                    continue;
                }
                sb.Append(" [P").Append(pl).Append(t.Active ? " predicting" : " off")
                  .Append(" slot=").Append(t.Anchor.RemoteSlot)
                  .Append(" lead=").Append((t.Display - t.Anchor.Pos).magnitude.ToString("F1"))
                  .Append(" err=").Append(t.Error.magnitude.ToString("F1"))
                  .Append(" corr avg=").Append((t.CorrCount > 0 ? t.CorrSum / t.CorrCount : 0f).ToString("F2"))
                  .Append(" max=").Append(t.CorrMax.ToString("F1"))
                  .Append(" n=").Append(t.CorrCount)
                  .Append(" anchorAge=").Append(((now - t.AnchorTime) * 1000f).ToString("F0"))
                  .Append("ms vel=").Append(t.Anchor.Vel.magnitude.ToString("F0"))
                  .Append(t.Anchor.CanMove ? "" : " cantMove")
                  .Append("]");
                // Reading drains the correction window, so each call reports only corrections
                // since the previous call.
                t.CorrMax = 0f;
                t.CorrSum = 0f;
                t.CorrCount = 0;
            }
            return sb.Length > 0 ? sb.ToString() : " [no prediction]";
        }

        /// <summary>
        /// Display minus the reported position for simulation tick
        /// <paramref name="tick"/> — what a client-side effect anchored to that
        /// host tick must add to its reported spot (0,0 when nothing is shown for
        /// the player).
        /// </summary>
        public Vector2 OffsetFor(int player, int tick)
        {
            Track t = player >= 0 && player < m_tracks.Length ? m_tracks[player] : null;
            if (t == null || !t.HasDisplay)
            {
                return Vector2.zero;
            }
            return t.Display - t.PosAt(tick);
        }

        /// <summary>The track driven by the mouse-move input slot, if fresh.</summary>
        public bool TryGetMouseCharacter(out Vector2 display, out PredictionAnchor anchor)
        {
            float now = Time.realtimeSinceStartup;
            for (int pl = 0; pl < m_tracks.Length; pl++)
            {
                Track t = m_tracks[pl];
                // Slot 4 is the mouse-routed slot, as in MoveOf.
                if (t != null && t.Anchor != null && t.HasDisplay && t.Anchor.RemoteSlot == 4
                    && (now - t.ReceivedAt) <= MaxAnchorAge)
                {
                    display = t.Display;
                    anchor = t.Anchor;
                    return true;
                }
            }
            display = Vector2.zero;
            anchor = null;
            return false;
        }

        // ------------------------------------------------------------------ the replay

        /// <summary>
        /// Apply every client input sampled since <paramref name="t0"/>, one per
        /// FixedTime tick, to a copy of the anchor, until <paramref name="now"/>.
        /// </summary>
        private Vector2 Replay(PredictionAnchor a, float t0, float now)
        {
            // Replay never covers more than 0.6 s, however old the anchor time is.
            float lo = Mathf.Max(t0, now - MaxReplay);
            Vector2 pos = a.Pos, vel = a.Vel;
            Vector2 face = a.Face.sqrMagnitude > 1e-6f ? a.Face.normalized : Vector2.right;
            // Step length follows the host's fixed step, bounded to 5..50 ms. 0.6 s at 5 ms is 120
            // steps, within the 400-step guard.
            float h = Mathf.Clamp(a.FixedDt, 0.005f, 0.05f);
            if (m_count == 0)
            {
                return pos;
            }
            int li = 0;
            // Start at the last record captured at or before the window start. If every record is
            // newer, the first logged one is used.
            while (li + 1 < m_count && Rec(li + 1).T <= lo)
            {
                li++;
            }
            int steps = 0;
            while (lo < now - 1e-5f && steps < 400)
            {
                // The final step is shortened so the replay ends exactly at now.
                float dtStep = Mathf.Min(h, now - lo);
                while (li + 1 < m_count && Rec(li + 1).T <= lo)
                {
                    li++;
                }
                // The mouse direction depends on the current replayed position, so it is
                // recomputed every step.
                Vector2 input = MoveOf(Rec(li), a, pos);
                Step(a, ref pos, ref vel, ref face, input, dtStep);
                lo += dtStep;
                steps++;
            }
            return pos;
        }

        /// <summary>
        /// Move input for the anchor's remote slot: the logged stick value, or for
        /// the mouse-routed slot the direction from the character to the mouse
        /// world position, scaled like the host's mouse movement.
        /// </summary>
        private static Vector2 MoveOf(InputRec rec, PredictionAnchor a, Vector2 pos)
        {
            int slot = a.RemoteSlot;
            if (slot < 0 || slot >= 8)
            {
                return Vector2.zero;
            }
            if (slot != 4 || !rec.Mouse)
            {
                return rec.Move[slot];
            }
            SystemInput host = Singleton<SystemInput>.m_instance;
            if (!rec.MouseWorldValid || host == null)
            {
                return Vector2.zero;
            }
            // The direction is measured from the aim point, offset vertically from the character
            // position.
            Vector2 raw = rec.MouseWorld - (pos + new Vector2(0f, a.AimOffsetY));
            float len = raw.magnitude;
            Vector2 dir = len > 1e-5f ? raw / len : Vector2.zero;
            if (rec.MouseEdge)
            {
                // At the screen edge the distance is treated as 100 regardless of the real pointer
                // distance.
                len = 100f;   // full push at the screen edge
            }
            // Inside the dead zone, or inside the indicator's fade radius when an indicator prefab
            // exists, there is no movement.
            if (len < host.m_mouseDeadZone.m_min
                || (host.m_prefabMouseDirectionIndicator != null && len < host.m_mouseArrowFadeRadius.m_min))
            {
                return Vector2.zero;
            }
            return dir * Utils.Interpolate(
                host.m_mouseMinRunSpeed, 1f, host.m_mouseDeadZone.m_min, host.m_mouseDeadZone.Max, len);
        }

        /// <summary>One simulated movement step of the character.</summary>
        private static void Step(PredictionAnchor a, ref Vector2 pos, ref Vector2 vel, ref Vector2 face,
            Vector2 input, float h)
        {
            // Input longer than unit length is scaled down to length 1.
            float max = input.magnitude;
            if (max > 1f)
            {
                input /= max;
                max = 1f;
            }
            float magnitude;
            Vector2 normalized;
            // Magnitudes of 0.05 or less count as no input and keep the current facing.
            if (max > 0.05f)
            {
                magnitude = max;
                normalized = input / max;
            }
            else
            {
                input = Vector2.zero;
                max = 0f;
                magnitude = 0f;
                normalized = face;
            }
            // A negative InputMul leaves input unscaled. Otherwise, when not MoveFree, only the
            // non-negative component along the facing survives and the facing is locked.
            if (a.InputMul >= 0f)
            {
                if (!a.MoveFree)
                {
                    input = face * Mathf.Max(0f, Vector2.Dot(input, face) * a.InputMul);
                    magnitude = 0f;
                    normalized = face;
                }
                else
                {
                    input *= a.InputMul;
                }
                max = input.magnitude;
            }
            if (!a.CanMove)
            {
                input = Vector2.zero;
                max = 0f;
                magnitude = 0f;
            }
            if (magnitude > 0.05f)
            {
                face = normalized;
            }
            float maxSpeed = Mathf.Max(1f, a.SpeedMax);
            // Caps each rate at SpeedMax/FixedDt, so k below is at most 1/FixedDt. Example:
            // SpeedMax 10 and FixedDt 0.02 give a cap of 500.
            float kcap = maxSpeed / Mathf.Max(0.001f, a.FixedDt);
            float accel = Mathf.Min(a.Accel, kcap);
            float decel = Mathf.Min(a.Decel, kcap);
            float friction = Mathf.Min(a.Friction, kcap);
            Vector2 perp = new Vector2(-face.y, face.x);
            float along = Vector2.Dot(vel, face);
            float cross = Vector2.Dot(vel, perp);
            float k;
            // Accelerate only with input, and with AnimTagVel set only while speed along the
            // facing is at most the input share of max speed. Otherwise decelerate.
            if (max > 0f && (a.AnimTagVel == 0f || along <= (max * maxSpeed)))
            {
                Vector2 moveDir = vel.sqrMagnitude > 1e-6f ? vel.normalized : Vector2.zero;
                // The share of input opposing current motion uses AccelRev instead of Accel.
                float revF = Mathf.Max(0f, Vector2.Dot(-moveDir, input)); // deceleration ratio
                vel = vel + input * (accel * (1f - revF) + a.AccelRev * revF) * h;
                k = accel / maxSpeed;
            }
            else
            {
                k = decel / maxSpeed;
            }
            // Damping proportional to velocity: decel or accel rate along the facing, friction
            // sideways.
            Vector2 force = along * face * k * h + cross * perp * (friction / maxSpeed) * h;
            force -= a.AnimTagVel * face * k * h;
            // The damping is removed only when it points with the velocity. If it would exceed the
            // velocity, the character stops rather than reversing.
            if (Vector2.Dot(force, vel) >= 0f)
            {
                vel = force.sqrMagnitude < vel.sqrMagnitude ? vel - force : Vector2.zero;
            }
            pos = pos + vel * h;

            // keep within the anchor's free-move rectangle
            if (pos.x < a.Pos.x - a.FreeLeft)
            {
                pos.x = a.Pos.x - a.FreeLeft;
                if (vel.x < 0f)
                {
                    vel.x = 0f;
                }
            }
            if (pos.x > a.Pos.x + a.FreeRight)
            {
                pos.x = a.Pos.x + a.FreeRight;
                if (vel.x > 0f)
                {
                    vel.x = 0f;
                }
            }
            if (pos.y < a.Pos.y - a.FreeDown)
            {
                pos.y = a.Pos.y - a.FreeDown;
                if (vel.y < 0f)
                {
                    vel.y = 0f;
                }
            }
            if (pos.y > a.Pos.y + a.FreeUp)
            {
                pos.y = a.Pos.y + a.FreeUp;
                if (vel.y > 0f)
                {
                    vel.y = 0f;
                }
            }
        }
    }
}
