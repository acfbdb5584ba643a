/*
 * Sends each message to its module's handler by its one-byte type. The handler gets the sender's
 * number and the reader, which is positioned at the message's body. When one module has several
 * message types, they share one case, and the handler is also given the type so it can tell them
 * apart. Current holds the plugin's component. Plugin.Awake sets it, so it is null before the
 * plugin wakes.
 */
using System.IO;
using UnityEngine;

namespace Torrara
{
    /// <summary>
    /// The plugin's live object (for coroutines) and the one router that hands every message, from
    /// another player or from a replay, to the module it is for.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Assigned in Plugin.Awake before any module starts. Code that reaches it earlier finds
        /// null.
        /// </summary>
        public static MonoBehaviour Current;

        public static void Dispatch(int from, byte type, BinaryReader r)
        {
            // Every case label is a constant, and C# rejects duplicate case values, so two modules
            // cannot claim the same type byte without a compile error. A type that no case names
            // falls through silently, and its body is left unread in the reader.
            switch (type)
            {
                case KillNet.PlayerState: RemotePlayers.Handle(from, r); break;
                case V1Body.Moves: RemotePlayers.HandleMove(from, r); break;
                case EnemySync.Snapshot: case EnemySync.Damage: case EnemySync.Died: case EnemySync.Woken:
                    EnemySync.Handle(from, type, r); break;
                case Shots.Fired: Shots.Handle(from, r); break;
                case WorldSync.Broke: WorldSync.Handle(r); break;
                case Pvp.HitMessage: case Pvp.ParriedMessage: Pvp.Handle(from, type, r); break;
                case Pvp.BledMessage: Pvp.HandleBled(from, r); break;
                case Pvp.ShotParriedMessage: Pvp.HandleShotParried(from, r); break;
                case Voice.VoiceMessage: Voice.Handle(from, r); break;
                case Profiles.ProfileMessage: case Profiles.StatusMessage: case Profiles.PingMessage: case Profiles.PongMessage:
                    Profiles.Handle(from, type, r); break;
                case PartyChat.ChatMessage: PartyChat.Handle(from, r); break;
                case Spectate.CheckpointMessage: case Spectate.ReviveMessage: case Spectate.LetInMessage:
                    Spectate.Handle(from, type, r); break;
                case PvpSetting.Message: PvpSetting.Handle(from, r); break;
                case ReplayPlayer.ControlMessage: case ReplayPlayer.OfferMessage: case ReplayPlayer.ChunkMessage: case ReplayPlayer.WantMessage:
                    ReplayPlayer.Handle(from, type, r); break;
                case RemotePlayers.HeldMessage: RemotePlayers.HandleItem(from, r); break;
                case SandboxSync.Placed: case SandboxSync.Place: case SandboxSync.Removed: case SandboxSync.Moved:
                case SandboxSync.Want: case SandboxSync.Changed:
                    SandboxSync.Handle(from, type, r); break;
                case PartyWake.WakeMessage: PartyWake.Handle(from, r); break;
                case MinosMode.SettingsMessage: case MinosMode.VolunteerMessage: case MinosMode.RoundMessage:
                case MinosMode.StateMessage: case MinosMode.AttackMessage:
                    MinosMode.Handle(from, type, r); break;
                case LevelEvents.Message: LevelEvents.Handle(from, r); break;
                case PartyRules.Message: PartyRules.Handle(from, r); break;
                case LevelVote.Message: LevelVote.Handle(from, r); break;
                case Score.Message: Score.Handle(from, r); break;
                case Pings.Message: Pings.Handle(from, r); break;
                case Versus.Message: Versus.Handle(from, r); break;
                case PartyStyle.PointsMessage: case PartyStyle.StateMessage: PartyStyle.Handle(from, type, r); break;
                // Room, WorldSync and the party's own and world messages are handled without the
                // sender's number. Their handlers take only the reader.
                case KillNet.Room: Room.Handle(r); break;
                case Party.PartyMessage: Party.HandleParty(r); break;
                case Party.GoingMessage: Party.HandleGoing(from, r); break;
                case Party.WorldMessage: Party.HandleWorld(r); break;
            }
        }
    }
}
