// Stand-in for Steam's backend (Steam is not on this machine): the shared folder that the Steam stand-in's instances talk through.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Steamworks.Data;

namespace Steamworks
{
    internal sealed class PeerFile
    {
        public ulong Id;
        public string Name = "";
        public uint AppId;
        public int Pid;
        public long Seen;
        public Dictionary<string, string> Presence = new Dictionary<string, string>();
    }

    internal sealed class LobbyFile
    {
        public ulong Id;
        public ulong Owner;
        public int Max;
        public string Type = "invisible";
        public bool Joinable = true;
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        public List<ulong> Members = new List<ulong>();
    }

    internal sealed class InviteFile
    {
        public ulong Lobby;
        public ulong From;
    }

    internal static class StandIn
    {
        /// <summary>
        /// A peer whose heartbeat file is older than this counts as offline for Alive, Others and
        /// lobby pruning; with Beat running every second, that is about six missed beats.
        /// </summary>
        private const long StaleMs = 6000;

        public static bool Up;
        public static ulong Me;
        public static string MyName = "";
        public static uint AppId;
        public static string Dir = "";

        private static int mainThread;
        private static Timer beat;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static long tmpCounter, packetSeq;
        private static bool pumping;
        private static int polledFrame = -1, scannedFrame = -1;
        private static long polledAt = -100000, scannedAt = -100000, peersAt = -100000;

        private static readonly object presenceLock = new object();
        private static readonly Dictionary<string, string> presence = new Dictionary<string, string>();
        private static Dictionary<ulong, PeerFile> peers = new Dictionary<ulong, PeerFile>();

        private static readonly Dictionary<ulong, LobbyFile> lobbies = new Dictionary<ulong, LobbyFile>();
        private static readonly Dictionary<ulong, List<ulong>> joined = new Dictionary<ulong, List<ulong>>();

        private static readonly HashSet<ulong> sessions = new HashSet<ulong>();
        private static readonly Dictionary<int, Queue<P2Packet>> queues = new Dictionary<int, Queue<P2Packet>>();
        private static readonly List<(ulong From, int Channel, P2Packet Packet, long At)> unaccepted = new List<(ulong, int, P2Packet, long)>();
        private static readonly Dictionary<ulong, long> requestedAt = new Dictionary<ulong, long>();
        private static readonly Dictionary<ulong, long> failedAt = new Dictionary<ulong, long>();
        private static readonly List<(ulong Id, P2PSessionError Error)> failures = new List<(ulong, P2PSessionError)>();

        public static readonly List<(ulong Lobby, ulong From)> Invites = new List<(ulong, ulong)>();
        public static readonly List<Action> HostActions = new List<Action>();

        private static long Ms => clock.ElapsedMilliseconds;
        private static long UnixMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        private static string Sub(params string[] parts) => Path.Combine(new[] { Dir }.Concat(parts).ToArray());

        public static void Require()
        {
            if (!Up) throw new InvalidOperationException("Steam isn't running (SteamClient.Init hasn't been called)");
        }

        // --- start and stop -------------------------------------------------------------

