// What the game does while the player plays, one host action each, through the game's own methods (the ones
// the plugin patches or reads): an enemy comes, the held weapon fires, the player is hurt, a style bonus,
// the level's end, the player moved, and what the microphone hears.
using System;
using System.Linq;
using UnityEngine;

namespace Example
{
    public static class Play
    {
        // An enemy of that kind ten metres in front of the player, in the level's enemies: a small one, two
        // revolver hits (more in a party, as the rules scale it).
        public static bool Enemy(string kind)
        {
            var nm = NewMovement.Instance;
            if (nm == null || Scenes.Enemies == null || !Enum.TryParse(kind, true, out EnemyType type) || !Enum.IsDefined(type)) return false;
            var go = new GameObject(type.ToString());
            go.SetActive(false);
            go.transform.SetParent(Scenes.Enemies, false);
            go.transform.position = nm.transform.position + nm.transform.forward * 10f;
            var eid = go.AddComponent<EnemyIdentifier>();
            eid.enemyType = type;
            eid.health = 2f;
            go.SetActive(true);
            return true;
        }

        // The held weapon fires at the first living enemy (another player's body is one) whose name holds
        // the given one: its beam starts from the camera to the target, which takes the revolver's hit.
        public static bool Shoot(string name)
        {
            var gun = GunControl.Instance;
            var cam = CameraController.Instance;
            var target = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>()
                .FirstOrDefault(e => !e.dead && e.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (gun == null || gun.currentWeapon == null || cam == null || target == null || name.Length == 0) return false;
            Vector3 from = cam.transform.position, to = target.transform.position;
            var shot = new GameObject("Revolver Beam");
            shot.SetActive(false);
            var line = shot.AddComponent<LineRenderer>();
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            shot.AddComponent<RevolverBeam>().sourceWeapon = gun.currentWeapon;
            shot.SetActive(true);
            UnityEngine.Object.Destroy(shot, 0.2f);
            target.hitter = "revolver";
            target.DeliverDamage(target.gameObject, (to - from).normalized * 1000f, to, 1f, false, 1f, gun.currentWeapon);
            return true;
        }

        // The level's end: its final rank screen comes up and the stats are sent, which gives the rank.
        public static bool Finish()
        {
            var stats = StatsManager.Instance;
            var end = UnityEngine.Object.FindObjectOfType<FinalRank>(true);
            if (stats == null || end == null) return false;
            end.gameObject.SetActive(true);
            stats.SendInfo();
            return true;
        }

        // A checkpoint where the player stands, touched as walking into it does.
        public static bool Checkpoint()
        {
            var nm = NewMovement.Instance;
            if (nm == null || nm.playerCollider == null) return false;
            var cp = new GameObject("Checkpoint", typeof(BoxCollider));
            cp.GetComponent<BoxCollider>().isTrigger = true;
            cp.transform.position = nm.transform.position;
            cp.AddComponent<CheckPoint>().SendMessage("OnTriggerEnter", nm.playerCollider, SendMessageOptions.RequireReceiver);
            return true;
        }

        // What the microphone hears each frame: a 440 Hz tone of that amplitude (0..1), or nothing.
        static byte[] tone;

        public static void Mic(float amplitude)
        {
            tone = null;
            if (amplitude <= 0f) return;
            tone = new byte[2 * 48000 / 60];
            for (int i = 0; i < tone.Length / 2; i++)
                BitConverter.TryWriteBytes(tone.AsSpan(2 * i), (short)(Mathf.Clamp01(amplitude) * short.MaxValue * Mathf.Sin(i * 2f * Mathf.PI * 440f / 48000f)));
        }

        public static void Heard()
        {
            if (tone != null) Steamworks.SteamUser.HostFeedVoice(tone);
        }
    }
}
