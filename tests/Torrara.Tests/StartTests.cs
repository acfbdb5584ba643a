/*
 * Checks the plugin's start-up: its log exists, its settings are bound with F5 as the third-person
 * key, no error line was logged, and each listed game method carries a Harmony patch owned by the
 * plugin's Guid. A second test checks that GetHurt keeps the hp from before the hit for PvP.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Torrara.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_start_binds_the_settings_and_patches_the_game()
        {
            _ = Started.Plugin;
            Assert.NotNull(Plugin.Log);
            Assert.Equal("F5", Plugin.ThirdPersonKey.Value);
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("[Error"));
            var patched = Harmony.GetAllPatchedMethods().ToList();
            foreach (var (type, name) in new[] { (typeof(SceneHelper), "LoadScene"), (typeof(NewMovement), "GetHurt"),
                (typeof(EnemyIdentifier), "DeliverDamage"), (typeof(Punch), "PunchStart"), (typeof(Explosion), "Start"),
                (typeof(RevolverBeam), "Start"), (typeof(TramControl), "SpeedUp"), (typeof(Grenade), "Start") })
            {
                // Matches by declaring type and name only, so any overload counts. A missing one
                // fails with Type.Method in the message.
                var method = patched.FirstOrDefault(m => m.DeclaringType == type && m.Name == name);
                Assert.True(method != null, type.Name + "." + name + " is not patched");
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
            }
        }

        [Fact]
        public void A_hurt_keeps_the_hp_before_it_for_pvp()
        {
            _ = Started.Plugin;
            var nm = new GameObject("Player").AddComponent<NewMovement>();
            nm.hp = 80;
            // 80 − 30 leaves hp at 50, while Pvp.HpBefore must still read 80.
            nm.GetHurt(30, false);
            Assert.Equal(80, Pvp.HpBefore);
            Assert.Equal(50, nm.hp);
            Object.DestroyImmediate(nm.gameObject);
        }
    }
}
