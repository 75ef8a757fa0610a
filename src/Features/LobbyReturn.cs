using System;
using AllInOneHost.Game;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AllInOneHost.Features
{
    internal static class LobbyReturn
    {
        private static bool waiting;
        private static float askedAt;
        /// <summary>
        /// A negative value means nothing is loading; the same goes for quietSince and quiet.
        /// </summary>
        private static float loadingSince = -1f;
        private static float quietSince = -1f;
        /// <summary>
        /// No real handle equals this start value, so the first Here reads the name.
        /// </summary>
        private static int sceneHandle = int.MinValue;
        private static string sceneName = "";
        private static string said = "";
        private static float saidUntil;
        private static bool shown;
        private static int wordsLanguage = -1;
        private static string wordLobby = "";
        private static string wordLobbyAsk = "";
        private static string wordForce = "";
        private static string wordForceAsk = "";
        private static string wordGoing = "";
        private static string wordStuck = "";

        private const string ReloadRoom = "Reload";
        private const string LevelRoom = "Main";
        private const float StuckAfter = 25f;
        private const float QuietFor = 1f;

        // Whether anyone asked for the lobby.
        internal static bool Asked { get; private set; }

        internal static void Attach()
        {
            Hub.Join("Lobby return", Frame, DrawButton, null);
        }

        // Asks for everyone to be taken to the lobby.
        internal static string Go()
        {
            if (!World.Host) return "Only the host can do this.";
            if (!World.Online) return "The lobby is only there in multiplayer.";
            var run = RunManager.instance;
            if (run == null) return "The game is not ready.";

            try
            {
                if (run.levelCurrent == run.levelLobbyMenu) return "Already in the lobby.";

                // Mid load no second change is sent; the change under way is turned towards the lobby instead.
                if (!run.restarting)
                {
                    if (!Leave(run)) return "The lobby could not be loaded. The log has the details.";
                    return "Back to the lobby.";
                }
                // Once restartingDone is set the change can no longer be turned, so the ask waits
                // and Watch leaves once the level stands.
                if (!run.restartingDone && Retarget(run)) return "Back to the lobby.";

                // Waiting makes Watch call Leave as soon as the level stands.
                Note(true);
                HostPlugin.Journal.LogInfo("[lobby] a level is loading; the return to the lobby runs once it stands");
                return "The lobby opens once this level has loaded.";
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[lobby] return: " + e.Message);
                return "The lobby could not be loaded. The log has the details.";
            }
        }

        private static void Note(bool wait)
        {
            // Repeat asks keep the time of the first one.
            if (!Asked) askedAt = Time.unscaledTime;
            Asked = true;
            waiting = wait;
        }

        // The save spot to resume at, by the level being left: 1 for the shop, 2 for the lobby level, else 0.
        private static int Spot(RunManager run, Level level)
        {
            if (level == null) return 0;
            if (SemiFunc.IsLevelShop(level)) return 1;
            if (level == run.levelLobby) return 2;
            return 0;
        }

        private static bool Leave(RunManager run)
        {
            bool arena = SemiFunc.RunIsArena();
            // Taken before ChangeLevel, which moves levelCurrent away from the level being left.
            int spot = Spot(run, run.levelCurrent);

            run.ChangeLevel(true, arena, RunManager.ChangeLevelType.LobbyMenu);
            // The game may refuse the change; then nothing more is done.
            if (!run.restarting)
            {
                HostPlugin.Journal.LogWarning("[lobby] the game did not start the change to the lobby");
                return false;
            }

            // Once the game has switched to the lobby, the save spot is carried on. An arena ends the run instead.
            if (!arena && run.levelCurrent == run.levelLobbyMenu) Resume(run, spot);

            Note(false);
            HostPlugin.Journal.LogInfo("[lobby] everyone goes to the lobby" +
                (arena ? " (the arena ends the run, as in the game)" : "; Start carries on at spot " + spot));
            return true;
        }

        // Mid load the change already under way is turned towards the lobby.
        private static bool Retarget(RunManager run)
        {
            if (run.levelCurrent == run.levelLobbyMenu) { Note(false); return true; }
            // An arena is not turned; Go then falls back to waiting for the level to stand.
            if (SemiFunc.IsLevelArena(run.levelCurrent)) return false;
            if (!Announce(run)) return false;

            Note(false);
            HostPlugin.Journal.LogInfo("[lobby] the level change under way now goes to the lobby");
            return true;
        }

        // Makes the lobby the current level and tells the other clients, without sending a second change.
        private static bool Announce(RunManager run)
        {
            if (run.levelCurrent == run.levelLobbyMenu) return true;

            var photon = run.runManagerPUN != null ? run.runManagerPUN.photonView : null;
            if (photon == null || photon.ViewID == 0) return false;

            // Read before levelCurrent is overwritten below.
            int spot = Spot(run, run.levelCurrent);
            run.levelCurrent = run.levelLobbyMenu;
            // OthersBuffered also reaches players who join later; the host has already set its own
            // level above.
            photon.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered,
                run.levelLobbyMenu.name, run.levelsCompleted, false);
            Resume(run, spot);
            return true;
        }

        // Keeps the load and save spot, and saves the file unless the previous level was a menu or the recording.
        private static void Resume(RunManager run, int spot)
        {
            run.loadLevel = spot;
            run.saveLevel = spot;
            SemiFunc.StatSetSaveLevel(spot);
            if (run.levelPrevious != run.levelMainMenu && run.levelPrevious != run.levelLobbyMenu && run.levelPrevious != run.levelRecording && StatsManager.instance != null)
                StatsManager.instance.SaveFileSave();
        }

        // Force: the push away from a stuck load, in the reload room or in a level. Every client follows.
        private static string Force()
        {
            // PhotonNetwork.LoadLevel with AutomaticallySyncScene is only followed by the other
            // clients when the master client calls it.
            if (!World.Host || !World.Online || !PhotonNetwork.IsMasterClient) return "Only the host can do this.";
            var run = RunManager.instance;
            if (run == null) return "The game is not ready.";

            // Mid handoff the scene switch is still running, so here it only means wait.
            if (run.SceneHandoffActive && Here() != ReloadRoom) return "The game is still switching scenes. Try again in a moment.";

            try
            {
                if (Here() == ReloadRoom)
                {
                    // A room that is already moving on needs nothing more.
                    var reload = UnityEngine.Object.FindObjectOfType<ReloadScene>();
                    if (reload != null && reload.Restarting) return "Moving everyone on to the lobby.";

                    // The room is marked as moving on, then the level is loaded without waiting for every player.
                    if (reload != null) reload.Restarting = true;
                    // The level is not announced here; Watch leaves once the next level stands.
                    Note(true);

                    // Makes the other clients load the same scene.
                    PhotonNetwork.AutomaticallySyncScene = true;
                    PhotonNetwork.LoadLevel(LevelRoom);
                    HostPlugin.Journal.LogInfo("[lobby] force: the reload room moves on without waiting for every player");
                    return "Moving everyone on to the lobby.";
                }

                if (!Announce(run)) return "The lobby could not be loaded. The log has the details.";
                Note(false);

                // The run's waits are cleared and everyone loads through the reload room.
                run.waitToChangeScene = false;
                run.lobbyJoin = false;
                run.gameOver = false;
                run.restarting = true;
                run.restartingDone = true;
                // Run objects go before the reload room loads.
                if (NetworkManager.instance != null) NetworkManager.instance.DestroyRunObjects();
                PhotonNetwork.AutomaticallySyncScene = true;
                PhotonNetwork.LoadLevel(ReloadRoom);
                HostPlugin.Journal.LogInfo("[lobby] force: the stuck level is left; everyone loads the lobby");
                return "Moving everyone on to the lobby.";
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[lobby] force: " + e.Message);
                return "The lobby could not be loaded. The log has the details.";
            }
        }

        private static void Frame()
        {
            try { Watch(); }
            catch (Exception e)
            {
                // Nothing asked stays asked into a run where no one did.
                Asked = false;
                waiting = false;
                HostPlugin.Journal.LogWarning("[lobby] watch: " + e.Message);
            }
            // Mouse errors are dropped so they do not reach the caller every frame.
            try { Mouse(); } catch { }
        }

        private static void Watch()
        {
            var run = RunManager.instance;

            bool loading = LoadingNow(run);
            float now = Time.unscaledTime;
            // The loading time runs on until nothing has been loading for a short quiet spell.
            if (loading)
            {
                if (loadingSince < 0f) loadingSince = now;
                quietSince = -1f;
            }
            else if (loadingSince >= 0f)
            {
                // A gap shorter than QuietFor keeps loadingSince, so a loading screen that drops
                // for half a second between scenes still counts towards the 25 seconds.
                if (quietSince < 0f) quietSince = now;
                else if (now - quietSince > QuietFor) { loadingSince = -1f; quietSince = -1f; }
            }
            // In the lobby menu the button stays only while an ask is open, so its status line can
            // still show.
            shown = loading && Opt.Run.LoadingLobby.Value && World.Host && World.Online &&
                    run != null && InRun(run) && (Asked || run.levelCurrent != run.levelLobbyMenu);

            if (!Asked) return;
            // Any lost condition clears the ask rather than carrying it on.
            if (run == null || !World.Host || !World.Online || !InRun(run)) { Asked = false; waiting = false; return; }

            // The level stands: its director is in the main state.
            bool finished = !run.restarting && GameDirector.instance != null &&
                            GameDirector.instance.currentState == GameDirector.gameState.Main;
            // Asked is kept until the lobby stands so the going line stays up.
            if (run.levelCurrent == run.levelLobbyMenu) { waiting = false; if (finished) Asked = false; return; }
            // An ask already made through Leave or Retarget only waits for the lobby to become
            // current.
            if (!waiting) return;

            if (finished)
            {
                // The level stands: take it now.
                waiting = false;
                // A refused Leave clears the ask so it is not retried every frame.
                if (!Leave(run)) { Asked = false; return; }
            }
            else if (run.restarting && !run.restartingDone && Retarget(run))
            {
                waiting = false;
            }
        }

        private static bool InRun(RunManager run)
        {
            var level = run.levelCurrent;
            return level != null && level != run.levelMainMenu && level != run.levelSplashScreen &&
                   level != run.levelTutorial && level != run.levelRecording;
        }

        // The active scene's name, read again only when the scene changes.
        private static string Here()
        {
            var scene = SceneManager.GetActiveScene();
            if ((int)scene.handle != sceneHandle)
            {
                sceneHandle = (int)scene.handle;
                // A null name is kept as empty.
                sceneName = scene.name ?? "";
            }
            return sceneName;
        }

        // Loading now: the reload room, or the game's loading screen is up.
        private static bool LoadingNow(RunManager run)
        {
            if (run == null) return false;
            if (Here() == ReloadRoom) return true;
            var loading = LoadingUI.instance;
            return loading != null && loading.gameObject.activeInHierarchy;
        }

        private static bool Stuck()
        {
            // Stuck after 25 seconds of loading counted from its first frame.
            if (loadingSince >= 0f && Time.unscaledTime - loadingSince >= StuckAfter) return true;
            // Or the game's own check finds the loading stuck.
            try { return NetworkManager.instance != null && NetworkManager.instance.StuckInLoading(); }
            catch { return false; }
        }

        // While the bar is shown the mouse is freed; afterwards it is hidden again unless the deck is open.
        private static void Mouse()
        {
            if (shown)
            {
                if (CursorManager.instance != null) CursorManager.instance.Unlock(0.2f);
                Cursor.visible = true;
                // Records that this code showed the cursor, so it only hides a cursor it showed.
                tookMouse = true;
                return;
            }
            if (tookMouse)
            {
                tookMouse = false;
                // An open deck keeps the cursor.
                if (!Deck.Shown) Cursor.visible = false;
            }
        }

        private static void Words()
        {
            // The start value of -1 forces the first build.
            if (wordsLanguage == Ui.Tr.Language) return;
            wordsLanguage = Ui.Tr.Language;
            wordLobby = Ui.Tr.T("Lobby").ToUpperInvariant();
            wordLobbyAsk = wordLobby + "?";
            wordForce = Ui.Tr.T("Force").ToUpperInvariant();
            wordForceAsk = wordForce + "?";
            wordGoing = Ui.Tr.T("Going to the lobby…");
            wordStuck = Ui.Tr.T("Loading is stuck. Force moves everyone on.");
        }

        private static bool armedForce;
        private static float armedUntil;
        private static bool tookMouse;

        private static void DrawButton()
        {
            if (!shown) return;
            var e = Event.current;
            if (e == null) return;
            // Matrix and color are restored in finally so other drawing is not left with the
            // identity matrix.
            var matrix = GUI.matrix;
            var color = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            try { Bar(e); }
            catch (Exception ex) { shown = false; HostPlugin.Journal.LogWarning("[lobby] button: " + ex.Message); }
            finally { GUI.matrix = matrix; GUI.color = color; }
        }

        private static void Bar(Event e)
        {
            Words();
            Ui.Ink.Prepare();
            // Scale against a 1080-pixel-high screen, kept within 0.7 to 2.5: 2160 gives 2.0, 720
            // gives 0.667 and is raised to 0.7.
            var dpi = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
            // Force is only offered once someone has asked for the lobby.
            bool stuck = Asked && Stuck();
            float now = Time.unscaledTime;
            // An arm lasts 3 seconds and only counts for the mode it was made in, so a lobby arm
            // never fires Force if the load turns stuck in between.
            bool armed = now < armedUntil && armedForce == stuck;
            string word = stuck ? (armed ? wordForceAsk : wordForce) : (armed ? wordLobbyAsk : wordLobby);
            float font = Mathf.Round(18f * dpi);
            // Sized for the longer of the two question labels so the button keeps its width as the
            // label changes.
            float width = Mathf.Max(Ui.Ink.Measure(wordForceAsk, font, true).x, Ui.Ink.Measure(wordLobbyAsk, font, true).x) + 44f * dpi;
            float h = Mathf.Round(40f * dpi);
            var rect = new Rect(Mathf.Round(Screen.width - 28f * dpi - width), Mathf.Round(26f * dpi), Mathf.Round(width), h);

            bool over = rect.Contains(e.mousePosition);
            if (e.type == EventType.MouseDown && e.button == 0 && over)
            {
                // The first click arms and the second within 3 seconds acts; resetting armedUntil
                // makes a third click arm again.
                if (!armed) { armedUntil = now + 3f; armedForce = stuck; }
                else { armedUntil = 0f; said = Ui.Tr.T(stuck ? Force() : Go()); saidUntil = now + 5f; }
                // Used so the click does not also reach the game beneath.
                e.Use();
                return;
            }
            // Drawing happens only on Repaint; layout and other events stop here.
            if (e.type != EventType.Repaint) return;

            // Red when stuck, amber while armed.
            var fill = stuck ? new Color(0.55f, 0.12f, 0.12f, 0.82f) : new Color(0.08f, 0.09f, 0.12f, 0.78f);
            if (armed) fill = stuck ? new Color(0.78f, 0.16f, 0.14f, 0.9f) : new Color(0.62f, 0.4f, 0.08f, 0.88f);
            if (over) fill = Color.Lerp(fill, Color.white, 0.12f);
            float radius = h * 0.5f;
            Ui.Draw.Fill(new Rect(rect.x, rect.y + 2f * dpi, rect.width, rect.height), new Color(0f, 0f, 0f, 0.35f), radius);
            Ui.Draw.Fill(rect, fill, radius);
            Ui.Draw.Line(rect, new Color(1f, 1f, 1f, over ? 0.6f : 0.35f), Mathf.Max(1f, dpi), radius);

            var label = stuck ? new Color(1f, 0.86f, 0.84f, 1f) : armed ? Ui.Kit.Amber : Ui.Kit.Body;
            Ui.Ink.Put(rect, word, font, label, true, TextAnchor.MiddleCenter, false);

            // A reply shows for 5 seconds, then the stuck hint, then the going line.
            string line = now < saidUntil ? said : stuck ? wordStuck : Asked ? wordGoing : "";
            if (line.Length == 0) return;
            float lineFont = Mathf.Round(13f * dpi);
            var size = Ui.Ink.Measure(line, lineFont, false);
            var at = new Rect(rect.xMax - size.x - 4f, rect.yMax + 6f * dpi, size.x + 4f, lineFont + 6f * dpi);
            Ui.Ink.Put(new Rect(at.x + 1f, at.y + 1f, at.width, at.height), line, lineFont, new Color(0f, 0f, 0f, 0.7f), false, TextAnchor.MiddleRight, false);
            Ui.Ink.Put(at, line, lineFont, stuck ? Ui.Kit.Bad : Ui.Kit.Soft, false, TextAnchor.MiddleRight, false);
        }
    }
}
