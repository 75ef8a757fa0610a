/*
 * Draws the settings page each frame in an immediate-mode style. Body takes the selected sub-tab
 * index and sends it to the mod list (1), the read out of all settings (2), or, for any other
 * value, the interface, hotkey, performance and profile cards. Edits go straight into BepInEx
 * config entries, mostly only when the drawn value differs from the stored one. Static fields keep
 * state across frames: cached profile, mod and entry lists that reload when set to null or
 * refreshed, the scale draft used while the slider is held, and the cached value strings with the
 * time they were read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AllInOneHost.Features;
using AllInOneHost.Ui;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AllInOneHost.Pages {
	// Everything the mod remembers between sessions (how it looks, the keys, the performance
	// tuning) plus the profiles, the mod list and a plain read out of every setting.
	sealed class SettingsPage : Page {
		internal override string Name => "Settings";
		/// <summary>
		/// The order matches the indices Body tests: 1 is Mods, 2 is All Settings, and any other
		/// index falls back to the first set of cards.
		/// </summary>
		internal override string[] Subs => new[] { "Interface", "Mods", "All Settings" };

		/// <summary>
		/// Null means not loaded yet, so the next draw that needs one of these lists loads it;
		/// saving or deleting a profile sets _profiles back to null to force a reload.
		/// </summary>
		static List<string> _profiles;
		static List<ModList.Mod> _mods;
		static List<ConfigEntryBase> _entries;

		/// <summary>
		/// Text of the profile name field, kept between frames and cleared after a save that goes
		/// through.
		/// </summary>
		static string _profileName = "";

		// While the UI scale handle is dragged the new value is only remembered; the saved setting
		// changes on release.
		static readonly float[] ScaleSteps = { 1f, 1.25f, 1.5f, 1.75f, 2f };
		/// <summary>
		/// Labels paired by index with ScaleSteps for the step choice under the scale slider.
		/// </summary>
		static readonly string[] ScaleNames = { "1x", "1.25x", "1.5x", "1.75x", "2x" };
		/// <summary>
		/// -1 means no draft; any value of 0 or more is a pending scale not yet written to the
		/// setting.
		/// </summary>
		static float _scaleDraft = -1f;

		// The read out of every setting. The boxed value is read again only every so often, the rest
		// of the time the text drawn for the row is the same one as before.
		static string[] _values = new string[0];
		/// <summary>
		/// Ids for the Go To buttons, index-aligned with _entries and built in Fill rather than on
		/// each draw.
		/// </summary>
		static string[] _goKeys = new string[0];
		/// <summary>
		/// Unscaled time of the last ReadValues; -1 makes the first check pass at once.
		/// </summary>
		static float _valuesAt = -1f;

		internal override void Body(int sub) {
			if (sub == 1) { Mods(); return; }
			if (sub == 2) { Everything(); return; }
			Interface();
			KeyCard();
			// The performance card is drawn only when Bits.Host is true.
			if (Bits.Host) Performance();
			Profiles();
		}

		static void Interface() {
			var pr = HostPlugin.Prefs;

			// The interface language comes first, above the look.
			if (Kit.Card("set.language", "Language")) {
				for (int i = 0; i < Tr.Languages.Length; i++) LanguageRow(i, pr);
				Kit.End();
			}

			if (!Kit.Card("set.interface", "Interface")) return;

			Kit.Heading("Theme");
			// A stored theme missing from Palette.Names gives -1, so the choice shows the first
			// entry, and any index it returns differs from -1 and is written back as the theme.
			int old = Array.IndexOf(Palette.Names, pr.Theme.Value);
			int now = Kit.Choice("set.theme", Palette.Names, Mathf.Max(0, old));
			if (now != old) pr.Theme.Value = Palette.Names[now];
			Slide(pr.Brightness, "set.bright", "Background Brightness", 0f, 1f, 0.05f);
			Kit.Flow(false);
			if (Kit.Button("set.look", "Reset Look", Tone.Plain))
				{ pr.Theme.Value = "Aurora"; pr.Brightness.Value = 0f; pr.Opacity.Value = 1f; }
			Kit.EndFlow();

			Scale(pr);
			Slide(pr.Opacity, "set.opacity", "Opacity", 0.2f, 1f, 0.05f);
			Kit.Flow(false);
			if (Kit.Button("set.window", "Reset Window", Tone.Plain)) Window.ResetSize();
			if (Kit.Button("set.max", Window.Filled() ? "Minimize" : "Maximize", Tone.Plain)) Window.Maximize();
			if (Kit.Button("set.sliders", "Reset Sliders", Tone.Plain)) {
				// The draft is cleared too, otherwise the next frame with the handle released
				// would write the old draft over this reset.
				pr.Scale.Value = 1f; _scaleDraft = -1f;
				pr.Opacity.Value = 1f; pr.Brightness.Value = 0f;
			}
			Kit.EndFlow();

			bool lockSize = Kit.Toggle("set.locksize", "Lock Size",
				"The window keeps its size. Off gives a grip in the corner to resize it.", pr.LockSize.Value);
			// The entry is assigned only when the toggle actually changed, not on every frame.
			if (lockSize != pr.LockSize.Value) pr.LockSize.Value = lockSize;
			bool lockLayout = Kit.Toggle("set.locklayout", "Lock Layout",
				"Cards stay where they are. Off: drag a card by its title to move it.", pr.LockLayout.Value);
			if (lockLayout != pr.LockLayout.Value) pr.LockLayout.Value = lockLayout;

			Kit.Flow(false);
			if (Kit.Button("set.layout", "Reset Layout", Tone.Plain)) {
				Order.Forget();
				Bits.Tell("Every card is back in its own place.", null);
			}
			Kit.EndFlow();

			Kit.End();
		}

		// One language under another: the name in its own writing, the English name beneath it.
		static void LanguageRow(int i, Prefs p) {
			// During search indexing the language name is registered and nothing is drawn.
			if (Kit.Indexing) { Search.Add(Tr.Languages[i], null); return; }
			float s = Kit.U(13.5f), e = Kit.U(10.5f);
			// Row height is one text line at 13.5 scaled units, one at 10.5, plus 8 units of
			// padding.
			Rect r = Kit.Take(Ink.Line(s) + Ink.Line(e) + Kit.U(8f));
			bool on = p.Language.Value == Tr.Languages[i];
			// The selected row gets a fill at 0.1 alpha and a hovered row one at 0.05.
			if (on || Kit.Over(r)) Draw.Fill(r, Kit.Mist(new Color(1f, 1f, 1f, on ? 0.1f : 0.05f)), Kit.U(8f));
			Rect line = new Rect(r.x + Kit.U(10f), r.y + Kit.U(4f), r.width - Kit.U(20f), Ink.Line(s));
			Ink.Put(line, Tr.Languages[i], s, on ? Palette.B : Kit.Body, on, TextAnchor.MiddleLeft);
			Ink.Put(new Rect(line.x, line.yMax, line.width, Ink.Line(e)), Tr.InEnglish[i],
				e, Kit.Faint, false, TextAnchor.MiddleLeft);
			// Clicking the language that is already selected does nothing.
			if (Kit.Hit("set.lang." + i, r) && !on) p.Language.Value = Tr.Languages[i];
		}

		static void Scale(Prefs p) {
			// The displayed value is the draft while the pointer is still down.
			float shown = _scaleDraft >= 0f ? _scaleDraft : Mathf.Clamp(p.Scale.Value, 1f, 2f);
			float now = Kit.Slider("set.scale", "UI Scale", shown, 1f, 2f, 0.05f,
				v => v.ToString("0.00", CultureInfo.InvariantCulture) + "x");
			// While the handle is held, each frame's value only replaces the draft. On the first
			// frame after release the draft is saved and cleared. With no draft, a changed value
			// such as a click on the track is saved at once.
			if (Kit.Held("set.scale")) _scaleDraft = now;
			else {
				if (_scaleDraft >= 0f) p.Scale.Value = _scaleDraft;
				else if (!Mathf.Approximately(now, shown)) p.Scale.Value = now;
				_scaleDraft = -1f;
			}
			// The five sizes as one-click steps under the slider.
			int currentStep = -1;
			// The last step within 0.001 of the stored scale wins; a scale like 1.3 matches none
			// and leaves -1, so no step is selected.
			for (int i = 0; i < ScaleSteps.Length; i++)
				if (Mathf.Abs(p.Scale.Value - ScaleSteps[i]) < 0.001f) currentStep = i;
			int at = Kit.Choice("set.scale.steps", ScaleNames, currentStep);
			// Picking another step saves it and drops any draft, so the slider follows the step.
			if (at != currentStep && at >= 0) { p.Scale.Value = ScaleSteps[at]; _scaleDraft = -1f; }
		}

		static void Slide(ConfigEntry<float> e, string key, string label, float low, float high, float step) {
			// Unlike the scale slider, this writes on every frame the value changes, including
			// during a drag.
			float now = Kit.Slider(key, label, e.Value, low, high, step, v => v.ToString("0.00"));
			if (!Mathf.Approximately(now, e.Value)) e.Value = now;
		}

		// Every remappable hotkey.
		static void KeyCard() {
			if (!Kit.Card("set.keys", "Hotkeys")) return;
			Kit.Note("Press a key button, then the new key or mouse button. Escape sets none; press the button again to cancel.");
			var now = Kit.Key("set.key.menu", "Menu", HostPlugin.Prefs.MenuKey.Value);
			// A None result is ignored, so the menu key can never be cleared here.
			if (now != HostPlugin.Prefs.MenuKey.Value && now != KeyCode.None) HostPlugin.Prefs.MenuKey.Value = now;
			Bits.KeyRow(Opt.Keys.Fly, "Fly");
			Bits.KeyRow(Opt.Keys.Noclip, "Noclip");
			Bits.KeyRow(Opt.Keys.SlotViewer, "Slot Viewer");
			Bits.KeyRow(Opt.Keys.DeleteTarget, "Delete Target");
			Bits.KeyRow(Opt.Keys.God, "God Mode");
			Bits.KeyRow(Opt.Keys.OneShot, "One-Shot");
			Bits.KeyRow(Opt.Keys.MaxUpgrades, "Max Upgrades");
			Bits.KeyRow(Opt.Keys.Overlay, "FPS Overlay");
			Bits.KeyRow(Opt.Keys.PlayersPanel, "Players Panel");
			Bits.KeyRow(Opt.Keys.ThirdPerson, "Third Person");
			Kit.End();
		}

		static void Performance() {
			if (!Kit.Card("set.perf", "Performance")) return;
			Bits.Flag(Opt.Tune.Physics, "Physics Tuning",
				"Lighter physics for levels full of loot: objects rest sooner and the solver does fewer passes.");
			// The five physics sliders show only while Physics Tuning is on, and Sleep Distance
			// likewise follows Sleep Distant Objects.
			if (Opt.Tune.Physics.Value) {
				Bits.Slide(Opt.Tune.SleepThreshold, "Sleep Threshold", 0.005f, 0.3f, 0.005f, "0.000");
				Bits.Slide(Opt.Tune.MaxDelta, "Max Delta", 0.05f, 0.333f, 0.001f, "0.000");
				Bits.Slide(Opt.Tune.Solver, "Solver Iterations", 1, 12);
				Bits.Slide(Opt.Tune.Velocity, "Velocity Iterations", 1, 8);
				Bits.Slide(Opt.Tune.TickRate, "Tick Rate", 20f, 60f, 1f, "0");
			}
			Bits.Flag(Opt.Tune.SleepFar, "Sleep Distant Objects", "Loot far from every player is put to rest to save CPU.");
			if (Opt.Tune.SleepFar.Value)
				Bits.Slide(Opt.Tune.SleepDistance, "Sleep Distance", 8f, 120f, 1f, "0");
			Bits.Slide(Opt.Loot.BatchSize, "Batch Size", 1, 100);
			Bits.Slide(Opt.Loot.StepPause, "Batch Delay", 0.02f, 2f, 0.02f, "0.00");
			Bits.Slide(Opt.Make.ListLimit, "Spawn List Limit", 50, 3000);
			Bits.Flag(Opt.Tune.TeleportLog, "Teleport Log",
				"Writes whether each teleported player really arrived. Helps to find mods that pull players back.");
			Kit.End();
		}

		static void Profiles() {
			if (!Kit.Card("set.profiles", "Profiles")) return;
			if (_profiles == null) _profiles = ProfileBook.All();
			Kit.Note("A profile keeps every setting of this mod. Load one to switch everything at once.");
			Kit.Flow(false);
			_profileName = Kit.Field("set.profname", _profileName, "Profile name", 200f);
			if (Kit.Button("set.profsave", "Save", Tone.Main)) {
				// The typed name goes through ProfileBook.Tidy; if that leaves it empty, nothing
				// is saved.
				string name = ProfileBook.Tidy(_profileName);
				if (name.Length == 0) Bits.Tell("Type a name first.", null);
				else { Bits.Line(Tr.T(ProfileBook.Keep(name))); _profiles = null; _profileName = ""; }
			}
			Kit.EndFlow();
			// A save earlier in this same frame sets _profiles to null, so the empty fallback
			// skips the rows until the next draw reloads them. A delete inside the loop does not
			// stop it, because the enumeration keeps the list it started with.
			foreach (string name in _profiles ?? new List<string>()) {
				Kit.Info(name, ProfileBook.SavedAt(name), "Profiles");
				Kit.Flow(false);
				// The button ids include the profile name, so the buttons in each row are
				// distinct.
				if (Kit.Careful("set.load." + name, "Load", Tone.Main)) Bits.Line(Tr.T(ProfileBook.Open(name)));
				if (Kit.Careful("set.over." + name, "Overwrite", Tone.Warn)) Bits.Line(Tr.T(ProfileBook.Keep(name)));
				if (Kit.Careful("set.del." + name, "Delete", Tone.Warn)) { Bits.Result(ProfileBook.Remove(name), "Deleted", name); _profiles = null; }
				Kit.EndFlow();
			}
			// Fresh starting points, so a profile for a different job does not inherit the current one.
			Kit.Heading("Start fresh");
			Kit.Flow(false);
			// Each reset shows the text of the value ProfileBook returns.
			if (Kit.Careful("set.alloff", "All Off", Tone.Warn)) Bits.Tell("Switched off:", ProfileBook.SwitchAllOff().ToString());
			if (Kit.Careful("set.defaults", "Defaults", Tone.Warn)) Bits.Tell("Back to default:", ProfileBook.BackToDefaults().ToString());
			Kit.EndFlow();
			Kit.End();
		}

		static void Mods() {
			if (!Kit.Card("set.mods", "Installed Mods")) return;
			// The first draw loads the list with false and Refresh reloads it with true.
			if (_mods == null) _mods = ModList.Mine(false);
			Kit.Flow(false);
			if (Kit.Button("set.mods.refresh", "Refresh", Tone.Plain)) _mods = ModList.Mine(true);
			Kit.EndFlow();
			foreach (ModList.Mod m in _mods) Kit.Info(m.Name, m.Version, "Mod List");
			if (_mods.Count == 0) Kit.Note("No mods found.");
			Kit.End();
		}

		// Every setting the mod stores, with its current value. The values are read again only
		// every so often rather than once per frame.
		static void Everything() {
			if (!Kit.Card("set.all", "All Settings")) return;
			// Fill runs on first show and again on each Refresh.
			if (_entries == null) Fill();
			Kit.Flow(false);
			if (Kit.Button("set.all.refresh", "Refresh", Tone.Plain)) Fill();
			Kit.EndFlow();
			// Values are re-read at most about twice a second, using unscaled time so that a
			// slowed or paused timescale does not hold the read back.
			if (Time.unscaledTime - _valuesAt >= 0.5f) ReadValues();
			string section = null;
			for (int i = 0; i < _entries.Count; i++) {
				var c = _entries[i];
				// Fill sorts entries by section, so a heading is drawn once, where each new
				// section starts.
				if (c.Definition.Section != section) {
					section = c.Definition.Section;
					Kit.Heading(section);
				}
				Kit.Info(c.Definition.Key, _values[i], "Settings");
				Kit.Flow(false);
				// The id comes from _goKeys, which Fill keeps index-aligned with _entries.
				if (Kit.Button(_goKeys[i], "Go To", Tone.Plain)) Window.GoTo(Bits.KeyOf(c), c.Definition.Key);
				Kit.EndFlow();
			}
			Kit.End();
		}

		static void ReadValues() {
			_valuesAt = Time.unscaledTime;
			// The array is replaced only when the entry count changed; after a resize every slot
			// starts null and the loop fills it.
			if (_values.Length != _entries.Count) _values = new string[_entries.Count];
			for (int i = 0; i < _entries.Count; i++) {
				object v = _entries[i].BoxedValue;
				// A null boxed value shows as empty text.
				string s = v != null ? v.ToString() : "";
				if (_values[i] != s) _values[i] = s;
			}
		}

		static void Fill() {
			_entries = new List<ConfigEntryBase>();
			// With no store the entry list stays empty and nothing else is rebuilt.
			if (Opt.Store == null) return;
			foreach (var kv in Opt.Store) _entries.Add(kv.Value);
			// The sort is ordinal by section, then by key, comparing character codes, so "Zoom"
			// sorts before "alpha".
			_entries.Sort((a, b) => {
				int s = string.CompareOrdinal(a.Definition.Section, b.Definition.Section);
				return s != 0 ? s : string.CompareOrdinal(a.Definition.Key, b.Definition.Key);
			});
			_goKeys = new string[_entries.Count];
			for (int i = 0; i < _entries.Count; i++)
				_goKeys[i] = "set.go." + _entries[i].Definition.Section + "." + _entries[i].Definition.Key;
			// Values are read right away so _values matches the new entry count before Everything
			// indexes it.
			ReadValues();
		}
	}
}
