/*
 * Draws the host's home page as a series of cards: quick actions, world options, lobby settings,
 * level select and charging station options. Guests get only a host-only notice. Each section
 * leaves early when Kit.Card returns false, and calls Kit.End only when the card was drawn. The
 * extraction button keeps static state between frames. It looks for a cancellable extraction at
 * most every quarter second, and rebuilds its label only when the haul, goal, countdown or
 * language changes.
 */
using AllInOneHost.Features;
using AllInOneHost.Game;
using AllInOneHost.Guards;
using AllInOneHost.Ui;

namespace AllInOneHost.Pages;

/// <summary>The first page: what to do now, and the options a host uses most.</summary>
internal sealed class HomePage : Page
{
  internal override string Name => "Home";
  internal override string Title => "Home";

  /// <summary>
  /// Time of the last extraction scan. Starting at -1 forces a scan on the first call, because
  /// unscaledTime is never negative and the difference is then at least 1.
  /// </summary>
  private static float _leavingLooked = -1;
  private static ExtractionPoint _leaving;
  /// <summary>
  /// These are sentinels. Haul is clamped to at least 0, so it can never equal int.MinValue, and
  /// the first call always builds the label.
  /// </summary>
  private static int _shownHaul = int.MinValue;
  private static int _shownGoal = int.MinValue;
  private static int _shownLeft = int.MinValue;
  private static int _shownLanguage = -1;
  private static string _shownText = "";

  internal override void Body(int sub)
  {
    // The sub index is ignored. Non-hosts see one card and none of the controls.
    if (!Bits.Host)
    {
      if (Kit.Card("home.guest", "Home", span: 1))
      {
        Bits.HostOnly();
        Kit.End();
      }
      return;
    }
    Quick();
    WorldCard();
    Lobby();
    if (Kit.Card("home.levels", "Level Select", span: 1))
    {
      LevelPage.LevelButtons();
      Kit.End();
    }
    Station();
  }

  private static void Quick()
  {
    // The early return skips Kit.End, which is only paired with a card that opened.
    if (!Kit.Card("home.quick", "Quick Actions", span: 2)) return;
    Kit.Even(3);
    LevelPage.PlayerButtons("home");
    if (Kit.Button("home.pull", "Teleport Enemies To Me"))
      Bits.Tell("Teleported", Tr.F("{0} enemy(ies)", Beasts.PullAllToMe()));
    if (Kit.Careful("home.kill", "Kill All Enemies"))
      Bits.Tell("Killed", Tr.F("{0} enemy(ies)", Beasts.KillAll()));
    if (Kit.Careful("home.doors", "Break All Doors")) Moves.Run(RunTools.BreakDoors(message => Bits.Line(Tr.T(message))));
    if (Kit.Button("home.next", "Launch Next Level", Tone.Main))
      Bits.Line(Tr.T(Liftoff.NextLevel()));
    if (Kit.Button("home.opennext", "Open Next Extraction"))
    {
      // On failure the out message is appended after the translated "Failed:" prefix and shown as
      // is.
      if (Pads.Open(null, out var message))
        Bits.Tell("Opened the next extraction.", null);
      else
        Kit.SayRaw(Tr.T("Failed:") + " " + message);
    }
    CompleteOrCancel();
    if (Kit.Careful("home.reload", "Reload Level"))
      Bits.Result(Places.Again(), "Loading the level again.");
    Kit.EndFlow();
    LevelPage.BusyLine();
    Kit.End();
  }