        public static void Init(uint appId)
        {
            if (Up) throw new InvalidOperationException("Calling SteamClient.Init but is already initialized");
            int pid = Environment.ProcessId;
            string idText = Environment.GetEnvironmentVariable("STEAM_ID");
            // Unlike a real Steam login, the ID comes from STEAM_ID when it parses to a nonzero
            // number, otherwise from a fixed base plus the process id, so two processes on one
            // machine get different IDs.
            Me = ulong.TryParse(idText, out ulong id) && id != 0 ? id : 76561197960265728UL + (ulong)pid;
            string name = Environment.GetEnvironmentVariable("STEAM_NAME");
            MyName = string.IsNullOrWhiteSpace(name) ? "Player" + (uint)(Me & 0xffffffffUL) : name.Trim();
            string dir = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
            Dir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "steam-standin") : dir);
            AppId = appId;
            foreach (string d in new[] { Sub("peers"), Sub("lobbies"), Sub("inbox", Me.ToString()), Sub("invites", Me.ToString()) })
                Directory.CreateDirectory(d);
            foreach (string old in Directory.GetFiles(Sub("inbox", Me.ToString()))) TryDelete(old);
            foreach (string old in Directory.GetFiles(Sub("invites", Me.ToString()))) TryDelete(old);
            mainThread = Environment.CurrentManagedThreadId;
            Up = true;
            Beat();
            beat = new Timer(_ => Beat(), null, 1000, 1000);
            RefreshPeers();
        }

        public static void Shutdown()
        {
            if (!Up) return;
            foreach (ulong lobby in joined.Keys.ToList()) Leave(lobby);
            beat?.Dispose();
            beat = null;
            Up = false;
            TryDelete(Sub("peers", Me + ".json"));
            lobbies.Clear(); joined.Clear(); sessions.Clear(); queues.Clear(); unaccepted.Clear();
            failures.Clear(); Invites.Clear(); HostActions.Clear();
        }

        private static void Beat()
        {
            if (!Up) return;
            var me = new PeerFile { Id = Me, Name = MyName, AppId = AppId, Pid = Environment.ProcessId, Seen = UnixMs };
            lock (presenceLock)
            {
                foreach (var kv in presence) me.Presence[kv.Key] = kv.Value;
                try { WriteJson(Sub("peers", Me + ".json"), me); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        public static void SetPresence(string key, string value)
        {
            lock (presenceLock)
            {
                if (string.IsNullOrEmpty(value)) presence.Remove(key);
                else presence[key] = value;
            }
            Beat();
        }

        // --- files ---------------------------------------------------------------------

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static void WriteJson(string path, object value) => WriteBytes(path, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));

        private static void WriteBytes(string path, byte[] bytes)
        {
            string temp = path + "." + Environment.ProcessId + "." + Interlocked.Increment(ref tmpCounter) + ".tmp";
            File.WriteAllBytes(temp, bytes);
            // Each write goes to a temporary file named by process id and a counter, then is moved
            // over the target, so concurrent writers never share a temporary file.
            File.Move(temp, path, true);
        }

        private static T ReadJson<T>(string path) where T : class
        {
            // Tries up to four times, 2 ms apart, when the file may be mid-write or unreadable; a
            // missing file or directory gives null at once.
            for (int i = 0; ; i++)
            {
                try { return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)); }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch (JsonException) { if (i >= 3) return null; }
                catch (IOException) { if (i >= 3) return null; }
                Thread.Sleep(2);
            }
        }

        private static T Locked<T>(Func<T> work)
        {
            string path = Sub("lock");
            var waited = Stopwatch.StartNew();
            while (true)
            {
                FileStream held = null;
                try { held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (waited.ElapsedMilliseconds < 3000) { Thread.Sleep(3); continue; }
                using (held) return work();
            }
        }

        // --- peers (the friends list) --------------------------------------------------

        public static void RefreshPeers()
        {
            peersAt = Ms;
            var now = new Dictionary<ulong, PeerFile>();
            string dir = Sub("peers");
            if (Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    PeerFile p = ReadJson<PeerFile>(file);
                    if (p != null && p.Id != 0 && p.Id != Me && UnixMs - p.Seen > 60000) TryDelete(file);
                    else if (p != null && p.Id != 0) now[p.Id] = p;
                }
            peers = now;
        }

        private static PeerFile Peer(ulong id, bool refreshIfUnknown = true)
        {
            if (!peers.TryGetValue(id, out PeerFile p) && refreshIfUnknown && Ms - peersAt > 200)
            {
                RefreshPeers();
                peers.TryGetValue(id, out p);
            }
            return p;
        }

        public static bool Alive(ulong id)
        {
            if (Up && id == Me) return true;
            PeerFile p = Peer(id);
            return p != null && UnixMs - p.Seen < StaleMs;
        }

        public static IEnumerable<ulong> Others()
        {
            if (Ms - peersAt > 500) RefreshPeers();
            return peers.Values.Where(p => p.Id != Me && UnixMs - p.Seen < StaleMs).Select(p => p.Id).ToList();
        }

        public static string NameOf(ulong id)
        {
            if (Up && id == Me) return MyName;
            PeerFile p = Peer(id);
            return p != null ? p.Name : "[unknown]";
        }

        public static bool PlaysThisGame(ulong id) => Alive(id) && (id == Me || Peer(id)?.AppId == AppId);

        public static string PresenceOf(ulong id, string key)
        {
            RefreshPeers();
            PeerFile p = Peer(id);
            return p != null && p.Presence != null && p.Presence.TryGetValue(key, out string v) ? v : "";
        }

        // --- lobbies -------------------------------------------------------------------

        private static string LobbyPath(ulong id) => Sub("lobbies", id + ".json");

        public static LobbyFile Lobby(ulong id)
        {
            if (!lobbies.TryGetValue(id, out LobbyFile f) && Up)
            {
                f = ReadJson<LobbyFile>(LobbyPath(id));
                if (f != null) lobbies[id] = f;
            }
            return f;
        }

        public static LobbyFile RefreshLobby(ulong id)
        {
            LobbyFile f = ReadJson<LobbyFile>(LobbyPath(id));
            if (f != null) lobbies[id] = f; else lobbies.Remove(id);
            return f;
        }

        private static void Prune(LobbyFile f)
        {
            f.Members.RemoveAll(m => !Alive(m));
            if (!f.Members.Contains(f.Owner)) f.Owner = f.Members.Count > 0 ? f.Members[0] : 0;
        }

        public static LobbyFile Change(ulong id, Func<LobbyFile, bool> edit)
        {
            RefreshPeers();
            LobbyFile result = Locked(() =>
            {
                string path = LobbyPath(id);
                LobbyFile f = ReadJson<LobbyFile>(path);
                if (f == null) return null;
                int before = f.Members.Count;
                Prune(f);
                // Pruning alone counts as a change, so a lobby whose dead members were dropped is
                // rewritten, and one left empty has its file deleted and reads as gone (null).
                bool changed = edit(f) || f.Members.Count != before;
                if (!changed) return f;
                if (f.Members.Count == 0) { TryDelete(path); return null; }
                WriteJson(path, f);
                return f;
            });
            if (result != null) lobbies[id] = result; else lobbies.Remove(id);
            return result;
        }

        public static ulong CreateLobby(int max)
        {
            Require();
            RefreshPeers();
            var rng = new Random();
            return Locked(() =>
            {
                while (true)
                {
                    ulong id = 0x0186000000000000UL | (uint)rng.Next(1, int.MaxValue);
                    string path = LobbyPath(id);
                    if (File.Exists(path)) continue;
                    var f = new LobbyFile { Id = id, Owner = Me, Max = max, Members = new List<ulong> { Me } };
                    WriteJson(path, f);
                    lobbies[id] = f;
                    joined[id] = new List<ulong>(f.Members);
                    return id;
                }
            });
        }

        public static RoomEnter Join(ulong id)
        {
            Require();
            RoomEnter result = RoomEnter.Error;
            LobbyFile f = Change(id, l =>
            {
                if (l.Members.Contains(Me)) { result = RoomEnter.Success; return false; }
                if (!l.Joinable) { result = RoomEnter.NotAllowed; return false; }
                if (l.Members.Count >= l.Max) { result = RoomEnter.Full; return false; }
                l.Members.Add(Me);
                result = RoomEnter.Success;
                return true;
            });
            if (f == null) return RoomEnter.DoesntExist;
            if (result == RoomEnter.Success) joined[id] = new List<ulong>(f.Members);
            return result;
        }

        public static void Leave(ulong id)
        {
            if (!Up) return;
            joined.Remove(id);
            Change(id, l =>
            {
                if (!l.Members.Remove(Me)) return false;
                if (l.Owner == Me) l.Owner = l.Members.Count > 0 ? l.Members[0] : 0;
                return true;
            });
        }

        public static bool OwnerEdit(ulong id, Func<LobbyFile, bool> edit)
        {
            Require();
            bool done = false;
            Change(id, l =>
            {
                if (l.Owner != Me) return false;
                done = true;
                return edit(l);
            });
            return done;
        }

        public static Lobby[] Search(List<(string Key, string Value)> filters, int max)
        {
            Require();
            RefreshPeers();
            var found = new List<Lobby>();
            string dir = Sub("lobbies");
            if (!Directory.Exists(dir)) return found.ToArray();
            foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
            {
                LobbyFile f = ReadJson<LobbyFile>(file);
                if (f == null) continue;
                if (!f.Members.Any(Alive)) { Change(f.Id, _ => false); continue; }
                if (!f.Joinable || (f.Type != "public" && f.Type != "invisible")) continue;
                if (filters.Any(k => !f.Data.TryGetValue(k.Key, out string v) || v != k.Value)) continue;
                lobbies[f.Id] = f;
                found.Add(new Lobby(f.Id));
                if (found.Count >= max) break;
            }
            return found.ToArray();
        }

        public static Lobby? LobbyOfFriend(ulong friend)
        {
            if (!Alive(friend)) return null;
            string dir = Sub("lobbies");
            if (!Directory.Exists(dir)) return null;
            foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
            {
                LobbyFile f = ReadJson<LobbyFile>(file);
                if (f != null && f.Members.Contains(friend) && (f.Type == "public" || f.Type == "friends")) return new Lobby(f.Id);
            }
            return null;
        }

        public static bool Invite(ulong lobby, ulong friend)
        {
            Require();
            if (friend == Me || !Alive(friend)) return false;
            string dir = Sub("invites", friend.ToString());
            Directory.CreateDirectory(dir);
            WriteJson(Path.Combine(dir, lobby + "-" + Me + ".json"), new InviteFile { Lobby = lobby, From = Me });
            return true;
        }

        // --- P2P -----------------------------------------------------------------------

        public static bool Send(ulong to, byte[] data, int length, int channel, P2PSend how)
        {
            Require();
            if (data == null) return false;
            if (length < 0) length = data.Length;
            if (length > data.Length || length == 0 || to == Me || to == 0) return false;
            if ((how == P2PSend.Unreliable || how == P2PSend.UnreliableNoDelay) ? length > 1200 : length > 1024 * 1024) return false;
            if (!Alive(to))
            {
                // Sending to an offline peer still returns true; a failure is queued at most once
                // per 5 seconds per peer, as DestinationNotLoggedIn when no peer file is known and
                // otherwise Timeout, and RunCallbacks raises it.
                if (!failedAt.TryGetValue(to, out long at) || Ms - at > 5000)
                {
                    failedAt[to] = Ms;
                    failures.Add((to, Peer(to, false) == null ? P2PSessionError.DestinationNotLoggedIn : P2PSessionError.Timeout));
                }
                return true;
            }
            sessions.Add(to);
            var bytes = new byte[12 + length];
            BitConverter.GetBytes(Me).CopyTo(bytes, 0);
            BitConverter.GetBytes(channel).CopyTo(bytes, 8);
            Buffer.BlockCopy(data, 0, bytes, 12, length);
            string dir = Sub("inbox", to.ToString());
            Directory.CreateDirectory(dir);
            if (packetSeq == 0) packetSeq = DateTime.UtcNow.Ticks;
            // A packet file holds 8 bytes of sender id, 4 bytes of channel, then the data; names
            // are sender then sequence, both zero-padded to 20 digits, so ScanInbox's ordinal sort
            // delivers each sender's packets in send order.
            WriteBytes(Path.Combine(dir, Me.ToString("D20") + "-" + (++packetSeq).ToString("D20") + ".pkt"), bytes);
            return true;
        }

        private static Queue<P2Packet> Queue(int channel)
        {
            if (!queues.TryGetValue(channel, out var q)) queues[channel] = q = new Queue<P2Packet>();
            return q;
        }

        private static void ScanInbox()
        {
            scannedFrame = UnityEngine.Time.frameCount;
            scannedAt = Ms;
            string dir = Sub("inbox", Me.ToString());
            if (!Directory.Exists(dir)) return;
            string[] files = Directory.GetFiles(dir, "*.pkt");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                byte[] bytes;
                try { bytes = File.ReadAllBytes(file); File.Delete(file); }
                catch (IOException) { continue; }
                if (bytes.Length < 12) continue;
                ulong from = BitConverter.ToUInt64(bytes, 0);
                int channel = BitConverter.ToInt32(bytes, 8);
                var packet = new P2Packet { SteamId = from, Data = bytes.Skip(12).ToArray() };
                // Packets from peers without an accepted session wait in unaccepted until Accept
                // moves them to their channel queues or they expire after 10 seconds.
                if (sessions.Contains(from)) Queue(channel).Enqueue(packet);
                else unaccepted.Add((from, channel, packet, Ms));
            }
        }

        public static bool Available(out uint size, int channel)
        {
            size = 0;
            Require();
            Poll();
            var q = Queue(channel);
            if (q.Count == 0 && (scannedFrame != UnityEngine.Time.frameCount || Ms - scannedAt >= 5)) ScanInbox();
            if (q.Count == 0) return false;
            size = (uint)q.Peek().Data.Length;
            return true;
        }

        public static P2Packet? Read(int channel)
        {
            Require();
            var q = Queue(channel);
            return q.Count > 0 ? q.Dequeue() : (P2Packet?)null;
        }

        public static bool Accept(ulong id)
        {
            Require();
            sessions.Add(id);
            requestedAt.Remove(id);
            foreach (var u in unaccepted.Where(u => u.From == id).ToList())
            {
                Queue(u.Channel).Enqueue(u.Packet);
                unaccepted.Remove(u);
            }
            return true;
        }

        public static bool Close(ulong id)
        {
            Require();
            requestedAt.Remove(id);
            unaccepted.RemoveAll(u => u.From == id);
            return sessions.Remove(id);
        }

        // --- callbacks -----------------------------------------------------------------

        public static void Poll()
        {
            if (!Up || pumping || Environment.CurrentManagedThreadId != mainThread) return;
            // Polling runs only on the thread that called Init, and at most once per frame unless
            // 100 ms have passed within that frame.
            if (polledFrame == UnityEngine.Time.frameCount && Ms - polledAt < 100) return;
            RunCallbacks();
        }

        private static void Raise(Action call)
        {
            try { call(); }
            catch (Exception e) { Console.Error.WriteLine("steam stand-in: a callback threw: " + e); }
        }

        public static void RunCallbacks()
        {
            if (!Up || pumping) return;
            pumping = true;
            try
            {
                polledFrame = UnityEngine.Time.frameCount;
                polledAt = Ms;
                if (Ms - peersAt >= 500) RefreshPeers();
                foreach (ulong id in joined.Keys.ToList()) Watch(id);
                TakeInvites();
                ScanInbox();
                unaccepted.RemoveAll(u => Ms - u.At > 10000);
                foreach (ulong from in unaccepted.Select(u => u.From).Distinct().ToList())
                {
                    if (sessions.Contains(from)) { Accept(from); continue; }
                    if (requestedAt.TryGetValue(from, out long at) && Ms - at < 1000) continue;
                    requestedAt[from] = Ms;
                    Raise(() => SteamNetworking.RaiseSessionRequest(from));
                }
                var failed = failures.ToList();
                failures.Clear();
                foreach (var f in failed) Raise(() => SteamNetworking.RaiseConnectionFailed(f.Id, f.Error));
                var actions = HostActions.ToList();
                HostActions.Clear();
                foreach (var a in actions) Raise(a);
            }
            finally { pumping = false; }
        }

        private static void Watch(ulong id)
        {
            List<ulong> before = joined[id];
            LobbyFile f = RefreshLobby(id);
            if (f != null && f.Members.Any(m => !peers.ContainsKey(m))) RefreshPeers();
            if (f != null && f.Members.Any(m => !Alive(m))) f = Change(id, _ => false);
            if (f == null || !f.Members.Contains(Me)) { joined.Remove(id); return; }
            joined[id] = new List<ulong>(f.Members);
            var lobby = new Lobby(id);
            foreach (ulong m in f.Members.Where(m => m != Me && !before.Contains(m)).ToList())
                Raise(() => SteamMatchmaking.RaiseMemberJoined(lobby, new Friend(m)));
            foreach (ulong m in before.Where(m => m != Me && !f.Members.Contains(m)).ToList())
            {
                // A member gone from the file but still heartbeating has left; one whose heartbeat
                // went stale is reported as disconnected.
                if (Alive(m)) Raise(() => SteamMatchmaking.RaiseMemberLeave(lobby, new Friend(m)));
                else Raise(() => SteamMatchmaking.RaiseMemberDisconnected(lobby, new Friend(m)));
            }
        }

        private static void TakeInvites()
        {
            string dir = Sub("invites", Me.ToString());
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(x => File.GetLastWriteTimeUtc(x)))
            {
                InviteFile inv = ReadJson<InviteFile>(file);
                TryDelete(file);
                if (inv == null) continue;
                // A newer invite to the same lobby replaces the older one; invites are only stored
                // in Invites, and nothing here raises a callback for them.
                Invites.RemoveAll(x => x.Lobby == inv.Lobby);
                Invites.Add((inv.Lobby, inv.From));
            }
        }
    }
}
