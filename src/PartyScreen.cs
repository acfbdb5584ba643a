/*
 * Draws a party panel with IMGUI and also replaces the game's style meter with the party's shared
 * rank. PartyScreen.Frame must run every frame before Gui. It decides whether the button shows,
 * lays out the button and window rects, and disables the current EventSystem while the mouse is
 * over them so the game's own UI does not also take the clicks. Gui then draws either the party
 * page or the server list. PartyStyleHud is a Harmony postfix on StyleHUD.Update that sets the
 * rank sprite, meter visibility and slider fill from PartyStyle, building replacement rank sprites
 * lazily from the game's own sprites plus embedded letter images.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Torrara;

static class PartyScreen
{
    /// <summary>
    /// shown is recomputed by Frame every frame, and open is forced off whenever shown goes false,
    /// so the window never comes back open by itself.
    /// </summary>
    static bool shown, open;
    static Rect button, window;
    static Vector2 membersScroll, levelsScroll, serversScroll;
    /// <summary>
    /// Scene key of the level the host last clicked; it stays empty until a level button is
    /// pressed, and Party.IsLevel gates the start button on it.
    /// </summary>
    static string picked = "";
    /// <summary>
    /// The EventSystem this class disabled; while non-null, this class is responsible for turning
    /// it back on.
    /// </summary>
    static EventSystem blocked;
    static GUIStyle title, label, small, row, badge, pickedStyle;
    static Texture2D back, rowBack;
    /// <summary>
    /// searchedOnce makes only the first switch to the servers page start a search; later searches
    /// need the Refresh button.
    /// </summary>
    static bool serversPage, searchedOnce;

    public static void Frame(bool inGame, bool paused, bool mainMenu, bool loading)
    {
        shown = !loading && (mainMenu || (inGame && paused)) && KillNet.Connected;
        if (!shown) open = false;

        // Sizes shrink to fit the screen: at 1280x720 the window is 600x620, at 1024x600 it is
        // 600x510.
        var w = Mathf.Min(600f, Screen.width - 40f);
        var h = Mathf.Min(620f, Screen.height - 90f);
        button = new Rect((Screen.width - 170f) / 2f, 8f, 170f, 30f);
        window = new Rect((Screen.width - w) / 2f, 44f, w, h);

        // Spilið lærir seg ikki sjálvt at mús okkara er yvir partiinum:
        // flyt alt teir taka við músini eftir einum depli (inntakskerfið)
        // og lat aftur um hann fer aftur.
        bool over;
        var md = Mouse.current;
        if (shown && md != null)
        {
            var m = md.position.ReadValue();
            // The Input System measures y from the bottom of the screen and IMGUI rects from the
            // top, so y is flipped before Contains.
            m.y = Screen.height - m.y;
            over = button.Contains(m) || (open && window.Contains(m));
        }
        else over = false;

        // The EventSystem is disabled once and kept, so the same instance is re-enabled later even
        // if EventSystem.current has changed in between.
        if (over && blocked == null && EventSystem.current != null)
        {
            blocked = EventSystem.current;
            blocked.enabled = false;
        }
        else if (!over && blocked != null)
        {
            blocked.enabled = true;
            blocked = null;
        }
    }

    static void Styles()
    {
        // title doubles as the flag that every style and texture already exists, so they are built
        // on the first Gui call and reused.
        if (title != null) return;
        title = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
        label = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
        small = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
        row = new GUIStyle(GUI.skin.label) { fontSize = 14 };
        badge = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
        pickedStyle = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
        pickedStyle.normal.textColor = new Color(1f, 0.8f, 0.2f);
        // A 1x1 texture stretched by DrawTexture gives a flat translucent fill for the window and
        // the rows.
        back = new Texture2D(1, 1);
        back.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.85f));
        back.Apply();
        rowBack = new Texture2D(1, 1);
        rowBack.SetPixel(0, 0, new Color(1f, 1f, 1f, 0.06f));
        rowBack.Apply();
    }

    public static void Gui()
    {
        if (!shown) return;
        Styles();

        // The count never shows below 1, so an empty member list reads as "Party (1)" for the
        // local player alone.
        if (GUI.Button(button, open ? "Close party" : $"Party ({Mathf.Max(Party.Members.Count, 1)})")) open = !open;
        if (!open) return;

        GUI.DrawTexture(window, back);
        GUILayout.BeginArea(new Rect(window.x + 12f, window.y + 10f, window.width - 24f, window.height - 20f));

        GUILayout.BeginHorizontal();
        if (GUILayout.Toggle(!serversPage, " Party", GUI.skin.button, GUILayout.Width(120f))) serversPage = false;
        // Toggle returns true on every frame while it is selected, so the !serversPage check
        // limits this branch to the click that switches pages.
        if (GUILayout.Toggle(serversPage, " Servers", GUI.skin.button, GUILayout.Width(120f)) && !serversPage)
        {
            serversPage = true;
            if (!searchedOnce)
            {
                searchedOnce = true;
                ServerList.Refresh();
            }
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);

        if (serversPage) Servers();
        else PartyPage();
        GUILayout.EndArea();
    }

    static void PartyPage()
    {
        World();
        GUILayout.Space(8f);

        // Simprar inni í inniverandi partiinum: hvussu mangir og hvar teir standa.
        GUILayout.Label("In this world", title);
        // The list is 34 px per member plus 10 and is capped at 170: three members give 112, and
        // five or more hit the cap and scroll.
        membersScroll = GUILayout.BeginScrollView(membersScroll, GUILayout.Height(Mathf.Min(170f, 34f * Mathf.Max(Party.Members.Count, 1) + 10f)));
        if (Party.Members.Count == 0) GUILayout.Label("Just you.", label);
        var iAmHost = Party.IAmHost;
        foreach (var mem in Party.Members)
        {
            var me = mem.Id == Room.MyId;
            // GetRect reserves a 30 px row in the layout, and the row's contents are then placed
            // with absolute rects inside it.
            var rr = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(rr, rowBack);
            var where = mem.Nether ? "the Nether" : Party.LevelName(mem.Scene);
            GUI.Label(new Rect(rr.x + 6f, rr.y + 5f, rr.width * 0.36f, 22f), mem.Name + (me ? " (you)" : ""), row);
            var tag = (mem.PartyHost ? "HOST " : "") + (mem.WorldHost ? "WORLD" : "");
            GUI.Label(new Rect(rr.x + rr.width * 0.36f, rr.y + 6f, 110f, 22f), tag, badge);
            // The place label's width loses 300 px to leave room for the host buttons at the
            // right; a 560 px row leaves it about 58 px.
            GUI.Label(new Rect(rr.x + rr.width * 0.36f + 110f, rr.y + 5f, rr.width * 0.64f - 300f, 22f), where, small);
            // Host controls appear only on other members' rows, and a world host can be made party
            // host but never kicked.
            if (iAmHost && !me)
            {
                if (GUI.Button(new Rect(rr.xMax - 180f, rr.y + 3f, 96f, 24f), "Make host")) Party.MakeHost(mem);
                if (!mem.WorldHost && GUI.Button(new Rect(rr.xMax - 78f, rr.y + 3f, 72f, 24f), "Kick")) Party.KickOut(mem);
            }
        }
        GUILayout.EndScrollView();
        GUILayout.Space(8f);

        if (iAmHost) Levels();
        else
        {
            GUILayout.Label("The party host picks the levels and runs the enemies.", label);
            var f = GUILayout.Toggle(Plugin.FollowHost.Value, " Go where the party host takes everyone");
            // The setting is written only when the toggle changes, not on every frame it is drawn.
            if (f != Plugin.FollowHost.Value) Plugin.FollowHost.Value = f;
        }
    }

    static void World()
    {
        // World returns early while the world is unknown or the player is in someone else's party,
        // so the listing choice below only shows in the player's own world.
        if (!Party.WorldKnown)
        {
            GUILayout.Label("Waiting for Steam...", label);
            return;
        }
        if (!Party.OwnWorld)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("You're in a friend's party.", label);
            if (GUILayout.Button("Leave", GUILayout.Width(90f))) Party.LeaveToOwnWorld();
            GUILayout.EndHorizontal();
            return;
        }
        if (!Party.Open)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("No party: only you play.", label);
            if (GUILayout.Button("Make a party", GUILayout.Width(140f))) Party.OpenWorld();
            GUILayout.EndHorizontal();
        }
        else
        {
            GUILayout.Label(string.IsNullOrEmpty(ServerList.Code)
                ? "Your party is open."
                : $"Your party is open: code {ServerList.Code}", label);
        }

        // Hvør fær sæð teg í lúgviliðinum: bara teir sum eru við tær á Steam,
        // ella øll.
        GUILayout.BeginHorizontal();
        GUILayout.Label("In the server list:", label, GUILayout.Width(130f));
        var opts = new[] { "Nobody", "Steam friends", "Everyone" };
        // The button index is stored as the setting itself (0 nobody, 1 friends, 2 everyone), and
        // the second check stops it being reset and logged every frame.
        for (var o = 0; o < 3; o++)
            if (GUILayout.Toggle(Plugin.ListWorld.Value == o, opts[o], GUI.skin.button, GUILayout.Width(120f))
                && Plugin.ListWorld.Value != o) { Plugin.ListWorld.Value = o; Plugin.Log.LogInfo($"party: world listed for {opts[o]}"); }
        GUILayout.EndHorizontal();
    }

    static void Levels()
    {
        GUILayout.Label("Take everyone to a level", title);
        levelsScroll = GUILayout.BeginScrollView(levelsScroll, GUILayout.ExpandHeight(true));
        foreach (var (scene, name) in Party.Levels())
            if (GUILayout.Button(name, scene == picked ? pickedStyle : GUI.skin.button)) picked = scene;
        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        // GUI.enabled greys out the start button until a real level is picked, and it is set back
        // to true before the end so later controls stay usable.
        GUI.enabled = Party.IsLevel(picked);
        if (GUILayout.Button(Party.IsLevel(picked) ? $"Start {Party.LevelName(picked)} for everyone" : "Pick a level above", GUILayout.Height(30f)))
        {
            Party.TakeEveryone(picked);
            // The window closes once everyone has been sent off.
            open = false;
        }
        var here = SceneHelper.CurrentScene;
        // Bringing everyone here needs the current scene to be a level and at least two entries in
        // the member list.
        GUI.enabled = Party.IsLevel(here) && Party.Members.Count > 1;
        if (GUILayout.Button("Bring everyone here", GUILayout.Width(170f), GUILayout.Height(30f))) Party.TakeEveryone(here);
        GUI.enabled = true;
        GUILayout.EndHorizontal();
    }

    static void Servers()
    {
        GUILayout.BeginHorizontal();
        // Refresh is disabled while a search runs, so searches cannot overlap.
        GUI.enabled = !ServerList.Searching;
        if (GUILayout.Button(ServerList.Searching ? "Looking..." : "Refresh", GUILayout.Width(120f))) ServerList.Refresh();
        GUI.enabled = true;
        GUILayout.Label(ServerList.Status, label);
        GUILayout.EndHorizontal();
        GUILayout.Label("Joining puts you in their party (and your Minecraft in their world, if you both play with it).", small);
        GUILayout.Space(6f);

        serversScroll = GUILayout.BeginScrollView(serversScroll, GUILayout.ExpandHeight(true));
        foreach (var e in ServerList.Found)
        {
            var rr = GUILayoutUtility.GetRect(10f, 44f, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(rr, rowBack);
            GUI.Label(new Rect(rr.x + 6f, rr.y + 3f, rr.width - 120f, 22f), (e.Friend ? "★ " : "") + e.Name + "'s party", row);
            GUI.Label(new Rect(rr.x + 6f, rr.y + 23f, rr.width - 120f, 20f), $"{e.Level} · {e.Players} player{(e.Players == 1 ? "" : "s")}{(e.Pvp ? " · PvP on" : "")}", small);
            // An entry whose lobby matches the party the player is already in gets a disabled
            // "You're in" button instead of Join.
            var already = ServerList.Party.HasValue && ServerList.Party.Value.Id.Value == e.Lobby;
            GUI.enabled = !already;
            if (GUI.Button(new Rect(rr.xMax - 106f, rr.y + 8f, 100f, 28f), already ? "You're in" : "Join")) ServerList.JoinParty(e.Lobby, e.Name, false);
            GUI.enabled = true;
            GUILayout.Space(4f);
        }
        GUILayout.EndScrollView();
    }
}

[HarmonyPatch]
static class PartyStyleHud
{
    /// <summary>
    /// The field refs read and write private StyleHUD fields by name, and each one is built once
    /// when the class loads.
    /// </summary>
    static readonly AccessTools.FieldRef<StyleHUD, GameObject> hudOf = AccessTools.FieldRefAccess<StyleHUD, GameObject>("styleHud");
    static readonly AccessTools.FieldRef<StyleHUD, UnityEngine.UI.Slider> sliderOf = AccessTools.FieldRefAccess<StyleHUD, UnityEngine.UI.Slider>("styleSlider");
    static readonly AccessTools.FieldRef<StyleHUD, float> scaleOf = AccessTools.FieldRefAccess<StyleHUD, float>("rankScale");
    static readonly AccessTools.FieldRef<StyleHUD, Queue<string>> itemsOf = AccessTools.FieldRefAccess<StyleHUD, Queue<string>>("hudItemsQueue");

    static bool showing;
    static bool loggedFail;
    /// <summary>
    /// -1 means no rank has been shown yet, so the next active frame always sets the sprite.
    /// </summary>
    static int shownRank = -1;

    /// <summary>
    /// Each letter matches the rank at the same index; ranks past the eighth keep the game's
    /// sprite.
    /// </summary>
    static readonly string[] Letters = ["D", "C", "B", "A", "S", "SS", "SSS", "U"];
    static Sprite[] party;
    static List<StyleRank> partyFor;

    static UnityEngine.Sprite PartySprite(List<StyleRank> ranks, int i)
    {
        // The cache is rebuilt whenever StyleHUD passes a different list instance; a rank whose
        // sprite fails stays null and falls back.
        if (party == null || !ReferenceEquals(partyFor, ranks))
        {
            partyFor = ranks;
            party = new Sprite[ranks.Count];
            for (var j = 0; j < ranks.Count && j < Letters.Length; j++)
                try { party[j] = Make(ranks[j].sprite, Letters[j]); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"party style: couldn't make the {Letters[j]} rank's picture ({e.Message}); ULTRAKILL's shown"); }
            Plugin.Log.LogInfo("party style: the party's rank pictures made");
        }
        // The party picture is used when one exists for index i, and otherwise the game's own
        // sprite for that rank.
        return i < party.Length && party[i] != null ? party[i] : ranks[i].sprite;
    }

    static Texture2D Resource(string name)
    {
        // Loads an embedded PNG; it returns null when the resource is missing or LoadImage cannot
        // decode it, and the 2x2 size is replaced by the image's.
        using var s = typeof(PartyStyleHud).Assembly.GetManifestResourceStream($"Torrara.ranks.{name}.png");
        if (s == null) return null;
        using var ms = new System.IO.MemoryStream();
        s.CopyTo(ms);
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        return tex.LoadImage(ms.ToArray()) ? tex : null;
    }

    static Color32[] Pixels(Sprite s, out int w, out int h)
    {
        var r = s.textureRect;
        w = Mathf.RoundToInt(r.width);
        h = Mathf.RoundToInt(r.height);
        var src = s.texture;
        // The sprite's texture is copied through a temporary RenderTexture and read back with
        // ReadPixels, then the previous active target is restored and the temporary one released.
        var tmp = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var save = RenderTexture.active;
        Graphics.Blit(src, tmp);
        RenderTexture.active = tmp;
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
        t.Apply();
        RenderTexture.active = save;
        RenderTexture.ReleaseTemporary(tmp);
        var px = t.GetPixels32();
        // Only the pixel array is returned, bottom row first; the scratch texture is destroyed.
        UnityEngine.Object.Destroy(t);
        return px;
    }

    static Sprite Make(UnityEngine.Sprite uk, string letter)
    {
        if (uk == null) return null;
        Texture2D tex;
        Vector2 pivot;
        float ppu;
        // The U rank uses a finished image, and every other rank is composed from the game sprite
        // plus a word image.
        if (letter == "U")
            tex = Resource("rank-U");
        else
        {
            var word = Resource("word-" + letter);
            if (word == null) return null;
            var fill = Pixels(uk, out var uw, out var uh);
            int right = 0;
            // Transparent, near-white and gray pixels (channels within 30 of each other, red above
            // 90) are cleared, keeping only colored ones: (120,118,125) is cleared and (200,40,40)
            // kept. right ends as the rightmost kept column.
            for (var y = 0; y < uh; y++)
                for (var x = 0; x < uw; x++)
                {
                    var p = fill[y * uw + x];
                    var whitish = p.r > 200 && p.g > 200 && p.b > 200;
                    var grayish = Math.Abs(p.r - p.g) < 30 && Math.Abs(p.g - p.b) < 30 && p.r > 90;
                    if (p.a == 0 || whitish || grayish) { fill[y * uw + x] = new Color32(0, 0, 0, 0); continue; }
                    right = Mathf.Max(right, x);
                }
            var orig = new Texture2D(uw, uh, TextureFormat.RGBA32, false);
            orig.SetPixels32(fill);
            orig.Apply();
            // The kept art is upscaled 3x bilinearly, but only columns up to right+1 are filled,
            // so the rest stays transparent for the letters; with uw 100 and right 40, W is 300
            // and keep is 126.
            const int k = 3;
            var W = uw * k;
            var H = uh * k;
            var px = new Color32[W * H];
            var keep = Mathf.Min(W, (right + 2) * k);
            for (var Y = 0; Y < H; Y++)
            {
                var v = (Y + 0.5f) / H;
                for (var X = 0; X < keep; X++)
                    px[Y * W + X] = orig.GetPixelBilinear((X + 0.5f) / W, v);
            }
            UnityEngine.Object.Destroy(orig);

            // gp is a hundredth of the new height and lp a third of gp. With uh 100, H is 300, gp
            // 3 and lp 1; a 200x80 word then starts at x 138, is clipped to 156 px wide and starts
            // 108 px from the top.
            var gp = H / 100f;
            var lp = H / 300f;
            var letX = Mathf.RoundToInt((right + 1) * k + 5f * gp);
            var lw = Mathf.Min(Mathf.RoundToInt(word.width * lp), W - letX - Mathf.RoundToInt(2f * gp));
            var lh = Mathf.RoundToInt(word.height * lp);
            var letterY = Mathf.RoundToInt(36f * gp);
            // At exactly 1:1 scale the word's raw pixels are read directly; otherwise it is
            // sampled bilinearly.
            var same = lw == word.width && lh == word.height;
            var wpx = same && word != null ? word.GetPixels32() : null;
            for (var j = 0; j < lh; j++)
            {
                // Texture rows run bottom-up, so rows counted from the top are flipped here, and
                // the source row is flipped the same way.
                var yy = H - 1 - (letterY + j);
                if (yy < 0 || yy >= H) continue;
                for (var i = 0; i < lw; i++)
                {
                    var xx = letX + i;
                    if (xx < 0 || xx >= W) continue;
                    var a = same ? wpx![(lh - 1 - j) * word.width + i].a / 255f
                                 : word.GetPixelBilinear((i + 0.5f) / lw, 1f - (j + 0.5f) / lh).a;
                    if (a <= 0f) continue;
                    var cur = px[yy * W + xx];
                    // Letter pixels become white with alpha set to the larger of the existing and
                    // letter coverage, so overlaps never get fainter.
                    px[yy * W + xx] = new Color32(255, 255, 255, (byte)Mathf.Clamp(Mathf.Max(cur.a, a * 255f), 0f, 255f));
                }
            }
            UnityEngine.Object.Destroy(word);
            tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
            tex.SetPixels32(px);
            tex.Apply(true);
        }
        if (tex == null) return null;
        tex.name = "Torrara party rank " + letter;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        tex.wrapMode = TextureWrapMode.Clamp;
        // The texture and sprite are cached in static fields, so they are kept alive across scene
        // loads.
        UnityEngine.Object.DontDestroyOnLoad(tex);
        // The pivot keeps the original's relative position, and ppu scales with the new width so
        // the sprite covers the same width in units; for composed ranks that is three times the
        // original pixels per unit.
        pivot = new Vector2(uk.pivot.x / uk.rect.width, uk.pivot.y / uk.rect.height);
        ppu = uk.pixelsPerUnit * tex.width / Mathf.Max(1f, uk.rect.width);
        var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, ppu);
        sp.name = tex.name;
        UnityEngine.Object.DontDestroyOnLoad(sp);
        return sp;
    }

    /// <summary>
    /// Item strips a leading "+ " from the label, then re-adds it with the name in the color of
    /// profile id's profile; an empty label, a missing HUD or any exception means nothing is
    /// queued.
    /// </summary>
    public static void Item(int id, string label)
    {
        try
        {
            var styleHUD = MonoSingleton<StyleHUD>.Instance;
            var queue = styleHUD != null ? itemsOf(styleHUD) : null;
            if (queue == null || string.IsNullOrEmpty(label)) return;
            var name = label.StartsWith("+ ") ? label.Substring(2) : label;
            queue.Enqueue($"+ <color=#{Ui.Hex(Profiles.Of(id).Color)}>{name}</color>");
        }
        catch { }
    }

    public static void Bump()
    {
        try
        {
            var styleHUD = MonoSingleton<StyleHUD>.Instance;
            // Bump writes 0.2 into the live HUD's rank scale field and ignores any failure.
            if (styleHUD != null) scaleOf(styleHUD) = 0.2f;
        }
        catch { }
    }

    /// <summary>
    /// As a postfix it runs after each StyleHUD.Update and overrides what Update set that frame.
    /// </summary>
    [HarmonyPatch(typeof(StyleHUD), "Update"), HarmonyPostfix]
    static void AfterUpdate(StyleHUD __instance)
    {
        try
        {
            // While V1HudOff.Off is set, the meter object is hidden and nothing else is changed.
            if (V1HudOff.Off)
            {
                var big = hudOf(__instance);
                if (big != null && big.activeSelf) big.SetActive(false);
                return;
            }
            if (!PartyStyle.Active)
            {
                // showing limits the restore of the game's current rank sprite to the one frame
                // when party style turns off.
                if (showing)
                {
                    showing = false;
                    shownRank = -1;
                    __instance.rankImage.sprite = __instance.currentRank.sprite;
                }
                return;
            }

            showing = true;

            var hud = hudOf(__instance);

            if (hud != null)
            {
                // The meter stays visible while the party combo runs or when the HUD forces it on.
                var visible = PartyStyle.Combo || __instance.forceMeterOn;
                if (hud.activeSelf != visible) hud.SetActive(visible);
            }

            var ranks = __instance.ranks;
            if (ranks == null || ranks.Count == 0) return;
            // Clamping makes a party rank past the end of the list use the top sprite.
            var rank = Mathf.Clamp(PartyStyle.Rank, 0, ranks.Count - 1);
            var wanted = PartySprite(ranks, rank);
            // The sprite is also reassigned whenever it differs from the wanted one, even if the
            // rank has not changed since the last frame.
            if (rank != shownRank || __instance.rankImage.sprite != wanted)
            {
                shownRank = rank;
                __instance.rankImage.sprite = wanted;
            }

            var slider = sliderOf(__instance);
            if (slider != null) slider.value = PartyStyle.Fill;
        }
        catch (System.Exception e)
        {
            // Only the first failure is logged, so a repeating error does not log a warning every
            // frame.
            if (!loggedFail) { loggedFail = true; Plugin.Log.LogWarning($"party style: couldn't show it in ULTRAKILL's style meter ({e.Message})"); }
        }
    }
}
