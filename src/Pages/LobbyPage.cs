/*
 * Draws the Lobby settings page as a stack of cards: Access, Status and Join for everyone, then
 * Saves, Host and Protection when Bits.Host is set, or a single Guest card otherwise. Each card
 * starts with Kit.Card, draws nothing more when that returns false, and is otherwise closed with
 * Kit.End, just as each Kit.Flow button row is closed with Kit.EndFlow. Toggles and sliders bind
 * straight to Opt.Room settings through Bits.Flag and Bits.Slide. Buttons call into Entrance,
 * Latecomer, SavedGames and Watchman and report the outcome with Bits.Tell. Saved-game entries
 * cache their display text and rebuild it only when the language changes.
 */
using System;
using System.Globalization;
using AllInOneHost.Features;
using AllInOneHost.Ui;

namespace AllInOneHost.Pages {

    internal sealed class LobbyPage : Page {

        internal override string Name { get { return "Lobby"; } }

        /// <summary>
        /// The sub argument is not used here; the host branch returns before Guest, so a host never
        /// sees the Guest card and a guest never sees Saves, Host or Protection.
        /// </summary>
        internal override void Body(int sub) {
            Access();
            Status();
            Join();
            if (Bits.Host) { Saves(); HostCard(); Protection(); return; }
            Guest();
        }

        static void Access() {
            // Returning before Kit.End is deliberate: End is only paired with a card that actually
            // opened, and every card below follows the same rule.
            if (!Kit.Card("lob.access", "Access", 1, -1)) return;
            if (Bits.Host) {
                Bits.Flag(Opt.Room.LateJoin, "Late Join",
                    "The lobby stays open after Start, so players can join during the run.");
                Bits.Flag(Opt.Room.Locked, "Lock Lobby",
                    "Nobody can join, also during a level. Switch it off to open the lobby again.");
                // The slider runs from 1 to Entrance.SizeTop, and SetSize is called only when the
                // value moved; e.g. size 4 dragged to 6 calls SetSize(6) once, while an untouched
                // slider calls nothing.
                int top = Entrance.SizeTop();
                int size = Entrance.Size();
                int n = Kit.Slider("lob.size", "Max Players", size, 1, top, x => x.ToString());
                if (n != size) Entrance.SetSize(n);
                if (!string.IsNullOrEmpty(Entrance.Status))
                    Kit.Raw(Entrance.Status, Kit.Soft, 11.5f, false);
            }
            Bits.Flag(Opt.Room.InviteButton, "Invite Button",
                "An INVITE button in the pause menu that opens the Steam friends list.");
            Kit.Flow();
            // Invite runs only when the button is pressed, because of the short-circuit; a false
            // result means no Steam lobby exists and shows the notice.
            if (Kit.Button("lob.invite", "Invite", Tone.Main) && !Entrance.Invite())
                Bits.Tell("There is no Steam lobby to invite to (offline or solo).");
            Kit.EndFlow();
            Kit.End();
        }

        static void Status() {
            if (!Kit.Card("lob.status", "Status", 1, -1)) return;
            Bits.Flag(Opt.Room.Status, "Lobby Status",
                "Open or closed, the players, and who joins or leaves, in the lower left corner.");
            Bits.Slide(Opt.Room.StatusSize, "Lobby Status Size", 0.7f, 2.5f, 0.1f, "0.0");
            if (Bits.Host)
                Bits.Flag(Opt.Room.ServerTag, "Server Tag",
                    "Puts " + "[ALL IN ONE HOST] ".Trim() + " before your server name in the public list.");
            Kit.End();
        }

        static void Join() {
            if (!Kit.Card("lob.join", "Join", 1, -1)) return;
            Bits.Flag(Opt.Room.JoinSound, "Join Sound", "A sound when somebody joins the lobby. Only you hear it.");
            Bits.Slide(Opt.Room.JoinVolume, "Volume", 0f, 1f, 0.05f, "0.00");
            Kit.Flow();
            if (Kit.Button("lob.test", "Test", Tone.Plain)) Entrance.Ring(true);
            Kit.EndFlow();
            if (!Bits.Host) { Kit.End(); return; }                                  // a guest sees only the sound and the volume
            // IndexOf gives -1 when the stored value is not in SpawnPoints; the choice then
            // preselects 0, and since 0 differs from -1 the setting is written as SpawnPoints[0]
            // on that same pass.
            int at = Array.IndexOf(Opt.Room.SpawnPoints, Opt.Room.SpawnPoint.Value);
            Kit.Heading("Spawn Point");
            int p = Kit.Choice("lob.spawn", new string[] { "Truck", "Host" }, at < 0 ? 0 : at);
            // The chosen index maps straight into SpawnPoints, so the two labels follow that
            // array's order.
            if (p != at) Opt.Room.SpawnPoint.Value = Opt.Room.SpawnPoints[p];
            Kit.Flow();
            if (Kit.Button("lob.syncmap", "Sync Map", Tone.Plain))
                Bits.Tell("Map shared:", Tr.F("{0} explored room(s)", Latecomer.ShareMap()));
            Kit.EndFlow();
            Kit.End();
        }

