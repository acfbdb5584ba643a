/*
 * Most classes here expose fixed answers and members that do nothing, so callers get zero, false,
 * true or no effect. NetherWorld looks up an enemy prefab in ULTRAKILL's spawnable database and
 * caches the first non-empty one it finds. LoadingScreen does the real work. Hook raises a black
 * cover when the main menu loads for a lobby party, and Show raises a cover with a replay of
 * recent frames or a single still. Frame, called every frame, loops that footage, waits for the
 * pending scene to finish, then fades the cover out. StartFilming and Film must run before Show
 * for a replay to exist; otherwise one snapshot is shown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;

namespace Torrara;

/// <summary>
/// Reports zero regions sent and that clearing is consumed; Reset, ForgetMeshes and Update ignore
/// their arguments.
/// </summary>
internal static class Collision
{
    public static int SentRegions => 0;

    public static bool ClearConsumed => true;

    public static void Reset(int newEpoch)
    {
    }

    public static void ForgetMeshes()
    {
    }

    public static void Update(double px, double py, double pz)
    {
    }
}

/// <summary>
/// AttackerFor returns 0 and IsBoss returns false for every input, and the other methods have no
/// effect.
/// </summary>
internal static class Combat
{
    public static bool DimensionNether;
    public static float LastSignal = -100f;
    public static float LastStop = -100f;
    public static float DimensionAt = -100f;

    public static void Reset()
    {
    }

    public static void Frame(bool active, bool linked, bool following, NewMovement nm)
    {
    }

    public static void Handle(in McEvent e, NewMovement nm)
    {
    }

    public static uint AttackerFor(EnemyIdentifier eid, Vector3 from, Vector3 dir) => 0;

    public static bool IsBoss(uint id) => false;

    public static void HurtBy(uint attacker)
    {
    }
}

/// <summary>
/// Every damage, heal and weapon hook here takes its input and does nothing with it.
/// </summary>
internal static class Destruction
{
    public static void Damage(uint entityId, float amount, Vector3 direction)
    {
    }

    public static void LeaveNether()
    {
    }

    public static void Heal(float amount)
    {
    }

    public static void Explosion(Explosion e)
    {
    }

    public static void Beam(RevolverBeam beam)
    {
    }

    public static void ChargedShot(Revolver revolver)
    {
    }

    public static void Saw(Vector3 at)
    {
    }
}

internal static class HeldItems
{
    public static void LevelChanged()
    {
    }

    public static void Frame(bool minecraftHasPlayer, CameraController cc)
    {
    }

    public static void Pose(CameraController cc)
    {
    }

    public static void BeforePickUp(Punch punch, Transform target)
    {
    }
}

internal static class HudHider
{
    public static void Frame(bool hide, NewMovement nm)
    {
    }
}

/// <summary>
/// Cursor is always the origin, and Frame does not touch the two flags.
/// </summary>
internal static class InputForward
{
    public static bool UltrakillMoves;
    public static bool UsingItem;

    public static Vector2 Cursor => Vector2.zero;

    public static void Frame(bool route, bool screenOpen, int width, int height)
    {
    }
}

internal static class Lockout
{
    public static void Frame(bool minecraftHasPlayer, bool ultrakillMoves)
    {
    }
}

internal static class McAudio
{
    public static void SetMuted(uint pid, bool muted)
    {
    }
}

/// <summary>
/// Never reports busy, and Clear and Frame have no effect.
/// </summary>
internal static class McCommand
{
    public static bool Busy => false;

    public static void Clear()
    {
    }

    public static void Frame(bool ready, bool screenOpen)
    {
    }
}

/// <summary>
/// Active is always false, and each hit hook ignores the shot it is given.
/// </summary>
internal static class MobHits
{
    public static bool Active => false;

    public static void Frame(bool on, Vector3 player)
    {
    }

    public static void Moving(UnityEngine.Object shot, Vector3 now, float radiusBlocks, float ukDamage, bool keepsCutting)
    {
    }

    public static void Punch(Punch punch)
    {
    }

    public static void Beam(RevolverBeam beam)
    {
    }

    public static void Chainsaw(Chainsaw saw)
    {
    }

    public static void Explosion(Explosion e)
    {
    }
}

internal static class Nether
{
    public static void Frame(bool inNether, CameraController cc)
    {
    }

    public static void Landed(Vector3 feet)
    {
    }

    public static void LevelChanged()
    {
    }
}

internal static class Overlay
{
    public static void Frame(bool show)
    {
    }
}

internal static class SmileOs
{
    public static void LevelChanged()
    {
    }

    public static void Frame(bool active)
    {
    }
}

internal static class NetherWorld
{
    /// <summary>
    /// Holds the enemy list once it is found, so later lookups skip the search.
    /// </summary>
    private static SpawnableObjectsDatabase? database;
    /// <summary>
    /// Limits the missing-list warning to one log line.
    /// </summary>
    private static bool warned;

    public static void Frame(bool active, Vector3 v1)
    {
    }

    // ULTRAKILL's own list of enemies, found once; the spawn menu's copy stands in when no
    // database asset is loaded.
    public static GameObject? PrefabFor(EnemyType type)
    {
        // The search runs only while nothing is cached, so a failed lookup is tried again on the
        // next call, when the asset may have loaded.
        if (database == null)
        {
            foreach (SpawnableObjectsDatabase candidate in Resources.FindObjectsOfTypeAll<SpawnableObjectsDatabase>())
            {
                // Skips databases with no enemies, so an empty asset can't be cached and block the
                // fallback.
                if (candidate != null && candidate.enemies != null && candidate.enemies.Length != 0)
                {
                    database = candidate;
                    break;
                }
            }
            if (database == null)
            {
                // SpawnMenu's database is read by reflection from a field named objects; if that
                // field isn't found, objects is null and the ?. makes every menu fail the test.
                FieldInfo? objects = AccessTools.Field(typeof(SpawnMenu), "objects");
                foreach (SpawnMenu menu in Resources.FindObjectsOfTypeAll<SpawnMenu>())
                {
                    if (objects?.GetValue(menu) is SpawnableObjectsDatabase found
                        && found.enemies != null && found.enemies.Length != 0)
                    {
                        database = found;
                        break;
                    }
                }
            }
            if (database == null && !warned)
            {
                warned = true;
                Plugin.Log.LogWarning("KillNet: ULTRAKILL's list of enemies isn't loaded");
            }
        }
        if (database == null)
        {
            return null;
        }
        // Returns the first entry whose type matches, skipping entries with no prefab; no match
        // gives null.
        foreach (SpawnableObject spawnable in database.enemies)
        {
            if (spawnable != null && spawnable.gameObject != null && spawnable.enemyType == type)
            {
                return spawnable.gameObject;
            }
        }
        return null;
    }
}

/// <summary>
/// Full-screen cover shown during scene loads. up is true from Raise until the fade ends, sawLoad
/// records that a load was seen, and forParty switches to the party-menu exit rule. shownAt,
/// loadedAt and fadeFrom are unscaled times, with -1 meaning unset.
/// </summary>
internal static class LoadingScreen
{
    private static Canvas canvas;
    private static CanvasGroup group;
    private static RawImage fall;
    private static RawImage fallOver;
    private static RectTransform middle;
    private static Image logo;
    private static TextMeshProUGUI brand;
    private static RenderTexture? snapshot;
    private static bool up;
    private static bool sawLoad;
    private static bool forParty;
    private static float shownAt;
    private static float loadedAt = -1f;
    private static float fadeFrom = -1f;

    /// <summary>
    /// Film captures at most 30 frames per second into at most 100 textures. The first Overlap
    /// frames are only shown cross-faded over the loop's seam, never played on their own.
    /// </summary>
    private const int FilmRate = 30;
    private const int FilmMax = 100;
    private const int Overlap = 10;
    /// <summary>
    /// Each slot's texture is made when first needed and then kept, so later films reuse it.
    /// </summary>
    private static readonly RenderTexture[] film = new RenderTexture[FilmMax];
    private static int filmed;
    private static float filmedAt = -1f;

    public static bool Up => up;

    public static void Hook()
    {
        // Errors are logged rather than thrown out of Unity's scene-loaded event.
        SceneManager.sceneLoaded += (Scene scene, LoadSceneMode _) =>
        {
            try
            {
                // Raises a black cover, with no footage or text, when the main menu is reached
                // while in a lobby with the party menu due to open.
                if (PartyMenu.OpenOnMenu && SteamNet.InLobby && IsMainMenu(scene))
                {
                    ShowBlack();
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning($"loading screen: {exception.Message}"); }
        };
    }

    internal static bool IsMainMenu(Scene s)
    {
        if (SceneHelper.CurrentScene == "Main Menu")
        {
            return true;
        }
        // Otherwise looks for a root with a direct child of that name; Transform.Find on a plain
        // name searches only immediate children.
        foreach (GameObject root in s.GetRootGameObjects())
        {
            if (root.transform.Find("Main Menu (1)") != null)
            {
                return true;
            }
        }
        return false;
    }

    // The snapshot is the last frame of the world it's covering (PostProcessV2_Handler.mainTex).
    public static void Show()
    {
        try
        {
            Build();
            // Fewer than 20 filmed frames is too short to loop, so a single still of the current
            // frame is taken instead.
            if (filmed < 20)
            {
                Snap();
            }
            logo.sprite = Brand.Logo;
            brand.text = Brand.Name;
            Ui.Refont(canvas.transform);
            // Shows the footage layer only if there is a loop or the still succeeded.
            fall.gameObject.SetActive(filmed >= 20 || fall.texture != null);
            middle.gameObject.SetActive(true);
            Raise(false);
            // Picks the first footage frame right away, before the next Frame call.
            Play(Time.unscaledTime);
        }
        catch (Exception exception) { Plugin.Log.LogWarning($"loading screen: couldn't show it ({exception.Message})"); }
    }

    private static void ShowBlack()
    {
        Build();
        fall.gameObject.SetActive(false);
        fallOver.gameObject.SetActive(false);
        middle.gameObject.SetActive(false);
        Raise(true);
        // Set after Raise, which overwrites sawLoad from the pending scene; this makes Frame skip
        // its two-second wait for a load.
        sawLoad = true;
    }

    private static void Raise(bool untilPartyScreen)
    {
        canvas.gameObject.SetActive(true);
        group.alpha = 1f;
        up = true;
        // If a load is already pending, Frame doesn't wait for one to start.
        sawLoad = SceneHelper.PendingScene != null;
        forParty = untilPartyScreen;
        shownAt = Time.unscaledTime;
        // Clearing both times cancels any fade in progress and restarts the timing, so a cover
        // raised mid-fade stays up.
        loadedAt = -1f;
        fadeFrom = -1f;
    }

    public static void StartFilming()
    {
        // Restarting at 0 overwrites earlier frames in place, and filmedAt -1 lets the first frame
        // be taken at once.
        filmed = 0;
        filmedAt = -1f;
    }

    public static void Film()
    {
        // Stops once all 100 slots are full. It also skips calls closer than 1/30 s to the last
        // capture, so a 60 fps game films about every other frame.
        if (filmed >= FilmMax || filmedAt >= 0f && Time.unscaledTime - filmedAt < 1f / FilmRate)
        {
            return;
        }
        try
        {
            PostProcessV2_Handler handler = MonoSingleton<PostProcessV2_Handler>.Instance;
            RenderTexture? source = handler != null ? handler.mainTex : null;
            if (source == null)
            {
                // With no post-process target there is nothing to film, and the slot stays free
                // for a later call.
                return;
            }
            if (film[filmed] == null)
            {
                film[filmed] = new RenderTexture(240, 135, 0, RenderTextureFormat.ARGB32)
                {
                    filterMode = FilterMode.Point,
                    name = "Torrara loading fall " + filmed,
                };
                film[filmed].Create();
            }
            // Blit scales the game frame down to 240x135.
            Graphics.Blit(source, film[filmed]);
            filmed++;
            filmedAt = Time.unscaledTime;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"loading screen: couldn't film the fall ({exception.Message})");
            // Marking the film full stops any further attempts after one failure.
            filmed = FilmMax;
        }
    }

    // Loops the filmed frames after the first Overlap, fading the first ones in over the last.
    private static void Play(float now)
    {
        if (filmed < 20)
        {
            fallOver.gameObject.SetActive(false);
            return;
        }
        int loop = filmed - Overlap;
        // The % binds before the add. With 100 frames, loop is 90, so frame cycles from 10 to 99
        // at 30 per second, about 3 s per lap.
        int frame = Overlap + (int)((now - shownAt) * FilmRate) % loop;
        fall.texture = film[frame];
        // Over the last 10 frames of a lap, over runs 0 to 9, laying film[0] to film[9] on top at
        // alpha 0.1 to 1.0. At frame 99, film[9] is fully shown, and the next lap's frame 10
        // follows it, so the wrap is seamless.
        int over = frame - (filmed - Overlap);
        if (over >= 0)
        {
            fallOver.gameObject.SetActive(true);
            fallOver.texture = film[over];
            // Copies fall's gray tint so both layers match.
            fallOver.color = new Color(fall.color.r, fall.color.g, fall.color.b, (over + 1f) / Overlap);
            return;
        }
        fallOver.gameObject.SetActive(false);
    }

    private static void Snap()
    {
        RenderTexture? source = null;
        // Any error while reaching the handler counts as having no source.
        try
        {
            PostProcessV2_Handler handler = MonoSingleton<PostProcessV2_Handler>.Instance;
            source = handler != null ? handler.mainTex : null;
        }
        catch
        {
        }
        if (source == null)
        {
            // A cleared texture makes Show hide the footage layer.
            fall.texture = null;
            return;
        }
        if (snapshot == null)
        {
            // Creates one still texture and reuses it on every later Snap.
            snapshot = new RenderTexture(192, 108, 0, RenderTextureFormat.ARGB32)
            {
                filterMode = FilterMode.Point,
                name = "Torrara loading fall",
            };
            snapshot.Create();
        }
        Graphics.Blit(source, snapshot);
        fall.texture = snapshot;
    }

    public static void Hide()
    {
        // Only the first call starts the fade; later calls don't restart it.
        if (up && fadeFrom < 0f)
        {
            fadeFrom = Time.unscaledTime;
        }
    }

    public static void Frame()
    {
        // Does nothing until Build and Raise have run.
        if (!up || canvas == null)
        {
            return;
        }
        float now = Time.unscaledTime;
        if (fall.gameObject.activeSelf)
        {
            Play(now);
        }
        if (fadeFrom >= 0f)
        {
            // The fade lasts 0.25 s: 0.125 s in, alpha is 0.5, and at zero the cover is
            // deactivated.
            float fade = 1f - (now - fadeFrom) / 0.25f;
            group.alpha = Mathf.Clamp01(fade);
            if (fade <= 0f)
            {
                up = false;
                canvas.gameObject.SetActive(false);
            }
            // While fading, no other rule applies.
            return;
        }
        // While a scene is pending, keeps resetting loadedAt so the timing starts after the load
        // ends.
        if (SceneHelper.PendingScene != null)
        {
            sawLoad = true;
            loadedAt = -1f;
            return;
        }
        // If no load was ever seen, waits up to 2 s for one before treating loading as done.
        if (!sawLoad && now - shownAt < 2f)
        {
            return;
        }
        if (loadedAt < 0f)
        {
            loadedAt = now;
        }
        if (forParty)
        {
            // The party cover lifts when the party menu opens, 4 s after loading, or when the
            // scene name no longer contains Main Menu; ?? "" keeps a null name from throwing.
            if (PartyMenu.Open || now - loadedAt > 4f || !(SceneHelper.CurrentScene ?? "").Contains("Main Menu"))
            {
                Hide();
            }
            return;
        }
        // Otherwise the cover lifts 0.15 s after the load finished.
        if (now - loadedAt > 0.15f)
        {
            Hide();
        }
    }

    private static void Build()
    {
        // Built once; later calls reuse the same objects.
        if (canvas != null)
        {
            return;
        }
        canvas = Ui.Canvas("Torrara loading", 32000, true);
        group = canvas.gameObject.AddComponent<CanvasGroup>();
        // Together with the raycast-target black backdrop, this stops clicks from reaching UI
        // beneath the cover.
        group.blocksRaycasts = true;
        Transform root = canvas.transform;
        Ui.Picture(Ui.Fill(root, "Black", 0f), null, Color.black).raycastTarget = true;
        fall = Ui.Fill(root, "Fall", 0f).gameObject.AddComponent<RawImage>();
        fall.raycastTarget = false;
        // Darkens the footage to 56% brightness; Play copies this tint to the overlay layer.
        fall.color = new Color(0.56f, 0.56f, 0.56f, 1f);
        fallOver = Ui.Fill(root, "Fall over", 0f).gameObject.AddComponent<RawImage>();
        fallOver.raycastTarget = false;
        fallOver.gameObject.SetActive(false);
        middle = Ui.Rect(root, "Middle", 0f, 0f, 700f, 200f);
        middle.anchorMin = middle.anchorMax = new Vector2(0.5f, 0.5f);
        middle.pivot = new Vector2(0.5f, 0.5f);
        middle.anchoredPosition = new Vector2(0f, 20f);
        Ui.Text(middle, "LOADING", 110f, Color.white, TextAlignmentOptions.Center, 0f, 0f, 700f, 120f).overflowMode =
            TextOverflowModes.Overflow;
        RectTransform row = Ui.Rect(middle, "Brand", 0f, 112f, 700f, 64f);
        HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.spacing = 10f;
        layout.childControlWidth = layout.childControlHeight = false;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        logo = Ui.Image(row, Brand.Logo, Ui.Red, 0f, 0f, 52f, 52f);
        logo.preserveAspect = true;
        brand = Ui.Text(row, Brand.Name, 52f, Ui.Red, TextAlignmentOptions.MidlineLeft, 0f, 0f, 10f, 60f);
        brand.overflowMode = TextOverflowModes.Overflow;
        // The name's width fits its text, so the layout centers the logo and name together.
        brand.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        // Starts hidden; Raise shows it.
        canvas.gameObject.SetActive(false);
    }
}

internal static class DiscordRpc
{
    public static void Frame(bool inGame)
    {
    }
}

/// <summary>
/// IsOurs and HideForShadows return false for every input, and the other members have no effect.
/// </summary>
internal static class WorldRender
{
    public static bool IsOurs(Collider collider) => false;

    internal static void UseWater(Shader shader)
    {
    }

    public static void DebugCycle()
    {
    }

    internal static void BrightnessChanged()
    {
    }

    public static void LevelLoaded()
    {
    }

    public static void Drain()
    {
    }

    public static void PlaceAvatar(bool show, Vector3 feet)
    {
    }

    public static void Relight()
    {
    }

    public static void Reposition()
    {
    }

    public static void Frame(bool show)
    {
    }

    internal static bool HideForShadows()
    {
        return false;
    }

    internal static void ShowAfterShadows()
    {
    }
}
