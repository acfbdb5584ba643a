using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Torrara
{
	internal static class PartyHud
	{
		/// <summary>
		/// Built lazily by Build on the first visible frame and null until then; Cards, Tags and
		/// Banner() only run after Frame has built it.
		/// </summary>
		private static Canvas canvas;
		private static RectTransform cards;
		private static RectTransform tags;
		private static RectTransform banner;
		private static TextMeshProUGUI bannerText;
		/// <summary>
		/// How many others were still playing the finished level at the last check; WaitingFor
		/// reports it only while waitScene is set.
		/// </summary>
		private static int waitingWas;

		// Sits just under the boss HP bars
		private static float cardsTop = 40f;
		/// <summary>
		/// Reads BossBarManager's private containerRect field through Harmony; each child of that
		/// rect is one boss bar that BossBarsBottom measures.
		/// </summary>
		private static readonly AccessTools.FieldRef<BossBarManager, RectTransform> bossContainer = AccessTools.FieldRefAccess<BossBarManager, RectTransform>("containerRect");
		/// <summary>
		/// One reusable buffer for GetWorldCorners, so measuring the bars allocates nothing per
		/// frame.
		/// </summary>
		private static readonly Vector3[] corners = new Vector3[4];

		/// <summary>
		/// The UI objects of one member's card; MakeCard creates them and Fill updates them every
		/// frame.
		/// </summary>
		private sealed class Card
		{
			public RectTransform Root;
			public CanvasGroup Group;
			public Image Back, Bar, Crown, HpBack, HpFill, Skull, Rank, RankBack, RankFill, Talk;
			public TextMeshProUGUI Name, Hp, Status, BarText;
		}

		private static readonly Dictionary<int, Card> shown = new Dictionary<int, Card>();
		private static readonly Dictionary<int, Tag> nameTags = new Dictionary<int, Tag>();
		/// <summary>
		/// Scratch list for Cards and Tags: it is filled with every existing key, ids seen this
		/// frame are removed, and whatever is left gets destroyed.
		/// </summary>
		private static readonly List<int> gone = new List<int>();
		private sealed class Tag
		{
			public RectTransform Root, Box;
			public TextMeshProUGUI Text;
			public CanvasGroup Group;
			public Image Talk;
		}
		private static string waitScene = "";
		/// <summary>
		/// The unscaled time at which the timed banner ends; starting at -100 means no banner at
		/// startup.
		/// </summary>
		private static float bannerUntil = -100f;
		private static string bannerLine = "";

		// The slant of the card's bars and texts
		private const float Slant = 0.2f;

		// The screen y of the bottom of the active boss bars, so our cards go under them
		private static float BossBarsBottom()
		{
			// Any failure while measuring returns 0, so the cards fall back to their minimum top
			// offset.
			try
			{
				var b = MonoSingleton<BossBarManager>.Instance;
				var container = b != null ? bossContainer(b) : null;
				if (container == null || !container.gameObject.activeInHierarchy)
				{
					return 0f;
				}
				Canvas cv = container.GetComponentInParent<Canvas>();
				// Only a non-overlay root canvas needs its camera; overlay canvases convert with a
				// null camera.
				Camera cam = cv != null && cv.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? cv.rootCanvas.worldCamera : null;
				float lowest = float.MaxValue;
				// Screen y grows upward, so the smallest y over every corner of every active bar
				// is the bottom edge of the stack.
				foreach (RectTransform r in container)
				{
					if (r == null || !r.gameObject.activeInHierarchy)
					{
						continue;
					}
					r.GetWorldCorners(corners);
					foreach (Vector3 c in corners)
					{
						lowest = Mathf.Min(lowest, RectTransformUtility.WorldToScreenPoint(cam, c).y);
					}
				}
				if (lowest == float.MaxValue)
				{
					return 0f;
				}
				float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
				// Converts that edge to a distance from the screen top in canvas units: a screen
				// height of 1080, a lowest y of 880 and a scale factor of 2 give 100.
				return Mathf.Clamp((Screen.height - lowest) / scale, 0f, 600f);
			}
			catch
			{
				return 0f;
			}
		}

		public static void Frame(bool inLevel, bool paused)
		{
			// Runs before the hide check, so finish tracking and its chat lines go on while the
			// HUD is hidden.
			Waiting();
			// && binds tighter than ||, so the canvas hides when outside a level with no timed
			// banner left, or when paused, or while the party menu is open. A timed banner
			// therefore keeps the canvas up outside levels.
			if (!inLevel && Time.unscaledTime >= bannerUntil || paused || PartyMenu.Open)
			{
				if (canvas != null && canvas.gameObject.activeSelf)
				{
					canvas.gameObject.SetActive(false);
				}
				return;
			}

			if (canvas == null)
			{
				Build();
			}
			if (!canvas.gameObject.activeSelf)
			{
				canvas.gameObject.SetActive(true);
			}

			// The scale is clamped to 0.5–2 and applies to the cards only.
			float scale = Mathf.Clamp(Plugin.HudScale.Value, 0.5f, 2f);
			cards.localScale = new Vector3(scale, scale, 1f);
			// Keep the cards below the bosses health bars, sliding smoothly as they appear/vanish
			float targetTop = Mathf.Max(40f, BossBarsBottom() + 16f);
			// Moves 900 units per second toward the target; going from 40 to a target of 116 takes
			// about 0.08 seconds.
			cardsTop = Mathf.MoveTowards(cardsTop, targetTop, Time.unscaledDeltaTime * 900f);
			cards.anchoredPosition = new Vector2(cards.anchoredPosition.x, -cardsTop);

			// Cards and Tags are still called with false when switched off, so that they destroy
			// whatever they showed before.
			Cards(inLevel && Plugin.PartyHudOn.Value);
			Tags(inLevel && (Plugin.NameTags.Value || Plugin.TalkIcons.Value));
			Banner();
		}

		/// <summary>
		/// Sets a line that Banner() shows until the given number of seconds from now, and plays
		/// the click sound.
		/// </summary>
		public static void Banner(string line, float seconds)
		{
			bannerLine = line;
			bannerUntil = Time.unscaledTime + seconds;
			Ui.ClickSound();
		}

		/// <summary>
		/// Creates the canvas with the card area, a full-size layer for name tags, and a banner
		/// that starts hidden, anchored at top center 150 units down.
		/// </summary>
		private static void Build()
		{
			canvas = Ui.Canvas("Torrara party HUD", 10, true);
			cards = Ui.Rect(canvas.transform, "Cards", 24f, 40f, 400f, 900f);
			tags = Ui.Fill(canvas.transform, "Name tags", 0f);
			banner = Ui.Rect(canvas.transform, "Banner", 0f, 0f, 900f, 70f);
			banner.anchorMin = banner.anchorMax = new Vector2(0.5f, 1f);
			banner.pivot = new Vector2(0.5f, 1f);
			banner.anchoredPosition = new Vector2(0f, -150f);
			Ui.Picture(Ui.Fill(banner, "Back", 0f), Ui.ChamFill, new Color(0f, 0f, 0f, 0.7f));
			Ui.Picture(Ui.Fill(banner, "Line", 0f), Ui.ChamLine, Ui.Red);
			bannerText = Ui.Label(Ui.Fill(banner, "Text", 0f), "", 34f, Color.white, TextAlignmentOptions.Center);
			banner.gameObject.SetActive(false);
		}

		/// <summary>
		/// Builds one 340 by 92 card under the cards area, with all parts placed relative to its
		/// root; the content is filled in by Fill.
		/// </summary>
		private static Card MakeCard()
		{
			var c = new Card();
			c.Root = Ui.Rect(cards, "Card", 0f, 0f, 340f, 92f);
			c.Group = c.Root.gameObject.AddComponent<CanvasGroup>();

			c.Back = Ui.Image(c.Root, null, new Color(0f, 0f, 0f, 0f), 0f, 0f, 298f, 64f);
			c.Back.enabled = false;
			c.Bar = Ui.Image(c.Root, null, Color.white, 0f, 2f, 4f, 60f);
			c.Crown = Ui.Image(c.Root, Ui.Crown, Ui.Yellow, 14f, 6f, 30f, 22f);
			c.Crown.preserveAspect = true;

			c.Name = Ui.Text(c.Root, "", 28f, Color.white, TextAlignmentOptions.MidlineLeft, 14f, 0f, 284f, 32f);
			c.HpBack = Ui.Image(c.Root, Ui.RoundedFill, new Color(0f, 0f, 0f, 0.35f), 12f, 36f, 280f, 24f);
			// The colour is set at creation and refreshed by Fill every frame, so changes to the
			// colorblind setting show up.
			c.HpFill = Ui.Image(c.Root, Ui.RoundedFill, HealthColor(), 12f, 36f, 280f, 24f);
			c.Hp = Ui.Text(c.Root, "", 18f, new Color(1f, 0.88f, 0.84f), TextAlignmentOptions.MidlineLeft, 20f, 36f, 120f, 24f);
			c.BarText = Ui.Text(c.Root, "", 18f, Color.white, TextAlignmentOptions.Center, 12f, 36f, 280f, 24f);
			c.Skull = Ui.Image(c.Root, Ui.Skull, Ui.Cyan, 14f, 66f, 20f, 18f);
			c.Skull.preserveAspect = true;
			c.Status = Ui.Text(c.Root, "", 18f, Color.white, TextAlignmentOptions.MidlineLeft, 14f, 64f, 284f, 24f);

			// Rank badge at the right, with its tier bar under it
			c.Rank = Ui.Image(c.Root, null, Color.white, 300f, -8f, 50f, 50f);
			c.Rank.preserveAspect = true;
			c.RankBack = Ui.Image(c.Root, null, new Color(0f, 0f, 0f, 0.5f), 302f, 44f, 46f, 5f);
			c.RankFill = Ui.Image(c.Root, null, Color.white, 302f, 44f, 46f, 5f);
			c.Talk = Ui.Image(c.Root, Ui.Speaker, Ui.Cyan, 0f, 6f, 26f, 22f);
			c.Talk.preserveAspect = true;

			// Black outline on just their text
			foreach (TextMeshProUGUI tm in new[] { c.Name, c.Status, c.BarText })
			{
				tm.outlineWidth = 0.18f;
				tm.outlineColor = new Color32(0, 0, 0, 200);
			}
			// The images slant through a mesh effect
			foreach (Image img in new[] { c.HpBack, c.HpFill, c.Skull })
			{
				// UiShear offsets by each image's own local x, so the parts share one continuous
				// slant line.
				img.gameObject.AddComponent<UiShear>().K = Slant;
			}
			foreach (TextMeshProUGUI r in new[] { c.Name, c.Hp, c.BarText, c.Status })
			{
				// The texts slant their vertices just before rendering
				r.gameObject.AddComponent<UiShearText>().K = Slant;
			}
			return c;
		}

		/// <summary>
		/// Shows cards only when switched on and the party has more than one member, skipping the
		/// local player. Rows are 104 apart (92 plus a 12 gap), so the third card sits at y -208.
		/// </summary>
		private static void Cards(bool on)
		{
			gone.Clear();
			foreach (int id in shown.Keys)
			{
				gone.Add(id);
			}
			int row = 0;
			if (on && Party.Members.Count > 1)
			{
				foreach (Party.Member m in Party.Members)
				{
					if (m.Id == Room.MyId)
					{
						continue;
					}
					Card c;
					if (!shown.TryGetValue(m.Id, out c))
					{
						// A card is created once per member id and reused on later frames.
						shown[m.Id] = c = MakeCard();
					}
					gone.Remove(m.Id);
					c.Root.anchoredPosition = new Vector2(0f, -row * (92f + 12f));
					Fill(c, m);
					row++;
				}
			}
			// Every id in gone came from shown's keys, so the lookup cannot miss.
			foreach (int id in gone)
			{
				UnityEngine.Object.Destroy(shown[id].Root.gameObject);
				shown.Remove(id);
			}
		}

		// The health bar color from the colorblind settings, red otherwise
		private static Color HealthColor()
		{
			try
			{
				var cb = MonoSingleton.GetInstance(typeof(ColorBlindSettings)) as ColorBlindSettings;
				if (cb != null && cb.healthBarColor.a > 0f)
				{
					return cb.healthBarColor;
				}
			}
			catch
			{
			}
			return new Color(1f, 0f, 0f);
		}

		// The bar's width is their health over 100
		private static void Fill(Card c, Party.Member m)
		{
			Profiles.Info p = Profiles.Of(m.Id);
			c.Bar.color = p.Color;
			c.Crown.gameObject.SetActive(m.PartyHost);
			// The name steps right for the crown
			((RectTransform)c.Name.transform).offsetMin = new Vector2(m.PartyHost ? 50f : 14f, ((RectTransform)c.Name.transform).offsetMin.y);
			c.Name.text = Typing.Escape(Profiles.NameOf(m.Id));
			// "here" needs a fresh profile in my current scene and not in the menu. Dead requires
			// here, but done does not, so a member who finished elsewhere still shows as complete.
			bool here = p.Fresh && p.Scene == SceneHelper.CurrentScene && p.State != (int)RemotePlayers.S.Menu;
			bool dead = here && p.State == (int)RemotePlayers.S.Dead;
			bool done = p.Fresh && p.State == (int)RemotePlayers.S.Finished;
			c.Group.alpha = 1f;
			c.Name.color = dead ? new Color(1f, 1f, 1f, 0.22f) : Color.white;
			// Health is capped at 100: an Hp of 150 fills all 280 units. An Hp of 5 gives 14,
			// which is raised to 24 so the rounded ends still fit. Zero health hides the fill.
			float frac = Mathf.Clamp01(p.Hp / 100f);
			c.HpFill.rectTransform.sizeDelta = new Vector2(Mathf.Max(24f, 280f * frac), 24f);
			c.HpFill.gameObject.SetActive(!dead && !done && frac > 0f && here);
			c.HpFill.color = HealthColor();
			// A finished run's bar goes white, a dead one's to black
			c.HpBack.color = done ? Color.white : (dead ? new Color(0.05f, 0.05f, 0.05f, 0.85f) : new Color(0f, 0f, 0f, 0.35f));
			// The number is floored at 0 and shown only while alive and playing on this level.
			c.Hp.text = here && !dead && !done ? "+" + Mathf.Max(0, p.Hp) : "";
			// Dead and finished runs carry their word on the bar
			c.BarText.text = done ? "<color=#000000>LEVEL COMPLETE</color>" : (dead ? "<color=#E05040>DEAD</color>" : (!here ? "<color=#AAAAAA>-</color>" : ""));
			c.BarText.alignment = TextAlignmentOptions.Center;
			c.Skull.gameObject.SetActive(false);
			// Only the first matching case sets the status: connecting, finished, in the menu,
			// elsewhere, dead, skull flags, checkpoint, paused.
			string status;
			if (!p.Fresh)
			{
				status = "<color=#888888>CONNECTING...</color>";
			}
			else if (done)
			{
				// A run finished on another level is prefixed with that level's name.
				string place = p.Scene == SceneHelper.CurrentScene ? "" : Party.LevelName(p.Scene).ToUpperInvariant() + "  ";
				status = "<color=#FFD02E>" + place + (string.IsNullOrEmpty(p.Rank) ? "" : p.Rank + " · ") + Clock(p.Seconds) + "</color>";
			}
			else if (p.State == (int)RemotePlayers.S.Menu)
			{
				status = "<color=#AAAAAA>IN THE MENU</color>";
			}
			else if (!here)
			{
				status = "<color=#AAAAAA>IN " + Typing.Escape(Party.LevelName(p.Scene).ToUpperInvariant()) + "</color>";
			}
			else if (dead)
			{
				// Watching after dying
				if ((p.Flags & Profiles.FlagSpectating) != 0)
				{
					c.Skull.gameObject.SetActive(true);
					c.Skull.sprite = Ui.Eye;
					c.Skull.color = new Color(1f, 0.63f, 0.19f);
					// The leading spaces leave room for the icon drawn at the start of the status
					// line.
					status = (p.Flags & Profiles.FlagWatching) != 0 ? "      <color=#FFA030>WATCHING</color>" : "      <color=#FFA030>SPECTATING</color>";
				}
				else
				{
					status = "<color=#FF9A2E>DEAD</color>";
				}
			}
			else if ((p.Flags & (Profiles.FlagBlueSkull | Profiles.FlagRedSkull)) != 0)
			{
				bool blue = (p.Flags & Profiles.FlagBlueSkull) != 0;
				c.Skull.gameObject.SetActive(true);
				c.Skull.sprite = Ui.Skull;
				c.Skull.color = blue ? new Color(0.25f, 0.55f, 1f) : new Color(1f, 0.25f, 0.2f);
				status = blue ? "      <color=#4D8CFF>BLUE SKULL</color>" : "      <color=#FF4033>RED SKULL</color>";
			}
			else if ((p.Flags & Profiles.FlagCheckpoint) != 0)
			{
				status = "CHECKPOINT";
			}
			else if ((p.Flags & Profiles.FlagPaused) != 0)
			{
				status = "<color=#AAAAAA>PAUSED</color>";
			}
			else
			{
				status = "";
			}
			c.Status.text = status;
			// The side bar grows when there is a status line
			float rowH = status.Length > 0 ? 86f : 60f;
			c.Bar.rectTransform.sizeDelta = new Vector2(4f, rowH);

			// Their rank badge at the right, with its tier bar underneath
			int bestRank = Score.MeterOf(m.Id, out int rank, out float tierFill) ? rank : -1;
			Sprite badgeArt = p.Fresh && bestRank >= 0 ? Score.RankSprite(bestRank) : null;
			c.Rank.gameObject.SetActive(badgeArt != null);
			c.RankBack.gameObject.SetActive(badgeArt != null);
			c.RankFill.gameObject.SetActive(badgeArt != null);
			if (badgeArt != null)
			{
				c.Rank.sprite = badgeArt;
				// The tier bar is 46 units wide at a fill of 1; 0.5 gives 23.
				c.RankFill.rectTransform.sizeDelta = new Vector2(46f * Mathf.Clamp01(tierFill), 5f);
			}
			// Their mic icon while they speak
			bool talking = Plugin.TalkIcons.Value && Voice.IsSpeaking(m.Id);
			c.Talk.gameObject.SetActive(talking);
			if (talking)
			{
				// After their name - as wide as the name can get with the badge there or not
				float end = (m.PartyHost ? 50f : 14f) + Mathf.Min(c.Name.preferredWidth, badgeArt != null ? 240f : 270f) + 8f;
				c.Talk.rectTransform.anchoredPosition = new Vector2(end, -6f);
				// Alpha pulses between 0.6 and 1 with |sin(8t)|, repeating about every 0.39
				// seconds.
				c.Talk.color = new Color(Ui.Cyan.r, Ui.Cyan.g, Ui.Cyan.b, 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 8f)));
			}
		}

		// M:SS.mmm for the run lines
		public static string Clock(float seconds)
		{
			int m = (int)(seconds / 60f);
			float s = seconds - m * 60f;
			return m + ":" + s.ToString("00.000");
		}

		/// <summary>
		/// For each remote member whose head position is known and in front of the camera, keeps a
		/// tag placed just above the head. It uses the same gone-list pattern as Cards, so tags
		/// outside these conditions are destroyed.
		/// </summary>
		private static void Tags(bool on)
		{
			Camera cam = Camera.main;
			gone.Clear();
			foreach (int id in nameTags.Keys)
			{
				gone.Add(id);
			}
			if (on && cam != null)
			{
				RectTransform cr = (RectTransform)canvas.transform;
				float um = Coords.U;
				foreach (Party.Member m in Party.Members)
				{
					if (m.Id == Room.MyId)
					{
						continue;
					}
					Vector3 head;
					if (!RemotePlayers.HeadOf(m.Id, out head))
					{
						continue;
					}
					// Just above their head
					Vector3 s = cam.WorldToScreenPoint(head + Vector3.up * 0.9f * um);
					// Points behind or very near the camera are skipped, and their tag is
					// destroyed as gone.
					if (s.z <= 0.5f)
					{
						continue;
					}
					Tag t;
					if (!nameTags.TryGetValue(m.Id, out t))
					{
						t = new Tag();
						t.Root = Ui.Rect(tags, "Tag", 0f, 0f, 400f, 40f);
						t.Root.anchorMin = t.Root.anchorMax = new Vector2(0.5f, 0.5f);
						t.Root.pivot = new Vector2(0.5f, 0f);
						t.Group = t.Root.gameObject.AddComponent<CanvasGroup>();
						t.Group.blocksRaycasts = false;
						t.Box = Ui.Rect(t.Root, "Box", 0f, 0f, 100f, 30f);
						t.Box.anchorMin = t.Box.anchorMax = new Vector2(0.5f, 0f);
						t.Box.pivot = new Vector2(0.5f, 0f);
						t.Box.anchoredPosition = Vector2.zero;
						Ui.Picture(t.Box, Ui.RoundFill, new Color(0f, 0f, 0f, 0.6f)).raycastTarget = false;
						t.Text = Ui.Label(Ui.Fill(t.Box, "Text", 0f), "", 24f, Color.white, TextAlignmentOptions.Center);
						t.Text.raycastTarget = false;
						// Their mic icon while they speak - above the box
						RectTransform talkRect = Ui.Rect(t.Root, "Talk", 0f, 0f, 30f, 26f);
						talkRect.anchorMin = talkRect.anchorMax = new Vector2(0.5f, 0f);
						talkRect.pivot = new Vector2(0.5f, 0f);
						t.Talk = Ui.Picture(talkRect, Ui.Speaker, Ui.Cyan);
						t.Talk.preserveAspect = true;
						nameTags[m.Id] = t;
					}
					gone.Remove(m.Id);
					Vector2 local;
					// Converts the screen point into the canvas's local space with a null camera.
					RectTransformUtility.ScreenPointToLocalPointInRectangle(cr, new Vector2(s.x, s.y), null, out local);
					t.Root.anchoredPosition = local;
					// Smaller with distance, within limits
					float fs = Mathf.Clamp(264f * um / Mathf.Max(s.z, 1f), 7f, 22f);
					t.Text.fontSize = fs;
					// Fully opaque up to a depth of 45 × um, fading to invisible at 135 × um.
					t.Group.alpha = Mathf.Clamp01(1.5f - s.z / (90f * um));
					// The name and the mic icon each have their own setting
					bool talking = Plugin.TalkIcons.Value && Voice.IsSpeaking(m.Id);
					bool text = Plugin.NameTags.Value;
					// The hidden id keeps its tag object but deactivates it.
					t.Root.gameObject.SetActive(m.Id != RemotePlayers.HiddenId && (text || talking));
					t.Box.gameObject.SetActive(text);
					t.Text.text = Typing.Escape(Profiles.NameOf(m.Id));
					// The box wraps the text with padding: width is the text width plus 0.9 × fs,
					// height is 1.45 × fs.
					t.Box.sizeDelta = new Vector2(t.Text.preferredWidth + fs * 0.9f, fs * 1.45f);
					t.Talk.gameObject.SetActive(talking);
					if (talking)
					{
						// Above the name, or low where the box is gone
						float fz = fs * 1.3f;
						RectTransform tr = t.Talk.rectTransform;
						tr.sizeDelta = new Vector2(fz * 1.2f, fz);
						// When the box is shown, the icon sits 4 units above its top edge (fs ×
						// 1.45 + 4).
						tr.anchoredPosition = new Vector2(0f, text ? fs * 1.45f + 4f : 0f);
						t.Talk.color = new Color(Ui.Cyan.r, Ui.Cyan.g, Ui.Cyan.b, 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 8f)));
					}
				}
			}
			foreach (int id in gone)
			{
				UnityEngine.Object.Destroy(nameTags[id].Root.gameObject);
				nameTags.Remove(id);
			}
		}

		/// <summary>
		/// Returns 0 whenever no finished level is being waited on.
		/// </summary>
		public static int WaitingFor { get { return waitScene == "" ? 0 : waitingWas; } }
		private static void Waiting()
		{
			Profiles.Info me = Profiles.Mine;
			// No waiting in versus
			if (Versus.On)
			{
				waitScene = "";
				waitingWas = 0;
				return;
			}
			// Starts a wait only once per scene, because waitScene must differ from the scene just
			// finished.
			if (me.State == (int)RemotePlayers.S.Finished && Party.IsLevel(me.Scene) && waitScene != me.Scene)
			{
				waitScene = me.Scene;
				waitingWas = Still(waitScene);
				if (waitingWas > 0)
				{
					PartyChat.System("You finished " + Typing.Escape(Party.LevelName(waitScene)) + ": waiting for " + waitingWas + " more. Play on meanwhile, you'll hear when they're done.");
				}
			}
			if (waitScene == "")
			{
				return;
			}
			int left = Still(waitScene);
			// The celebration fires only if someone was still playing at the last check; otherwise
			// the wait just clears.
			if (left == 0 && waitingWas > 0)
			{
				bannerLine = "EVERYONE FINISHED " + Party.LevelName(waitScene).ToUpperInvariant();
				bannerUntil = Time.unscaledTime + 6f;
				PartyChat.System("Everyone's finished " + Typing.Escape(Party.LevelName(waitScene)) + "!");
				Plugin.Log.LogInfo("party: everyone finished " + waitScene);
				Ui.ClickSound();
				waitScene = "";
			}
			else if (left == 0)
			{
				waitScene = "";
			}
			// Stored after the comparison, so the next frame compares against this frame's count.
			waitingWas = left;
			// Leaving the finished state in that same scene, for example replaying it, cancels the
			// wait.
			if (me.State != (int)RemotePlayers.S.Finished && me.Scene == waitScene)
			{
				waitScene = "";
			}
		}

		/// <summary>
		/// Counts other members with a fresh profile in the given scene whose state is Level or
		/// Dead.
		/// </summary>
		private static int Still(string scene)
		{
			// A dead one counts as still playing
			int n = 0;
			foreach (Party.Member m in Party.Members)
			{
				if (m.Id == Room.MyId)
				{
					continue;
				}
				Profiles.Info p = Profiles.Of(m.Id);
				// Anyone on that level with a fresh profile that isn't done
				if (p.Fresh && p.Scene == scene && (p.State == (int)RemotePlayers.S.Level || p.State == (int)RemotePlayers.S.Dead))
				{
					n++;
				}
			}
			return n;
		}

		private static void Banner()
		{
			// A timed line takes priority over the wait note, which shows only while WaitingFor is
			// above 0.
			string shown = Time.unscaledTime < bannerUntil ? bannerLine : (WaitingFor > 0 ? "<size=24>WAITING FOR " + WaitingFor + " TO FINISH " + Party.LevelName(waitScene).ToUpperInvariant() + "</size>" : "");
			// The wait note only shows on the level that was finished
			bool showBanner = shown.Length > 0 && (Time.unscaledTime < bannerUntil || SceneHelper.CurrentScene == waitScene);
			if (banner.gameObject.activeSelf != showBanner)
			{
				banner.gameObject.SetActive(showBanner);
			}
			if (showBanner)
			{
				bannerText.text = shown;
				// After finishing it sits small at the bottom, centered at the top everywhere else
				bool finished = Profiles.Mine.State == (int)RemotePlayers.S.Finished;
				Vector2 anchor = finished ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 1f);
				if (banner.anchorMin != anchor)
				{
					banner.anchorMin = banner.anchorMax = anchor;
					banner.pivot = anchor;
					banner.anchoredPosition = finished ? new Vector2(0f, 24f) : new Vector2(0f, -150f);
					banner.localScale = finished ? Vector3.one * 0.7f : Vector3.one;
				}
			}
		}
	}

	/// <summary>
	/// Slants the mesh of the image it sits on.
	/// </summary>
	internal sealed class UiShear : UnityEngine.UI.BaseMeshEffect
	{
		public float K;

		/// <summary>
		/// Moves each vertex down by K × (vertex x + the object's local x). With K = 0.2, a vertex
		/// at x 100 and an offset of 12, y drops by 22.4.
		/// </summary>
		public override void ModifyMesh(UnityEngine.UI.VertexHelper vh)
		{
			if (!IsActive())
			{
				return;
			}
			float x = transform.localPosition.x;
			for (int i = 0; i < vh.currentVertCount; i++)
			{
				UIVertex v = new UIVertex();
				vh.PopulateUIVertex(ref v, i);
				v.position.y -= K * (v.position.x + x);
				vh.SetUIVertex(v, i);
			}
		}
	}

	/// <summary>
	/// Applies the same shear as UiShear to TextMeshPro text by editing the vertices in
	/// OnPreRenderText.
	/// </summary>
	internal sealed class UiShearText : MonoBehaviour
	{
		public float K;
		private TMP_Text text;

		/// <summary>
		/// Subscribes on enable and unsubscribes on disable, so re-enabling never adds a second
		/// handler. SetVerticesDirty makes the text rebuild at once with the slant.
		/// </summary>
		private void OnEnable()
		{
			text = GetComponent<TMP_Text>();
			if (text != null)
			{
				text.OnPreRenderText += Slant;
				text.SetVerticesDirty();
			}
		}

		private void OnDisable()
		{
			if (text != null)
			{
				text.OnPreRenderText -= Slant;
			}
		}

		private void Slant(TMP_TextInfo info)
		{
			float x = transform.localPosition.x;
			for (int m = 0; m < info.meshInfo.Length; m++)
			{
				Vector3[] verts = info.meshInfo[m].vertices;
				if (verts == null)
				{
					continue;
				}
				// Only the first vertexCount vertices are live; the arrays can be longer.
				int n = Mathf.Min(verts.Length, info.meshInfo[m].vertexCount);
				for (int v = 0; v < n; v++)
				{
					verts[v].y -= K * (verts[v].x + x);
				}
			}
		}
	}
}
