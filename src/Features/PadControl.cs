/*
 * Lets a cube over each extraction point's button decide when the point goes, using Harmony hooks
 * on ExtractionPoint, CosmeticWorldObject and PhysGrabObject. On run levels each point gets a
 * PadBox; on each haul check the host spawns the cube, pins it in place with PadPin and uses its
 * health as a progress bar. New grabs are detected on the host and passed to PadBox.Pressed, which
 * asks Judge what the press means. HoldBack stops the point's own move from Active to Success
 * while the pad is holding. The host's options travel as a bit mask in a room property, so clients
 * can draw the same screen, and money missing from early sends is added to the next haul goal.
 */
using System;
using System.Collections.Generic;
using AllInOneHost.Game;
using AllInOneHost.Net;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace AllInOneHost.Features
{
    /// <summary>
    /// Keeps the extraction point from sending itself off: a cube sits over the pad, and grabbing it is what sends
    /// the point, sends it short or calls it off, depending on the host's settings. The host's settings are shared
    /// with the room so that clients show the same state on the pad's screen and tube.
    /// </summary>
    internal static class PadControl
    {
        // The cube's instantiation marker together with the point it stands over.
        internal const string BoxMark = "aio:padbox";

        /// <summary>
        /// Outcomes of Judge. Nothing ignores the press. Refuse also cancels a point that is still
        /// Active. CallOff cancels a point that is already leaving.
        /// </summary>
        internal enum Verdict { Nothing, Refuse, Send, SendShort, CallOff }

        /// <summary>
        /// Room property key for the host's bit mask. With the feature on plus early send and undo,
        /// the mask is 1|2|8 = 11.
        /// </summary>
        private const string FlagsKey = "aio:pad";
        private const int Live = 1, Early = 2, BossOnly = 4, Undo = 8;

        /// <summary>
        /// Presses in a leaving state count only after this many seconds since the cube last sent
        /// the point, so the grab that sent it cannot call it off at once.
        /// </summary>
        internal const float Grace = 1.25f;
        /// <summary>
        /// While Time.unscaledTime is below this, Holding is false and AddOwed adds nothing.
        /// </summary>
        internal static float LetGoUntil;
        internal static bool LettingGo => Time.unscaledTime < LetGoUntil;

        /// <summary>
        /// The room and mask last published. _told starts at -1, which Mine never returns (0 to
        /// 15), so the first Tell in a room always writes.
        /// </summary>
        private static Photon.Realtime.Room _toldRoom;
        private static int _told = -1;
        internal static bool On => Opt.Run.PadControl.Value;

        internal static void Attach()
        {
            Hooks.For("Extraction Control", () => On);
            Hooks.On(typeof(ExtractionPoint), "Start", typeof(PadControl), nameof(PointStarting), nameof(PointStarted));
            Hooks.On(typeof(ExtractionPoint), "HaulChecker", typeof(PadControl), null, nameof(HaulLooked));
            Hooks.On(typeof(ExtractionPoint), "StateSetRPC", typeof(PadControl), null, nameof(StateArrived));
            Hooks.On(typeof(ExtractionPoint), "HaulGoalSetRPC", typeof(PadControl), null, nameof(GoalArrived));
            // HoldBack returns bool as a prefix, so returning false skips StateSet altogether.
            Hooks.On(typeof(ExtractionPoint), "StateSet", typeof(PadControl), nameof(HoldBack));
            // AddOwed takes the goal by ref and can raise it before HaulGoalSet runs.
            Hooks.On(typeof(ExtractionPoint), "HaulGoalSet", typeof(PadControl), nameof(AddOwed));
            Hooks.On(typeof(CosmeticWorldObject), "Start", typeof(PadControl), null, nameof(BoxStarted));
            Hooks.On(typeof(CosmeticWorldObject), "HealthLogic", typeof(PadControl), nameof(NoMending), null);
            // The prefix stores the grabber count in __state and the postfix compares against it,
            // so only a grab that added a grabber counts as a press.
            Hooks.On(typeof(PhysGrabObject), "GrabStarted", typeof(PadControl), nameof(CountBefore), nameof(GrabbedAlone));
            Hooks.On(typeof(PhysGrabObject), "GrabStartedRPC", typeof(PadControl), nameof(CountBefore), nameof(GrabbedOnline));
            Opt.Run.PadControl.SettingChanged += (s, e) =>
            {
                HostPlugin.Journal.LogInfo("[pad] Extraction Control " + (On ? "on: the box comes back at the next haul check" : "off: the box goes, the game extracts by itself again"));
                Tell();
                // Turning the feature off retreats every pad: each tube is reset, each cube is
                // shown, and on the host each cube is destroyed.
                if (!On) foreach (PadBox p in new List<PadBox>(PadBox.All)) p.Retreat();
            };
            Opt.Run.PadEarly.SettingChanged += (s, e) => Tell();
            Opt.Run.PadHostOnly.SettingChanged += (s, e) => Tell();
            Opt.Run.PadPressCancel.SettingChanged += (s, e) => Tell();
        }

        private static int Mine()
        {
            // The mask is 0 when the feature is off or no point has a pad, so clients read the
            // host as not live.
            if (!On || PadBox.All.Count == 0) return 0;
            int flags = Live;
            if (Opt.Run.PadEarly.Value) flags |= Early;
            if (Opt.Run.PadHostOnly.Value) flags |= BossOnly;
            if (Opt.Run.PadPressCancel.Value) flags |= Undo;
            return flags;
        }

        internal static void Tell()
        {
            // Tell only writes inside a room, and only when the room or the mask has changed. The
            // cache is updated only after Wire.Put succeeds, so a failed write is tried again on
            // the next call.
            if (!PhotonNetwork.InRoom) return;
            int mine = Mine();
            if (_toldRoom == PhotonNetwork.CurrentRoom && _told == mine) return;
            if (!Wire.Put(FlagsKey, mine)) return;
            _toldRoom = PhotonNetwork.CurrentRoom;
            _told = mine;
        }

        private static int Boss()
        {
            // The host reads its own options directly. Clients read the host's published value,
            // and a missing or non-int value counts as 0, meaning every flag is off.
            if (World.Host) return Mine();
            return Wire.Get(Wire.Boss, FlagsKey) is int v ? v : 0;
        }
        internal static bool BossLive => (Boss() & Live) != 0;
        internal static bool BossEarly => (Boss() & Early) != 0;
        internal static bool BossOnlyPress => (Boss() & BossOnly) != 0;
        internal static bool BossUndo => (Boss() & Undo) != 0;

        /// <summary>
        /// What a press on the cube does in the given state of the point.
        /// </summary>
        internal static Verdict Judge(ExtractionPoint.State state, bool goalReached,
            bool byHost, float leavingFor, bool hostOnly, bool mayUndo, bool mayGoEarly)
        {
            // Success, Warning and Surplus mean the point is leaving; Active means it is waiting;
            // any other state ignores the press. Example: Success with leavingFor 0.5 gives
            // Nothing, and at 2 s with mayUndo true it gives CallOff. Active with the goal unmet
            // and mayGoEarly false gives Refuse. The host-only check comes before both branches.
            bool leaving = state == ExtractionPoint.State.Success
                        || state == ExtractionPoint.State.Warning
                        || state == ExtractionPoint.State.Surplus;
            bool waiting = state == ExtractionPoint.State.Active;
            if (!leaving && !waiting) return Verdict.Nothing;
            if (leaving && leavingFor < Grace) return Verdict.Nothing;
            if (hostOnly && !byHost) return Verdict.Refuse;

            if (leaving)
            {
                if (!mayUndo) return Verdict.Refuse;
                return Verdict.CallOff;
            }
            if (goalReached) return Verdict.Send;
            if (!mayGoEarly) return Verdict.Refuse;
            return Verdict.SendShort;
        }

        // Shortfall of early sends, added to the next haul goal set in the same round.
        private static RoundDirector _owedFor;
        private static int _owed;

        private static void OwedCheck()
        {
            if (_owedFor == RoundDirector.instance) return;
            _owedFor = RoundDirector.instance;
            _owed = 0;
        }

        internal static void Owe(int dollars)
        {
            OwedCheck();
            // Negative amounts are clamped to 0, so owing never lowers the sum.
            _owed += Mathf.Max(0, dollars);
        }

        private static int PayOwed()
        {
            OwedCheck();
            // PayOwed returns the sum and clears it, so each shortfall is paid into only one goal.
            int total = _owed;
            _owed = 0;
            return total;
        }

        // ---- the pad -------------------------------------------------------

        private static void PointStarting(ExtractionPoint __instance)
        {
            try
            {
                // Only run levels whose point has a shop station with a StaticGrabObject get a
                // pad.
                if (!World.RunLevel || __instance.shopStation == null) return;
                Transform station = __instance.shopStation;
                StaticGrabObject grab = station.GetComponentInChildren<StaticGrabObject>(true);
                if (grab == null) return;

                // The station is shrunk and moved before its button and its height are read, so
                // the cube is placed against the moved station.
                station.localScale = new Vector3(0.7f, 0.7f, 0.7f);
                station.localPosition = new Vector3(0.065f, 0f, 0.402f);
                __instance.gameObject.AddComponent<PadBox>().Mount(__instance, grab.transform.position, station.position.y);
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[pad] measuring the pad: " + e.Message);
            }
        }

        private static void PointStarted()
        {
            // Runs after Start has added the PadBox, so the mask can now count this pad as live.
            Tell();
        }

        private static void HaulLooked(ExtractionPoint __instance)
        {
            // Each haul check on a padded point runs PadBox.Looked, which does the pad's ongoing
            // work.
            PadBox pad = __instance.GetComponent<PadBox>();
            if (pad != null) pad.Looked();
        }

        private static void StateArrived(ExtractionPoint __instance, ExtractionPoint.State state, PhotonMessageInfo _info)
        {
            // A state RPC is acted on only when SemiFunc.MasterOnlyRPC accepts its sender.
            if (!SemiFunc.MasterOnlyRPC(_info)) return;
            PadBox pad = __instance.GetComponent<PadBox>();
            if (pad != null) pad.Turned(state);
        }

        private static void GoalArrived(ExtractionPoint __instance, PhotonMessageInfo _info)
        {
            // A goal arriving by RPC redraws the haul text only on padded points that are Active.
            if (!SemiFunc.MasterOnlyRPC(_info) || __instance.currentState != ExtractionPoint.State.Active) return;
            if (__instance.GetComponent<PadBox>() != null) __instance.SetHaulText();
        }

        private static bool HoldBack(ExtractionPoint __instance, ExtractionPoint.State newState)
        {
            // Only the move from Active to Success is blocked, and only while the point's pad is
            // Holding. Send clears Holding for its own call, and every other transition passes.
            if (newState != ExtractionPoint.State.Success || __instance.currentState != ExtractionPoint.State.Active) return true;
            PadBox box = __instance.GetComponent<PadBox>();
            return box == null || !box.Holding;
        }

        private static void AddOwed(ExtractionPoint __instance, ref int value)
        {
            // Only the host adds owed money, and never while letting go. Goals set through OwnGoal
            // are excluded, so a shortened or restored goal is not raised.
            if (!World.Host || LettingGo) return;
            PadBox box = __instance.GetComponent<PadBox>();
            // Example: owed 300 and a new goal of 2000 give 2300, and the owed sum goes back to 0.
            if (box != null && !box.SettingOwnGoal) value += PayOwed();
        }

        internal static bool IsOurBox(PhotonView view)
        {
            if (view == null) return false;
            object[] data = view.InstantiationData;
            // Matches the array MakeBox sends: three size values, the marker at index 3 and the
            // point's view id at index 4.
            return data != null && data.Length == 5 && data[3] as string == BoxMark;
        }

        private static void BoxStarted(CosmeticWorldObject __instance)
        {
            try { PadBox.Claim(__instance); }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pad] box start: " + e.Message); }
        }

        private static void NoMending(CosmeticWorldObject __instance)
        {
            // Pad cubes have healTimer zeroed before every HealthLogic call; other cosmetic
            // objects are left alone.
            if (PadBox.OwnerOf(__instance.physGrabObject) != null) __instance.healTimer = 0f;
        }

        /// <summary>
        /// A null grabber list counts as 0 grabbers.
        /// </summary>
        private static void CountBefore(PhysGrabObject __instance, out int __state)
            => __state = __instance.playerGrabbing != null ? __instance.playerGrabbing.Count : 0;

        private static void GrabbedAlone(PhysGrabObject __instance, int __state)
        {
            // Offline, presses come through GrabStarted; online, only the master handles
            // GrabStartedRPC. So a press is always judged on the host's machine.
            if (!SemiFunc.IsMultiplayer()) NewGrab(__instance, __state);
        }
        private static void GrabbedOnline(PhysGrabObject __instance, int __state)
        {
            if (SemiFunc.IsMasterClient()) NewGrab(__instance, __state);
        }
        private static void NewGrab(PhysGrabObject body, int before)
        {
            // A grab counts only if the grabber list grew, and the newest grabber, the last entry,
            // is the one pressing.
            if (body.playerGrabbing == null || body.playerGrabbing.Count <= before) return;
            PadBox box = PadBox.OwnerOf(body);
            PhysGrabber hand = body.playerGrabbing[^1];
            if (box != null && hand != null) box.Pressed(hand);
        }
    }

    /// <summary>
    /// One cube over the extraction button of one point, and the tube that says when the point may go.
    /// Grabbing the cube counts as pressing the button.
    /// </summary>
    internal sealed class PadBox : MonoBehaviour
    {
        private ExtractionPoint _ep;
        /// <summary>
        /// World position of the station's button; the cube is placed from its x and z.
        /// </summary>
        private Vector3 _knob;
        private float _floorY;
        private GameObject _box;
        private PhysGrabObject _body;
        private NotValuableObject _health;
        private PadScreen _screen;
        /// <summary>
        /// Null means the cube's visibility is unknown, so the next Reveal always applies.
        /// </summary>
        private bool? _visible;

        // Everything turned off to hide the cube, remembered, so that showing it again only turns back on what was lit.
        private readonly List<Renderer> _offRenderers = new List<Renderer>();
        private readonly List<Collider> _offColliders = new List<Collider>();
        private readonly List<Light> _offLights = new List<Light>();

        /// <summary>
        /// Every mounted pad; each one removes itself in OnDestroy.
        /// </summary>
        internal static readonly List<PadBox> All = new List<PadBox>();
        /// <summary>
        /// Offline cubes mapped to their pad until Claim picks them up.
        /// </summary>
        private static readonly Dictionary<GameObject, PadBox> AloneBoxes = new Dictionary<GameObject, PadBox>();

        /// <summary>
        /// Scale given to the cube, also sent in the instantiation data.
        /// </summary>
        private static readonly Vector3 BoxSize = new Vector3(1f, 1f, 0.15f);

        /// <summary>
        /// Scaled by BoxSize this becomes (0, 0, 0.06), so the cube sits 0.06 along its facing from
        /// the button, at floor height.
        /// </summary>
        private static readonly Vector3 BoxShift = new Vector3(0f, 0f, 0.4f);

        /// <summary>
        /// MakeBox runs at most once a second, until this time has passed.
        /// </summary>
        private float _nextBoxLook;
        /// <summary>
        /// Whether the tube last showed the ready word, so that going back to not ready rewrites
        /// the tube only once.
        /// </summary>
        private bool _readyOnTube;
        private string _readyWord;
        private string _activeWord;

        /// <summary>
        /// True only inside Send, which lets HoldBack pass that one StateSet.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Only the host holds points back, and only while the feature is on.
        /// </summary>
        internal bool Holding => !_sending && !PadControl.LettingGo && World.Host && PadControl.On;

        /// <summary>
        /// The goal as it was before an early send lowered it; null when no send is pending.
        /// </summary>
        private int? _wholeGoal;
        private float _sentAt;                                       // when the box last let this point go
        /// <summary>
        /// Example: goal 5000 with 5000 hauled is reached, and 4999 is not.
        /// </summary>
        private bool GoalReached => _ep.haulGoalFetched && _ep.haulGoal - _ep.haulCurrent <= 0;

        /// <summary>
        /// Seconds counted at the goal toward the automatic send.
        /// </summary>
        private float _atGoalFor;
        private bool _ownGoal;

        internal bool SettingOwnGoal => _ownGoal;

        /// <summary>
        /// The point's rotation turned 180 degrees about the up axis.
        /// </summary>
        private Quaternion BoxFacing => _ep.transform.rotation * Quaternion.AngleAxis(180f, Vector3.up);

        private Vector3 BoxSpot => new Vector3(_knob.x, _floorY, _knob.z) - BoxFacing * Vector3.Scale(BoxShift, BoxSize);

        private float Filled
        {
            get
            {
                // Example: 1500 of 6000 gives 0.25. A goal of 0 or less reads as full, and an
                // unfetched goal reads as empty.
                if (!_ep.haulGoalFetched) return 0f;
                if (_ep.haulGoal > 0) return Mathf.Clamp01((float)_ep.haulCurrent / _ep.haulGoal);
                return 1f;
            }
        }

        internal void Mount(ExtractionPoint ep, Vector3 knob, float floorY)
        {
            _ep = ep;
            _knob = knob;
            _floorY = floorY;
            All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);

        internal static PadBox OwnerOf(PhysGrabObject body)
        {
            if (body == null) return null;
            foreach (PadBox p in All) if (p._body == body) return p;
            return null;
        }

        private static PadBox ByPointView(object viewId)
        {
            if (viewId is not int v) return null;
            foreach (PadBox p in All)
                if (p._ep != null && p._ep.photonView != null && p._ep.photonView.ViewID == v) return p;
            return null;
        }

        // ---- the cube ------------------------------------------------------

        internal static void Claim(CosmeticWorldObject cube)
        {
            PadBox owner;
            // Offline cubes are found through AloneBoxes; networked ones are matched by marker and
            // by the point's view id.
            if (AloneBoxes.TryGetValue(cube.gameObject, out owner)) AloneBoxes.Remove(cube.gameObject);
            else
            {
                PhotonView view = cube.GetComponent<PhotonView>();
                if (!PadControl.IsOurBox(view)) return;
                owner = ByPointView(view.InstantiationData[4]);
            }

            // A marked cube is withdrawn from the round's cosmetic list and marked discovered even
            // if no pad claims it.
            RoundDirector.instance.cosmeticWorldObjects.Remove(cube);
            cube.tutorialActive = false;
            ValuableDiscoverCustom custom = cube.GetComponent<ValuableDiscoverCustom>();
            if (custom != null)
            {
                custom.discovered = true;
                if (custom.customMap != null) custom.customMap.Clear();
            }
            if (owner != null) owner.Take(cube);
        }

        private void Take(CosmeticWorldObject cube)
        {
            _body = cube.physGrabObject;
            _health = cube.notValuableObject;
            _box = cube.gameObject;
            _screen = PadScreen.On(_box);
            _visible = null;
            // _visible was reset just before, so this Reveal always runs and clears the hidden
            // lists.
            Reveal(true);
            // Only the host pins the cube; clients follow its networked position.
            if (World.Host) _box.AddComponent<PadPin>().Hold(_body, BoxSpot, BoxFacing);
        }

        private static bool Over(ExtractionPoint.State s)
            => s is ExtractionPoint.State.Extracting or ExtractionPoint.State.Complete or ExtractionPoint.State.TaxReturn;

        private static bool Leaving(ExtractionPoint.State s) =>
            s is ExtractionPoint.State.Success or ExtractionPoint.State.Warning or ExtractionPoint.State.Surplus;

        internal void Looked()
        {
            // Points that are Extracting, Complete or in TaxReturn are no longer handled.
            if (Over(_ep.currentState)) return;

            bool host = World.Host;
            // Settling means a state change is under way, either running or queued.
            bool settling = _ep.settingState || _ep.stateSetTo != ExtractionPoint.State.None;
            // The host restores a goal lowered by an early send that never left, before anything
            // else reads the goal.
            if (host && !settling) PutGoalBack();

            // Clients retreat when the host's mask says not live; anyone retreats when their own
            // option is off.
            if (!PadControl.BossLive || !PadControl.On)
            {
                Retreat();
                return;
            }
            Reveal(true);

            // While a state change is under way, the tube is left on its not-ready text.
            if (settling)
            {
                Paint();
                Tube(false);
                return;
            }

            bool reached = GoalReached;
            Tube(reached);
            Paint();

            if (!host) return;
            MakeBox();
            // The host may press when host-only is off, when its own avatar is down, or when
            // playing alone.
            bool press = !Opt.Run.PadHostOnly.Value || BossDown() || !SemiFunc.IsMultiplayer();
            // Example: early send off and 1500 of 6000 hauled fills the bar to 0.25; if pressing
            // is not allowed, the bar shows empty.
            Progress(press ? (Opt.Run.PadEarly.Value ? 1f : Filled) : 0f);
            AutoSend(reached);
        }

        internal void Turned(ExtractionPoint.State state)
        {
            // On the host, a cancelled point is reported to Pads.Cancelled.
            if (state == ExtractionPoint.State.Cancel && World.Host) Pads.Cancelled(_ep);
            if (!Over(state)) return;

            Reveal(false);
            Tube(false);

            if (!World.Host) return;
            // When extraction starts, money missing from an early send becomes owed; when it
            // completes, the cube is destroyed.
            if (state == ExtractionPoint.State.Extracting) SettleShort();
            if (state == ExtractionPoint.State.Complete) DropBox();
        }
        internal void Pressed(PhysGrabber hand)
        {
            if (!PadControl.On) return;
            bool boss = BossDown();
            // Only the host runs this, so a local grabber is the host. Host-only is passed as
            // false while the host's avatar is down, so anyone may then press.
            var verdict = PadControl.Judge(_ep.currentState, GoalReached, hand.isLocal, Time.time - _sentAt,
                Opt.Run.PadHostOnly.Value && !boss, Opt.Run.PadPressCancel.Value, Opt.Run.PadEarly.Value);
            HostPlugin.Journal.LogDebug($"[pad] press while {_ep.currentState}: {verdict}");
            switch (verdict)
            {
                case PadControl.Verdict.Send:      Send(); break;
                case PadControl.Verdict.SendShort: SendShort(); break;
                case PadControl.Verdict.CallOff:
                    _atGoalFor = 0f;
                    _ep.StateSet(ExtractionPoint.State.Cancel);
                    break;
                case PadControl.Verdict.Refuse:
                    // A refused press on a waiting point cancels it; a refused press on a leaving
                    // point does nothing.
                    if (_ep.currentState == ExtractionPoint.State.Active)
                        _ep.StateSet(ExtractionPoint.State.Cancel);
                    break;
                default: return;
            }
        }

        private void Send()
        {
            _atGoalFor = 0f;
            _sentAt = Time.time;
            // The finally clears _sending even if StateSet throws, so HoldBack does not stay open.
            _sending = true;
            try { _ep.StateSet(ExtractionPoint.State.Success); }
            finally { _sending = false; }
        }

        internal bool PressForHost()
        {
            // Lets other code send a point as if the cube were pressed, on the host and only while
            // the point is Active.
            if (!World.Host || _ep == null || _ep.currentState != ExtractionPoint.State.Active) return false;
            Send();
            return true;
        }

        private void SendShort()
        {
            // When Pads.FillToGoal returns a negative value, the goal is lowered to the amount
            // hauled. Example: goal 6000 and 4000 hauled give a goal of 4000, with 6000 remembered
            // once.
            if (Pads.FillToGoal(_ep) < 0)
            {
                if (_wholeGoal == null) _wholeGoal = _ep.haulGoal;
                OwnGoal(_ep.haulCurrent);
            }
            Send();
        }

        private void AutoSend(bool reached)
        {
            int seconds = Opt.Run.PadAutoAfter.Value;
            // A setting of 0 or less turns the automatic send off, and leaving the goal resets the
            // count.
            if (!reached || seconds <= 0) { _atGoalFor = 0f; return; }
            _atGoalFor += Time.deltaTime;
            if (_atGoalFor >= seconds) Send();
        }

        private void OwnGoal(int goal)
        {
            // _ownGoal makes AddOwed skip this goal, and the finally clears it even if HaulGoalSet
            // throws.
            _ownGoal = true;
            try { _ep.HaulGoalSet(goal); }
            finally { _ownGoal = false; }
        }

        private void PutGoalBack()
        {
            if (_wholeGoal == null) return;
            int whole = _wholeGoal.Value;
            // Cleared before OwnGoal, so the goal is restored only once.
            _wholeGoal = null;
            OwnGoal(whole);
        }

        private void SettleShort()
        {
            if (_wholeGoal == null) return;
            int whole = _wholeGoal.Value;
            _wholeGoal = null;
            // Example: remembered 6000 against a goal of 4000 owes 2000 to the next goal set this
            // round.
            if (whole > _ep.haulGoal) PadControl.Owe(whole - _ep.haulGoal);
        }

        // ---- who may press -------------------------------------------------

        private static bool BossDown()
        {
            // Offline there is no host to be down. The local avatar counts as down when it is
            // missing or disabled; on the host that avatar is the host's.
            if (!SemiFunc.IsMultiplayer()) return false;
            PlayerAvatar a = PlayerAvatar.instance;
            return a == null || a.isDisabled;
        }

        private static bool ICanPress()
        {
            // Used to draw the client's screen. With host-only on, the client may press only while
            // the master client's avatar is disabled; if no master avatar is found, pressing is
            // allowed.
            if (World.Host || !PadControl.BossOnlyPress) return true;
            foreach (PlayerAvatar p in World.Everyone())
            {
                Player n = World.NetOf(p);
                if (n != null && n.IsMasterClient) return p.isDisabled;
            }
            return true;
        }

        // ---- the screen and the tube ---------------------------------------

        private void Tube(bool ready)
        {
            if (ready)
            {
                _readyOnTube = true;
                // The localized word is cached on first use, with a fallback when it is empty.
                _readyWord ??= string.IsNullOrEmpty(_ep.cachedLocalizedExtractionReady) ? "READY" : _ep.cachedLocalizedExtractionReady;
                TubeText(_readyWord, new Color(1f, 0.5f, 0f), true);
            }
            else if (_readyOnTube)
            {
                _readyOnTube = false;
                _activeWord ??= string.IsNullOrEmpty(_ep.cachedLocalizedExtractionActive) ? "ACTIVE" : _ep.cachedLocalizedExtractionActive;
                TubeText(_activeWord, Color.green, false);
            }
        }

        private void TubeText(string text, Color tint, bool withSound)
        {
            // Same text means nothing is changed, so the sound plays once per change.
            if (_ep.tubeScreenTextString == text) return;
            if (withSound) _ep.soundActivate2.Play(_ep.transform.position);
            _ep.tubeScreenTextString = text;
            _ep.tubeScreenChangeTimer = 0.2f;
            _ep.tubeScreenText.isRightToLeftText = false;
            _ep.tubeScreenText.color = Color.white;
            _ep.tubeScreenLight.color = Color.white;
            _ep.tubeScreenTextColor = tint;
        }

        private void Paint()
        {
            if (_screen == null) return;
            try
            {
                bool away = Leaving(_ep.currentState);
                bool settling = _ep.settingState || _ep.stateSetTo != ExtractionPoint.State.None;
                bool press = World.Host
                    ? !Opt.Run.PadHostOnly.Value || BossDown() || !SemiFunc.IsMultiplayer()
                    : ICanPress();
                bool early = World.Host ? Opt.Run.PadEarly.Value : PadControl.BossEarly;
                // The screen reads ready while leaving, or when no change is under way, pressing
                // is allowed, and the goal is met or early sends are on.
                bool ready = away || (!settling && press && (GoalReached || early));
                string money = "$" + SemiFunc.DollarGetString(Mathf.Max(0, _ep.haulCurrent));
                string goal = _ep.haulGoalFetched ? "goal $" + SemiFunc.DollarGetString(Mathf.Max(0, _ep.haulGoal)) : "";
                // Errors while drawing the screen are swallowed so they cannot stop Looked.
                _screen.Show(ready, away ? "Extracting" : ready ? "Ready" : "Not ready", money, goal);
            }
            catch { }
        }

        private void Progress(float part)
        {
            if (_health == null) return;
            // With the bar off, the cube shows full health.
            float frac = Opt.Run.PadBar.Value ? part : 1f;                          // off: the cube reads as it always did
            // Example: healthMax 100 and part 0.25 give 25. A part of 0 still gives 1, so health
            // never reaches 0.
            int hp = Mathf.Max(1, Mathf.RoundToInt(frac * _health.healthMax));
            if (_health.healthCurrent != hp) _health.healthCurrent = hp;
        }

        // The rare cosmetic prefab when there is one, else the first common one.
        private static PrefabRef BoxPrefab()
        {
            ValuableDirector director = ValuableDirector.instance;
            if (!director || director.cosmeticWorldObjectSetups == null) return null;
            PrefabRef common = null;
            foreach (ValuableDirector.CosmeticWorldObjectSetup setup in director.cosmeticWorldObjectSetups)
            {
                // The first Rare setup is returned at once; otherwise the first Common setup is
                // used, or null if there is none.
                if (setup.rarity == SemiFunc.Rarity.Rare) return setup.prefab;
                if (setup.rarity == SemiFunc.Rarity.Common && common == null) common = setup.prefab;
            }
            return common;
        }

        private void MakeBox()
        {
            if (Time.time < _nextBoxLook) return;
            // The throttle is set before the existence check, so a missing cube is looked for
            // again only once a second.
            _nextBoxLook = Time.time + 1.0f;
            if (_box != null) return;
            PrefabRef prefab = PadBox.BoxPrefab();
            if (prefab == null) return;
            if (!SemiFunc.IsMultiplayer())
            {
                _box = UnityEngine.Object.Instantiate(prefab.Prefab, BoxSpot, BoxFacing);
                _box.transform.localScale = BoxSize;
                AloneBoxes[_box] = this;
                return;                                                         // claimed synchronously by CosmeticWorldObject.Start
            }
            // The order of this array is what IsOurBox and ByPointView read.
            object[] data = { BoxSize.x, BoxSize.y, BoxSize.z, PadControl.BoxMark, _ep.photonView.ViewID };
            _box = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, BoxSpot, BoxFacing, 0, data);
        }

        internal void Retreat()
        {
            // The cube is shown again before it is dropped, so nothing stays hidden on clients,
            // where it is not dropped.
            Tube(false);
            Reveal(true);
            if (World.Host) DropBox();
        }

        private void Reveal(bool show)
        {
            // Repeat calls with the same value do nothing.
            if (_box == null || _visible == show) return;
            _visible = show;
            if (show)
            {
                foreach (Renderer r in _offRenderers) if (r != null) r.enabled = true;
                foreach (Collider c in _offColliders) if (c != null) c.enabled = true;
                foreach (Light l in _offLights) if (l != null) l.enabled = true;
                _offRenderers.Clear();
                _offColliders.Clear();
                _offLights.Clear();
                return;
            }
            // Only parts that were enabled are recorded, so showing the cube again turns on
            // exactly those.
            foreach (Renderer r in _box.GetComponentsInChildren<Renderer>(true))
                if (r.enabled) { r.enabled = false; _offRenderers.Add(r); }
            foreach (Collider c in _box.GetComponentsInChildren<Collider>(true))
                if (c.enabled) { c.enabled = false; _offColliders.Add(c); }
            foreach (Light l in _box.GetComponentsInChildren<Light>(true))
                if (l.enabled) { l.enabled = false; _offLights.Add(l); }
        }

        private void DropBox()
        {
            if (_box != null)
            {
                // Online the cube is a room object and is destroyed over the network; offline it
                // is destroyed locally.
                if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(_box);
                else UnityEngine.Object.Destroy(_box);
            }
            // Every reference and hidden list is cleared, so the next MakeBox can start a new cube
            // from scratch.
            _box = null;
            _body = null;
            _health = null;
            _screen = null;
            _visible = null;
            _offRenderers.Clear();
            _offColliders.Clear();
            _offLights.Clear();
        }
    }

    /// <summary>Keeps the cube kinematic, indestructible and in place over the pad while the host holds it.</summary>
    internal sealed class PadPin : MonoBehaviour
    {
        private PhysGrabObject _body;
        private Vector3 _at;
        private Quaternion _facing;

        internal void Hold(PhysGrabObject body, Vector3 at, Quaternion facing)
        {
            _body = body;
            _at = at;
            _facing = facing;

            // Turns on destroyDisable on the cube's impact detector.
            if (body != null && body.impactDetector != null) body.impactDetector.destroyDisable = true;
        }

        private void FixedUpdate()
        {
            if (_body == null) return;
            // Both overrides are renewed for 0.2 s on every physics step, so they hold for as long
            // as this component lives.
            _body.OverrideKinematic(0.2f);
            _body.OverrideIndestructible(0.2f);
            // Moved back only when actually displaced.
            if (transform.position == _at && transform.rotation == _facing) return;
            // The rigidbody and the transform are both reset, so physics and rendering agree on
            // where the cube is.
            _body.rb.position = _at;
            _body.rb.rotation = _facing;
            transform.SetPositionAndRotation(_at, _facing);
        }
    }
}
