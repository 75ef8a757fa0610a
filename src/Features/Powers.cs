using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Pilot;

namespace AllInOneHost.Features
{
    /// <summary>
    /// Your own body's powers, all switched by the host: fly, ghost through walls,
    /// one-shot what you hit, never stay down from a knockdown, never be chased,
    /// keep the grab beam from overcharging, or never run out of energy.
    ///
    /// Flight holds the gravity pull at zero for each movement step and steers the
    /// body directly. The pull is parked rather than dropped and is put back after
    /// the step.
    /// </summary>
    internal static class Powers
    {
        internal static bool Flying { get; private set; }
        internal static bool Ghosting { get; private set; }
        internal static bool Tireless, Lethal;
        internal static bool Hidden { get; private set; }
        internal static bool CalmBeam;

        internal static readonly HashSet<string> Steady = new HashSet<string>();
        internal static readonly HashSet<string> Unseen = new HashSet<string>();
        private static readonly HashSet<Collider> Muted = new HashSet<Collider>();
        private static readonly Dictionary<string, int> HealthSeen = new Dictionary<string, int>();

        private static bool _energyOurs;
        private static bool _gravityParked;
        private static float _gravityKeep;
        private static float _guardAt;
        private static float _beamNoteAt;
        private static float _lieSince;
        private static float _stillFor;
        private static Vector3 _lastSpot;
        private static float _carryNoteAt = -100f;
        private static float _guestNoteAt = -100f;
        private static float _lieNoteAt = -100f;
        private static float _fallNoteAt = -100f;
        private static float _downSince = -1f;
        private static float _askedUpAt = -1f;
        private static float _whyNoteAt = -100f;
        private static readonly Dictionary<string, float> KnockNoteAt = new Dictionary<string, float>();

        /// <summary>
        /// Hook the per-frame movement step itself, so the pull is held at zero
        /// exactly for the step that reads it.
        /// </summary>
        internal static void Attach()
        {
            Hooks.For("Fly", () => Flying);
            Hooks.On(typeof(PlayerController), "FixedUpdate", typeof(Powers), nameof(BeforeStep), nameof(AfterStep));

            Hooks.For("One-Shot Enemies", () => Lethal);
            Hooks.On(typeof(EnemyHealth), "Hurt", typeof(Powers), nameof(Overkill));

            Hooks.For("No Overcharge", () => CalmBeam);
            Hooks.On(typeof(SemiFunc), "EnemyOvercharge", typeof(Powers), nameof(BeamGate));

            // No Knockdown is active while the host keeps anyone standing or your
            // own switch is on.
            Hooks.For("No Knockdown", () => Steady.Count > 0 || Opt.Me.StandBackUp.Value);
            Hooks.On(typeof(PlayerTumble), "TumbleSet", typeof(Powers), nameof(KnockGate));
            Hooks.On(typeof(PlayerTumble), "TumbleSetRPC", typeof(Powers), null, nameof(KnockedHere));

            // The game's own "disable tumbling" flag is lifted around a stand-up
            // request and put back afterwards.
            Hooks.On(typeof(PlayerTumble), "TumbleRequest", typeof(Powers), nameof(LiftNoTumble), nameof(LowerNoTumble));

            Hub.Join("Powers", Frame, null, Pressed);
        }

        /// <summary>Switches flying; turning it off gives the body its gravity back.</summary>
        internal static void SetFlying(bool on)
        {
            Flying = on;
            if (on) return;

            if (Ghosting) SetGhosting(false);
            var player = PlayerController.instance;
            try
            {
                if (player != null && player.rb != null) player.rb.useGravity = true;
                // Only put the gravity back when nothing has set it since.
                if (player != null && _gravityParked && player.CustomGravity == 0f) player.CustomGravity = _gravityKeep;
            }
            catch (System.Exception error) { HostPlugin.Journal.LogWarning("[powers] fly off: " + error.Message); }
            // This is cleared even if the restore above threw, so no later step restores an
            // outdated value.
            _gravityParked = false;
        }

