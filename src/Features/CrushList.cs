/*
 * Lists what the extraction point's crushers would catch right now and draws that list as a
 * draggable card on screen. Every quarter second, Frame finds the hurt boxes under the point,
 * stretches the ones on the tube over the tube's whole travel, and asks physics what overlaps
 * them. Each hit is named and filtered by what its box can harm, then turned into Rows, but only
 * when the set of names has changed. AfterEnergy separately works out a screen spot just under the
 * energy number, and Paint uses it unless the user has saved a place by dragging.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace AllInOneHost.Features {
	internal static class CrushList {
		/// <summary>
		/// Seconds between two looks at the boxes, in unscaled time.
		/// </summary>
		private const float Pause = 0.25f;
		/// <summary>
		/// Seconds a cached collider name is kept before Known is wiped and names are looked up
		/// again.
		/// </summary>
		private const float NameLife = 6f;
		/// <summary>
		/// Rows shown by name; any further names are folded into one "+N more" row.
		/// </summary>
		private const int MostLines = 14;
		// What a blade can take. Together they make up a blade's byte.
		private const byte Things = 1;
		private const byte People = 2;
		private const byte Beasts = 4;
		/// <summary>
		/// A hurt box found under the extraction point, with what it can harm; Rides marks boxes
		/// under the tube, which moves.
		/// </summary>
		private sealed class Blade {
			internal HurtCollider Source;
			internal BoxCollider Box;
			internal bool Rides;
			internal byte Hits;
		}
		// One written line: a name with the colour of what it is, or
		// Name = "" when it is a bare line like "+5 more".
		private sealed class Row {
			internal string Tag;
			internal string Name;
			internal Color Tint;
		}
		/// <summary>
		/// A box placed in the world for one look: its centre, half sizes along its own axes with
		/// world scale in, and its turn.
		/// </summary>
		private struct Reach {
			internal Vector3 Mid;
			internal Vector3 Half;
			internal Quaternion Turn;
			internal byte Hits;
		}
		private static readonly List<Blade> Blades = new List<Blade>();
		private static readonly List<Reach> Reaches = new List<Reach>();
		private static ExtractionPoint _point;
		private static float _lookAt;
		private static float _forgetAt;
		private static float _curveLow;
		private static float _curveHigh;
		/// <summary>
		/// Zero means not built yet; the mask is made on the first look and kept.
		/// </summary>
		private static int _layers;
		private static bool _warned;
		private static bool _haveBelow;
		private static int _placeNotes;
		private static float _placeAt;
		/// <summary>
		/// Overlaps beyond this many in one box are dropped by OverlapBoxNonAlloc.
		/// </summary>
		private static readonly Collider[] Touched = new Collider[160];
		/// <summary>
		/// Collider instance ID to its tagged name, with "" stored for colliders that are never
		/// listed, so neither kind is looked up again until the cache is wiped.
		/// </summary>
		private static readonly Dictionary<int, string> Known = new Dictionary<int, string>();
		private static readonly List<string> Found = new List<string>();
		/// <summary>
		/// Listed drops repeat names, while Found keeps them in the order first met.
		/// </summary>
		private static readonly HashSet<string> Listed = new HashSet<string>();
		private static readonly StringBuilder Joined = new StringBuilder(256);
		/// <summary>
		/// The newline-joined names from the last look; an equal string means the rows need no
		/// rebuild.
		/// </summary>
		private static string _signature = "";
		private static readonly List<Row> Rows = new List<Row>();
		private static readonly Color Gold = new Color(1f, 0.9f, 0.4f);
		private static readonly Color Crimson = new Color(1f, 0.3f, 0.3f);
		private static readonly Color Sky = new Color(0.45f, 0.8f, 1f);
		// Renames what a prop is called when listed.
		private static readonly string[,] Renames = new string[,] { { "Cart Medium", "Cart" }, {
			"Cart Small",
			"Pocket Cart"
		}, {
			"Enemy Valuable",
			"Enemy Orb"
		}, {
			"Surplus Valuable",
			"Money Bag"
		}, {
			"Item ",
			""
		}, {
			"Valuable ",
			""
		}, {
			"(Clone)",
			""
		} };
		/// <summary>
		/// Screen pixel under the energy number, with the origin at the bottom left as Unity screen
		/// points have it.
		/// </summary>
		private static Vector2 _below = new Vector2(-1f, -1f);
		private static float _placeNoteAt = -999f;
		private static readonly Vector3[] Corners = new Vector3[4];
		// What the settings page puts up when there is nothing to list.
		private static readonly List<Row> Example = new List<Row>() { new Row() {
				Tag = "ITEM: ",
				Name = "Cart",
				Tint = Gold
			}, new Row() {
				Tag = "MONSTER: ",
				Name = "Loom",
				Tint = Crimson
			}, new Row() {
				Tag = "PLAYER: ",
				Name = "Example",
				Tint = Sky
			} };
		private static readonly Dictionary<string, Font> SystemFonts = new Dictionary<string, Font>();
		private static readonly GUIContent Words = new GUIContent();
		private static GUIStyle _pen;
		private static string _penMade = string.Empty;
		private static bool _dragging;
		private static Vector2 _grip;
		private static Vector2 _dragTo;
		/// <summary>
		/// Adds the toggle, runs AfterEnergy after each EnergyUI.Update, and gives the hub Frame
		/// for updates and Paint for drawing.
		/// </summary>
		internal static void Attach() {
			Hooks.For("Crush List", () => Opt.Run.Crush.Value);
			Hooks.On(typeof(EnergyUI), "Update", typeof(CrushList), null, "AfterEnergy", null);
			Hub.Join("Crush list", Frame, Paint, null);
		}
		private static void Frame() {
			if (!Opt.Run.Crush.Value) {
				if (Rows.Count >= 1) Forget();
				return;
			}
			float now = Time.unscaledTime;
			if (now < _lookAt) return;
			_lookAt = now + Pause;
			try {
				Look(now);
			} catch (Exception ex) {
				Forget();
				_lookAt = now + 3f;
				if (_warned) return;
				_warned = true;
				HostPlugin.Journal.LogWarning("[crush] " + ex.Message);
			}
		}
		private static void Forget() {
			Rows.Clear();
			_signature = "";
		}
		private static void Look(float clock) {
			ExtractionPoint point = SemiFunc.RunIsLevel() ? AllInOneHost.Game.Places.Current : null;
			PlayerController player = PlayerController.instance;
			if (point == null || player == null) {
				// Setting _point back to null makes the boxes be found again when a point comes
				// back, even the same one.
				if (point == null) _point = null;
				Forget();
				return;
			}
			float range = Opt.Run.CrushRange.Value;
			// A range of zero or less turns the distance check off.
			if (range > 0f && Vector3.Distance(player.transform.position, point.transform.position) > range) {
				Forget();
				return;
			}
			if (_point != point) {
				_point = point;
				FindBlades(point);
			}
			// Reaches are measured on every look, because the boxes and the tube move.
			MeasureReaches(point);
			if (Reaches.Count == 0) {
				Forget();
				return;
			}
			if (clock >= _forgetAt) { Known.Clear(); _forgetAt = clock + NameLife; }
			if (_layers == 0) _layers = LayerMask.GetMask("Player", "Default", "Enemy") | (int) SemiFunc.LayerMaskGetPhysGrabObject();
			Found.Clear(); Listed.Clear();
			foreach (Reach spot in Reaches) {
				// Trigger colliders are included, since some of the targets may only have
				// triggers.
				int touching = Physics.OverlapBoxNonAlloc(spot.Mid, spot.Half, Touched, spot.Turn, _layers, QueryTriggerInteraction.Collide);
				// Each slot is cleared after use so the shared buffer does not keep colliders
				// alive.
				for (int i = 0; i < touching; ++i) { string who = Allowed(Touched[i], spot.Hits); Touched[i] = null; if (who != null && Listed.Add(who)) Found.Add(who); }
			}
			Joined.Length = 0;
			for (int i = 0; i < Found.Count; ++i) Joined.Append(Found[i]).Append('\n');
			string names = Joined.ToString();
			if (names == _signature) return;
			_signature = names;
			MakeRows();
		}
		// What a blade can take, from what its logic is switched on for.
		private static byte HitsOf(HurtCollider blade) {
			byte hits = 0;
			// Bits are OR'ed, so a box that can hurt both players and props gets People | Things =
			// 3.
			if (blade.physLogic && (blade.physDestroy || blade.physImpact != HurtCollider.BreakImpact.None)) hits |= Things;
			if (blade.playerLogic && (blade.playerKill || blade.playerDamage > 0)) hits |= People;
			if (blade.enemyLogic && (blade.enemyKill || blade.enemyDamage > 0)) hits |= Beasts;
			return hits;
		}
		private static void FindBlades(ExtractionPoint point) {
			Blades.Clear();
			int rides = 0;
			Transform bottom = point.extractionTube;
			// Only the two holders are searched, inactive children included; the whole point is
			// searched only when both are null.
			List<GameObject> places = new List<GameObject>() { point.hurtColliders, point.hurtColliderMain };
			if (places.TrueForAll(holder => holder == null)) places = new List<GameObject>() { point.gameObject };
			foreach (GameObject holder in places) {
				if (holder == null) continue;
				foreach (HurtCollider blade in holder.GetComponentsInChildren<HurtCollider>(true)) {
					BoxCollider box = blade == null ? null : blade.GetComponent<BoxCollider>();
					byte hits = blade == null ? (byte) 0 : HitsOf(blade);
					// Boxes without a BoxCollider or with nothing they can harm are never checked.
					if (box == null || hits == 0) continue;
					bool down = bottom != null && blade.transform.IsChildOf(bottom);
					if (down) rides += 1;
					Blades.Add(new Blade { Source = blade, Box = box, Rides = down, Hits = hits });
				}
			}
			// With no curve the tube is taken to stay where it is, as 1 to 1.
			_curveLow = 1f; _curveHigh = 1f;
			AnimationCurve slam = point.tubeSlamDown;
			if (slam != null) {
				_curveLow = float.MaxValue; _curveHigh = float.MinValue;
				// The curve is sampled 21 times, at 0, 0.05 up to 1, to find its lowest and
				// highest value.
				for (int i = 0; i <= 20; ++i) { float at = slam.Evaluate(i / 20f); _curveLow = Mathf.Min(_curveLow, at); _curveHigh = Mathf.Max(_curveHigh, at); }
			}
			HostPlugin.Journal.LogInfo("[crush] extraction " + point.name + ": " + Blades.Count + " blade(s), " + rides + " ride on the tube (tube path " + _curveLow.ToString("0.00") + " to " + _curveHigh.ToString("0.00") + ")");
		}
		private static void MeasureReaches(ExtractionPoint point) {
			Reaches.Clear();
			Transform bottom = point.extractionTube;
			Vector3 asleep = Vector3.zero, least = Vector3.zero;
			if (bottom != null) {
				// The tube's height is taken to be its start height times the curve value, so the
				// two offsets run from where it is now to each end of its path.
				float starts = point.tubeStartPosition.y, now = bottom.localPosition.y;
				// TransformVector keeps the parent's scale, so a local unit of height turns into
				// world units along the parent's up.
				Vector3 way = bottom.parent == null ? Vector3.up : bottom.parent.TransformVector(Vector3.up);
				// Example: a start of 4, a curve from 0 to 1 and the tube now at 4 give asleep = 4
				// down and least = zero.
				asleep = way * (starts * _curveLow - now);
				least = way * (starts * _curveHigh - now);
			}
			foreach (Blade blade in Blades) {
				if (blade.Source == null || blade.Box == null) continue;
				Transform own = blade.Source.transform; Vector3 scale = own.lossyScale;
				Reach spot = new Reach {
					Mid = own.TransformPoint(blade.Box.center),
					Half = new Vector3(Mathf.Abs(scale.x) * blade.Box.size.x, Mathf.Abs(scale.y) * blade.Box.size.y, Mathf.Abs(scale.z) * blade.Box.size.z) / 2f,
					Turn = own.rotation,
					Hits = blade.Hits
				};
				if (blade.Rides) {
					// A riding box is moved to the middle of the tube's path and grown by half of
					// it, so one box covers every place it passes; in the example above that is 2
					// down and 2 more each way.
					spot.Mid += (asleep + least) / 2f;
					// The path is turned into the box's own axes, because Half is measured along
					// them.
					Vector3 ride = Quaternion.Inverse(spot.Turn) * ((least - asleep) / 2f);
					spot.Half += new Vector3(Mathf.Abs(ride.x), Mathf.Abs(ride.y), Mathf.Abs(ride.z));
				}
				Reaches.Add(spot);
			}
		}
		private static string Allowed(Collider hit, byte hits) {
			if (hit == null) return null;
			string named;
			int wanted = hit.GetInstanceID();
			if (!Known.TryGetValue(wanted, out named)) { named = Naming(hit) ?? string.Empty; Known[wanted] = named; }
			// An empty name means a collider that is never listed.
			if (named.Length == 0) return null;
			char kind = named[0];
			// Players and enemies need both the box's bit and their setting; any other name only
			// needs the box to break props.
			if (kind == 'P') return (hits & People) != 0 && Opt.Run.CrushPlayers.Value ? named : null;
			if (kind == 'E') return (hits & Beasts) != 0 && Opt.Run.CrushEnemies.Value ? named : null;
			return (hits & Things) != 0 ? named : null;
		}
		// The name kept with a collider: a leading "P" and the player's
		// name, an "E" and the enemy's, or an "I" and the prop's.
		private static string Naming(Collider hit) {
			// Only colliders tagged Player or Phys Grab Object are named; every other collider
			// gets null.
			if (!hit.CompareTag("Player") && !hit.CompareTag("Phys Grab Object")) return null;
			PlayerAvatar player = null;
			// The player is looked for through its tumble body first, then the avatar, then the
			// controller's avatar.
			PlayerTumble tumble = hit.GetComponentInParent<PlayerTumble>();
			if (tumble != null) player = tumble.playerAvatar;
			if (player == null) player = hit.GetComponentInParent<PlayerAvatar>();
			if (player == null) { PlayerController controller = hit.GetComponentInParent<PlayerController>(); player = controller == null ? null : controller.playerAvatarScript; }
			if (player != null) return "P" + SemiFunc.PlayerGetName(player);
			PhysGrabObject prop = hit.GetComponentInParent<PhysGrabObject>();
			if (prop == null) return null;
			EnemyRigidbody monster = hit.GetComponentInParent<EnemyRigidbody>();
			// An enemy body without an EnemyParent above it is not listed at all.
			if (monster != null) { EnemyParent party = monster.GetComponentInParent<EnemyParent>(); if (party == null) return null; return "E" + AllInOneHost.Game.Beasts.Short(party); }
			string name = prop.gameObject.name;
			// Renames run in order and replace every occurrence, so "Item Cart Medium(Clone)"
			// becomes "Item Cart", then "Cart".
			for (int i = 0; i < Renames.GetLength(0); ++i) name = name.Replace(Renames[i, 0], Renames[i, 1]);
			return "I" + name.Trim();
		}
		private static void MakeRows() {
			Rows.Clear();
			int left = Math.Min(MostLines, Found.Count);
			for (int i = 0; i < left; ++i) {
				string whole = Found[i];
				// The leading kind letter is dropped, and angle brackets are taken out of the
				// shown name.
				string name = whole.Substring(1).Replace("<", string.Empty).Replace(">", string.Empty);
				switch (whole[0]) {
				case 'E': Rows.Add(new Row { Tag = "MONSTER: ", Name = name, Tint = Crimson }); continue;
				case 'P': Rows.Add(new Row { Tag = "PLAYER: ", Name = name, Tint = Sky }); continue;
				default: Rows.Add(new Row { Tag = "ITEM: ", Name = name, Tint = Gold }); continue;
				}
			}
			int more = Found.Count - left;
			// Example: 20 names give 14 named rows and a "+6 more" row.
			if (more >= 1) Rows.Add(new Row { Tag = "+" + more + " more", Name = string.Empty, Tint = Color.white });
		}
		// Where a camera says a world point lands on the window, in the
		// window's own pixels.
		private static Vector2 Pixel(Camera eye, Vector3 spot) {
			// A null camera is treated as an overlay canvas.
			Vector2 at = RectTransformUtility.WorldToScreenPoint(eye, spot);
			RenderTexture target = eye == null ? null : eye.targetTexture;
			// When the camera draws into a texture, the point is scaled from texture pixels to
			// window pixels, so a 960x540 texture in a 1920x1080 window doubles both values.
			if (target != null && target.width >= 1 && target.height >= 1)
				at = new Vector2(at.x * Screen.width / target.width, at.y * Screen.height / target.height);
			return at;
		}
		private static bool Usable(Vector2 at) {
			if (float.IsNaN(at.x) || float.IsNaN(at.y)) return false;
			// A spot counts only inside the window and in its left 85 percent.
			return at.x >= 0f && at.y >= 0f && at.x <= 0.85f * Screen.width && at.y <= Screen.height;
		}
		private static void AfterEnergy(EnergyUI __instance) {
			try {
				if (__instance == null || !Opt.Run.Crush.Value) return;
				float now = Time.unscaledTime;
				// Placing is done at most once every 0.2 seconds.
				if (now < _placeAt) return;
				_placeAt = now + 0.2f;
				TMPro.TextMeshProUGUI above = __instance.GetComponent<TMPro.TextMeshProUGUI>();
				if (above == null) return;
				Canvas canvas = above.canvas == null ? null : above.canvas.rootCanvas;
				Camera drawnBy = null;
				if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
					drawnBy = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
				TMPro.TMP_Text text = above;
				Bounds glyphs = text.textBounds;
				text.rectTransform.GetWorldCorners(Corners);
				List<KeyValuePair<string, Vector3>> corners = new List<KeyValuePair<string, Vector3>>();
				// The bottom-left corner of the drawn glyphs is tried first, when there are any,
				// and then the bottom-left corner of the text's rect.
				if (glyphs.size.x > 0.01f && glyphs.size.y > 0.01f)
					corners.Add(new KeyValuePair<string, Vector3>("text", text.transform.TransformPoint(glyphs.min)));
				corners.Add(new KeyValuePair<string, Vector3>("rect", Corners[0]));
				List<KeyValuePair<string, Camera>> eyes = new List<KeyValuePair<string, Camera>> {
					new KeyValuePair<string, Camera>(drawnBy == null ? "overlay" : "canvas camera", drawnBy)
				};
				// Cameras are tried in turn: the canvas camera or none, then none if a camera was
				// tried, then the main camera; the first spot that lands on screen wins, and if
				// none does the last spot is kept.
				if (drawnBy != null) eyes.Add(new KeyValuePair<string, Camera>("no camera", null));
				Camera main = Camera.main;
				if (main != null && main != drawnBy) eyes.Add(new KeyValuePair<string, Camera>("main camera", main));
				string used = null; string beside;
				foreach (KeyValuePair<string, Vector3> corner in corners) {
					foreach (KeyValuePair<string, Camera> eye in eyes) {
						Vector2 spot = Pixel(eye.Value, corner.Value);
						if (!Usable(spot)) continue;
						_below = spot; _haveBelow = true;
						used = corner.Key + " / " + eye.Key;
						break;
					}
					if (used != null) break;
				}
				// The spot is already stored above; only the log line is limited, to four notes
				// and then one a minute.
				if (_placeNotes >= 4 && now - _placeNoteAt <= 60f) return;
				_placeNotes++;
				_placeNoteAt = now;
				beside = used != null ? "under it at " + _below + " (" + used + ")" : "no place on screen, keeping " + (_haveBelow ? _below.ToString() : "the top left");
				HostPlugin.Journal.LogInfo("[crush] energy number: " + beside + "; canvas " + (canvas == null ? "?" : canvas.renderMode.ToString()) + ", camera " + (drawnBy == null ? "none" : drawnBy.name) + ", window " + Screen.width + "x" + Screen.height);
			} catch (Exception ex) {
				if (_placeNotes >= 99) return;
				// Setting the count to 99 keeps this warning to once, and also holds normal notes
				// to one a minute.
				_placeNotes = 99;
				HostPlugin.Journal.LogWarning("[crush] energy number: " + ex.Message);
			}
		}
		/// <summary>
		/// Both values at -1 make Paint stop using a saved place and fall back to placing the card
		/// itself.
		/// </summary>
		internal static void PlaceByItself() { Opt.Run.CrushX.Value = -1f; Opt.Run.CrushY.Value = -1f; }
		private static Font SystemFont(string name) {
			if (name == "Default" || string.IsNullOrEmpty(name)) return null;
			Font made;
			if (SystemFonts.TryGetValue(name, out made)) return made;
			// A font that fails to load is cached as null as well, so it is not tried again and
			// the game's face is used.
			try { made = Font.CreateDynamicFontFromOSFont(name, 16); } catch (Exception) { made = null; }
			SystemFonts[name] = made;
			return made;
		}
		// The style rebuilt only when a setting under it actually
		// changed.
		private static GUIStyle Pen(int size) {
			string family = Opt.Run.CrushFont.Value ?? "Default";
			string key = size + "|" + family + "|" + (AllInOneHost.Ui.Ink.Face == null ? "-" : AllInOneHost.Ui.Ink.Face.name);
			if (_pen != null && key == _penMade) return _pen;
			_pen = new GUIStyle { fontSize = size, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false, clipping = TextClipping.Overflow };
			// "Default", an empty name or a font that fails falls back to the game's own face.
			_pen.font = SystemFont(family) ?? AllInOneHost.Ui.Ink.Face;
			_penMade = key;
			return _pen;
		}
		private static float Wide(GUIStyle pen, string text) { Words.text = text; return pen.CalcSize(Words).x; }
		// Written twice (black behind, the colour on top).
		private static void Edged(GUIStyle pen, Rect area, string text, Color tint) {
			Words.text = text;
			pen.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
			// The black copy is moved one pixel right and down, under the coloured one.
			pen.Draw(new Rect(area.x + 1f, area.y + 1f, area.width, area.height), Words, false, false, false, false);
			pen.normal.textColor = tint;
			pen.Draw(area, Words, false, false, false, false);
		}
		private static void Paint() {
			Event now = Event.current;
			if (now == null || !Opt.Run.Crush.Value) return;
			bool deckUp = Deck.Shown;
			// Outside the settings page only repaints are handled; with it up, mouse events are
			// needed for dragging.
			if (!deckUp && now.type != EventType.Repaint) return;
			// The example rows stand in only while the settings page is up and nothing is listed.
			List<Row> showing = Rows.Count >= 1 ? Rows : (deckUp ? Example : Rows);
			if (showing.Count == 0) { _dragging = false; return; }
			// Text scale is kept in 0.7 to 2.5 of 14 points, so 1.0 gives size 14 and 22-pixel
			// lines.
			int size = Mathf.RoundToInt(Mathf.Clamp(Opt.Run.CrushText.Value, 0.7f, 2.5f) * 14f);
			float line = size + 8f;
			GUIStyle pen = Pen(size);
			float panel = Wide(pen, "CRUSH LIST");
			foreach (Row row in showing) panel = Mathf.Max(panel, Wide(pen, row.Tag) + (row.Name.Length == 0 ? 0f : Wide(pen, row.Name)));
			// 11 pixels of margin on each side of the widest line.
			panel += 22f;
			// One line more than the rows, for the heading, plus 12 pixels of padding.
			float height = 12f + line * (showing.Count + 1);
			Vector2 to;
			if (_dragging) to = _dragTo;
			else if (Opt.Run.CrushX.Value >= 0f && Opt.Run.CrushY.Value >= 0f) to = new Vector2(Opt.Run.CrushX.Value, Opt.Run.CrushY.Value);
			else if (_haveBelow) to = new Vector2(_below.x - 11f, Screen.height - _below.y + 4f + 0.6f * (Opt.Run.CrushPosition.Value - 75));
			else to = new Vector2(20f, 150f);
			// The card is kept fully inside the window, or at its top left when it is larger than
			// the window.
			to.x = Mathf.Clamp(to.x, 0f, Mathf.Max(0f, Screen.width - panel)); to.y = Mathf.Clamp(to.y, 0f, Mathf.Max(0f, Screen.height - height));
			// Drag runs before the repaint check so it sees mouse events.
			Rect area = new Rect(to.x, to.y, panel, height); if (deckUp) Drag(now, area);
			if (now.type != EventType.Repaint) return;
			float writeTo = area.y + 6f;
			Edged(pen, new Rect(area.x + 11f, writeTo, panel, line), "CRUSH LIST", Crimson);
			// Tags are white, and each name starts where its tag's width ends.
			foreach (Row row in showing) { writeTo += line; float gap = Wide(pen, row.Tag); Edged(pen, new Rect(area.x + 11f, writeTo, gap + 6f, line), row.Tag, Color.white); if (row.Name.Length >= 1) Edged(pen, new Rect(area.x + 11f + gap, writeTo, panel, line), row.Name, row.Tint); }
		}
		// Taken from where the mouse goes down on the card to where it
		// comes up, and kept at once as the saved place.
		private static void Drag(Event now, Rect area) {
			// Only the left button inside the card starts a drag; the grip keeps the point under
			// the mouse fixed on the card.
			if (now.type == EventType.MouseDown && now.button == 0 && area.Contains(now.mousePosition)) {
				_dragging = true; _grip = now.mousePosition - area.position; _dragTo = area.position;
				now.Use(); return;
			}
			if (_dragging && now.type == EventType.MouseDrag) { _dragTo = now.mousePosition - _grip; now.Use(); return; }
			// rawType is checked too, so the release is still caught when the event's type says
			// otherwise.
			if (_dragging && (now.type == EventType.MouseUp || now.rawType == EventType.MouseUp)) {
				_dragging = false; Opt.Run.CrushX.Value = Mathf.Max(0f, _dragTo.x); Opt.Run.CrushY.Value = Mathf.Max(0f, _dragTo.y); now.Use();
			}
		}
	}
}