        static void Saves() {
            if (!Kit.Card("lob.saves", "Saves", 1, -1)) return;
            Bits.Flag(Opt.Room.SavePublic, "Public Lobbies",
                "Runs in public or matchmaking lobbies are saved too. The game itself only saves private ones.");
            Bits.Flag(Opt.Room.ChooseSave, "Choose Save",
                "Create Server shows the save screen first: pick a save or start a new one. Needs Public Lobbies.");
            Bits.Flag(Opt.Room.SaveMatchmaking, "Matchmaking Lobbies",
                "Runs in random matchmaking lobbies are saved too.");
            Bits.Flag(Opt.Room.KeepOnWipe, "Keep Save On Wipe", "A saved lobby keeps its save when the whole team dies.");
            Bits.Flag(Opt.Room.RememberName, "Remember Name",
                "The name box on Create Server starts with the name you used last time.");
            Kit.Flow();
            if (Kit.Button("lob.forget", "Forget Name", Tone.Plain)) {
                Entrance.ForgetName();
                Bits.Tell("The server name is forgotten.");
            }
            Kit.EndFlow();
            SavedList();
            Kit.End();
        }

        static void SavedList() {
            Kit.Heading("Saved Games");
            // Want is called on every draw, before Found is read.
            SavedGames.Want();
            Kit.Flow();
            if (Kit.Button("lob.saves.refresh", "Refresh", Tone.Plain)) SavedGames.ReadAgain();
            Kit.EndFlow();
            // With no entries the note tells apart a read still in progress from an empty result,
            // and the footer note is skipped.
            if (SavedGames.Found.Count == 0) {
                Kit.Note(SavedGames.Reading ? "Reading the saved games…" : "No saved games found.");
                return;
            }
            // A non-null reason hides every Load Save button and replaces the footer note.
            string blocked = SavedGames.Blocked();
            string now = SavedGames.Current;
            foreach (SavedGames.Entry e in SavedGames.Found) {
                // Words rebuilds the cached text only when the entry was built for another
                // language.
                if (e.Lang != Tr.Language) Words(e);
                // The current save is matched by folder and drawn with HeadNow in the Good colour.
                bool isCurrent = e.Folder == now;
                Kit.Raw(isCurrent ? e.HeadNow : e.Head, isCurrent ? Kit.Good : Kit.Body, 12.5f, true);
                Kit.Raw(e.Facts, e.Damaged ? Kit.Bad : Kit.Soft, 11.5f, false);
                if (e.Players.Length > 0) Kit.Raw(e.Players, Kit.Faint, 11.5f, false);
                if (blocked == null && !e.Damaged) {
                    Kit.Flow();
                    if (Kit.Careful(e.Key, "Load Save", Tone.Good)) {
                        // Load returns null on success, otherwise the error text that is shown
                        // instead.
                        string err = SavedGames.Load(e);
                        if (err == null) Bits.Tell("Loading saved game:", e.Team);
                        else Bits.Tell(err);
                    }
                    Kit.EndFlow();
                }
                Kit.Rule(0.12f);
            }
            Kit.Note(blocked ?? "Load Save sends everyone to the lobby with that save; press Start there. "
                + "The run you leave keeps what was saved when its level began.", Kit.Faint);
        }

        static void Words(SavedGames.Entry e) {
            // Lang is stored first, so even a damaged entry is not rebuilt again until the
            // language changes.
            e.Lang = Tr.Language;
            e.Head = e.Team;
            e.HeadNow = e.Team + "  ·  " + Tr.T("Current");
            if (e.Damaged) { e.Facts = Tr.T("This save is damaged. Restore it in the game's own save menu."); return; }
            CultureInfo c = CultureInfo.InvariantCulture;
            // Invariant culture keeps the numbers fixed across languages; e.g. Level 3, Money 45,
            // Haul 12345 gives "Level 3 · $45k · Total Haul $12,345k", then played time and, if
            // present, the date.
            e.Facts = Tr.T("Level") + " " + e.Level.ToString(c)
                + "   ·   $" + e.Money.ToString(c) + "k"
                + "   ·   " + Tr.T("Total Haul") + " $" + e.Haul.ToString("N0", c) + "k"
                + "   ·   " + SavedGames.PlayedText(e.Played)
                + (e.Date.Length > 0 ? "   ·   " + e.Date : "");
        }

        static void HostCard() {
            if (!Kit.Card("lob.host", "Host", 1, -1)) return;
            Bits.Flag(Opt.Room.Background, "Run In Background",
                "The game keeps running when its window is not in front, so the lobby does not drop on alt-tab.");
            Kit.End();
        }

        static void Protection() {
            if (!Kit.Card("lob.protect", "Protection", 1, -1)) return;
            foreach (Watchman.Offence o in Watchman.Offences)
                Kit.Raw(o.Name + ": " + o.What + (o.Times > 1 ? "  ×" + o.Times : ""), Kit.Amber, 11.5f, false);
            Kit.Flow();
            if (Kit.Button("lob.forgive", "Clear Offences", Tone.Plain)) {
                Watchman.Forgive();
                Bits.Tell("Offences cleared.");
            }
            Kit.EndFlow();
            Kit.End();
        }

        static void Guest() {
            if (!Kit.Card("lob.guest", "Guest", 1, -1)) return;
            Bits.Flag(Opt.Room.SelfTeleport, "Self Teleport",
                "In another host's lobby you may teleport only yourself: to the truck or to a player, never to an extraction.");
            Kit.End();
        }
    }
}