        /// <summary>Turns your own solid colliders off so you pass through walls; switching it on also turns on flying.</summary>
        internal static void SetGhosting(bool on)
        {
            Ghosting = on;
            if (on) Flying = true;

            var player = PlayerController.instance;
            try
            {
                if (on && player != null)
                {
                    var shells = player.GetComponentsInChildren<Collider>(true);
                    for (int i = 0; i < shells.Length; i++)
                    {
                        var shell = shells[i];
                        // Triggers and colliders that were already off are skipped, so switching
                        // ghosting off never enables something that was off before.
                        if (shell == null || shell.isTrigger || !shell.enabled) continue;
                        shell.enabled = false;
                        Muted.Add(shell);
                    }
                }
                else
                {
                    // This restore also runs when there is no player, so colliders recorded
                    // earlier are still turned back on.
                    foreach (var shell in Muted) if (shell != null) shell.enabled = true;
                    Muted.Clear();
                }
            }
            catch (System.Exception error) { HostPlugin.Journal.LogWarning("[powers] noclip: " + error.Message); }
        }

        /// <summary>
        /// Turns the game's own "no aggro" switch on or off for the host.
        /// </summary>
        internal static bool SetHidden(bool on)
        {
            try
            {
                var me = World.Me;
                var punMan = PunManager.instance;
                string id = World.Id(me);
                if (me == null || punMan == null || string.IsNullOrEmpty(id)) return false;

                if (World.Online)
                {
                    var view = punMan.GetComponent<PhotonView>();
                    if (view == null) return false;
                    // Online, the request goes to the master client. Offline, the same routine is
                    // called directly with a default message info.
                    view.RPC("TesterNoAggroCommandRPC", RpcTarget.MasterClient, id, on);
                }
                else punMan.TesterNoAggroCommandRPC(id, on, default);

                // This is set only after the request was sent or applied, so a failed attempt
                // leaves the old state.
                Hidden = on;
                HostPlugin.Journal.LogInfo("[powers] No Aggro Enemies " + (on ? "on" : "off") + " for the host" + (World.Online ? "" : " (single player)"));
                return true;
            }
            catch (System.Exception error)
            {
                HostPlugin.Journal.LogWarning("[powers] No Aggro Enemies: " + error.Message);
                return false;
            }
        }

        // Your own switches; a guest asks the host for them.
        internal static bool MySteady
        {
            // The host reads its own id from the shared set. A guest reads its own option or the
            // right the host granted it.
            get => !World.Guest ? In(Steady, World.Me) : Opt.Me.StandBackUp.Value || Rights.ISteady;
            set
            {
                if (World.Guest)
                {
                    Opt.Me.StandBackUp.Value = value;
                    Asks.SteadyFlipped(value);
                }
                else
                {
                    string id = World.Id(World.Me);
                    // With no id nothing changes, and the no-tumble flag below is left as it is
                    // too.
                    if (Blank(id)) return;
                    if (value) Steady.Add(id); else Steady.Remove(id);
                    Link.Dirty();
                }

                // The game's own no-tumble flag is cleared along with it.
                var pc = PlayerController.instance;
                if (pc != null && pc.DebugNoTumble) pc.DebugNoTumble = false;
            }
        }

        internal static bool MyUnseen
        {
            get => !World.Guest ? Hidden : Rights.IUnseen;
            set { if (World.Guest) Asks.Send(Deed.Unseen, "", value ? 1 : 0); else SetHidden(value); }
        }

        private static bool Blank(string text) => text == null || text.Length == 0;
        private static bool In(HashSet<string> set, PlayerAvatar who)
        {
            string id = World.Id(who);
            return !string.IsNullOrEmpty(id) && set.Contains(id);
        }

        /// <summary>
        /// Only the host ever reports hidden players.
        /// </summary>
        internal static bool AnyUnseen() => World.Host && (Unseen.Count > 0 || Hidden);

        /// <summary>True when an enemy hunting for this player must pass over them.</summary>
        internal static bool IsUnseen(PlayerAvatar who)
        {
            if (who == null) return false;
            try
            {
                // The host's own hiding covers only its own avatar; everyone else needs an id in
                // the set.
                if (Hidden && World.Mine(who)) return true;
                return Unseen.Count > 0 && In(Unseen, who);
            }
            catch (System.Exception) { return false; }
        }

        // ---------------------------------------------------------------- flight ---

        /// <summary>
        /// Holds the gravity pull at zero for the step that is about to run. Only
        /// the character you are playing is touched.
        /// </summary>
        private static void BeforeStep(PlayerController __instance)
        {
            try
            {
                // Only the controller you are playing is touched; any other player's step runs
                // with its own gravity.
                if (!Flying || __instance == null || __instance != PlayerController.instance) return;
                Park(__instance);
            }
            catch { }
        }

