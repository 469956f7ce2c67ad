// Stand-in for Steam's client API (Steamworks): the client's state behind SteamAPI, SteamFriends,
// SteamMatchmaking and SteamNetworking. The signed-in user comes from STEAM_STANDIN_ID and
// STEAM_STANDIN_NAME (no id = Steam not running). Users, lobbies and invites are files in the folder
// STEAM_STANDIN_DIR (default <temp>/steam-standin), so every process on this machine that uses the
// same folder sees the others:
//   users/<id>.txt        name=<persona name>, port=<P2P UDP port>   (every other user is a friend)
//   lobbies/<id>.txt      owner=<id>, type=<ELobbyType>, limit=<n>, members=<id>,<id>..., data.<key>=<value>
//   invites/<to>-<from>-<n>.txt   from=<id>, lobby=<id>   (taken by <to> as GameLobbyJoinRequested_t)
// Values are URI-escaped. Changes to lobbies take the folder's "lock" file. P2P packets are loopback
// UDP datagrams: sender id (8 bytes), channel (4), message number (4), fragment index (2), fragment
// count (2), then up to 60000 bytes of the message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    /// <summary>
    /// Holds one signed-in user's view of the shared folder and a loopback UDP socket, with the
    /// queues that RunCallbacks drains: call results go to the handler set for their call id, and
    /// then each posted callback goes to every handler of its type. A background thread joins
    /// fragments into whole messages and adds them to s_arrived under its lock. The main thread
    /// moves them into s_held through TakeArrivals, which opens a session for each new sender.
    /// Lobby files change only inside Locked, and ChangeLobby deletes a lobby once its last member
    /// leaves.
    /// </summary>
    internal static class Hub
    {
        public static bool Running;
        public static ulong Me;
        public static string MyName;
        static string s_dir;
        static bool s_exitHooked;

        public static void Check()
        {
            if (!Running) throw new InvalidOperationException("Steamworks is not initialized.");
        }

        // ---------------------------------------------------------------- sign-in

        public static bool Init()
        {
            if (Running) return true;
            string idText = Environment.GetEnvironmentVariable("STEAM_STANDIN_ID");
            ulong id;
            if (string.IsNullOrEmpty(idText) || !ulong.TryParse(idText.Trim(), out id) || id == 0) return false;
            Me = id;
            MyName = Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME");
            if (string.IsNullOrEmpty(MyName)) MyName = "User " + id;
            s_dir = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
            if (string.IsNullOrEmpty(s_dir)) s_dir = Path.Combine(Path.GetTempPath(), "steam-standin");
            foreach (string sub in new[] { "users", "lobbies", "invites" }) Directory.CreateDirectory(Path.Combine(s_dir, sub));

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveBufferSize = 4 << 20;
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            s_socket = socket;
            Thread thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "Steam stand-in P2P" };
            thread.Start(socket);

            Running = true;
            // A user signs in afresh: what an earlier run of this id left behind goes.
            LeaveAllLobbies();
            foreach (string f in Directory.GetFiles(Path.Combine(s_dir, "invites"), Me + "-*")) File.Delete(f);
            int port = ((IPEndPoint)socket.LocalEndPoint).Port;
            WritePairs(UserFile(Me), new List<KeyValuePair<string, string>> { Pair("name", MyName), Pair("port", port.ToString()) });
            if (!s_exitHooked) { s_exitHooked = true; AppDomain.CurrentDomain.ProcessExit += delegate { Shutdown(); }; }
            Console.WriteLine("[Steam stand-in] signed in as " + MyName + " (" + Me + "), P2P port " + port + ", folder " + s_dir);
            return true;
        }

        public static void Shutdown()
        {
            if (!Running) return;
            LeaveAllLobbies();
            try { File.Delete(UserFile(Me)); } catch (IOException) { }
            Running = false;
            Socket socket = s_socket;
            s_socket = null;
            socket.Close();
            s_sessions.Clear();
            s_held.Clear();
            lock (s_arrived) s_arrived.Clear();
            s_posted.Clear();
            s_results.Clear();
            s_lobbyList.Clear();
        }

        public static List<ulong> UserIds() { return Ids("users"); }

        // The ids of the files in one of the folder's subfolders (users, lobbies).
        static List<ulong> Ids(string folder)
        {
            List<ulong> ids = new List<ulong>();
            foreach (string f in Directory.GetFiles(Path.Combine(s_dir, folder), "*.txt"))
            {
                ulong id;
                if (ulong.TryParse(Path.GetFileNameWithoutExtension(f), out id)) ids.Add(id);
            }
            return ids;
        }

        public static Dictionary<string, string> ReadUser(ulong id) { return ReadPairs(UserFile(id)); }

        static string UserFile(ulong id) { return Path.Combine(s_dir, "users", id + ".txt"); }

        // ---------------------------------------------------------------- callbacks

        static readonly Dictionary<Type, List<Action<object>>> s_handlers = new Dictionary<Type, List<Action<object>>>();
        static readonly Dictionary<ulong, Action<object>> s_resultHandlers = new Dictionary<ulong, Action<object>>();
        static readonly List<object> s_posted = new List<object>();
        static readonly List<KeyValuePair<ulong, object>> s_results = new List<KeyValuePair<ulong, object>>();
        static ulong s_nextCall = 1;

        public static void AddHandler(Type type, Action<object> handler)
        {
            List<Action<object>> list;
            if (!s_handlers.TryGetValue(type, out list)) s_handlers[type] = list = new List<Action<object>>();
            list.Add(handler);
        }

        public static void RemoveHandler(Type type, Action<object> handler)
        {
            List<Action<object>> list;
            if (s_handlers.TryGetValue(type, out list)) list.Remove(handler);
        }

        public static void SetResultHandler(ulong call, Action<object> handler)
        {
            if (handler == null) s_resultHandlers.Remove(call);
            else s_resultHandlers[call] = handler;
        }

        public static void Post(object callback) { s_posted.Add(callback); }

        // The answer to a call is ready at once and delivered by the next RunCallbacks.
        public static SteamAPICall_t PostResult(object result)
        {
            ulong call = s_nextCall++;
            s_results.Add(new KeyValuePair<ulong, object>(call, result));
            return new SteamAPICall_t(call);
        }

        public static void RunCallbacks()
        {
            if (!Running) return;
            TakeArrivals();
            TakeInvites();
            List<KeyValuePair<ulong, object>> results = new List<KeyValuePair<ulong, object>>(s_results);
            s_results.Clear();
            foreach (KeyValuePair<ulong, object> r in results)
            {
                Action<object> handler;
                if (!s_resultHandlers.TryGetValue(r.Key, out handler)) continue;
                s_resultHandlers.Remove(r.Key);
                Invoke(handler, r.Value);
            }
            List<object> posted = new List<object>(s_posted);
            s_posted.Clear();
            foreach (object callback in posted)
            {
                List<Action<object>> list;
                if (s_handlers.TryGetValue(callback.GetType(), out list))
                    foreach (Action<object> handler in list.ToArray()) Invoke(handler, callback);
            }
        }

        static void Invoke(Action<object> handler, object value)
        {
            try { handler(value); }
            catch (Exception e) { Console.WriteLine("[Steam stand-in] exception in " + value.GetType().Name + " handler: " + e); }
        }

        // ---------------------------------------------------------------- lobbies

        public sealed class Lobby
        {
            public ulong Id, Owner;
            public ELobbyType Type;
            public int Limit;
            public List<ulong> Members = new List<ulong>();
            public SortedDictionary<string, string> Data = new SortedDictionary<string, string>(StringComparer.Ordinal);
        }

        // Matches of the last RequestLobbyList.
        public static readonly List<ulong> s_lobbyList = new List<ulong>();

        static string LobbyFile(ulong id) { return Path.Combine(s_dir, "lobbies", id + ".txt"); }

        public static List<ulong> LobbyIds() { return Ids("lobbies"); }

        // A lobby id: universe 1, account type chat, instance flag "lobby", and a free account number.
        public static ulong NewLobbyId()
        {
            Random random = new Random();
            ulong id;
            do id = 0x0186000000000000UL | (uint)random.Next(1, int.MaxValue);
            while (File.Exists(LobbyFile(id)));
            return id;
        }

        public static Lobby ReadLobby(ulong id)
        {
            Dictionary<string, string> pairs = ReadPairs(LobbyFile(id));
            if (pairs == null) return null;
            Lobby lobby = new Lobby { Id = id };
            foreach (KeyValuePair<string, string> p in pairs)
            {
                if (p.Key == "owner") lobby.Owner = ulong.Parse(p.Value);
                else if (p.Key == "type") lobby.Type = (ELobbyType)Enum.Parse(typeof(ELobbyType), p.Value);
                else if (p.Key == "limit") lobby.Limit = int.Parse(p.Value);
                else if (p.Key == "members")
                {
                    foreach (string m in p.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) lobby.Members.Add(ulong.Parse(m));
                }
                else if (p.Key.StartsWith("data.", StringComparison.Ordinal)) lobby.Data[p.Key.Substring(5)] = p.Value;
            }
            return lobby;
        }

        public static void WriteLobby(Lobby lobby)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>
            {
                Pair("owner", lobby.Owner.ToString()), Pair("type", lobby.Type.ToString()), Pair("limit", lobby.Limit.ToString()),
                Pair("members", string.Join(",", lobby.Members)),
            };
            foreach (KeyValuePair<string, string> d in lobby.Data) pairs.Add(Pair("data." + d.Key, d.Value));
            WritePairs(LobbyFile(lobby.Id), pairs);
        }

        // Changes the lobby under the folder's lock; change returns false to leave the file as it was.
        // A lobby whose last member left is deleted. Returns false when the lobby does not exist.
        public static bool ChangeLobby(ulong id, Func<Lobby, bool> change)
        {
            bool found = false;
            Locked(delegate
            {
                Lobby lobby = ReadLobby(id);
                if (lobby == null) return;
                found = true;
                if (!change(lobby)) return;
                if (lobby.Members.Count == 0) File.Delete(LobbyFile(id));
                else WriteLobby(lobby);
            });
            return found;
        }

        public static void RemoveMember(Lobby lobby, ulong member)
        {
            lobby.Members.Remove(member);
            // Steam hands the lobby on to the next member when its owner leaves.
            if (lobby.Owner == member && lobby.Members.Count > 0) lobby.Owner = lobby.Members[0];
        }

        static void LeaveAllLobbies()
        {
            foreach (ulong id in LobbyIds())
                ChangeLobby(id, delegate(Lobby lobby)
                {
                    if (!lobby.Members.Contains(Me)) return false;
                    RemoveMember(lobby, Me);
                    return true;
                });
        }

        // One process at a time changes the folder: the lock file is opened without sharing.
        public static void Locked(Action action)
        {
            FileStream lockFile = null;
            while (lockFile == null)
            {
                try { lockFile = new FileStream(Path.Combine(s_dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { Thread.Sleep(1); }
            }
            try { action(); }
            finally { lockFile.Dispose(); }
        }

        // ---------------------------------------------------------------- invites

        public static void Invite(ulong lobby)
        {
            List<string> names = new List<string>();
            foreach (ulong user in UserIds())
            {
                if (user == Me) continue;
                string file = Path.Combine(s_dir, "invites", user + "-" + Me + "-" + DateTime.UtcNow.Ticks + ".txt");
                WritePairs(file, new List<KeyValuePair<string, string>> { Pair("from", Me.ToString()), Pair("lobby", lobby.ToString()) });
                Dictionary<string, string> info = ReadUser(user);
                names.Add(info != null ? info["name"] : user.ToString());
            }
            Console.WriteLine("[Steam stand-in] invite dialog for lobby " + lobby + ": invited "
                + (names.Count == 0 ? "nobody (no other user is signed in)" : string.Join(", ", names)));
        }

        static void TakeInvites()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(s_dir, "invites"), Me + "-*.txt"))
            {
                Dictionary<string, string> invite = ReadPairs(file);
                try { File.Delete(file); } catch (IOException) { }
                if (invite == null) continue;
                Post(new GameLobbyJoinRequested_t
                {
                    m_steamIDLobby = new CSteamID(ulong.Parse(invite["lobby"])),
                    m_steamIDFriend = new CSteamID(ulong.Parse(invite["from"])),
                });
            }
        }

        // ---------------------------------------------------------------- P2P

        const int HeaderSize = 20;
        const int FragmentSize = 60000;
        public const int MaxReliable = 1024 * 1024;
        public const int MaxUnreliable = 1200;

        public sealed class Message
        {
            public ulong From;
            public int Channel;
            public byte[] Data;
        }

        // A session exists once a user sent to us or we sent to them; packets from a user whose
        // session is not accepted are held.
        public sealed class Session
        {
            public bool Accepted;
            public int Port;
        }

        static volatile Socket s_socket;
        static readonly List<Message> s_arrived = new List<Message>(); // filled by the receive thread
        public static readonly List<Message> s_held = new List<Message>(); // in arrival order
        public static readonly Dictionary<ulong, Session> s_sessions = new Dictionary<ulong, Session>();
        static uint s_nextMessage;

        public static bool Send(ulong to, byte[] data, int length, int channel)
        {
            Session session;
            s_sessions.TryGetValue(to, out session);
            int port = session != null ? session.Port : 0;
            if (port == 0)
            {
                Dictionary<string, string> user = ReadUser(to);
                if (user == null) return false;
                port = int.Parse(user["port"]);
            }
            if (session == null) s_sessions[to] = session = new Session();
            session.Port = port;
            // Sending to a user accepts their session.
            session.Accepted = true;

            uint message = s_nextMessage++;
            int count = Math.Max(1, (length + FragmentSize - 1) / FragmentSize);
            byte[] datagram = new byte[HeaderSize + Math.Min(FragmentSize, length)];
            IPEndPoint target = new IPEndPoint(IPAddress.Loopback, port);
            for (int i = 0; i < count; i++)
            {
                int offset = i * FragmentSize;
                int take = Math.Min(FragmentSize, length - offset);
                BitConverter.TryWriteBytes(new Span<byte>(datagram, 0, 8), Me);
                BitConverter.TryWriteBytes(new Span<byte>(datagram, 8, 4), channel);
                BitConverter.TryWriteBytes(new Span<byte>(datagram, 12, 4), message);
                BitConverter.TryWriteBytes(new Span<byte>(datagram, 16, 2), (ushort)i);
                BitConverter.TryWriteBytes(new Span<byte>(datagram, 18, 2), (ushort)count);
                Buffer.BlockCopy(data, offset, datagram, HeaderSize, take);
                try { s_socket.SendTo(datagram, 0, HeaderSize + take, SocketFlags.None, target); }
                catch (SocketException) { }
            }
            return true;
        }

        // Moves what the receive thread got into the held list; a user not seen before opens a
        // session that waits for AcceptP2PSessionWithUser and is announced as P2PSessionRequest_t.
        public static void TakeArrivals()
        {
            lock (s_arrived)
            {
                foreach (Message m in s_arrived)
                {
                    if (!s_sessions.ContainsKey(m.From))
                    {
                        s_sessions[m.From] = new Session();
                        Post(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(m.From) });
                    }
                    s_held.Add(m);
                }
                s_arrived.Clear();
            }
        }

        // The first held packet on the channel from a user whose session is accepted.
        public static int FindPacket(int channel)
        {
            TakeArrivals();
            for (int i = 0; i < s_held.Count; i++)
            {
                Session session;
                if (s_held[i].Channel == channel && s_sessions.TryGetValue(s_held[i].From, out session) && session.Accepted) return i;
            }
            return -1;
        }

        static void ReceiveLoop(object state)
        {
            Socket socket = (Socket)state;
            byte[] buffer = new byte[65536];
            Dictionary<KeyValuePair<ulong, uint>, byte[][]> partial = new Dictionary<KeyValuePair<ulong, uint>, byte[][]>();
            while (true)
            {
                int n;
                EndPoint from = new IPEndPoint(IPAddress.Loopback, 0);
                try { n = socket.ReceiveFrom(buffer, ref from); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (s_socket != socket) return; continue; }
                if (n < HeaderSize) continue;
                ulong sender = BitConverter.ToUInt64(buffer, 0);
                int channel = BitConverter.ToInt32(buffer, 8);
                uint message = BitConverter.ToUInt32(buffer, 12);
                int index = BitConverter.ToUInt16(buffer, 16);
                int count = BitConverter.ToUInt16(buffer, 18);
                byte[] part = new byte[n - HeaderSize];
                Buffer.BlockCopy(buffer, HeaderSize, part, 0, part.Length);
                byte[] data = part;
                if (count > 1)
                {
                    KeyValuePair<ulong, uint> key = new KeyValuePair<ulong, uint>(sender, message);
                    byte[][] parts;
                    if (!partial.TryGetValue(key, out parts)) partial[key] = parts = new byte[count][];
                    if (index >= count) continue;
                    parts[index] = part;
                    if (Array.IndexOf(parts, null) >= 0) continue;
                    partial.Remove(key);
                    int total = 0;
                    foreach (byte[] p in parts) total += p.Length;
                    data = new byte[total];
                    total = 0;
                    foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, data, total, p.Length); total += p.Length; }
                }
                lock (s_arrived) s_arrived.Add(new Message { From = sender, Channel = channel, Data = data });
            }
        }

        // ---------------------------------------------------------------- files

        public static KeyValuePair<string, string> Pair(string key, string value) { return new KeyValuePair<string, string>(key, value); }

        static Dictionary<string, string> ReadPairs(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (IOException) { return null; }
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0) pairs[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
            }
            return pairs;
        }

        // Written beside the file and moved over it, so a reader never sees half a file.
        static void WritePairs(string path, List<KeyValuePair<string, string>> pairs)
        {
            string temp = Path.Combine(Path.GetDirectoryName(path), "~" + Environment.ProcessId + "-" + Path.GetFileName(path));
            using (StreamWriter w = new StreamWriter(temp))
                foreach (KeyValuePair<string, string> p in pairs) w.WriteLine(Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value));
            File.Move(temp, path, true);
        }
    }
}
