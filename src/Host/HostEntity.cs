/*
 * Tracks one replicated entity on the host: its state fields, the tick each field last changed,
 * its destruction, and send and acknowledgement ticks for each client index 0 to 6. Mark and
 * Destroy raise MaxTick. MaskFor compares those ticks with a client's Ack to decide which fields
 * still need sending. CanForget reports when every active client that was sent the entity has
 * acknowledged its destroy.
 */
using System.Collections.Generic;
using CrawlOnline.Net;

namespace CrawlOnline.Host
{
    public sealed class HostEntity
    {
        public readonly int Id;
        public readonly int Kind;
        public readonly EntityState State;
        public readonly int[] FieldTick;
        public int MaxTick;
        public bool Destroyed;
        public int DestroyTick;
        public int SourceIid;
        public object Extra;
        public int LastRefTick;

        // per (entity, client)
        public readonly int[] Ack = new int[7];      // client-confirmed state tick
        public readonly int[] SentTick = new int[7]; // last frame state sent
        public readonly float[] SentTime = new float[7];
        public readonly List<int> DefRefs = new List<int>(4);

        public HostEntity(int id, int kind)
        {
            Id = id;
            Kind = kind;
            State = EntityState.Create(kind);
            FieldTick = new int[State.FieldCount];
            for (int i = 0; i < 7; ++i)
                ResetClient(i);
        }

        public void Mark(int field, int tick)
        {
            FieldTick[field] = tick;
            if (tick > MaxTick) MaxTick = tick;
        }

        public void Destroy(int tick)
        {
            if (Destroyed) return;
            Destroyed = true;
            DestroyTick = tick;
            if (tick > MaxTick) MaxTick = tick;
        }

        public void ResetClient(int c)
        {
            Ack[c] = 0;
            SentTick[c] = 0;
            // -1000 places the last send far in the past, so a reset client looks long overdue.
            SentTime[c] = -1000f;
        }

        /// <summary>
        /// Puts the type in the top 8 bits and the id in the low 24. For example, PackDef(2, 5)
        /// gives 0x02000005. Ids needing more than 24 bits would overlap the type.
        /// </summary>
        public static int PackDef(byte type, int id) => (type << 24) | id;

        public uint MaskFor(int c)
        {
            if (Destroyed)
                return SentTick[c] != 0 && Ack[c] < DestroyTick ? 1u : 0u;
            int a = Ack[c];
            // Comparing against MaxTick lets a client that is up to date skip the per-field scan.
            if (MaxTick <= a) return 0;
            uint m = 0;
            // Field 0 is never included. For example, Ack 5 with FieldTick [0,3,7,9] sets bits 2
            // and 3, giving mask 12.
            for (int i = 1; i < FieldTick.Length; ++i)
                if (FieldTick[i] > a) m |= 1u << i;
            return m;
        }

        /// <summary>True if this entity can be forgotten (acked destroy on active clients).</summary>
        public bool CanForget(bool[] activeClients)
        {
            if (!Destroyed) return false;
            for (int c = 0; c < activeClients.Length; ++c)
                if (activeClients[c] && SentTick[c] != 0 && Ack[c] < DestroyTick)
                    return false;
            return true;
        }
    }
}
