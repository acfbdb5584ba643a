// Stand-in for Facepunch.Steamworks' data types (Steam is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Steamworks.Data
{
    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }

    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }

    public struct Lobby : IEquatable<Lobby>
    {
        public SteamId Id { get; internal set; }

        public Lobby(SteamId id) { Id = id; }

        private LobbyFile File => StandIn.Lobby(Id.Value);

        /// <summary>
        /// Join reads and updates the lobby file at once and returns an already completed task,
        /// whereas Facepunch.Steamworks awaits Steam's lobby-enter callback.
        /// </summary>
        public Task<RoomEnter> Join() => Task.FromResult(StandIn.Join(Id.Value));

        public void Leave() => StandIn.Leave(Id.Value);

        public bool InviteFriend(SteamId steamid) => StandIn.Invite(Id.Value, steamid.Value);

        public int MemberCount => File?.Members.Count ?? 0;

        public IEnumerable<Friend> Members => (File?.Members ?? new List<ulong>()).Select(m => new Friend(m)).ToList();

        public Friend Owner
        {
            get => new Friend(File?.Owner ?? 0UL);
            set
            {
                ulong to = value.Id.Value;
                StandIn.OwnerEdit(Id.Value, l =>
                {
                    if (!l.Members.Contains(to) || l.Owner == to) return false;
                    l.Owner = to;
                    return true;
                });
            }
        }

        public string GetData(string key)
        {
            LobbyFile f = File;
            return f != null && key != null && f.Data.TryGetValue(key, out string v) ? v : "";
        }

        public bool SetData(string key, string value)
        {
            if (string.IsNullOrEmpty(key) || key.Length > 255 || (value ?? "").Length > 8192) return false;
            return StandIn.OwnerEdit(Id.Value, l =>
            {
                if (l.Data.TryGetValue(key, out string old) && old == (value ?? "")) return false;
                l.Data[key] = value ?? "";
                return true;
            });
        }

        public bool SetPublic() => SetType("public");

        public bool SetInvisible() => SetType("invisible");

        public bool SetJoinable(bool b) => StandIn.OwnerEdit(Id.Value, l =>
        {
            if (l.Joinable == b) return false;
            l.Joinable = b;
            return true;
        });

        public bool Refresh() => StandIn.Up && StandIn.RefreshLobby(Id.Value) != null;

        private bool SetType(string type) => StandIn.OwnerEdit(Id.Value, l =>
        {
            if (l.Type == type) return false;
            l.Type = type;
            return true;
        });

        public bool Equals(Lobby other) => Id.Value == other.Id.Value;
        public override bool Equals(object obj) => obj is Lobby l && Equals(l);
        public override int GetHashCode() => Id.GetHashCode();
        public override string ToString() => Id.ToString();
    }

    public struct LobbyQuery
    {
        private List<(string Key, string Value)> filters;
        private int? maxResults;

        public LobbyQuery WithKeyValue(string key, string value)
        {
            var q = this;
            q.filters = new List<(string, string)>(filters ?? new List<(string, string)>()) { (key, value) };
            return q;
        }

        /// <summary>
        /// The distance filter is ignored here: Search has no notion of distance and scans every
        /// lobby file in the shared folder.
        /// </summary>
        public LobbyQuery FilterDistanceWorldwide() => this;

        public LobbyQuery WithMaxResults(int max)
        {
            var q = this;
            q.maxResults = max;
            return q;
        }

        public Task<Lobby[]> RequestAsync()
        {
            var found = StandIn.Search(filters ?? new List<(string, string)>(), maxResults ?? 50);
            return Task.FromResult(found.Length == 0 ? null : found);
        }
    }
}