  private static void CompleteOrCancel()
  {
    var now = UnityEngine.Time.unscaledTime;
    // Rescan every 0.25 s, or at once when the remembered point can no longer be cancelled, so the
    // button switches back quickly.
    if (now - _leavingLooked >= 0.25f || (_leaving != null && !Pads.CanCancel(_leaving)))
    {
      _leavingLooked = now;
      _leaving = null;
      // Without host rights no point is picked, so the plain Complete button stays.
      if (Bits.Host)
        foreach (var point in Places.Extractions())
          if (point != null && Pads.CanCancel(point))
          {
            _leaving = point;
            break;
          }
    }
    // With no cancellable extraction, the same slot offers completing the extraction instead.
    if (_leaving == null)
    {
      if (Kit.Button("home.finish", "Complete Extraction"))
        Moves.Run(Pads.Finish(null, Bits.Line));
      return;
    }
    var haul = 0;
    var goal = 0;
    var left = 0;
    // If a read throws, the values read so far are kept and the rest stay 0.
    try
    {
      haul = UnityEngine.Mathf.Max(0, _leaving.haulCurrent);
      goal = _leaving.haulGoal;
      if (Places.StateOf(_leaving) == ExtractionPoint.State.Active)
        left = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(_leaving.stateTimer));
    }
    catch (System.Exception) { }
    if (haul != _shownHaul || goal != _shownGoal || left != _shownLeft || Tr.Language != _shownLanguage)
    {
      _shownHaul = haul;
      _shownGoal = goal;
      _shownLeft = left;
      _shownLanguage = Tr.Language;
      var invariant = System.Globalization.CultureInfo.InvariantCulture;
      // Example: haul 12345 and goal 20000 give "$12,345 / $20,000"; a goal of 0 drops the second
      // part. The invariant culture keeps the separator the same in every language.
      _shownText = left > 0
        ? Tr.T("Cancel") + "  (" + left + ")"
        : "$" + haul.ToString("N0", invariant) + (goal > 0 ? " / $" + goal.ToString("N0", invariant) : "");
    }
    // This reuses the "home.finish" id of the Complete button, so both occupy one slot.
    if (Kit.ButtonAs("home.finish", _shownText, Tone.Warn, "Cancel"))
      Bits.Line(Tr.T(Pads.Cancel(_leaving)));
  }

  private static void WorldCard()
  {
    if (!Kit.Card("home.world", "World")) return;
    Bits.Flag(Opt.Loot.SafeValuables, "Indestructible Valuables",
      "Map loot cannot break. Enemy orbs have their own switch.");
    Bits.Flag(Opt.Loot.OrbsUnbreakable, "Enemy Orbs Unbreakable", "Enemy orbs cannot break.");
    Bits.Flag(Opt.Carts.Storage, "Infinite Cart Storage",
      "A cart takes in every valuable laid in it, with no limit. Drive it to the active extraction and all of it comes out there again.");
    Bits.Flag(Opt.Carts.CrushOnImpact, "Cart Crush On Impact",
      "An enemy dies when a cart pushed by a player hits it hard enough, or as soon as a cart a player lifts or holds by its side touches it.");
    Bits.Flag(Opt.Team.LeaverLoot, "Leaver Loot To Truck",
      "What a player held when they dropped out is set down at the truck.");
    Kit.Heading("Auto Revive");
    PlayersPage.ReviveBody();
    Kit.End();
  }

  private static void Lobby()
  {
    if (!Kit.Card("home.lobby", "Lobby")) return;
    Bits.Flag(Opt.Room.LateJoin, "Late Join",
      "The lobby stays open after Start, so players can join during the run.");
    Bits.Flag(Opt.Room.Locked, "Lock Lobby", "Nobody can join, also during a level. Switch it off to open the lobby again.");
    var top = Entrance.SizeTop();
    var size = Entrance.Size();
    // The slider runs from 1 to the size limit reported by Entrance.SizeTop.
    var chosen = Kit.Slider("home.size", "Max Players", size, 1, top, n => n.ToString());
    // The size is written only when the slider value differs from the current one.
    if (chosen != size) Entrance.SetSize(chosen);
    Kit.End();
  }

  private static void Station()
  {
    if (!Kit.Card("home.station", "Charging Station")) return;
    Bits.Flag(Opt.Run.StationInfinite, "Infinite Charge", "The charging station never runs empty.");
    Bits.Flag(Opt.Run.InfiniteBattery, "Infinite Battery",
      "Every battery item of every player stays full all the time.");
    Bits.Flag(Opt.Run.StationHeals, "Station Heals",
      "Players close to the charging station get health back every second.");
    // The rate and range sliders appear only while healing is switched on.
    if (Opt.Run.StationHeals.Value)
    {
      Bits.Slide(Opt.Run.HealRate, "Heal Rate", 1, 100, n => n + " /s");
      Bits.Slide(Opt.Run.HealRange, "Heal Range", 0.5f, 15f, 0.5f, "0.0");
    }
    Bits.Flag(Opt.Run.Recharge, "Auto Recharge",
      "Battery items in the truck, also in a player's slots, are charged by the station by themselves.");
    Kit.End();
  }
}
