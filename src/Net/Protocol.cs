namespace CrawlOnline.Net
{
    /// <summary>
    /// Called for every whole message a transport receives. The bytes are only valid during the
    /// call: buf is the transport's own buffer and is reused for the next message.
    /// </summary>
    public delegate void PacketHandler(ulong peer, byte[] buf, int offset, int length, bool reliable);

    /// <summary>
    /// A message link to one or more peers. Reliable sends arrive whole and in order; unreliable
    /// ones may be lost and must fit MaxUnreliableSize.
    /// </summary>
    public interface ITransport
    {
        string Name { get; }
        int MaxUnreliableSize { get; }
        /// <summary>Delivers everything received since the last call, on the calling thread.</summary>
        void Poll(PacketHandler onReceive);
        /// <summary>False if the peer is unknown or the transport is closed.</summary>
        bool Send(ulong peer, byte[] data, int length, bool reliable);
        void ClosePeer(ulong peer);
        void Shutdown();
        LinkInfo GetLinkInfo(ulong peer);
        /// <summary>A line for the log, e.g. an address and port.</summary>
        string DescribePeer(ulong peer);
    }

    /// <summary>
    /// Link statistics for one peer. A transport that keeps no queue reports zeros.
    /// </summary>
    public struct LinkInfo
    {
        public bool Relay;          // traffic goes through a relay server rather than direct
        public int QueuedBytes;     // accepted by Send but not yet on the wire
        public int QueuedPackets;
    }

    /// <summary>Message kinds sent by a guest; the first byte of every message.</summary>
    public enum CMsg : byte
    {
        Hello = 1,
        Close = 4,
        Input = 11,
        TReq = 13,      // texture request: VarU texture def id
    }

    /// <summary>Message kinds sent by the host; the first byte of every message.</summary>
    public enum SMsg : byte
    {
        Welcome = 2,
        Reject = 3,
        Closing = 4,
        Defs = 5,
        Roster = 6,
        ForceFull = 7,  // one record too large for a datagram, sent reliably with its tick
        Snap = 10,
        Vibrate = 12,
        TDef = 14,      // one chunk of a texture's PNG bytes
    }

    /// <summary>
    /// Replicated entity kinds. A record header packs the kind into its low 3 bits, so kinds
    /// must stay below 8.
    /// </summary>
    public enum EntityKind
    {
        Global = 0,
        Renderer = 1,
        Material = 2,
        Camera = 3,
        Audio = 4,
    }

    /// <summary>
    /// Shared definition kinds, sent in Defs batches. HostEntity.PackDef keeps the kind in the
    /// top 8 bits of a reference.
    /// </summary>
    public enum DefKind : byte
    {
        Geom = 1,
        Texture = 2,
        Shader = 3,
        Font = 4,
        Clip = 5,
    }
}
