/*
 * Checks the hat cosmetic end to end. A hat chosen in the plugin's setting must be read from the
 * shipped models and parented under the local V1's head transform. A remote player's copy of V1
 * must wear only the hat from that player's own profile, never the local choice.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Torrara.Tests
{
    public class LookTests
    {
        [Fact]
        public void A_chosen_hat_is_read_from_the_shipped_models_and_sits_on_the_head_bone()
        {
            _ = Started.Plugin;
            var body = new GameObject("v1");
            var head = new GameObject("Head").transform;
            head.SetParent(body.transform, false);
            var anim = body.AddComponent<PlayerAnimations>();
            // Writes the private head field by reflection, because a bare GameObject has no rig to
            // fill it, and the hat is expected to land under whatever transform the field holds.
            AccessTools.FieldRefAccess<PlayerAnimations, Transform>("head")(anim) = head;
            int was = Plugin.Hat.Value;
            Plugin.Hat.Value = 6;   // TOP HAT
            try
            {
                Hats.LateFrame(true);
                // The log line must report as many models read as there are hat names.
                Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("hats: " + Hats.Names.Length + " models read"));
                Assert.Equal(1, head.childCount);
                Assert.True(head.GetChild(0).GetComponentsInChildren<MeshFilter>(true).Length > 0);
            }
            finally
            {
                // The setting is restored before the closing frame, so the frame runs with the
                // original choice and later tests see it.
                Plugin.Hat.Value = was;
                Hats.LateFrame(false);
                Object.DestroyImmediate(body);
            }
        }

        [Fact]
        public void Another_players_copy_of_V1_wears_only_their_own_hat()
        {
            Started.Load("Level 1-1");
            int was = Plugin.Hat.Value;
            Plugin.Hat.Value = 3;   // a CROWN on my own V1
            try
            {
                Started.Frames(1);
                Started.HearThenFrame(7101, Profiles.ProfileMessage, KillNet.ToEveryone, PlayerTests.Profile(76561190000000041, "Bob", 2, "", 0));
                PlayerTests.State(7101, new Vector3(3f, 0f, 3f), PlayerTests.Playing);
                Started.Frames(1);
                var copy = EngineLoop.AllObjects.Single(g => g.name == "Torrara other player");
                string Worn() => string.Join(",", copy.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Torrara hat")).Select(t => t.name));
                // The local setting picks hat 3, yet the copy must start bare, because the first
                // profile heard carries 0 in its last argument; the same profile with 6 then gives
                // the top hat.
                Assert.Equal("", Worn());
                Started.HearThenFrame(7101, Profiles.ProfileMessage, KillNet.ToEveryone, PlayerTests.Profile(76561190000000041, "Bob", 2, "", 6));
                Assert.Equal("Torrara hat: TOP HAT", Worn());
            }
            finally { Plugin.Hat.Value = was; Profiles.Forget(); Started.Load("Main Menu"); }
        }
    }
}
