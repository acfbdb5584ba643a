/*
 * Adds a page of the plugin's own settings to each ULTRAKILL options menu and keeps its controls
 * tied to those settings. Model() builds the page's categories and items once, and for each item
 * it puts a Row into the shared rows list that holds the item's getter and setter delegates.
 * Frame, at most once per second of unscaled time, installs a Harmony postfix on
 * SettingsPageBuilder.BuildPage once and calls AddTo for each in-scene menu it has not yet seen.
 * AddTo clones an existing page and rail button and points the clone's builder at the model
 * through reflection. When that builder builds the model, AfterBuild binds each row to its control
 * and stores a refresher on the page's PageState, so each time the page is shown it reloads
 * current values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using SettingsMenu.Components;
using SettingsMenu.Models;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Torrara;

/// <summary>
/// ULTRAKILL's options menu, with a page of our own.
///
/// The page's model is built once; a postfix on the builder's BuildPage binds
/// each built item to its setting, found with TryGetItemBuilderInstance.
/// </summary>
internal static class OptionsTab
{
    /// <summary>
    /// AddTo uses this name both to name the cloned page and to check whether pageContainer already
    /// holds it.
    /// </summary>
    const string PageName = "Torrara";
    const string ButtonName = "Torrara Button";
    /// <summary>
    /// The game's menu fields and methods reached here (navigationRail, pageContainer, page,
    /// initialized, buttons, Start, m_OnBack) are instance members of any visibility, so every
    /// reflection lookup uses these flags.
    /// </summary>
    static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>The keys the voice chat can be on.</summary>
    static readonly string[] Keys = { "V", "B", "T", "G", "X", "Z", "CapsLock", "LeftAlt", "Mouse4", "Mouse5" };
    /// <summary>The keys the scoreboard can be on.</summary>
    static readonly string[] BoardKeys = { "Tab", "CapsLock", "LeftAlt", "Backquote", "I", "O" };
    /// <summary>The ping key.</summary>
    static readonly string[] PingKeys = { "Mouse3", "Mouse4", "Mouse5", "G", "X", "Z", "C", "LeftAlt" };

    /// <summary>
    /// Built on the first Model() call and then reused. AfterBuild compares against this exact
    /// instance, so only pages built from it get bound.
    /// </summary>
    static SettingsMenu.Models.SettingsPage model;
    /// <summary>
    /// One row per item, in the order Model() adds them. The list is filled only while model is
    /// null, so it always matches model's items. Every menu copy shares these rows, and each build
    /// adds fresh listeners to that build's controls.
    /// </summary>
    static readonly List<Row> rows = new();
    /// <summary>
    /// Keyed by instance ID and added before AddTo runs, so each menu is tried once, even when
    /// AddTo gives up early or throws.
    /// </summary>
    static readonly HashSet<int> done = new();      // the menus showing it already
    /// <summary>
    /// Set before the patch is attempted, so Patch runs at most once whether or not it succeeds.
    /// </summary>
    static bool patched;
    /// <summary>
    /// Starts far in the past, so the first Frame call always passes the one-second check.
    /// </summary>
    static float lookedAt = -100f;

    // --- building the model ---------------------------------------------

    static SettingsCategory Category(string title, string description = null)
    {
        // An in-memory ScriptableObject, never saved. Items are appended to its items list by
        // Item().
        var c = ScriptableObject.CreateInstance<SettingsCategory>();
        c.title = title;
        c.titleDecorator = "--";
        c.description = description;
        c.items = new List<SettingsItem>();
        c.unusedItems = new List<SettingsItem>();
        c.hideFlags = HideFlags.HideAndDontSave;        // not an asset on disk
        return c;
    }

    /// <summary>
    /// Appends the new item to c.items, so the order of calls in Model() is both the order on the
    /// page and the order of rows.
    /// </summary>
    static SettingsItem Item(SettingsCategory c, string label, SettingsItemType type,
        string note = null)
    {
        var it = ScriptableObject.CreateInstance<SettingsItem>();
        it.label = label;
        it.itemType = type;
        it.style = SettingsItemStyle.Default;
        it.noResetButton = true;            // nothing here to reset TO
        it.sideNote = note;
        it.valueType = SettingsMenu.Models.ValueType.Multiplayer;
        it.hideFlags = HideFlags.HideAndDontSave;
        c.items.Add(it);
        return it;
    }

    /// <summary>
    /// Get is read each time the control is refreshed, and Set is called on each user change.
    /// </summary>
    static void Toggle(SettingsCategory c, string label, Func<bool> get, Action<bool> set,
        string note = null)
        => rows.Add(new ToggleRow { Item = Item(c, label, SettingsItemType.Toggle, note), Get = get, Set = set });

    /// <summary>
    /// A toggle on a config entry; each change is written to the entry and logged.
    /// </summary>
    static void Toggle(SettingsCategory c, string label, ConfigEntry<bool> e, string note = null)
        => Toggle(c, label, () => e.Value, v => { e.Value = v; Plugin.Log.LogInfo($"options: {e.Definition.Key} {(v ? "on" : "off")}"); }, note);

    /// <summary>
    /// The UI slider works in whole scaled units: min and max are multiplied by scale, and
    /// SliderRow divides back by scale. For example, 0.1 to 3 at scale 100 gives a slider from 10
    /// to 300 shown with "%", and moving it to 150 calls set(1.5).
    /// </summary>
    static void Slider(SettingsCategory c, string label, float min, float max,
        Func<float> get, Action<float> set, float scale = 100f, string suffix = "%",
        string note = null)
    {
        var it = Item(c, label, SettingsItemType.Slider, note);
        it.sliderConfig = new SliderConfig
        {
            minValue = min * scale, maxValue = max * scale,
            wholeNumbers = true,
            textConfig = new SliderValueToTextConfig
            {
                decimalType = DecimalType.NoDecimal, multiplier = 1f,
                suffix = suffix, ifMax = "", ifMin = "",
            },
        };
        rows.Add(new SliderRow { Item = it, Get = get, Set = set, Scale = scale });
    }

    /// <summary>
    /// A slider on a config entry. "changed" is called after each change.
    /// </summary>
    static void Slider(SettingsCategory c, string label, float min, float max,
        ConfigEntry<float> e, string note = null, Action changed = null)
        => Slider(c, label, min, max, () => e.Value,
            v => { e.Value = v; changed?.Invoke(); }, note: note);

    /// <summary>A whole-number slider on a config entry (a count of percent, a
    /// count of seconds).</summary>
    static void Slider(SettingsCategory c, string label, int min, int max, ConfigEntry<int> e,
        string suffix = "", string note = null)
        => Slider(c, label, min, max, () => e.Value,
            v => e.Value = Mathf.RoundToInt(v), 1f, suffix, note);

    /// <summary>
    /// The dropdown's value is an index into options. Get returns that index, and the refresher
    /// clamps it to the list.
    /// </summary>
    static void Dropdown(SettingsCategory c, string label, string[] options,
        Func<int> get, Action<int> set, string note = null)
    {
        var it = Item(c, label, SettingsItemType.Dropdown, note);
        it.dropdownType = SettingsDropdownType.Custom;
        it.dropdownList = options;
        rows.Add(new DropdownRow { Item = it, Get = get, Set = set });
    }

    /// <summary>
    /// A button carries no value. Its click reaches Click through the builder's buttonEvents, which
    /// AddTo sets, not through Bind.
    /// </summary>
    static void Button(SettingsCategory c, string label, string button, Action click)
    {
        var it = Item(c, label, SettingsItemType.Button);
        it.buttonLabel = button;
        rows.Add(new ButtonRow { Item = it, Click = click });
    }

    /// <summary>
    /// Later calls return the cached page, so rows is filled only once.
    /// </summary>
    static SettingsMenu.Models.SettingsPage Model()
    {
        if (model != null) return model;
        // Reached only while model is null, so rows starts empty for this single build.
        rows.Clear();
        var categories = new List<SettingsCategory>();

        var mp = Category("Multiplayer", "Your world's settings count for everyone in it.");
        categories.Add(mp);
        Toggle(mp, "PvP (the party host's)",
            () => PvpSetting.On, PvpSetting.Set);
        Slider(mp, "PvP damage (the party host's)", 0.1f, 3f,
            () => PvpSetting.Damage, PvpSetting.SetDamage);
        Toggle(mp, "Players bump into each other (the party host's)",
            () => PlayerCollision.On, PlayerCollision.Set);
        Toggle(mp, "Put back on solid ground after falling out of the map",
            Plugin.OutOfMapRescue);
        Toggle(mp, "Go where the party host goes", Plugin.FollowHost);
        Toggle(mp, "Rejoin the party by itself after a drop or a crash",
            Plugin.AutoRejoin);
        Dropdown(mp, "Game mode (the party host's)", new[] { "CO-OP", "VERSUS" },
            () => PartyRules.Mode, PartyRules.SetMode);
        // Index 0 means true here: choosing the first entry calls SetVersusScore(true).
        Dropdown(mp, "Versus: win by (the party host's)",
            new[] { PartyRules.WinByName(true), PartyRules.WinByName(false) },
            () => PartyRules.VersusScore ? 0 : 1,
            v => PartyRules.SetVersusScore(v == 0));
        // Here the order is reversed: index 1 means true, so the second entry calls
        // SetVersusLayer(true).
        Dropdown(mp, "Versus: race (the party host's)",
            new[] { PartyRules.RaceName(false), PartyRules.RaceName(true) },
            () => PartyRules.VersusLayer ? 1 : 0,
            v => PartyRules.SetVersusLayer(v == 1));
        // When PartyRules.Mine is true, the toggle shows the local LevelVote entry; otherwise it
        // shows PartyRules.Vote. Changes always go through SetVote.
        Toggle(mp, "Level vote on the party screen (the party host's)",
            () => PartyRules.Mine? Plugin.LevelVote.Value: PartyRules.Vote, PartyRules.SetVote);
        Slider(mp, "Enemy health per extra player (the party host's)", 0f, 2f,
            () => PartyRules.EnemyHealth, PartyRules.SetEnemyHealth);
        Slider(mp, "Boss health per extra player (the party host's)", 0f, 2f,
            () => PartyRules.BossHealth, PartyRules.SetBossHealth);
        // The dropdown index is stored directly as ListWorld's value: 0, 1 or 2.
        Dropdown(mp, "Server list", new[] { "INVITE ONLY", "STEAM FRIENDS", "EVERYONE" },
            () => Plugin.ListWorld.Value, v => Plugin.ListWorld.Value = v);

        var party = Category("Party", "The scoreboard, pings, who's talking. " +
            "(Your hat: Esc > " + Brand.Name + " > HUD.)");
        categories.Add(party);
        Toggle(party, "Scoreboard (the level's end, and while its key is held)", Plugin.Scoreboard);
        // The key is stored as a string. The getter finds it case-insensitively, and an unknown
        // string gives FindIndex −1, which Math.Max turns into 0, so the dropdown shows "Tab". The
        // setter clamps the index before looking up the name.
        Dropdown(party, "Scoreboard key", BoardKeys,
            () => Math.Max(0, Array.FindIndex(BoardKeys,
                k => string.Equals(k, Plugin.ScoreboardKey.Value, StringComparison.OrdinalIgnoreCase))),
            v => Plugin.ScoreboardKey.Value = BoardKeys[Mathf.Clamp(v, 0, BoardKeys.Length - 1)]);
        Toggle(party, "Pings (mark an enemy or a spot for the others)", Plugin.Pings);
        // Same string-to-index mapping as the scoreboard key; an unknown PingKey value shows
        // "Mouse3".
        Dropdown(party, "Ping key", PingKeys,
            () => Math.Max(0, Array.FindIndex(PingKeys,
                k => string.Equals(k, Plugin.PingKey.Value, StringComparison.OrdinalIgnoreCase))),
            v => Plugin.PingKey.Value = PingKeys[Mathf.Clamp(v, 0, PingKeys.Length - 1)]);
        Toggle(party, "A speaker over whoever's talking", Plugin.TalkIcons);
        Toggle(party, "Party style meter in co-op (in place of ULTRAKILL's)", Plugin.PartyStyleOn);

        var death = Category("Dying in a party",
            "While someone else in the party is still alive in the level.");
        categories.Add(death);
        Toggle(death, "Spectate them until a checkpoint", Plugin.SpectateOnDeath);
        Toggle(death, "Teammates can revive you", Plugin.Revive);
        // Scale 1 keeps the slider in whole seconds from 1 to 10, and each value is stored as it
        // is.
        Slider(death, "Time to revive (seconds)", 1f, 10f,
            () => Plugin.ReviveSeconds.Value, v => Plugin.ReviveSeconds.Value = v, 1f, " S");

        var replays = Category("Replays", "Each run kept from level start; saved at the " +
            "end, or from the " + Brand.Name + " panel's REPLAY tab.");
        categories.Add(replays);
        Toggle(replays, "Record replays", Plugin.ReplaysOn);

        var voice = Category("Voice chat", "Through Steam: its microphone and levels " +
            "(Steam's voice settings).");
        categories.Add(voice);
        Dropdown(voice, "Voice chat", new[] { "OFF", "PUSH TO TALK", "OPEN MIC" },
            () => Plugin.VoiceMode.Value,
            v => { Plugin.VoiceMode.Value = v; Plugin.Log.LogInfo($"options: voice chat {v}"); });
        // Same mapping again: an unknown VoiceKey value shows "V", and an index out of range is
        // clamped to the ends of Keys.
        Dropdown(voice, "Push to talk", Keys,
            () => Math.Max(0,
                Array.FindIndex(Keys, k => string.Equals(k, Plugin.VoiceKey.Value,
                    StringComparison.OrdinalIgnoreCase))),
            v => Plugin.VoiceKey.Value = Keys[Mathf.Clamp(v, 0, Keys.Length - 1)]);
        // Default scale 100: the entry ranges 0 to 3 and the slider shows 0% to 300%.
        Slider(voice, "Voice volume", 0f, 3f, Plugin.VoiceVolume);
        Toggle(voice, "Voices from their V1", Plugin.VoiceProximity);
        Toggle(voice, "Echo in big rooms, muffled underwater", Plugin.VoiceEffects);

        var shader = Category("Shaders", "K turns them on and off in a level.");
        categories.Add(shader);
        Toggle(shader, "Shaders", () => ShaderPack.On, v => ShaderPack.On = v);
        // TierNames is copied upper-cased, and the array passed in is left as it is.
        Dropdown(shader, "Quality", Upper(ShaderPack.TierNames),
            () => ShaderPack.TierIndex, v => ShaderPack.TierIndex = v);
        for (int i = 0; i < ShaderPack.SettingCount; i++)
        {
            // Each lambda captures n, a fresh variable on each pass. A C# for-loop variable is
            // shared across passes, so capturing i would leave every slider using the loop's final
            // value.
            int n = i;
            Slider(shader, ShaderPack.SettingName(n),
                ShaderPack.SettingMin(n), ShaderPack.SettingMax(n),
                () => ShaderPack.GetSetting(n), v => ShaderPack.SetSetting(n, v));
        }
        // After the reset, RefreshShown updates every page now on screen; hidden pages catch up in
        // OnEnable.
        Button(shader, "The preset's own look", "RESET",
            () => { ShaderPack.ResetLook(); RefreshShown(); });

        // Created only after all categories and rows exist, so a non-null model always comes with
        // a full rows list.
        model = ScriptableObject.CreateInstance<SettingsMenu.Models.SettingsPage>();
        model.hideFlags = HideFlags.HideAndDontSave;
        model.categories = categories.ToArray();
        return model;
    }

    /// <summary>
    /// Builds a new array instead of changing a.
    /// </summary>
    static string[] Upper(string[] a)
    {
        var b = new string[a.Length];
        for (int i = 0; i < a.Length; i++) b[i] = a[i].ToUpperInvariant();
        return b;
    }

    // --- the live builders, bound -----------------------------------------

    /// <summary>
    /// Per page: the refreshers that bring its controls up to date; showing
    /// the page runs them.
    /// </summary>
    sealed class PageState : MonoBehaviour
    {
        /// <summary>
        /// Filled by AfterBuild with one refresher per bound row.
        /// </summary>
        public readonly List<Action> Refresh = new();
        void OnEnable()
        {
            // Each refresher runs in its own try, so one failing control does not stop the others
            // from updating.
            foreach (var r in Refresh) try { r(); } catch { }
        }
        void OnDisable() => ShaderPack.SaveNow();    // the page closing saves
    }

    /// <summary>
    /// One entry per page AddTo adds. A destroyed page compares equal to null under Unity and is
    /// skipped below.
    /// </summary>
    static readonly List<PageState> states = new();

    /// <summary>
    /// Every live page gets a change made elsewhere (RESET): each shown page
    /// refreshes all of its controls.
    /// </summary>
    static void RefreshShown()
    {
        // Only pages that are active and enabled refresh here; the rest refresh through OnEnable
        // when shown.
        foreach (var s in states)
            if (s != null && s.isActiveAndEnabled) foreach (var r in s.Refresh) r();
    }

    abstract class Row
    {
        public SettingsItem Item;
        /// <summary>Wires the builder to the setting; returns the setter that refreshes it.</summary>
        public abstract Action Bind(SettingsBuilderBase builder);
    }

    sealed class ToggleRow : Row
    {
        public Func<bool> Get; public Action<bool> Set;
        /// <summary>
        /// Takes the first Toggle under the builder, inactive ones included. The refresher uses
        /// SetIsOnWithoutNotify, so loading a value does not call Set back.
        /// </summary>
        public override Action Bind(SettingsBuilderBase b)
        {
            var t = b.GetComponentInChildren<UnityEngine.UI.Toggle>(true);
            if (t == null) return null;
            t.onValueChanged.AddListener(v => Set(v));
            return () => t.SetIsOnWithoutNotify(Get());
        }
    }

    sealed class SliderRow : Row
    {
        public Func<float> Get; public Action<float> Set;
        public float Scale = 1f;
        public override Action Bind(SettingsBuilderBase b)
        {
            // The listener turns scaled slider units back into the setting's units (150 / 100 →
            // 1.5). The refresher scales the other way, without notifying.
            var s = b.GetComponentInChildren<Slider>(true);
            if (s == null) return null;
            s.onValueChanged.AddListener(v => Set(v / Scale));
            return () => s.SetValueWithoutNotify(Get() * Scale);
        }
    }

    sealed class DropdownRow : Row
    {
        public Func<int> Get; public Action<int> Set;
        public override Action Bind(SettingsBuilderBase b)
        {
            var d = b.GetComponentInChildren<TMP_Dropdown>(true);
            if (d == null) return null;
            d.onValueChanged.AddListener(v => Set(v));
            return () =>
            {
                // Clamps the index to the options: Get() = 5 with three options shows index 2.
                // Math.Max(0, …) keeps the upper bound at 0 or more when the list is empty. The
                // shown caption is then redrawn.
                d.SetValueWithoutNotify(Mathf.Clamp(Get(), 0, Mathf.Max(0, d.options.Count - 1)));
                d.RefreshShownValue();
            };
        }
    }

    sealed class ButtonRow : Row
    {
        public Action Click;
        public override Action Bind(SettingsBuilderBase b) => null;  // its click, not a value
    }

    /// <summary>
    /// Postfix on BuildPage: once our page is built, each row's builder is found
    /// among the page's instances and bound to its setting, and its refresher is
    /// kept on the page.
    /// </summary>
    static void AfterBuild(SettingsPageBuilder __instance, SettingsMenu.Models.SettingsPage settingsPage)
    {
        // BuildPage runs for every page the game builds; anything not built from our model passes
        // through untouched.
        if (settingsPage == null || settingsPage != model)
            return;
        // AddTo puts PageState on the same object as the builder. When it is missing, rows are
        // still bound but not refreshed when the page is shown.
        var state = __instance.GetComponent<PageState>();
        SettingsBuilderBase builder = null;
        foreach (var row in rows)
        {
            try
            {
                // A row whose item has no built instance is skipped, and the rest are still bound.
                if (!__instance.TryGetItemBuilderInstance(row.Item, out builder) || builder == null)
                    continue;
                var refresh = row.Bind(builder);
                if (refresh != null)
                {
                    // Runs once now so the control shows the current value right after the build.
                    refresh();
                    state?.Refresh.Add(refresh);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"options: {row.Item.label}: {ex.Message}"); }
        }
    }

    // --- putting the page in ULTRAKILL's menus -----------------------------

    public static void Frame()
    {
        // Everything below runs at most once per second of unscaled time, so pauses do not stall
        // it.
        if (Time.unscaledTime - lookedAt < 1f) return;
        lookedAt = Time.unscaledTime;
        if (!patched)
        {
            patched = true;
            try
            {
                // The postfix's parameter names (__instance, settingsPage) are how Harmony passes
                // the builder and BuildPage's argument to AfterBuild.
                new Harmony("dev.torrara.options").Patch(
                    AccessTools.Method(typeof(SettingsPageBuilder), nameof(SettingsPageBuilder.BuildPage)),
                    postfix: new HarmonyMethod(typeof(OptionsTab), nameof(AfterBuild)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"options: can't add {PageName}'s page ({ex.Message})");
                return;
            }
        }
        // FindObjectsOfTypeAll also returns inactive objects and assets. The scene check keeps
        // only menus that live in a loaded scene.
        foreach (var menu in Resources.FindObjectsOfTypeAll<SettingsMenu.Components.SettingsMenu>())
        {
            if (menu == null) continue;
            if (!menu.gameObject.scene.IsValid()) continue;
            if (done.Contains(menu.GetInstanceID())) continue;
            done.Add(menu.GetInstanceID());
            try { AddTo(menu); }
            catch (Exception ex) { Plugin.Log.LogWarning($"options: couldn't add {PageName}'s page to the options menu ({ex})"); }
        }
    }

    /// <summary>
    /// Clones a page and a rail button from this menu, points the copy at our model and wires its
    /// navigation. It returns early without changes if the menu's fields or pages aren't found.
    /// </summary>
    static void AddTo(SettingsMenu.Components.SettingsMenu menu)
    {
        var any = Any;
        var rail = typeof(SettingsMenu.Components.SettingsMenu).GetField("navigationRail", any)
            ?.GetValue(menu) as Transform;
        var pagesTr = typeof(SettingsMenu.Components.SettingsMenu).GetField("pageContainer", any)
            ?.GetValue(menu) as Transform;
        // Both containers are needed: the page goes under pageContainer and its button under
        // navigationRail.
        if (rail == null || pagesTr == null) return;
        // The menu already holds a page with our name, so nothing is added twice.
        if (pagesTr.Find(PageName) != null) return;

        // An existing SettingsPageBuilder page to copy: General's, or else the
        // first without logic of its own. Our Model's categories replace its
        // items, and its logic components go.
        var srcPage = pagesTr.Find("General");
        // General is used when it has a SettingsPageBuilder; otherwise the first child with a
        // builder and no SettingsLogicBase is used.
        if (srcPage == null || srcPage.GetComponent<SettingsPageBuilder>() == null)
            foreach (Transform t in pagesTr)
                if (t.GetComponent<SettingsPageBuilder>() != null
                    && t.GetComponent<SettingsLogicBase>() == null)
                { srcPage = t; break; }
        // The new button is copied from the first of these rail buttons that exists.
        var srcButton = rail.Find("Colors") ?? rail.Find("HUD") ?? rail.Find("General");
        if (srcPage == null || srcButton == null)
        {
            Plugin.Log.LogWarning("options: ULTRAKILL's options menu isn't as expected; no Torrara page");
            return;
        }

        // The holder is inactive, so the clone is created inactive: its components do not wake
        // while their logic is removed and their fields are replaced.
        var holder = new GameObject("Torrara holder");
        holder.SetActive(false);
        var page = Object.Instantiate(srcPage.gameObject, holder.transform);
        page.name = PageName;
        // DestroyImmediate removes them right away; Destroy would wait until the end of the frame,
        // after the page might already be shown.
        foreach (var logic in page.GetComponentsInChildren<SettingsLogicBase>(true))
            Object.DestroyImmediate(logic);
        var builder = page.GetComponent<SettingsPageBuilder>();
        // Model() also fills rows, which the loop below reads, so this call must come first.
        typeof(SettingsPageBuilder).GetField("page", any)?.SetValue(builder, Model());
        // the copied builder's button events are replaced with our rows' clicks
        var evs = new List<SettingsButtonEvent>();
        foreach (var r in rows)
        {
            if (r is ButtonRow br)
            {
                var e = new UnityEvent();
                e.AddListener(() => br.Click());
                evs.Add(new SettingsButtonEvent { buttonItem = br.Item, onClickEvent = e });
            }
        }
        // The list is replaced, so none of the source page's button events or group interrupts
        // carry over.
        builder.buttonEvents = evs;
        builder.groupInterrupts = new List<SettingsGroupInterrupt>();
        // PageState goes on the builder's own object, where AfterBuild looks for it.
        states.Add(page.AddComponent<PageState>());      // who gets refreshed

        var button = Object.Instantiate(srcButton.gameObject, rail);
        button.name = ButtonName;
        // The new button goes right after the one it was copied from.
        button.transform.SetSiblingIndex(srcButton.GetSiblingIndex() + 1);
        foreach (var label in button.GetComponentsInChildren<TMP_Text>(true))
            label.text = Brand.Name;
        var btn = button.GetComponent<Button>();
        // A fresh event drops the copied listeners, which led to the source page.
        btn.onClick = new Button.ButtonClickedEvent();
        var highlight = rail.GetComponent<ButtonHighlightParent>();
        var image = button.GetComponent<Image>();
        btn.onClick.AddListener(() =>
        {
            // Shows our page, then moves the rail's highlight to this button's image.
            menu.SetActivePage(page);
            if (highlight != null) highlight.ChangeButton(image);
        });
        // The built page uses this selectable as its own navigation button.
        builder.navigationButtonSelectable = btn;
        // The copied On-Back listener was wired to the page we took this from;
        // back from our page goes to our rail button.
        foreach (var comp in page.GetComponents<MonoBehaviour>())
            if (comp != null && comp.GetType().Name == "BackSelectEvent")
            {
                var e = new UnityEvent();
                e.AddListener(() => btn.Select());
                // Replaces the copied m_OnBack event with one that selects our rail button.
                comp.GetType().GetField("m_OnBack", any)?.SetValue(comp, e);
            }

        // Stays inactive after the move; the menu shows it through SetActivePage.
        page.SetActive(false);                // inactive until the rail button's the way in
        page.transform.SetParent(pagesTr, false);
        // The holder is empty by now, because the page has moved under pageContainer.
        Object.Destroy(holder);

        // pageGameObjects was filled at Start; add ours for anything that iterates it later
        var field = typeof(SettingsMenu.Components.SettingsMenu).GetField("initialized", any);
        // Only a menu already marked initialized gets our page appended here; otherwise the array
        // is left as it is.
        if (field != null && (bool)field.GetValue(menu))
        {
            var pagesField = typeof(SettingsMenu.Components.SettingsMenu).GetField("pageGameObjects", any);
            // A missing array is treated as empty, so the new array then holds only our page.
            var arr = pagesField.GetValue(menu) as GameObject[] ?? Array.Empty<GameObject>();
            var list = new List<GameObject>(arr); list.Add(page);
            pagesField.SetValue(menu, list.ToArray());
        }
        // The rail's highlight images are filled at Start too: a button added
        // after that looks unselected, so that one component's Start runs again.
        if (highlight != null && typeof(ButtonHighlightParent)
                .GetField("buttons", any)?.GetValue(highlight) != null)
        {
            // Clears the current highlight before Start runs again, so the rebuilt list includes
            // the new button.
            highlight.ChangeButton(null);
            typeof(ButtonHighlightParent).GetMethod("Start", any)?.Invoke(highlight, null);
        }

        // Logged once per menu, with its scene's name.
        Plugin.Log.LogInfo($"options: TORRARA page added to ULTRAKILL's options ({menu.gameObject.scene.name})");
    }
}