        /// <summary>Remembers the current pull and sets it to zero.</summary>
        private static void Park(PlayerController pc)
        {
            float now = pc.CustomGravity;
            // A pull already at zero is left alone, so the kept value is never overwritten with
            // zero and nothing is marked as parked.
            if (now == 0f) return;
            _gravityKeep = now;
            _gravityParked = true;
            pc.CustomGravity = 0f;
        }

        private static void AfterStep(PlayerController __instance)
        {
            try
            {
                if (__instance == null || __instance != PlayerController.instance) return;

                // This runs even when flight has just been switched off, so a pull parked before
                // the step is always given back after it. The flag is cleared first so a later
                // failure cannot restore the same value twice.
                if (_gravityParked)
                {
                    _gravityParked = false;
                    // If the step itself set a non-zero pull, that value wins over the kept one.
                    if (__instance.CustomGravity == 0f) __instance.CustomGravity = _gravityKeep;
                }

                var rb = __instance.rb;
                if (!Flying || rb == null) return;

                // If the main collider turns up enabled again while ghosting, it is switched off
                // again and recorded, so switching ghosting off turns it back on.
                if (Ghosting && __instance.col != null && __instance.col.enabled)
                {
                    __instance.col.enabled = false;
                    Muted.Add(__instance.col);
                }
                rb.useGravity = false;

                // While the deck is shown the body hangs still instead of drifting on its last
                // velocity.
                if (Deck.Shown) { rb.linearVelocity = Vector3.zero; return; }

                var cam = Camera.main;
                if (cam == null) return;

                var heading = Heading(cam.transform);
                // Sprint multiplies the set speed, so a fly speed of 10 becomes 24.
                float speed = Opt.Me.FlySpeed.Value * (SemiFunc.InputHold(InputKey.Sprint) ? 2.4f : 1f);
                // The heading is normalized so diagonal or combined input flies no faster than a
                // single key. A squared length under 0.01 (length under 0.1) counts as no input
                // and stops the body.
                rb.linearVelocity = heading.sqrMagnitude > 0.01f ? heading.normalized * speed : Vector3.zero;
            }
            catch { }
        }

        private static Vector3 Heading(Transform view)
        {
            var wish = view.forward * SemiFunc.InputMovementY() + view.right * SemiFunc.InputMovementX();
            if (SemiFunc.InputHold(InputKey.Jump)) wish += Vector3.up;
            if (SemiFunc.InputHold(InputKey.Crouch) || Deck.IsDown(KeyCode.C)) wish += Vector3.down;
            return wish;
        }

        // ------------------------------------------------------------- combat ---

        private static void Overkill(ref int _damage)
        {
            // The damage is replaced only on the host.
            if (Lethal && World.Host) _damage = 99999;
        }

        /// <summary>
        /// Skips the game's enemy overcharge routine while No Overcharge is on.
        /// </summary>
        private static bool BeamGate()
        {
            // Returning false skips the game's routine. Returning true lets it run.
            if (!CalmBeam) return true;
            if (Time.unscaledTime - _beamNoteAt > 10f)
            {
                _beamNoteAt = Time.unscaledTime;
                HostPlugin.Journal.LogInfo("[powers] No Overcharge kept your grab beam calm on an enemy");
            }
            return false;
        }

        // ---------------------------------------------------------- knockdown ---

        private static bool KnockGate(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            // On a guest, or with no tumble component, the game decides alone.
            if (__instance == null || !World.Host) return true;
            try
            {
                // A request to tumble is a fall and is checked by MayFall; anything else is a
                // stand-up and is checked by MayRise.
                return _isTumbling ? MayFall(__instance, _playerInput) : MayRise(__instance, _playerInput);
            }
            catch (System.Exception) { return true; }
        }

        /// <summary>
        /// An automatic stand-up right after a body was lifted onto a back is held
        /// back. Any other rising passes untouched.
        /// </summary>
        private static bool MayRise(PlayerTumble tumble, bool ownKey)
        {
            // A stand-up by your own key is always allowed.
            if (ownKey || !CarryOnBack.JustLifted(tumble)) return true;
            CarryNote(World.Name(tumble.playerAvatar) + " was just lifted onto a back; an automatic stand-up was held back");
            return false;
        }

