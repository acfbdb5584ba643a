// Stand-in for Facepunch.Steamworks (Steam is not on this machine): only what the plugin uses, working between processes on one machine.
//
// Two instances on one machine: give each its own identity and the same shared folder, e.g.
//   STEAM_ID=76561190000000001 STEAM_NAME=Alice STEAM_STANDIN_DIR=/tmp/steam-standin dotnet Example.dll
//   STEAM_ID=76561190000000002 STEAM_NAME=Bob   STEAM_STANDIN_DIR=/tmp/steam-standin dotnet Example.dll
// Defaults: STEAM_ID = 76561197960265728 + process id, STEAM_NAME = "Player<account id>", STEAM_STANDIN_DIR = <temp>/steam-standin.
// The host (as the game does) calls SteamClient.Init(appId) once at start and SteamClient.Shutdown() at the end. Callbacks
// (lobby members joining/leaving, P2P session requests and failures, accepted invites) are raised on the thread that called Init:
// from SteamClient.RunCallbacks(), and once a frame from SteamClient.IsValid / SteamNetworking.IsP2PPacketAvailable.
// Everyone else running in the folder is an online friend playing the game. Lobbies are JSON files in <dir>/lobbies, running
// identities in <dir>/peers (a heartbeat each second; gone after 6 s), P2P packets files in <dir>/inbox/<steam id>,
// invites in <dir>/invites/<steam id>. Lobby search finds public and invisible lobbies (private parties are found by their code).
// Host calls: SteamFriends.HostPendingInvites, SteamFriends.HostAcceptInvite() (accept a Steam invite),
// SteamFriends.HostJoinFriend(id) ("Join game" on a friend), SteamFriends.HostLastOverlay, SteamUser.HostFeedVoice(pcm16).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public uint AccountId => (uint)(Value & 0xffffffffUL);

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;

        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId s && s.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public enum P2PSend
    {
        Unreliable = 0,
        UnreliableNoDelay = 1,
        Reliable = 2,
        ReliableWithBuffering = 3
    }

    public enum P2PSessionError
    {
        None = 0,
        NotRunningApp = 1,
        NoRightsToApp = 2,
        DestinationNotLoggedIn = 3,
        Timeout = 4,
        Max = 5
    }

    public enum RoomEnter
    {
        Success = 1,
        DoesntExist = 2,
        NotAllowed = 3,
        Full = 4,
        Error = 5,
        Banned = 6,
        Limited = 7,
        ClanDisabled = 8,
        CommunityBan = 9,
        MemberBlockedYou = 10,
        YouBlockedMember = 11,
        RatelimitExceeded = 15
    }

    public static class SteamClient
    {
        /// <summary>
        /// The asyncCallbacks argument is ignored. In Facepunch.Steamworks, true makes the library
        /// pump callbacks itself on a background task. Here they run only when the Init thread
        /// pumps them.
        /// </summary>
        public static void Init(uint appid, bool asyncCallbacks = true) => StandIn.Init(appid);

        public static bool IsValid
        {
            get
            {
                StandIn.Poll();
                return StandIn.Up;
            }
        }

        public static SteamId SteamId
        {
            get { StandIn.Require(); return StandIn.Me; }
        }

        public static string Name
        {
            get { StandIn.Require(); return StandIn.MyName; }
        }

        public static void RunCallbacks() => StandIn.RunCallbacks();

        public static void Shutdown() => StandIn.Shutdown();
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid) { Id = steamid; }

        public bool IsMe => StandIn.Up && Id.Value == StandIn.Me;
        public bool IsFriend => !IsMe && StandIn.Up && StandIn.Alive(Id.Value);
        public bool IsOnline => StandIn.Up && StandIn.Alive(Id.Value);
        public bool IsPlayingThisGame => StandIn.Up && StandIn.PlaysThisGame(Id.Value);
        public string Name => StandIn.Up ? StandIn.NameOf(Id.Value) : "[unknown]";

        public FriendGameInfo? GameInfo
        {
            get
            {
                if (!IsPlayingThisGame) return null;
                return new FriendGameInfo { Lobby = StandIn.LobbyOfFriend(Id.Value) };
            }
        }

        public override string ToString() => $"{Name} ({Id})";

        public struct FriendGameInfo
        {
            public Lobby? Lobby { get; internal set; }
        }
    }

    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;
        public static event Action<Friend, string> OnGameRichPresenceJoinRequested;

        public static string HostLastOverlay { get; private set; } = "";

        public static IEnumerable<Friend> GetFriends()
        {
            StandIn.Require();
            return StandIn.Others().Select(id => new Friend(id)).ToList();
        }

        public static bool SetRichPresence(string key, string value)
        {
            StandIn.Require();
            StandIn.SetPresence(key, value);
            // Always reports success here, while Steam's call returns false when it rejects the
            // key or value.
            return true;
        }

        public static void OpenGameInviteOverlay(SteamId lobby)
        {
            StandIn.Require();
            // Opens no overlay and only records a text in HostLastOverlay for the host to read.
            // Facepunch opens the Steam overlay's invite dialog instead.
            HostLastOverlay = "invite to lobby " + lobby.Value;
        }

        public static void OpenUserOverlay(SteamId id, string type)
        {
            StandIn.Require();
            // Likewise this records the type and id in HostLastOverlay instead of opening the
            // Steam overlay page.
            HostLastOverlay = type + " " + id.Value;
        }

        public static Task<Image?> GetMediumAvatarAsync(SteamId steamid)
        {
            StandIn.Require();
            // Gives no real avatar but a 64×64 RGBA image of one flat colour, with each channel
            // taken from the id's product with a fixed constant and kept in 64..223. An id that is
            // not running gives null.
            if (!StandIn.Alive(steamid.Value)) return Task.FromResult<Image?>(null);
            const uint size = 64;
            var data = new byte[size * size * 4];
            ulong h = steamid.Value * 0x9E3779B97F4A7C15UL;
            for (int i = 0; i < data.Length; i += 4)
            {
                data[i] = (byte)(64 + (h >> 8) % 160);
                data[i + 1] = (byte)(64 + (h >> 24) % 160);
                data[i + 2] = (byte)(64 + (h >> 40) % 160);
                data[i + 3] = 255;
            }
            return Task.FromResult<Image?>(new Image { Width = size, Height = size, Data = data });
        }

        public static List<(ulong Lobby, ulong From)> HostPendingInvites
        {
            get { StandIn.Poll(); return new List<(ulong, ulong)>(StandIn.Invites); }
        }

        public static bool HostAcceptInvite()
        {
            StandIn.Require();
            if (StandIn.Invites.Count == 0) StandIn.RunCallbacks();
            if (StandIn.Invites.Count == 0) return false;
            var (lobby, from) = StandIn.Invites[0];
            StandIn.Invites.RemoveAt(0);
            StandIn.HostActions.Add(() => OnGameLobbyJoinRequested?.Invoke(new Lobby(lobby), from));
            return true;
        }

        public static bool HostJoinFriend(ulong friend)
        {
            StandIn.Require();
            string connect = StandIn.PresenceOf(friend, "connect");
            if (string.IsNullOrEmpty(connect)) return false;
            StandIn.HostActions.Add(() => OnGameRichPresenceJoinRequested?.Invoke(new Friend(friend), connect));
            return true;
        }
    }

    public static class SteamUser
    {
        private static readonly object voiceLock = new object();
        private static readonly MemoryStream voice = new MemoryStream();
        private static bool record;

        public static bool VoiceRecord
        {
            get { lock (voiceLock) return record; }
            set { lock (voiceLock) { record = value; if (!value) voice.SetLength(0); } }
        }

        public static bool HasVoiceData
        {
            get { lock (voiceLock) return record && voice.Length > 0; }
        }

        public static uint SampleRate { get; set; } = 48000;

        public static byte[] ReadVoiceDataBytes()
        {
            lock (voiceLock)
            {
                if (!record || voice.Length == 0) return null;
                byte[] data = voice.ToArray();
                voice.SetLength(0);
                return data;
            }
        }

        public static int DecompressVoice(byte[] from, Stream output)
        {
            // Decodes nothing and only copies the bytes unchanged and returns their count. That
            // fits because ReadVoiceDataBytes here hands out the raw 16-bit PCM given to
            // HostFeedVoice. Steam decompresses its own voice format to PCM.
            if (from == null || output == null || from.Length == 0) return 0;
            output.Write(from, 0, from.Length);
            return from.Length;
        }

        public static void HostFeedVoice(byte[] pcm16)
        {
            if (pcm16 == null) return;
            lock (voiceLock)
            {
                if (!record || voice.Length + pcm16.Length > 1 << 20) return;
                voice.Write(pcm16, 0, pcm16.Length);
            }
        }
    }

    public static class SteamNetworking
    {
        public static event Action<SteamId> OnP2PSessionRequest;
        public static event Action<SteamId, P2PSessionError> OnP2PConnectionFailed;

        internal static void RaiseSessionRequest(ulong id) => OnP2PSessionRequest?.Invoke(id);
        internal static void RaiseConnectionFailed(ulong id, P2PSessionError error) => OnP2PConnectionFailed?.Invoke(id, error);

        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
            => StandIn.Send(steamid.Value, data, length, nChannel, sendType);

        public static bool IsP2PPacketAvailable(out uint msgSize, int channel = 0) => StandIn.Available(out msgSize, channel);

        public static P2Packet? ReadP2PPacket(int channel = 0) => StandIn.Read(channel);

        public static bool AcceptP2PSessionWithUser(SteamId user) => StandIn.Accept(user.Value);

        public static bool CloseP2PSessionWithUser(SteamId user) => StandIn.Close(user.Value);
    }

    public static class SteamMatchmaking
    {
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby, Friend> OnLobbyMemberDisconnected;

        internal static void RaiseMemberJoined(Lobby l, Friend f) => OnLobbyMemberJoined?.Invoke(l, f);
        internal static void RaiseMemberLeave(Lobby l, Friend f) => OnLobbyMemberLeave?.Invoke(l, f);
        internal static void RaiseMemberDisconnected(Lobby l, Friend f) => OnLobbyMemberDisconnected?.Invoke(l, f);

        public static LobbyQuery LobbyList => new LobbyQuery();

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            StandIn.Require();
            if (maxMembers < 1 || maxMembers > 250) return Task.FromResult<Lobby?>(null);
            return Task.FromResult<Lobby?>(new Lobby(StandIn.CreateLobby(maxMembers)));
        }
    }
}

