using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Torrara
{
    /// <summary>
    /// The enemy pictures for the Minecraft stage — the same grid ones the players choose
    /// between. They live on the game's spawnable database; while none are found, we look
    /// again every so often.
    /// </summary>
    internal static class Icons
    {
        private static Dictionary<string, Sprite> byType;
        /// <summary>
        /// Starting at -100 makes the first lookup search at once, since unscaled time begins near
        /// zero.
        /// </summary>
        private static float triedAt = -100f;

        public static Sprite For(string enemyType)
        {
            // A search that found even one picture is kept for good; only an empty result is
            // retried, at most once every 30 seconds.
            if (byType == null || byType.Count == 0)
            {
                // Nothing found yet — search again now and then.
                if (Time.unscaledTime - triedAt > 30f) Load();
            }
            // A null type is looked up as the empty string; an unknown type gives null.
            return byType != null && byType.TryGetValue(enemyType ?? "", out Sprite s) ? s : null;
        }

        private static void Load()
        {
            // Stamped before the search, so a search that throws still waits 30 seconds before the
            // next try.
            triedAt = Time.unscaledTime;
            byType = new Dictionary<string, Sprite>();
            try
            {
                var dbs = new List<SpawnableObjectsDatabase>(Resources.FindObjectsOfTypeAll<SpawnableObjectsDatabase>());
                if (dbs.Count == 0)
                {
                    // No database loaded yet — fetch it through Addressables.
                    var db = FromAddressables();
                    if (db != null) dbs.Add(db);
                }
                foreach (SpawnableObjectsDatabase db in dbs)
                {
                    if (db == null || db.enemies == null) continue;
                    foreach (var o in db.enemies)
                    {
                        if (o == null || o.gridIcon == null) continue;
                        string t = o.enemyType.ToString();
                        // When several lists hold the same enemy type, the first list's picture
                        // wins.
                        if (!byType.ContainsKey(t)) byType[t] = o.gridIcon;
                    }
                }
                Plugin.Log.LogInfo("replay: " + byType.Count + " enemy pictures (" + dbs.Count + " lists)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("replay: couldn't find the enemies' pictures (" + e.Message + ")");
            }
        }

        /// <summary>The enemies' list straight from Addressables, for when the game keeps it asleep.</summary>
        private static SpawnableObjectsDatabase FromAddressables()
        {
            foreach (var locator in Addressables.ResourceLocators)
            {
                foreach (object key in locator.Keys)
                {
                    // Only string keys containing this text, in any case, are tried.
                    if (!(key is string s) || s.IndexOf("pawnable", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (locator.Locate(key, typeof(SpawnableObjectsDatabase), out var found) && found != null && found.Count > 0)
                    {
                        Plugin.Log.LogInfo("replay: the enemies' pictures from " + s);
                        // Loaded once and never released, so the icons stay available.
                        var handle = Addressables.LoadAssetAsync<SpawnableObjectsDatabase>(s);
                        // This blocks the calling frame until the list has loaded.
                        return handle.WaitForCompletion();
                    }
                }
            }
            return null;
        }
    }
}