        /// <summary>
        /// Carrying and riding always pass. A rider's bump and a piloted cart's
        /// bumps never knock a body down; a seated body is left to the game. For a
        /// player the host keeps standing, only their own tumble key lets them fall.
        /// </summary>
        private static bool MayFall(PlayerTumble tumble, bool ownKey)
        {
            // Carrying and riding are checked before any id check, so they pass even for players
            // without an id.
            if (CarryOnBack.Knocking || CarryOnBack.IsRiding(tumble)) return true;
            var who = tumble.playerAvatar;
            if (who == null) return true;
            if (!ownKey && CarryOnBack.JustLoaded(who))
            {
                CarryNote(World.Name(who) + " just got a rider; the rider's bump did not knock them down");
                return false;
            }
            string id = World.Id(who);
            if (Blank(id)) return true;
            if (!ownKey && Ghost.Carrying(who))
            {
                CarryNote(World.Name(who) + " stands in a cart that Ghost Pilot drives; its bumps do not knock them down");
                return false;
            }
            // A seated body is left to the game before the kept-standing set is consulted.
            if (!ownKey && World.Seated(who)) return true;

            if (!Steady.Contains(id)) return true;
            KnockNote(id, World.Name(who), !ownKey);
            // For a kept-standing player, only their own key lets the fall through.
            return ownKey;
        }

        /// <summary>
        /// On a guest with No Knockdown on, a knockdown of their own body that was
        /// not started by their own key is answered by standing back up.
        /// </summary>
        private static void KnockedHere(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            try
            {
                // This path serves guests only; the host is handled by the prefix gate.
                if (!_isTumbling || __instance == null || World.Host) return;
                var who = __instance.playerAvatar;
                if (who == null || !World.Mine(who)) return;

                if (!Opt.Me.StandBackUp.Value)
                {
                    if (!_playerInput && Time.unscaledTime - _guestNoteAt > 10f)
                    {
                        _guestNoteAt = Time.unscaledTime;
                        HostPlugin.Journal.LogInfo("[powers] you were knocked down as a guest while your No Knockdown was off");
                    }
                    return;
                }

                // Own key, riding or sitting keep the knockdown.
                if (_playerInput || __instance.isPlayerInputTriggered || CarryOnBack.IsRiding(__instance) || World.Seated(who)) return;
                // Without an id, the note throttle uses a shared key.
                KnockNote(World.Id(who) ?? "self", World.Name(who), true);
                StandUp(__instance, false);
            }
            catch { }
        }

        /// <summary>
        /// Before a stand-up request of your own lying body, the game's no-tumble
        /// flag is lifted; it is put back afterwards.
        /// </summary>
        private static void LiftNoTumble(PlayerTumble __instance, bool _isTumbling, bool _playerInput, out bool __state)
        {
            // The state records whether the flag was lifted, so the postfix restores it only then.
            // Only stand-up requests not made by a key qualify.
            __state = !_isTumbling && !_playerInput && Lifted(__instance);
        }

        /// <summary>
        /// True when the no-tumble flag was on for your own tumbling body and has
        /// just been cleared.
        /// </summary>
        private static bool Lifted(PlayerTumble tumble)
        {
            try
            {
                var pc = PlayerController.instance;
                if (tumble == null || !tumble.isTumbling || pc == null || !pc.DebugNoTumble
                    || !World.Mine(tumble.playerAvatar)) return false;
                pc.DebugNoTumble = false;
                return true;
            }
            catch (System.Exception) { return false; }
        }

        private static void LowerNoTumble(bool __state)
        {
            var pc = PlayerController.instance;
            if (__state && pc != null) pc.DebugNoTumble = true;
        }

        /// <summary>
        /// Logs why a carried body was kept standing, at most once every three seconds.
        /// </summary>
        private static void CarryNote(string text)
        {
            // A single 3-second throttle is shared by every carry note, whoever it is about.
            if (Time.unscaledTime - _carryNoteAt <= 3f) return;
            _carryNoteAt = Time.unscaledTime;
            HostPlugin.Journal.LogInfo("[powers] " + text);
        }

        private static void KnockNote(string id, string name, bool stopped)
        {
            // Stopped and own-key notes are throttled separately, per player, to one every 2
            // seconds.
            string key = id + (stopped ? "#stopped" : "#own");
            if (KnockNoteAt.TryGetValue(key, out float at) && Time.unscaledTime - at < 2f) return;
            KnockNoteAt[key] = Time.unscaledTime;
            HostPlugin.Journal.LogInfo("[powers] " + name + (stopped ? ": No Knockdown kept them standing" : ": fell by their own tumble key (allowed)"));
        }

        private static void StandUp(PlayerTumble tumble, bool host)
        {
            // The host sets the tumble state directly; a guest can only request it.
            if (host) tumble.TumbleSet(false, false, false);
            else tumble.TumbleRequest(false, false);
        }

