// The game's scenes, as bare as the plugin allows: only the objects its code looks up (by name, tag,
// type or MonoSingleton), with the game's own wiring of their buttons. Objects are built inactive and
// woken together at the end, as a scene's objects are when it loads.
using System;
using System.Collections.Generic;
using System.Reflection;
using Sandbox.Arm;
using SettingsMenu.Components;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    public static class Scenes
    {
        public static void Populate(Scene scene)
        {
            var roots = new List<GameObject>();
            if (scene.name == "Main Menu") MainMenu(roots);
            else Level(scene.name, roots);
            roots.Add(Go("EventSystem", null, typeof(EventSystem)));
            foreach (var r in roots) r.SetActive(true);
        }

        // -- the main menu: PLAY, OPTIONS, CREDITS and the social links on the left, the options menu, the game's options manager,
        // and the game's prefs, made here once and living through scene loads --

        static void MainMenu(List<GameObject> roots)
        {
            var canvas = Canvas("Canvas");
            roots.Add(canvas);
            var screen = Ui("Main Menu (1)", canvas.transform, 0, 1920, 1080);
            var left = Ui("LeftSide", screen.transform, 0, 400, 800);
            var options = OptionsMenu(canvas.transform);
            Button(left.transform, "Continue", "PLAY", 150, () => SceneHelper.LoadScene("Level 1-1"));
            Button(left.transform, "Options", "OPTIONS", 75, () => options.SetActive(true));
            Button(left.transform, "Credits", "CREDITS", 0, () => { });
            var panel = Ui("Panel", left.transform, -300, 400, 60);
            var discord = Button(panel.transform, "Discord", "DISCORD", 0, () => { });
            discord.AddComponent<WebButton>().url = "https://discord.com";
            Rect(discord).sizeDelta = new Vector2(120, 40);
            var game = Go("GameController", null);
            game.AddComponent<OptionsManager>().mainMenu = true;
            roots.Add(game);
            if (PrefsManager.Instance != null) return;
            var prefs = Go("PrefsManager", null, typeof(PrefsManager), typeof(InputManager));
            UnityEngine.Object.DontDestroyOnLoad(prefs);
            roots.Add(prefs);
            prefs.GetComponent<InputManager>().InputSource = Controls();
            // The game's list of spawnable enemies, loaded: Minos Prime's prefab, with a blank grid icon.
            var minos = ScriptableObject.CreateInstance<SpawnableObject>();
            minos.identifier = "MinosPrime";
            minos.enemyType = EnemyType.MinosPrime;
            minos.gameObject = MinosPrime(null);
            SceneManager.HostAsset(minos.gameObject);
            minos.gridIcon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            var spawnables = ScriptableObject.CreateInstance<SpawnableObjectsDatabase>();
            spawnables.enemies = new[] { minos };
            spawnables.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        // The game's controls, bound to the keys as its default controls bind them.
        static PlayerInput Controls()
        {
            var p = new PlayerInput();
            var kb = Keyboard.current;
            p.Move.Action.HostBindComposite(kb[Key.W], kb[Key.S], kb[Key.A], kb[Key.D]);
            p.Jump.Action.HostBind(kb[Key.Space]);
            p.Dodge.Action.HostBind(kb[Key.LeftShift]);
            p.Slide.Action.HostBind(kb[Key.LeftCtrl]);
            p.Fire1.Action.HostBind(Mouse.current.leftButton);
            p.Fire2.Action.HostBind(Mouse.current.rightButton);
            p.Punch.Action.HostBind(kb[Key.F]);
            p.Hook.Action.HostBind(kb[Key.R]);
            p.Pause.Action.HostBind(kb[Key.Escape]);
            p.Enable();
            return p;
        }

        // Where a level's enemies go: `enemy` puts them here, in the order it makes them.
        public static Transform Enemies;

        // -- a level: the player with its camera, held revolver, arms and third-person body, the HUD, the pause menu, the level's
        // end, the picture's post-processing, and a place for its enemies --

        static void Level(string name, List<GameObject> roots)
        {
            var player = Go("Player", null, typeof(Rigidbody), typeof(CapsuleCollider), typeof(AudioSource));
            player.tag = "Player";
            roots.Add(player);
            var cam = Go("Main Camera", player.transform, typeof(Camera));
            cam.tag = "MainCamera";
            cam.transform.localPosition = new Vector3(0, 1f, 0);
            cam.AddComponent<CameraController>();
            var guns = Go("Guns", cam.transform, typeof(GunControl)).GetComponent<GunControl>();
            guns.slots.Add(new List<GameObject> { Go("Revolver", guns.transform, typeof(Revolver)) });
            guns.ForceWeapon(guns.slots[0][0]);
            Go("Punch", cam.transform, typeof(FistControl));
            if (name == "uk_construct") Go("Sandbox Arm", cam.transform, typeof(SandboxArm));
            Go("GroundCheck", player.transform, typeof(GroundCheck));
            Body(player.transform);
            var nm = player.AddComponent<NewMovement>();
            nm.endlessMode = name == "Endless";

            var canvas = Canvas("Canvas");
            roots.Add(canvas);
            Style(canvas.transform);
            var options = OptionsMenu(canvas.transform);
            var pause = PauseMenu(canvas.transform, options);
            var end = Go("FinalRank", canvas.transform, typeof(FinalRank));
            end.GetComponent<FinalRank>().totalRank = Go("Total Rank", end.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            end.SetActive(false);

            var game = Go("GameController", null, typeof(StatsManager), typeof(TimeController), typeof(EnemyTracker),
                typeof(BloodsplatterManager), typeof(PauseKey));
            roots.Add(game);
            game.GetComponent<StatsManager>().endlessMode = nm.endlessMode;
            game.AddComponent<OptionsManager>().pauseMenu = pause;
            var post = game.AddComponent<PostProcessV2_Handler>();
            post.mainCam = cam.GetComponent<Camera>();
            post.mainTex = new RenderTexture(1920, 1080, 0);
            post.depthBuffer = new RenderTexture(1920, 1080, 24);
            if (name == "Endless") roots.Add(Go("Everything", null, typeof(EndlessGrid)));
            if (name == "Level P-1") MinosArena(roots);
            roots.Add((Enemies = Go("Enemies", null).transform).gameObject);
        }

        // P-1's last arena, switched off until it is reached: its waves (Minos Prime's with its trigger, Minos asleep in it), its
        // intro, lights and entrance, and the level's music and reverb.
        static void MinosArena(List<GameObject> roots)
        {
            var stuff = Go("3 Stuff", Go("3 - Fuckatorium", null).transform).transform;
            foreach (var part in new[] { "FleshPrisonWave", "MinosPrimeIntro", "No Enemies Version", "Lights", "EntranceCloser" })
                Go(part, stuff).SetActive(part != "Lights" && part != "EntranceCloser");
            var wave = Go("MinosPrimeWave", stuff);
            Go("Trigger (1)", wave.transform, typeof(BoxCollider)).GetComponent<BoxCollider>().isTrigger = true;
            var minos = MinosPrime(wave.transform);
            minos.transform.position = new Vector3(440f, -598.5f, 110f);
            minos.transform.rotation = Quaternion.Euler(0f, 270f, 0f);
            minos.SetActive(false);
            wave.SetActive(false);
            var music = Go("Music 2", null);
            Go("Ominous Ambiance 2", music.transform, typeof(AudioSource));
            roots.Add(music);
            roots.Add(Go("Reverb", null));
        }

        // Minos Prime as the game's enemy: a boss, his model and animator, the bone he aims from, and his ground and swing checks
        // (he stands on the arena's floor).
        static GameObject MinosPrime(Transform parent)
        {
            var go = Go("MinosPrime", parent, typeof(Rigidbody), typeof(CapsuleCollider));
            var eid = go.AddComponent<EnemyIdentifier>();
            eid.enemyType = EnemyType.MinosPrime;
            eid.isBoss = true;
            var model = Go("Model", go.transform, typeof(Animator));
            Go("MinosPrime_Body", model.transform, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMaterial =
                new Material(Shader.Find("Standard")) { name = "MinosPrime", mainTexture = new Texture2D(64, 64) };
            var aim = Go("Aim", model.transform);
            aim.transform.localPosition = new Vector3(0f, 3.5f, 0f);
            Go("GroundCheck", go.transform, typeof(GroundCheckEnemy)).GetComponent<GroundCheckEnemy>().onGround = true;
            var swing = Go("SwingCheck", go.transform, typeof(BoxCollider), typeof(SwingCheck2));
            swing.GetComponent<BoxCollider>().isTrigger = true;
            swing.GetComponent<SwingCheck2>().eid = eid;
            go.AddComponent<MinosPrime>().aimingBone = aim.transform;
            return go;
        }

        // The style meter: its rank picture, its meter, the latest bonuses and its ranks D to U, with blank art.
        static void Style(Transform canvas)
        {
            var style = Go("Style", canvas, typeof(StyleHUD)).GetComponent<StyleHUD>();
            var meter = Go("StyleHud", style.transform);
            style.rankImage = Go("Rank", meter.transform, typeof(Image)).GetComponent<Image>();
            var slider = Go("Meter", meter.transform, typeof(Slider)).GetComponent<Slider>();
            style.styleItems = Go("Items", meter.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            typeof(StyleHUD).GetField("styleHud", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(style, meter);
            typeof(StyleHUD).GetField("styleSlider", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(style, slider);
            for (int i = 0; i < 8; i++)
            {
                var art = new Texture2D(100, 80);
                style.ranks.Add(new StyleRank { sprite = Sprite.Create(art, new Rect(0, 0, 100, 80), new Vector2(0.5f, 0.5f)) });
            }
            style.rankImage.sprite = style.currentRank.sprite;
        }

        // V1's third-person body as PlayerAnimations knows it: chest, head, arms (the right one holds
        // the guns), and the mesh "v1_mdl" with its material.
        static void Body(Transform player)
        {
            var body = Go("v1_combined", player, typeof(Animator));
            Go("v1_mdl", body.transform, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMaterial =
                new Material(Shader.Find("Standard")) { name = "V1", mainTexture = new Texture2D(64, 64) };
            var chest = Go("Spine", Go("Armature", body.transform).transform);
            var head = Go("Head", chest.transform);
            head.transform.localPosition = new Vector3(0, 1.6f, 0);
            var right = Go("RightArm", chest.transform);
            var hand = Go("RightHand", right.transform);
            var leftArm = Go("LeftArm", chest.transform);
            // the five guns in the hand, drawn one at a time
            var weapons = new GameObject[5];
            string[] guns = { "Revolver", "Shotgun", "Nailgun", "Railcannon", "Rocket Launcher" };
            for (int i = 0; i < guns.Length; i++) { weapons[i] = Go(guns[i], hand.transform); weapons[i].SetActive(false); }
            var a = body.AddComponent<PlayerAnimations>();
            Set(a, "chest", chest.transform);
            Set(a, "head", head.transform);
            Set(a, "rightArm", right.transform);
            Set(a, "leftArm", leftArm.transform);
            Set(a, "weapons", weapons);
            Set(a, "altweapons", new GameObject[0]);
        }

        // The pause menu's five buttons, wired as the game wires them.
        static GameObject PauseMenu(Transform canvas, GameObject options)
        {
            var pause = Ui("PauseMenu", canvas, 0, 400, 450);
            pause.SetActive(false);
            var om = pause.AddComponent<OptionsMenuToManager>();
            Button(pause.transform, "Resume", "RESUME", 150, () => OptionsManager.Instance?.UnPause());
            Button(pause.transform, "Checkpoint", "CHECKPOINT", 75, om.RestartCheckpoint);
            Button(pause.transform, "Restart Mission", "RESTART MISSION", 0, om.RestartMission);
            Button(pause.transform, "Options", "OPTIONS", -75, () => options.SetActive(true));
            Button(pause.transform, "Quit Mission", "QUIT MISSION", -150, () => OptionsManager.Instance?.QuitMission());
            return pause;
        }

        // The options menu: a rail of page buttons and the pages (General only), closed.
        static GameObject OptionsMenu(Transform canvas)
        {
            var root = Ui("Options Menu", canvas, 0, 1200, 800);
            root.SetActive(false);
            var rail = Ui("Navigation Rail", root.transform, 0, 200, 600);
            rail.AddComponent<ButtonHighlightParent>();
            var pages = Ui("Pages", root.transform, 0, 900, 700);
            var general = Ui("General", pages.transform, 0, 900, 700);
            general.AddComponent<SettingsPageBuilder>();
            var menu = root.AddComponent<SettingsMenu.Components.SettingsMenu>();
            menu.navigationRail = rail.transform;
            menu.pageContainer = pages.transform;
            var button = Button(rail.transform, "General", "GENERAL", 250, () => menu.SetActivePage(general));
            button.GetComponent<Button>().onClick.AddListener(() => rail.GetComponent<ButtonHighlightParent>().ChangeButton(button.GetComponent<Image>()));
            return root;
        }

        // -- building blocks --

        static GameObject Go(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            else go.SetActive(false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        static GameObject Ui(string name, Transform parent, float y, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = Rect(go);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(0, y);
            return go;
        }

        static GameObject Canvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            Rect(go).sizeDelta = new Vector2(1920, 1080);
            go.AddComponent<Canvas>();
            return go;
        }

        static GameObject Button(Transform parent, string name, string label, float y, UnityEngine.Events.UnityAction click)
        {
            var go = Ui(name, parent, y, 400, 60);
            go.AddComponent<Image>();
            go.AddComponent<Button>().onClick.AddListener(click);
            var text = Ui("Text", go.transform, 0, 400, 60);
            var tmp = text.AddComponent<TextMeshProUGUI>();
            tmp.text = label;
            tmp.fontSize = 36;
            return go;
        }

        static RectTransform Rect(GameObject go) => (RectTransform)go.transform;

        // A serialized field the scene sets, as Unity's loader would.
        static void Set(object target, string field, object value)
            => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(target, value);
    }

    // The game's pause key: Escape pauses a level, and unpauses it unless something holds the pause.
    internal sealed class PauseKey : MonoBehaviour
    {
        void Update()
        {
            var kb = Keyboard.current;
            var om = OptionsManager.Instance;
            if (kb == null || om == null || om.mainMenu || !kb.escapeKey.wasPressedThisFrame) return;
            if (!om.paused) om.Pause();
            else if (!om.dontUnpause) om.UnPause();
        }
    }
}
