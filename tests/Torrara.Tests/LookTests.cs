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
            AccessTools.FieldRefAccess<PlayerAnimations, Transform>("head")(anim) = head;
            int was = Plugin.Hat.Value;
            Plugin.Hat.Value = 6;   // TOP HAT
            try
            {
                Hats.LateFrame(true);
                Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("hats: " + Hats.Names.Length + " models read"));
                Assert.Equal(1, head.childCount);
                Assert.True(head.GetChild(0).GetComponentsInChildren<MeshFilter>(true).Length > 0);
            }
            finally
            {
                Plugin.Hat.Value = was;
                Hats.LateFrame(false);
                Object.DestroyImmediate(body);
            }
        }
    }
}