        private static void Pressed(KeyCode key)
        {
            if (key == KeyCode.None) return;

            // These two belong to the body you are playing and work for a guest
            // too; the rest are host powers.
            if (key == Opt.Keys.Fly.Value) { bool rise = !Flying; SetFlying(rise); if (Ghosting != rise) SetGhosting(rise); return; }
            // Switching ghosting on also turns flying on.
            if (key == Opt.Keys.Noclip.Value) { SetGhosting(!Ghosting); return; }

            if (!World.Host) return;
            if (key == Opt.Keys.God.Value) Deeds.GodSelf = !Deeds.GodSelf;
            else if (key == Opt.Keys.OneShot.Value) Lethal = !Lethal;
        }

        // ----------------------------------------------------------- guard ---

        private static void Frame()
        {
            var pc = PlayerController.instance;
            if (pc != null)
            {
                // Host powers are switched off in somebody else's lobby.
                if (!World.Host && (Lethal || Hidden))
                {
                    Lethal = false; Hidden = false;
                    HostPlugin.Journal.LogInfo("[powers] One-Shot Enemies and your own No Aggro Enemies are host powers; switched off in this lobby");
                }

                // Endless energy is cleared only if this code switched it on, so a flag set
                // elsewhere is left alone.
                if (Tireless) { pc.DebugEnergy = true; _energyOurs = true; }
                else if (_energyOurs) { pc.DebugEnergy = false; _energyOurs = false; }

                try { StillDown(pc); } catch { }
                try { Unfall(pc); } catch { }
                try { WhyDown(pc); } catch { }
            }

            // The watch runs at most every 0.2 seconds, not every frame.
            if (World.Host && Time.unscaledTime >= _guardAt)
            {
                _guardAt = Time.unscaledTime + 0.2f;
                try { Shield(); } catch (System.Exception error) { HostPlugin.Journal.LogWarning("[powers] No Knockdown watch: " + error.Message); }
            }
        }

        /// <summary>
        /// While the game's no-tumble flag is on and your own body lies tumbling,
        /// not by your own key and not riding, it is stood up every 1.5 seconds.
        /// </summary>
        private static void StillDown(PlayerController pc)
        {
            var pa = World.Me;
            var tumble = pa != null ? pa.tumble : null;
            if (!(pc.DebugNoTumble && tumble != null && tumble.isTumbling && !tumble.isPlayerInputTriggered && !CarryOnBack.IsRiding(tumble)))
            {
                // Any break in lying down restarts the wait.
                _lieSince = 0f;
                return;
            }
            float now = Time.unscaledTime;
            // The first frame lying down only starts the clock. A stand-up follows after 1.5
            // seconds and repeats every 1.5 seconds while you stay down.
            if (_lieSince <= 0f) { _lieSince = now; return; }
            if (now - _lieSince < 1.5f) return;
            _lieSince = now;

            if (Time.unscaledTime - _lieNoteAt > 5f)
            {
                _lieNoteAt = Time.unscaledTime;
                HostPlugin.Journal.LogInfo("[powers] lying down while the game's no-tumble flag is on; standing you up");
            }
            StandUp(tumble, World.Host);
        }

        /// <summary>
        /// When your tumbling body has lain still for a second while the game still
        /// counts a fall of 8 m or more, the fall is reset so you can get up.
        /// </summary>
        private static void Unfall(PlayerController pc)
        {
            var pa = World.Me;
            var collision = pc.CollisionController;
            if (pa == null || collision == null || pa.tumble == null) { _stillFor = 0f; return; }

            var at = pa.tumble.transform.position;
            // The still timer resets while you are not tumbling, while the counted fall is under 8
            // m, or while you are dead.
            if (!pa.tumble.isTumbling || collision.fallDistance < 8f || World.Dead(pa))
            {
                _stillFor = 0f;
                _lastSpot = at;
                return;
            }

            float beat = Time.unscaledDeltaTime;
            float drifted = Vector3.Distance(at, _lastSpot);
            _lastSpot = at;

            // Only a body that is not moving counts as lying still.
            _stillFor = drifted < 2.5f * beat ? _stillFor + beat : 0f;
            if (_stillFor < 1f) return;

            // The distance is read before the reset so the log can report it.
            float passed = collision.fallDistance;
            collision.ResetFalling();
            _stillFor = 0f;
            if (Time.unscaledTime - _fallNoteAt > 5f)
            {
                _fallNoteAt = Time.unscaledTime;
                HostPlugin.Journal.LogInfo("[powers] the game still counted a " + passed.ToString("0") + " m fall while you lay still; reset so you can get up");
            }
        }

        /// <summary>
        /// Logs, read-only, which pieces of state keep your body down when it is
        /// still tumbling 1.5 seconds after you asked to get up.
        /// </summary>
        private static void WhyDown(PlayerController pc)
        {
            var pa = World.Me;
            var tumble = pa != null ? pa.tumble : null;
            if (tumble == null || !tumble.isTumbling) { _downSince = -1f; _askedUpAt = -1f; return; }

            float now = Time.unscaledTime;
            if (_downSince < 0f) { _downSince = now; return; }
            // The first 0.4 seconds down are ignored before an attempt to get up is watched for.
            if (now - _downSince < 0.4f) return;

            if (_askedUpAt < 0f)
            {
                // Pressing Left or Jump counts as asking to get up, but not while the deck is
                // shown.
                if (!Deck.Shown && (SemiFunc.InputDown(InputKey.Left) || SemiFunc.InputDown(InputKey.Jump))) _askedUpAt = now;
                return;
            }
            if (now - _askedUpAt < 1.5f) return;
            // Each request produces at most one report, and reports come at most every 8 seconds.
            _askedUpAt = -1f;
            if (now - _whyNoteAt < 8f) return;
            _whyNoteAt = now;

            int held = 0;
            try { if (tumble.physGrabObject != null && tumble.physGrabObject.playerGrabbing != null) held = tumble.physGrabObject.playerGrabbing.Count; } catch { }
            HostPlugin.Journal.LogInfo("[powers] still down 1.5 s after asking to get up. Own key started it: "
                + tumble.isPlayerInputTriggered + " | game hold: " + tumble.tumbleOverride + " (" + tumble.tumbleOverrideTimer.ToString("0.0")
                + " s) | stun: " + tumble.tumbleStunTimer.ToString("0.0") + " s | held by " + held
                + " | tumble key blocked " + pc.tumbleInputDisableTimer.ToString("0.0") + " s, input blocked " + pc.InputDisableTimer.ToString("0.0")
                + " s | no-tumble flag: " + pc.DebugNoTumble + " | wings: " + TumbleWings.Wears(pa) + " | host: " + World.Host
                + ". With all of these at zero, something outside the game's own rules keeps you down.");
        }

        /// <summary>
        /// For every living player the host keeps standing: near a cart, health
        /// they lost is healed back, and another player's knockdown is undone.
        /// </summary>
        private static void Shield()
        {
            // With nobody kept standing, the remembered health is dropped so stale readings cannot
            // trigger a heal later.
            if (Steady.Count == 0) { if (HealthSeen.Count > 0) HealthSeen.Clear(); return; }

            List<PhysGrabCart> carts = null;
            foreach (var player in World.Everyone())
            {
                if (World.Dead(player)) continue;
                string id = World.Id(player);
                if (Blank(id)) continue;
                if (!Steady.Contains(id)) { HealthSeen.Remove(id); continue; }
                // Carts are listed once per pass, and only when some kept-standing player is
                // found.
                if (carts == null) carts = Carts.All();

                // Near means within 3 m of any cart's position.
                bool nearCart = NearAny(carts, player.transform.position, 3f);

                int health = World.HealthOf(player);
                // Healing needs an earlier reading. A player's first pass only records health. For
                // example, seen 100 and now 70 heals 30. A player at zero health is not healed.
                if (nearCart && player.playerHealth != null && health > 0 && HealthSeen.TryGetValue(id, out int seen) && health < seen)
                {
                    player.playerHealth.HealOther(seen - health, false);
                    health = seen;
                }
                // Health is recorded even away from carts, so damage taken there is never healed
                // back later near a cart.
                HealthSeen[id] = health;

                // Your own body is never stood up here.
                if (!nearCart || World.Mine(player)) continue;
                var tumble = player.tumble;
                if (tumble == null || !tumble.isTumbling || CarryOnBack.IsRiding(tumble) || tumble.isPlayerInputTriggered || World.Seated(player)) continue;
                StandUp(tumble, true);
                KnockNote(id, World.Name(player), true);
            }
        }

        private static bool NearAny(List<PhysGrabCart> carts, Vector3 at, float reach)
        {
            // Squared distances are compared: a reach of 3 m becomes 9.
            float span = reach * reach;
            foreach (var cart in carts)
            {
                if (cart == null) continue;
                if ((cart.transform.position - at).sqrMagnitude < span) return true;
            }
            return false;
        }
    }
}
