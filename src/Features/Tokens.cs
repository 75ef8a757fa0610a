using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Ui;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AllInOneHost.Features
{
    // Claim All Tokens: one press at the cosmetic machine spends the chosen colours of the
    // token stack, up to a maximum per colour (or the whole stack). Round by round, the
    // machine is used once per token. All at once, the cosmetics are unlocked right away and
    // the machine then shows them one after another. A token whose colour has nothing left to
    // unlock becomes run money at the machine's price. A teammate's run is paid by the host.
    //
    // Token Abuse Limit: tokens given to yourself are counted against a weekly allowance
    // (7, plus half of the last week's unused ones, at most 2, within the same month). A week
    // is days 1 to 7, 8 to 14, 15 to 21, 22 to 28 and the rest of the month. The count is
    // kept in a file and in the player prefs.
    internal static class Tokens
    {
        private const float ShowCut = 0.7f;
        private const int MostPerColour = 999;

        // One run of "Claim All Tokens".
        private static bool _running;
        private static bool _allAtOnce;
        private static bool _ownRoundOpen;                // the round the button opened has not been answered yet
        private static bool _showing;
        private static int _attempts;
        private static int _skinsDone;
        private static int _cashDone;
        private static float _retryAt;
        private static float _walkedOffAt;
        private static float _ownRoundSince;
        private static float _beat;
        private static bool _showStepsFound;

        /// <summary>
        /// Two fields only, unlike a guest's three-field round plan, so AfterMoneyPhase never
        /// treats it as stale.
        /// </summary>
        private static int[] _ownCash;                    // {colour, extra}: the host's own money round

        private static readonly Dictionary<int, int> Left = new Dictionary<int, int>();    // tokens still to spend, by colour
        private static readonly List<int> Order = new List<int>();                         // this run's colours, in the picker's order
        private static int _colour = -1;
        private static readonly Queue<int> ShowQueue = new Queue<int>();                   // cosmetics given but not shown yet
        private static int _showNow = -1;
        private static readonly string[] ButtonColours = { "Blue", "Green", "Pink", "Yellow" };

        // The limit, counted this week.
        private sealed class WeekCount
        {
            internal string Month;                  // yyyy-MM
            /// <summary>
            /// Week 4 runs from day 29 to the end of the month.
            /// </summary>
            internal int Week;                      // 0..4
            internal int Allow = 7;
            internal int Used;
            internal DateTime Last = DateTime.MinValue;     // the latest date seen
            internal readonly int[] OnHand = new int[Colours];    // the given tokens still in the stack, by colour
            internal bool ColoursNoted;
            internal int Loose;                               // given tokens whose colour is not known

            internal int Free
            {
                // Negative when more were used than allowed.
                get { return Allow - Used; }
            }
        }
        private const string CountFile = "AllInOneHost_TokenLimit.txt";
        private const string CountPref = "AllInOneHost.TokenLimit";
        internal const int WeekStart = 7;
        internal const int MostBonus = 2;
        private const int Colours = 4;
        private static bool _countRead;
        private static int _given;
        private static int _givenLoose;
        private static float _nextDateLook;
        private static string _countMonth = string.Empty;
        private static int _countWeek = -1;
        private static int _allowance = WeekStart;
        private static readonly int[] GivenOnHand = new int[Colours];
        private static DateTime _latestDay = DateTime.MinValue;

        // A teammate's claim is counted as running this long after its last change.
        private const float ClaimLasts = 10f * 60f;

        private const int NoneMoved = 0;
        private const int PaidKept = 6;
        private static int _batchNumber;
        private static int _roundTicket;
        private static int _roundKind;
        private static int _roundExtra;
        private static int _paidTicket;

        internal static void Attach()
        {
            // The machine's steps are checked up front: if a game update renamed one, the
            // feature is left out with a warning instead of failing on every use.
            Type machine = typeof(CosmeticShopMachine);
            if (new[]
                {
                    "Interact", "RewardFetchMasterRPC", "RewardSet", "StateRewardCurrency",
                    "UpdateStateRPC",
                }.Any(step => AccessTools.Method(machine, step) == null))
            {
                HostPlugin.Journal.LogWarning("[tokens] the cosmetic machine is not as expected (game update?); " +
                    "Claim All Tokens is not available.");
            }
            else
            {
                Hooks.For("Claim All Tokens", () => Opt.Me.TokensAll.Value);
                Hooks.On(machine, "Interact", typeof(Tokens), "BeforeUse");
                Hooks.On(machine, "RewardFetchMasterRPC", typeof(Tokens), null, nameof(AfterRewardKnown));
                Hooks.On(machine, "RewardSet", typeof(Tokens), "BeforeRewardSet", "AfterRewardSet");
                Hooks.On(machine, "StateRewardCurrency", typeof(Tokens), "BeforeMoneyPhase", "AfterMoneyPhase");
                Hooks.On(machine, "UpdateStateRPC", typeof(Tokens), null, nameof(AfterPhaseSet));
                // All at once walks the machine's show steps by hand; without them tokens are
                // claimed round by round.
                _showStepsFound = new[] { "StateInteract", "StateFetchReward", "InteractSet", "RewardFetchClientRPC" }
                    .All(step => AccessTools.Method(machine, step) != null);
                if (_showStepsFound)
                {
                    Hooks.On(machine, "StateInteract", typeof(Tokens), nameof(BeforeShowInteract));
                    Hooks.On(machine, "StateFetchReward", typeof(Tokens), nameof(BeforeShowFetch));
                }
                else
                {
                    HostPlugin.Journal.LogWarning("[tokens] the machine's show steps were not found; " +
                        "tokens are claimed one round at a time.");
                }
            }
            Hooks.For("Token Abuse Limit", null);
            Hooks.On(typeof(MetaManager), "CosmeticTokenAdd", typeof(Tokens), nameof(BeforeTokenAdded));
            Hub.Join("Claim all tokens", Frame);
        }

        internal static bool Busy
        {
            get { return _running; }
        }

        // A run that is going all at once.
        internal static bool AllGiven
        {
            get { return _running && _allAtOnce; }
        }

        internal static int StillToShow
        {
            // The cosmetic being shown counts too.
            get { return ShowQueue.Count + (_showNow >= 0 ? 1 : 0); }
        }

        // The colours the machine uses: index = rarity number, as the template row is.
        // Read off the game's own row, so a changed setting is followed; the defaults are the
        // same colours.
        internal static Color ColourOf(int tokenKind)
        {
            try
            {
                CosmeticTokenUI ui = CosmeticTokenUI.instance;
                CosmeticTokenUIElement element = ui != null && ui.tokenPrefab != null
                    ? ui.tokenPrefab.GetComponent<CosmeticTokenUIElement>() : null;
                if (element != null && element.rarityColors != null &&
                    tokenKind >= 0 && tokenKind < element.rarityColors.Length)
                {
                    Color colour = element.rarityColors[tokenKind];
                    // Alpha is forced to 1, so the colour is drawn solid.
                    colour.a = 1f;
                    return colour;
                }
            }
            catch (Exception)
            {
                // the defaults
            }
            if (tokenKind == 0) return new Color(0.40f, 0.90f, 0.45f);
            if (tokenKind == 1) return new Color(0.40f, 0.68f, 1f);
            if (tokenKind == 2) return new Color(1f, 0.50f, 0.80f);
            return new Color(1f, 0.86f, 0.25f);
        }

        internal static string NameOf(int tokenKind)
        {
            // From the colour itself, so a changed colour is still named right.
            float hue, saturation, value;
            Color.RGBToHSV(ColourOf(tokenKind), out hue, out saturation, out value);
            // Hue bands on the 0..1 wheel; anything outside 0.10 to 0.74 is Pink. With the default
            // colours, kind 0 reads Green, 1 Blue, 2 Pink and 3 Yellow.
            if (hue >= 0.10f && hue < 0.20f) return "Yellow";
            if (hue >= 0.20f && hue < 0.47f) return "Green";
            if (hue >= 0.47f && hue < 0.74f) return "Blue";
            return "Pink";
        }

        // The picker's row order, which the run follows too.
        internal static List<int> ButtonOrder()
        {
            // Sorted by the name's place in ButtonColours, with ties broken by kind. With the
            // default colours the order is 1, 0, 2, 3.
            return new[] { 0, 1, 2, 3 }.OrderBy(kind => Array.IndexOf(ButtonColours, NameOf(kind)))
                .ThenBy(kind => kind).ToList();
        }

        // The chosen colours, as kept in Opt.
        internal static HashSet<int> Chosen()
        {
            HashSet<int> colours = new HashSet<int>();
            string[] parts = (Opt.Me.TokenColors.Value ?? string.Empty).Split(',');
            for (int part = 0; part < parts.Length; part++)
            {
                int kind;
                // Anything that is not a number from 0 to 3 is ignored, so a broken setting gives
                // fewer colours, not an error.
                if (int.TryParse(parts[part].Trim(), out kind) && kind >= 0 && kind <= 3) colours.Add(kind);
            }
            return colours;
        }

        internal static void Choose(int kind)
        {
            HashSet<int> chosen = Chosen();
            if (Opt.Me.TokensSeveral.Value)
            {
                // With several colours allowed, a press toggles the colour; with one, it replaces
                // the pick.
                if (!chosen.Remove(kind)) chosen.Add(kind);
            }
            else
            {
                chosen.Clear();
                chosen.Add(kind);
            }
            // Stored sorted, for example "0,2,3".
            Opt.Me.TokenColors.Value = string.Join(",", chosen.OrderBy(k => k).Select(k => k.ToString()).ToArray());
        }

        internal static void SetSeveral(bool several)
        {
            Opt.Me.TokensSeveral.Value = several;
            if (several) return;
            HashSet<int> chosen = Chosen();
            if (chosen.Count <= 1) return;
            // One colour only: the first one wins, in the picker's order.
            int first = ButtonOrder().First(chosen.Contains);
            Opt.Me.TokenColors.Value = first.ToString();
        }

        // The whole stack: every colour chosen, every token of it spent. Switching it on keeps
        // the picks made before; switching it off puts them back.
        internal static void SetWholeStack(bool whole)
        {
            if (Opt.Me.TokensWholeStack.Value == whole) return;
            if (whole)
            {
                // Saved as "several|colours", for example "0|2" for a single pick of kind 2.
                Opt.Me.TokenColorsBefore.Value = (Opt.Me.TokensSeveral.Value ? "1" : "0") + "|" + (Opt.Me.TokenColors.Value ?? string.Empty);
                Opt.Me.TokensSeveral.Value = true;
                Opt.Me.TokenColors.Value = "0,1,2,3";
            }
            else
            {
                string gone = Opt.Me.TokenColorsBefore.Value ?? string.Empty;
                int separator = gone.IndexOf('|');
                // Several only when the part before the separator is exactly "1". Without a
                // separator, no colours are restored.
                bool several = separator > 0 && gone.Substring(0, separator) == "1";
                string colours = separator >= 0 ? gone.Substring(separator + 1) : string.Empty;
                if (string.IsNullOrEmpty(colours))
                {
                    // No picks to put back: the defaults, not an empty pick.
                    colours = (string)Opt.Me.TokenColors.DefaultValue;
                    several = (bool)Opt.Me.TokensSeveral.DefaultValue;
                }
                Opt.Me.TokensSeveral.Value = several;
                Opt.Me.TokenColors.Value = colours;
                // A single-colour restore keeps only the first colour in the picker's order.
                if (!several) SetSeveral(false);
                Opt.Me.TokenColorsBefore.Value = string.Empty;
            }
            Opt.Me.TokensWholeStack.Value = whole;
            HostPlugin.Journal.LogInfo("[tokens] whole stack " + (whole
                ? "on: every colour chosen" : "off: colours back to " + Opt.Me.TokenColors.Value));
        }

        // --- the machine's row and the stack -------------------------------------

        private static List<int> Stack()
        {
            MetaManager meta = MetaManager.instance;
            return meta == null ? null : meta.cosmeticTokens;
        }

        private static int Count(List<int> stack, int kind)
        {
            return stack == null ? 0 : stack.Count(t => t == kind);
        }

        // The machine spends the last token in the list; moving every token of the colour
        // to the end makes it spend that colour.
        private static void OnTop(int kind)
        {
            List<int> stack = Stack();
            // Nothing is done when the colour is already on top, and the rest of the stack then
            // keeps its order.
            if (stack == null || stack.Count == 0 || stack[stack.Count - 1] == kind) return;
            List<int> others = stack.Where(t => t != kind).ToList();
            int moved = stack.Count - others.Count;
            if (moved == 0) return;
            stack.Clear();
            stack.AddRange(others);
            // The other tokens keep their order; only the chosen colour moves to the end.
            stack.AddRange(Enumerable.Repeat(kind, moved));
            Repaint(stack);
            try { MetaManager.instance.Save(); } catch (Exception) { }
        }

        // The coin row keeps one element per place; the list is changed underneath, so each
        // element whose colour no longer matches is painted again.
        private static void Repaint(List<int> stack)
        {
            try
            {
                CosmeticTokenUI ui = CosmeticTokenUI.instance;
                if (ui == null || ui.tokenObjects == null) return;
                CosmeticTokenUIElement previous = null;
                for (int place = 0; place < ui.tokenObjects.Count && place < stack.Count; place++)
                {
                    CosmeticTokenUIElement element = ui.tokenObjects[place];
                    if (element == null) continue;
                    // Only elements whose colour differs are set up again, each with the element
                    // before it.
                    if ((int)element.rarity != stack[place])
                    {
                        element.rarity = (SemiFunc.Rarity)stack[place];
                        element.Setup(previous);
                    }
                    previous = element;
                }
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] coin row colours: " + exception.Message);
            }
        }

        private static void Redraw(List<int> stack)
        {
            try
            {
                CosmeticTokenUI.instance.Setup();
                Repaint(stack);
            }
            catch (Exception)
            {
                // the row is drawn again on the game's next change
            }
        }

        // One token of a colour, from the end; spareTop keeps the last one for the machine.
        private static bool TakeOne(List<int> stack, int kind, bool spareTop)
        {
            // With spareTop the search starts one place before the end, so the last token is not
            // taken. In a stack of 4 it starts at index 2.
            for (int at = stack.Count - (spareTop ? 2 : 1); at >= 0; at--)
            {
                if (stack[at] != kind) continue;
                stack.RemoveAt(at);
                return true;
            }
            return false;
        }

        // The money the machine gives for a token of each colour, in thousands: 2, 4, 8, 15.
        private static int MoneyOf(int tokenKind)
        {
            // Unknown kinds pay 0, and a money plan worth 0 pays nothing.
            return tokenKind == 0 ? 2
                : tokenKind == 1 ? 4
                : tokenKind == 2 ? 8
                : tokenKind == 3 ? 15 : 0;
        }

        private static void AddMoney(int amount)
        {
            if (amount <= 0) return;
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + amount);
            try
            {
                RoundDirector director = RoundDirector.instance;
                if (director != null && director.extractionPointCurrent != null)
                    director.extractionPointCurrent.UpdateHaulTextShop();
            }
            catch (Exception)
            {
                // the haul text follows on the next refresh
            }
            try
            {
                if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
            }
            catch (Exception)
            {
                // the money shows the next time it is looked at anyway
            }
            Pop(amount);
        }

        private static void Pop(int amount)
        {
            try
            {
                if (ShopIncreaseUI.instance != null) ShopIncreaseUI.instance.ShowIncrease(amount, 3f);
            }
            catch (Exception)
            {
                // the money is counted; only the pop-up is not there
            }
        }

        private static bool Begin()
        {
            List<int> stack = Stack();
            // No run without tokens; the press then goes to the game as usual.
            if (stack == null || stack.Count == 0) return false;
            HashSet<int> wanted = Chosen();
            // Values of 0 or less count as 1; values above 999 count as 999.
            int most = Mathf.Clamp(Opt.Me.TokenAmount.Value, 1, MostPerColour);
            bool whole = Opt.Me.TokensWholeStack.Value;
            Left.Clear();
            Order.Clear();
            foreach (int kind in ButtonOrder())
            {
                if (!wanted.Contains(kind)) continue;
                int inTopRow = Count(stack, kind);
                if (inTopRow > 0)
                {
                    // The whole stack ignores the amount and spends every token of the colour.
                    Left[kind] = whole ? inTopRow : Mathf.Min(most, inTopRow);
                    Order.Add(kind);
                }
            }
            // None of the chosen colours is in the stack.
            if (Order.Count == 0) return false;
            _running = true;
            _colour = Order[0];
            _attempts = 0;
            _skinsDone = 0;
            _cashDone = 0;
            _walkedOffAt = 0f;
            // The button's own press goes on into the machine, so the run's first press of its own
            // is held back 3 seconds.
            _retryAt = Time.unscaledTime + 3f;
            // All at once only where the host can pay it: hosting, playing alone, or a host
            // running this mod - and only when the machine's show steps are there.
            _allAtOnce = _showStepsFound && (World.Host || !SemiFunc.IsMultiplayer() || HostKnowsTokens);
            _ownRoundOpen = false;
            _showing = false;
            ShowQueue.Clear();
            _showNow = -1;
            Tell(_allAtOnce ? Mode.AllAtOnce : Mode.Rounds);
            string plan = string.Join(", ", Order.Select(kind => Left[kind].ToString() + " " + NameOf(kind).ToLowerInvariant()).ToArray());
            HostPlugin.Journal.LogInfo("[tokens] claim all" + (_allAtOnce ? " (all at once)" : " (round by round)") + ": " + plan);
            return true;
        }

        // All at once: the button's own round spends the first token; every other token is
        // spent here. A locked cosmetic of the colour is unlocked and queued to be shown; a
        // colour with nothing locked becomes money, paid by the host.
        private static void HandOutAll()
        {
            MetaManager meta = MetaManager.instance;
            List<int> stack = Stack();
            if (meta == null || stack == null || Order.Count == 0) return;
            int first = Order[0];
            // The first colour goes on top so the button's own round spends it.
            OnTop(first);
            _ownRoundOpen = true;
            _ownRoundSince = Time.unscaledTime;
            Dictionary<int, int> moneyRounds = new Dictionary<int, int>();
            int given = 0;
            foreach (int kind in Order)
            {
                int want;
                Left.TryGetValue(kind, out want);
                // The first colour's count includes the token the button's own round spends.
                if (kind == first) want -= 1;
                for (int token = 0; token < want; token++)
                {
                    CosmeticAsset asset = null;
                    try { asset = meta.CosmeticLockedGet((SemiFunc.Rarity)kind); }
                    catch (Exception) { }
                    int index = asset != null ? meta.cosmeticAssets.IndexOf(asset) : -1;
                    // A locked cosmetic not yet in the unlocks is given now; otherwise the token
                    // becomes money.
                    if (index >= 0 && !meta.cosmeticUnlocks.Contains(index))
                    {
                        // The machine's top token is spared. When no other token of the colour is
                        // left, the colour stops here.
                        if (!TakeOne(stack, kind, true)) break;
                        meta.cosmeticUnlocks.Add(index);
                        ShowQueue.Enqueue(index);
                        given++;
                    }
                    else
                    {
                        int pending;
                        moneyRounds.TryGetValue(kind, out pending);
                        moneyRounds[kind] = pending + 1;
                    }
                }
            }
            _skinsDone += given;
            // For example, 2 tokens of kind 0 and 1 of kind 3 give 2 × 2 + 15 = 19, that is +$19K.
            int money = moneyRounds.Sum(pair => pair.Value * MoneyOf(pair.Key));
            if (money > 0)
            {
                // The host pays at once and takes the tokens; a guest asks the host and its
                // tokens are taken when the host's payment note arrives.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    AddMoney(money);
                    // In a room the host posts a note with colour 0, no extra tokens and claimer
                    // 0, so guests only see the money pop-up.
                    if (SemiFunc.IsMultiplayer()) Announce(money, NoneMoved, 0, 0);
                    foreach (KeyValuePair<int, int> pair in moneyRounds)
                        for (int token = 0; token < pair.Value; token++)
                            if (TakeOne(stack, pair.Key, true)) _cashDone++;
                }
                else
                {
                    // A guest's money tokens stay in the stack until a host payment note names
                    // this player; PaidFor takes them then.
                    foreach (KeyValuePair<int, int> pair in moneyRounds) AskCash(pair.Key, pair.Value);
                }
            }
            try { meta.Save(); }
            catch (Exception) { /* the stack is counted on the next save anyway */ }
            Redraw(stack);
            HostPlugin.Journal.LogInfo("[tokens] all at once: " + given.ToString() + " cosmetic(s) given now, "
                + moneyRounds.Values.Sum().ToString() + " token(s) as money (+$" + money.ToString()
                + "K), plus the token that was used; the machine shows the new cosmetics one after another.");
        }

        // One reveal: the machine is started the way the game's own use does it (directly
        // on the host, asked of the master client otherwise). A cosmetic that is not there
        // is skipped.
        private static void Show(CosmeticShopMachine machine, int number)
        {
            MetaManager meta = MetaManager.instance;
            if (meta == null || number < 0 || number >= meta.cosmeticAssets.Count
                || meta.cosmeticAssets[number] == null)
            {
                _showNow = -1;
                return;
            }
            int kind = (int)meta.cosmeticAssets[number].rarity;
            if (SemiFunc.IsMasterClientOrSingleplayer())
                machine.InteractSet(SemiFunc.PlayerGetLocal(), kind);
            else
                machine.photonView.RPC("InteractClientRPC", RpcTarget.MasterClient, kind);
        }

        private static void Finish(string why)
        {
            if (!_running) return;
            bool wasAllAtOnce = _allAtOnce;
            _running = false;
            _colour = -1;
            _attempts = 0;
            Left.Clear();
            Order.Clear();
            _allAtOnce = false;
            _ownRoundOpen = false;
            _showing = false;
            ShowQueue.Clear();
            _showNow = -1;
            if (wasAllAtOnce)
            {
                List<int> stack = Stack();
                if (stack != null) Redraw(stack);
            }
            // The host is told the run stopped.
            Tell(Mode.None);
            HostPlugin.Journal.LogInfo("[tokens] claim all " + why + ": " + _skinsDone.ToString() + " cosmetic(s), "
                + _cashDone.ToString() + " token(s) as money.");
        }

        private static bool MineAt(CosmeticShopMachine machine)
        {
            return machine != null && machine.interactingPlayer != null
                && machine.interactingPlayer == SemiFunc.PlayerGetLocal();
        }

        // Prefix on the machine's use: the first press starts the run and puts the run's
        // colour on top, so the machine spends it.
        private static void BeforeUse()
        {
            try
            {
                if (!Opt.Me.TokensAll.Value) return;
                // During an all at once run, further presses are left to the game untouched.
                if (_running && _allAtOnce) return;
                if (!_running)
                {
                    if (!Begin()) return;
                    if (AllGiven)
                    {
                        HandOutAll();
                        return;
                    }
                }
                // Round by round, every press puts the current colour on top before the machine
                // takes a token.
                if (_colour >= 0) OnTop(_colour);
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] use: " + exception.Message);
            }
        }

        // Round by round: a round that turns out to be money (nothing left to unlock) pays
        // for the colour's further tokens too, except the last one kept in the stack. The host
        // notes it for its own money step; a guest asks the host.
        private static void AfterRewardKnown(CosmeticShopMachine __instance)
        {
            try
            {
                if (!_running || _allAtOnce || !MineAt(__instance)) return;
                int kind = (int)__instance.interactingRarity;
                // A negative reward number is the money outcome.
                if (kind != _colour || __instance.interactingReward >= 0) return;    // a cosmetic, not money
                int count;
                if (!Left.TryGetValue(kind, out count)) return;
                // This round's token is one of Left's count, and one token of the colour in the
                // stack is left out of the payment. Left 5 with 3 of the colour in the stack pays
                // min(4, 2) = 2 extra.
                int extra = Mathf.Min(count - 1, Count(Stack(), kind) - 1);
                if (extra <= 0) return;
                // The host's own plan waits in _ownCash for its money step. A guest posts it as a
                // round ticket, and only to a host running this mod; otherwise nothing extra is
                // paid.
                if (World.Host) _ownCash = new[] { kind, extra };
                else if (HostKnowsTokens) AskRoundCash(kind, extra);
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] money round: " + exception.Message);
            }
        }

        // While a queued cosmetic is being shown, the machine's own reward step is skipped.
        private static bool BeforeRewardSet(CosmeticShopMachine __instance)
        {
            // Returning false skips the game's RewardSet for the local player's reveal, because
            // that cosmetic was unlocked when it was queued.
            return !_showing || !MineAt(__instance);
        }

        // Counts the round just answered and lets the run go on.
        private static void AfterRewardSet(CosmeticShopMachine __instance)
        {
            try
            {
                if (!_running || !MineAt(__instance)) return;
                // A round still in the fetch-reward state after RewardSet is counted as money.
                bool money = __instance.stateCurrent == CosmeticShopMachine.State.StateFetchReward;
                if (AllGiven)
                {
                    // Only the button's own round is counted here; the shown ones were counted
                    // when they were given.
                    if (_showing || !_ownRoundOpen) return;
                    _ownRoundOpen = false;
                    if (money) _cashDone++; else _skinsDone++;
                    _attempts = 0;
                    _retryAt = Time.unscaledTime + 1f;
                    return;
                }
                int kind = (int)__instance.interactingRarity;
                if (kind != _colour) return;                     // not ours: as the game left it
                if (money) _cashDone++; else _skinsDone++;
                int count;
                // A colour missing from Left is treated as having one left, so it ends at 0.
                if (!Left.TryGetValue(kind, out count)) count = 1;
                Left[kind] = Mathf.Max(0, count - 1);
                _attempts = 0;
                _retryAt = Time.unscaledTime + 1f;
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] claimed: " + exception.Message);
            }
        }

        // Takes the tokens a money payment was for out of the stack, from the end, leaving
        // the machine's token while the own round is still open.
        private static void PaidFor(int kind, int extra)
        {
            List<int> stack = Stack();
            if (stack == null || extra <= 0) return;
            // While the own round is still open in an all at once run, the last place holds the
            // machine's token and is skipped. In a stack of 10 the search starts at index 8.
            int bottom = _allAtOnce && _ownRoundOpen ? stack.Count - 2 : stack.Count - 1;
            int paid = 0;
            for (int at = bottom; at >= 0 && paid < extra; at--)
            {
                if (stack[at] == kind) { stack.RemoveAt(at); paid++; }
            }
            if (paid == 0) return;
            Redraw(stack);
            try { MetaManager.instance.Save(); }
            catch (Exception) { /* the corrected stack is counted on the next save anyway */ }
            if (Left.ContainsKey(kind)) Left[kind] = Mathf.Max(0, Left[kind] - paid);
            _cashDone += paid;
            HostPlugin.Journal.LogInfo("[tokens] claim all: " + paid.ToString() + " more "
                + NameOf(kind).ToLowerInvariant() + " token(s) paid with this round.");
        }

        // The money step runs every frame of its state; only its first frame (the impulse)
        // pays, so the impulse is read before the game's step clears it.
        private static void BeforeMoneyPhase(CosmeticShopMachine __instance, out bool __state)
        {
            bool impulse = false;
            try { impulse = __instance != null && __instance.stateImpulse; }
            catch (Exception) { /* no payment this frame */ }
            // Harmony passes __state from the prefix to the postfix, so the postfix still knows
            // this was the paying frame after the impulse has been cleared.
            __state = impulse;
        }

        private static void AfterMoneyPhase(CosmeticShopMachine __instance, bool __state)
        {
            try
            {
                bool host = SemiFunc.IsMasterClientOrSingleplayer();
                if (!__state || __instance == null || !host || __instance.interactingPlayer == null) return;
                PlayerAvatar who = __instance.interactingPlayer;
                bool own = who == SemiFunc.PlayerGetLocal();
                Player theirs = !own && who.photonView != null ? who.photonView.Owner : null;
                int[] plan = null;
                if (own)
                {
                    plan = _ownCash;
                    _ownCash = null;
                }
                else if (theirs != null && RoundCash.TryGetValue(theirs.ActorNumber, out plan))
                {
                    RoundCash.Remove(theirs.ActorNumber);
                }
                // The plan pays only for the colour this round was spent on; a plan for another
                // colour is dropped as well.
                if (plan == null || plan[0] != (int)__instance.interactingRarity) return;
                // Only a guest's plan carries its request time, in whole seconds; the host's own
                // two-field plan is never stale. A guest's plan older than 30 seconds pays
                // nothing, and it has already been removed above.
                if (plan.Length >= 3 && Time.unscaledTime - plan[2] > 30f) return;      // a stale request does not pay
                int extra = Mathf.Clamp(plan[1], 0, MostPerColour);
                // For example, 3 extra tokens of kind 2 pay 3 × 8 = 24, shown as +$24K.
                int money = extra * MoneyOf(plan[0]);
                if (money <= 0) return;
                SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + money);
                try
                {
                    RoundDirector director = RoundDirector.instance;
                    if (director != null && director.extractionPointCurrent != null)
                        director.extractionPointCurrent.UpdateHaulTextShop();
                }
                catch (Exception) { /* the haul text follows on the next refresh */ }
                try
                {
                    if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
                }
                catch (Exception) { /* the money shows the next time it is looked at anyway */ }
                Pop(money);
                // The payment note, so the paying player's game takes the tokens.
                if (SemiFunc.IsMultiplayer()) Announce(money, plan[0], extra, theirs != null ? theirs.ActorNumber : 0);
                if (own) PaidFor(plan[0], extra);
                HostPlugin.Journal.LogInfo("[tokens] claim all: host added " + extra.ToString() + " more "
                    + NameOf(plan[0]).ToLowerInvariant() + " token(s) as money: +$" + money.ToString() + "K");
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] money: " + exception.Message);
            }
        }

        // How much of a step's wait is cut during a run; more when the run is all at once.
        private static float Shortening(CosmeticShopMachine.State step, bool free)
        {
            switch (step)
            {
                case CosmeticShopMachine.State.StateOutcome:
                    return free ? 0.5f : 0.3f;
                case CosmeticShopMachine.State.StateWasitworth:
                    return free ? 0.5f : 0f;
                case CosmeticShopMachine.State.StateStartrainbow:
                    return free ? 0.6f : 0.2f;
                case CosmeticShopMachine.State.StateRainbow:
                    return free ? ShowCut : 0f;
                case CosmeticShopMachine.State.StateRshowcurrency:
                    return free ? 0.4f : 0.2f;
                case CosmeticShopMachine.State.StateRcoinwait:
                    return free ? 0.2f : 0f;
                default:
                    return 0f;
            }
        }

        // Right after every state change: an all at once run keeps the player at the machine,
        // and on the host the waits of a claiming player's rounds are cut short.
        private static void AfterPhaseSet(CosmeticShopMachine __instance, CosmeticShopMachine.State _state)
        {
            try
            {
                if (!__instance) return;
                // Ready ends a reveal, which lets BeforeRewardSet run the game's reward step
                // again.
                if (_state == CosmeticShopMachine.State.StateReady && _showing) _showing = false;
                bool free = Free(__instance.interactingPlayer);
                // The player is held at the machine in every state except Ready.
                if (free && _state != CosmeticShopMachine.State.StateReady) __instance.interactingPlayerStuck = true;
                // Waits are cut only on the host or when playing alone, only for rounds with a
                // cosmetic (a negative reward is money), and only for a player counted as
                // claiming.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance.interactingReward < 0
                    || !Claiming(__instance.interactingPlayer)) return;
                float cut = Shortening(_state, free);
                if (cut <= 0f) return;
                float left = __instance.stateTimer;
                // The cut applies only when more than the cut is left, so the timer is never
                // driven to zero or below here. In an all at once run, 1.0 s in StateRainbow
                // becomes 0.3 s, while 0.5 s is left as it is.
                if (left > cut) __instance.stateTimer = left - cut;
            }
            catch (Exception)
            {
                // the machine runs as the game left it
            }
        }

        // Showing a queued cosmetic: the interact step's first frame only shortens its wait,
        // and the fetch step hands the machine the queued cosmetic instead of asking for one.
        private static void BeforeShowInteract(CosmeticShopMachine __instance)
        {
            try
            {
                if (!_running || !_allAtOnce || _showNow < 0 || !MineAt(__instance)) return;
                // Only the step's first frame is changed, and its wait is cut to 0.1 s.
                if (!__instance.stateImpulse) return;
                __instance.stateImpulse = false;
                __instance.stateTimer = 0.1f;
            }
            catch (Exception)
            {
                // the game's own step runs as it always did
            }
        }

        private static bool BeforeShowFetch(CosmeticShopMachine __instance)
        {
            try
            {
                if (!_running || !_allAtOnce || _showNow < 0 || !MineAt(__instance)) return true;
                if (!__instance.stateImpulse) return true;
                __instance.stateImpulse = false;
                int number = _showNow;
                _showNow = -1;
                _showing = true;
                _attempts = 0;
                // The next reveal waits at least 1 second.
                _retryAt = Time.unscaledTime + 1f;
                // In a room, the queued number goes to the master client as the game's fetch
                // answer. Alone, the method is called directly with an empty message info.
                if (SemiFunc.IsMultiplayer())
                    __instance.photonView.RPC("RewardFetchClientRPC", RpcTarget.MasterClient, number);
                else
                    __instance.RewardFetchClientRPC(number, default(PhotonMessageInfo));
                // False skips the game's own fetch step.
                return false;
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] show: " + exception.Message);
                return true;
            }
        }

        private static void Frame()
        {
            try
            {
                ReadWire();
                _beat += Time.unscaledDeltaTime;
                // The wire is read every frame; the run itself only every 0.1 s.
                if (_beat < 0.1f) return;
                _beat = 0f;
                if (!_running) return;
                if (!Opt.Me.TokensAll.Value) { Finish("stopped (switched off)"); return; }
                CosmeticShopMachine machine = CosmeticShopMachine.instance;
                PlayerAvatar player = SemiFunc.PlayerGetLocal();
                if (machine == null || player == null) { Finish(_allAtOnce ? "done (all was given; the machine is gone, so the rest is not shown)" : "stopped (no machine)"); return; }
                if (AllGiven)
                {
                    ShowNext(machine);
                    return;
                }
                if (machine.stateCurrent != CosmeticShopMachine.State.StateReady || machine.interactingPlayer != null)
                {
                    _walkedOffAt = 0f;        // the machine is busy with a round
                    return;
                }
                List<int> stack = Stack();
                // Skips colours that are finished, not in Left, or gone from the stack, moving
                // along Order. Past the last colour, _colour becomes -1.
                while (_colour >= 0 && (!Left.ContainsKey(_colour) || Left[_colour] <= 0 || Count(stack, _colour) == 0))
                {
                    int at = Order.IndexOf(_colour);
                    _colour = at >= 0 && at + 1 < Order.Count ? Order[at + 1] : -1;
                }
                if (_colour < 0) { Finish("done"); return; }
                InfoTextTrigger trigger = machine.infoTextTrigger;
                // Either the machine's info prompt is active or the player is within 4 units (16
                // is the squared distance).
                bool atTheMachine = (trigger != null && trigger.active) || (player.transform.position - machine.transform.position).sqrMagnitude < 16f;
                if (!atTheMachine)
                {
                    // Eight seconds away from the machine ends the run; coming back within them
                    // resets the clock.
                    if (_walkedOffAt <= 0f) _walkedOffAt = Time.unscaledTime;
                    else if (Time.unscaledTime - _walkedOffAt > 8f) Finish("stopped (walked away)");
                    return;
                }
                _walkedOffAt = 0f;
                // Each press is retried after 3 seconds, up to 4 presses. An answered round resets
                // the count and lets the next press go 1 second later.
                if (Time.unscaledTime < _retryAt || machine.stateTimer > 0f) return;
                if (_attempts >= 4) { Finish("stopped (the machine did not answer)"); return; }
                _attempts++;
                _retryAt = Time.unscaledTime + 3f;
                machine.Interact();
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] claim all: " + exception.Message);
                Finish("stopped (error)");
            }
        }

        // The all at once reveal: the next queued cosmetic, shown only when the machine is
        // free. The button's own round is waited for, at most 20 seconds.
        private static void ShowNext(CosmeticShopMachine machine)
        {
            if (machine.stateCurrent != CosmeticShopMachine.State.StateReady || machine.interactingPlayer != null) return;
            if (_ownRoundOpen)
            {
                // The button's own round gets up to 20 seconds. After that the reveals start, and
                // that round is no longer counted.
                if (Time.unscaledTime - _ownRoundSince < 20f) return;
                _ownRoundOpen = false;
            }
            if (Time.unscaledTime < _retryAt || machine.stateTimer > 0f) return;
            if (_showNow < 0)
            {
                // With the queue empty and nothing being shown, the run ends.
                if (ShowQueue.Count == 0) { Finish("done"); return; }
                _showNow = ShowQueue.Dequeue();
                _attempts = 0;
            }
            if (_attempts >= 4)
            {
                Finish("stopped showing (the machine did not answer); every cosmetic was given already");
                return;
            }
            _attempts++;
            _retryAt = Time.unscaledTime + 3f;
            Show(machine, _showNow);
        }

        // --- the per week limit --------------------------------------------------

        // Read through the week check, so a new week shows as soon as it starts.
        internal static int Allowance
        {
            get { return WeekChecked(() => _allowance); }
        }

        internal static int StillFree
        {
            get { return WeekChecked(() => Mathf.Max(0, _allowance - _given)); }
        }

        private static int WeekChecked(Func<int> read)
        {
            CheckWeek();
            return read();
        }

        private static int Spend(int asked)
        {
            CheckWeek();
            // Clamped to what is free this week; asking 0, or having nothing free, spends nothing.
            int give = Mathf.Clamp(asked, 0, Mathf.Max(0, _allowance - _given));
            if (give <= 0) return give;
            _given += give;
            WriteCount();
            HostPlugin.Journal.LogInfo("[tokens] limit: " + give.ToString() + " given, "
                + (_allowance - _given).ToString() + " of " + _allowance.ToString() + " left this week.");
            return give;
        }

        // Given tokens that were taken away again free their place in the week.
        private static void Refund(int count)
        {
            CheckWeek();
            // No more can be taken back than was given this week.
            count = Mathf.Clamp(count, 0, _given);
            if (count <= 0) return;
            _given -= count;
            WriteCount();
            HostPlugin.Journal.LogInfo("[tokens] limit: " + count.ToString() + " taken back, "
                + (_allowance - _given).ToString() + " of " + _allowance.ToString() + " left this week.");
        }

        // A new week when the month or the week has changed; at most once a second. The
        // clock going back is ignored: the latest date seen is kept.
        private static void CheckWeek()
        {
            float now = Time.unscaledTime;
            // Before the first read the date is always looked at; after that, at most once per
            // second of unscaled time.
            if (_countRead && now < _nextDateLook) return;
            _nextDateLook = now + 1f;
            if (!_countRead) ReadCount();
            DateTime today = DateTime.Now.Date;
            // Today never goes back before the latest day seen, so turning the clock back does not
            // reopen an earlier week.
            if (today < _latestDay) today = _latestDay;
            string month = today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // Days 1 to 7 are week 0 and days 8 to 14 week 1. Days 29, 30 and 31 all land in week
            // 4, since (day - 1) / 7 is 4 for each of them.
            int week = Mathf.Min((today.Day - 1) / 7, 4);
            if (month == _countMonth && week == _countWeek) return;
            if (month != _countMonth)
            {
                // A new month starts over at WeekStart, with no carry-over.
                _allowance = WeekStart;
            }
            else
            {
                int unused = Mathf.Max(0, _allowance - _given);
                // Carry-over is half the unused count, rounded down and capped at MostBonus. With
                // 5 unused the week gets 7 + 2 = 9, with 3 unused it gets 8, and with 1 unused it
                // gets 7. It reads the old week's _allowance and _given, so it has to run before
                // they are reset below.
                _allowance = WeekStart + Mathf.Min(MostBonus, unused / 2);
            }
            // The new week's given tokens start at zero, by colour too.
            _given = 0;
            Array.Clear(GivenOnHand, 0, Colours);
            _givenLoose = 0;
            _countMonth = month;
            _countWeek = week;
            _latestDay = today;
            WriteCount();
            HostPlugin.Journal.LogInfo("[tokens] limit: new week (" + month + " week " + (week + 1).ToString()
                + "): " + _allowance.ToString() + " tokens.");
        }

        // Given tokens that have since been used are no longer in the stack: the per colour
        // count comes down to what is left, while the week's count stays as it is.
        private static void Settle(List<int> stack)
        {
            if (stack == null) return;
            bool changed = false;
            int onHand = 0;
            for (int kind = 0; kind < Colours; kind++)
            {
                if (GivenOnHand[kind] <= 0) continue;
                int inStack = stack.Count(t => t == kind);
                // The on-hand counts only ever go down here and _given is left alone, so a given
                // token that was used still holds its place in the week.
                if (inStack < GivenOnHand[kind])
                {
                    HostPlugin.Journal.LogInfo("[tokens] limit: " + (GivenOnHand[kind] - inStack).ToString()
                        + " given " + ((SemiFunc.Rarity)kind) + " token(s) were used; they stay counted this week.");
                    GivenOnHand[kind] = inStack;
                    changed = true;
                }
                onHand += GivenOnHand[kind];
            }
            // Tokens not counted by colour are the loose given ones, and there can be no more of
            // them than the rest of the stack. Ten tokens with 6 counted by colour leaves room for
            // at most 4 loose.
            int looseNow = Mathf.Max(0, stack.Count - onHand);
            if (_givenLoose > looseNow)
            {
                HostPlugin.Journal.LogInfo("[tokens] limit: " + (_givenLoose - looseNow).ToString()
                    + " given token(s) were used; they stay counted this week.");
                _givenLoose = looseNow;
                changed = true;
            }
            if (changed) WriteCount();
        }

        // Before the game adds a token: the week is checked and the stack settled first.
        private static void BeforeTokenAdded()
        {
            try
            {
                CheckWeek();
                MetaManager meta = MetaManager.instance;
                Settle(meta != null ? meta.cosmeticTokens : null);
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] limit, token added: " + exception.Message);
            }
        }

        // A token earned in the game, added the game's own way; if that fails, what was
        // added is saved.
        internal static void Earned(SemiFunc.Rarity colour)
        {
            MetaManager meta = MetaManager.instance;
            if (meta == null || meta.cosmeticTokens == null) return;
            try
            {
                // Going through CosmeticTokenAdd runs the BeforeTokenAdded prefix, so the week is
                // checked and the stack settled before the new token lands.
                meta.CosmeticTokenAdd(colour);
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] earned token, coin row: " + exception.Message);
                try { meta.Save(); }
                catch (Exception) { }
            }
        }

        // The week count is kept in two places: a small file beside the game's saves and the
        // player prefs. Both are read and the later (or the stricter) count wins.
        private static void ReadCount()
        {
            // Set first, so the read happens once per session even when both copies fail.
            _countRead = true;
            string fromFile = null;
            string fromPrefs = null;
            try
            {
                string path = Path.Combine(Application.persistentDataPath, CountFile);
                if (File.Exists(path)) fromFile = File.ReadAllText(path).Trim();
            }
            catch (Exception) { /* the prefs copy below still counts */ }
            try { fromPrefs = PlayerPrefs.GetString(CountPref, string.Empty); }
            catch (Exception) { }
            WeekCount saved = ParseCount(fromFile);
            WeekCount fromThe = ParseCount(fromPrefs);
            // When only one copy can be read, that one is used.
            WeekCount best = saved != null && fromThe != null ? Newer(saved, fromThe) : (saved ?? fromThe);
            Array.Clear(GivenOnHand, 0, Colours);
            _givenLoose = 0;
            if (best == null)
            {
                _countMonth = string.Empty;
                _countWeek = -1;
                _allowance = WeekStart;
                _given = 0;
                return;
            }
            _countMonth = best.Month;
            _countWeek = best.Week;
            // Never below WeekStart, whatever was stored; ParseCount has already capped it at
            // WeekStart + MostBonus.
            _allowance = Mathf.Max(WeekStart, best.Allow);
            _given = best.Used;
            _latestDay = best.Last;
            // Per colour; a count saved without colours is all loose.
            int take = _given;
            for (int kind = 0; kind < Colours; kind++)
            {
                // Each colour gets at most what is left of the week's used count. With used=5 and
                // left=3,4,0,0 the colours become 3, 2, 0, 0, and nothing is left for loose. A
                // count saved without a left field puts all 5 in loose.
                GivenOnHand[kind] = Mathf.Clamp(best.OnHand[kind], 0, take);
                take -= GivenOnHand[kind];
            }
            _givenLoose = best.ColoursNoted ? Mathf.Clamp(best.Loose, 0, take) : take;
        }

        private static WeekCount Newer(WeekCount one, WeekCount two)
        {
            // Months are stored as fixed-width yyyy-MM, so an ordinal compare puts them in date
            // order.
            int order = string.CompareOrdinal(one.Month, two.Month);
            if (order != 0) return order > 0 ? one : two;
            if (one.Week != two.Week) return one.Week > two.Week ? one : two;
            // For the same month and week, the copy with fewer tokens free is kept, so the
            // stricter count wins.
            return one.Free <= two.Free ? one : two;
        }

        private static WeekCount ParseCount(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return null;
            try
            {
                WeekCount count = new WeekCount();
                string[] fields = stored.Split(';');
                for (int at = 0; at < fields.Length; at++)
                {
                    int split = fields[at].IndexOf('=');
                    // Fields without a key before "=" are skipped, and unknown keys are ignored.
                    if (split <= 0) continue;
                    string key = fields[at].Substring(0, split).Trim();
                    string value = fields[at].Substring(split + 1).Trim();
                    if (key == "month") count.Month = value;
                    else if (key == "week") count.Week = int.Parse(value, CultureInfo.InvariantCulture);
                    else if (key == "allow") count.Allow = Mathf.Clamp(int.Parse(value, CultureInfo.InvariantCulture), 0, WeekStart + MostBonus);
                    else if (key == "used") count.Used = Mathf.Max(0, int.Parse(value, CultureInfo.InvariantCulture));
                    else if (key == "last") DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out count.Last);
                    else if (key == "loose") count.Loose = Mathf.Max(0, int.Parse(value, CultureInfo.InvariantCulture));
                    else if (key == "left")
                    {
                        count.ColoursNoted = true;
                        string[] parts = value.Split(',');
                        // Values past the fourth are ignored, and an unreadable value leaves that
                        // colour at 0.
                        for (int kind = 0; kind < Colours && kind < parts.Length; kind++)
                        {
                            int left;
                            if (int.TryParse(parts[kind].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out left)) count.OnHand[kind] = Mathf.Max(0, left);
                        }
                    }
                }
                // An entry without a month, or with a number int.Parse cannot read, is dropped
                // whole and treated as not saved.
                return string.IsNullOrEmpty(count.Month) ? null : count;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void WriteCount()
        {
            // The format is
            // "month=yyyy-MM;week=N;allow=N;used=N;last=yyyy-MM-dd;left=a,b,c,d;loose=N", the keys
            // ParseCount reads back.
            string stored = "month=" + _countMonth + ";week=" + _countWeek.ToString() + ";allow="
                + _allowance.ToString() + ";used=" + _given.ToString() + ";last="
                + _latestDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ";left="
                + GivenOnHand[0].ToString() + "," + GivenOnHand[1].ToString() + ","
                + GivenOnHand[2].ToString() + "," + GivenOnHand[3].ToString() + ";loose="
                + _givenLoose.ToString();
            try
            {
                // Each copy is written on its own, so one failing still keeps the other.
                File.WriteAllText(Path.Combine(Application.persistentDataPath, CountFile), stored);
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] limit file: " + exception.Message);
            }
            try
            {
                PlayerPrefs.SetString(CountPref, stored);
                PlayerPrefs.Save();
            }
            catch (Exception)
            {
                // the file copy above still counts
            }
        }

        // Adds tokens of a colour straight to the game's list and saves.
        // Returns how many were really given.
        private static int AddTokens(SemiFunc.Rarity colour, int amount)
        {
            try
            {
                MetaManager meta = MetaManager.instance;
                if (meta == null)
                {
                    HostPlugin.Journal.LogWarning("[tokens] the game's token store is not there (not in a run?).");
                    return 0;
                }
                List<int> stack = meta.cosmeticTokens;
                if (stack == null)
                {
                    HostPlugin.Journal.LogWarning("[tokens] the game's token list was not found.");
                    return 0;
                }
                // At least 1 and at most 999 per call.
                int count = Mathf.Clamp(amount, 1, MostPerColour);
                // Added at the end, where the machine spends from.
                stack.AddRange(Enumerable.Repeat((int)colour, count));
                // The coin row is not told of a direct list change, so it is drawn again.
                try { if (CosmeticTokenUI.instance != null) CosmeticTokenUI.instance.Setup(); }
                catch (Exception) { /* the row follows on the game's next change */ }
                try { meta.Save(); }
                catch (Exception exception)
                {
                    HostPlugin.Journal.LogWarning("[tokens] save: " + exception.Message);
                }
                HostPlugin.Journal.LogInfo("[tokens] gave yourself " + count.ToString() + " "
                    + colour.ToString() + " token(s) (now " + stack.Count.ToString() + " in all).");
                return count;
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] give: " + exception.Message);
                return 0;
            }
        }

        // Removes tokens of a colour from the end of the game's list and saves.
        // Returns how many were really taken away.
        private static int RemoveTokens(SemiFunc.Rarity colour, int amount)
        {
            try
            {
                MetaManager meta = MetaManager.instance;
                List<int> stack = meta != null ? meta.cosmeticTokens : null;
                if (stack == null) return 0;
                int count = Mathf.Clamp(amount, 1, MostPerColour);
                int taken = 0;
                // Taken from the end, so the latest tokens of the colour go first.
                for (int at = stack.Count - 1; at >= 0 && taken < count; at--)
                {
                    if (stack[at] != (int)colour) continue;
                    stack.RemoveAt(at);
                    taken++;
                }
                if (taken > 0)
                {
                    try { if (CosmeticTokenUI.instance != null) CosmeticTokenUI.instance.Setup(); }   // the list is changed underneath, as on AddTokens
                    catch (Exception) { }
                    try { meta.Save(); }
                    catch (Exception exception)
                    {
                        HostPlugin.Journal.LogWarning("[tokens] save: " + exception.Message);
                    }
                }
                HostPlugin.Journal.LogInfo("[tokens] took " + taken.ToString() + " "
                    + colour.ToString() + " token(s) away (now " + stack.Count.ToString() + " in all).");
                return taken;
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[tokens] take: " + exception.Message);
                return 0;
            }
        }

        internal static string GiveSelf(IEnumerable<int> colours, int amount)
        {
            int room = StillFree;
            if (room <= 0) return Tr.T("Token Abuse Limit: no tokens left this week.");
            // The stack is settled first, so used tokens are not counted as still on hand.
            MetaManager meta = MetaManager.instance;
            Settle(meta != null ? meta.cosmeticTokens : null);
            int given = 0;
            foreach (int kind in colours.OrderBy(k => k))
            {
                // The week's room is shared across the colours in ascending order. Room 5 and
                // amount 3 for two colours gives 3, then 2; a third colour gets none.
                int take = Mathf.Min(amount, room - given);
                if (take <= 0) break;
                int one = AddTokens((SemiFunc.Rarity)kind, take);
                // Only what AddTokens really added is noted for the colour.
                if (kind >= 0 && kind < Colours) GivenOnHand[kind] += one;
                given += one;
            }
            // Spend is called after the tokens are in, with the count actually added.
            if (given > 0) Spend(given);
            if (given <= 0) return Tr.T("Could not give tokens (only in a run, see the log).");
            return Tr.F("Gave yourself {0} cosmetic token(s) ({1} left this week).", given, StillFree);
        }

        internal static string TakeSelf(IEnumerable<int> colours, int amount)
        {
            CheckWeek();
            MetaManager meta = MetaManager.instance;
            // The stack is settled first, so only given tokens still on hand are taken back.
            Settle(meta != null ? meta.cosmeticTokens : null);
            int taken = 0;
            int back = 0;
            foreach (int kind in colours.OrderBy(k => k))
            {
                int one = RemoveTokens((SemiFunc.Rarity)kind, amount);
                taken += one;
                // Given tokens of the colour are refunded first, then loose given ones; the
                // player's own tokens refund nothing.
                int own = kind >= 0 && kind < Colours ? Mathf.Min(one, GivenOnHand[kind]) : 0;
                if (own > 0) GivenOnHand[kind] -= own;
                // Only what the colour's own count did not cover comes from the loose given ones.
                // Removing 4 with 1 given of the colour and 2 loose refunds 1 + 2 = 3.
                int loose = Mathf.Min(one - own, _givenLoose);
                _givenLoose -= loose;
                back += own + loose;
            }
            if (back > 0) Refund(back);
            if (taken <= 0) return Tr.T("You have none of that colour.");
            return Tr.F("Took {0} cosmetic token(s) away ({1} left this week).", taken, StillFree);
        }

        // --- wire: a guest's run and the host's payments -------------------------

        // A guest's run is put on its player properties as "aio:tokens": the batch number
        // (new per run), the mode (0 none, 1 rounds, 6 all at once), the money round's colour,
        // extra tokens and ticket, and the money asked per colour in this batch. The host pays
        // and notes each payment in "aio:tokpay": the newest few "ticket,claimer,colour,extra,money"
        // joined by ";" (claimer 0 is the host).
        private sealed class Claimer
        {
            internal int Batch = -1;
            internal int Way = -1;
            internal readonly int[] Paid = new int[Colours];
            internal int RoundTicket;
        }
        private static Mode _modeShown = Mode.None;
        private static readonly int[] CashAsked = new int[Colours];
        private static string _lastPut = string.Empty;

        private enum Mode { None, Rounds, AllAtOnce = 6 }
        private static readonly Dictionary<int, Claimer> Claimers = new Dictionary<int, Claimer>();
        private static readonly Dictionary<int, float> ClaimingUntil = new Dictionary<int, float>();
        private static readonly HashSet<int> FreeClaimers = new HashSet<int>();
        private static readonly Dictionary<int, int[]> RoundCash = new Dictionary<int, int[]>();
        private static readonly List<string> PaidLines = new List<string>();
        private static string _paidFrom = string.Empty;
        private static int _paidSeen = -1;

        private static bool HostKnowsTokens
        {
            get { return Rights.HostRuns; }
        }

        // Only a guest talks, and only to a host known to answer.
        private static bool TalksToHost
        {
            get { return !World.Host && SemiFunc.IsMultiplayer() && HostKnowsTokens; }
        }

        // A new run starts a new batch, with nothing asked yet.
        private static void Tell(Mode mode)
        {
            if (mode != Mode.None)
            {
                _batchNumber++;
                Array.Clear(CashAsked, 0, CashAsked.Length);
            }
            _modeShown = mode;
            PutState();
        }

        private static void AskRoundCash(int kind, int extra)
        {
            _roundTicket++;
            _roundKind = kind;
            _roundExtra = extra;
            PutState();
        }

        // Money asked of the host for tokens spent all at once.
        private static void AskCash(int kind, int count)
        {
            if (kind < 0 || kind > 3 || count <= 0) return;
            CashAsked[kind] += count;
            PutState();
        }

        private static void PutState()
        {
            if (!TalksToHost) return;
            // The order matters. Take reads batch, mode, round colour, extra and ticket, then the
            // four asked counts at indices 5 to 8.
            object[] flags = { _batchNumber, (int)_modeShown, _roundKind, _roundExtra, _roundTicket,
                CashAsked[0], CashAsked[1], CashAsked[2], CashAsked[3] };
            string text = string.Join("/", Array.ConvertAll(flags, part => part.ToString()));
            // An unchanged report is not sent again. _lastPut changes only when Put succeeds, so a
            // failed put is tried again on the next change.
            if (text == _lastPut) return;
            if (Wire.Put("aio:tokens", flags)) _lastPut = text;
        }

        // Every frame in a room: the host reads the guests' runs, a guest reads the host's
        // payment notes.
        private static void ReadWire()
        {
            if (!Wire.InRoom)
            {
                Claimers.Clear();
                _paidFrom = string.Empty;
                // Outside a room every host-side view is dropped, so the next room starts over.
                _lastPut = string.Empty;
                return;
            }
            if (World.Host) ReadClaimers();
            else ReadPayments();
        }

        private static void ReadClaimers()
        {
            Player[] others;
            try
            {
                others = PhotonNetwork.PlayerListOthers;
            }
            catch (Exception) { return; }
            if (others == null) return;
            foreach (Player one in others)
            {
                object[] state = Wire.Get(one, "aio:tokens") as object[];
                // Reports shorter than nine fields, or holding anything but ints, are skipped.
                if (state == null || state.Length < 9) continue;
                int[] parts = new int[9];
                bool numbers = true;
                for (int at = 0; at < 9 && numbers; at++)
                {
                    object value = state[at];
                    if (value is int) parts[at] = (int)value;
                    else numbers = false;
                }
                if (!numbers) continue;
                Take(one.ActorNumber, parts);
            }
        }

        // One guest's report: a new batch starts over; a change of mode starts or stops the
        // claim; a new round ticket notes that round's money; money asked beyond what was
        // paid is paid now, in an all at once run.
        private static void Take(int actor, int[] state)
        {
            int batch = state[0];
            int way = state[1];
            int kind = state[2];
            int extra = state[3];
            int round = state[4];
            Claimer claimer;
            if (!Claimers.TryGetValue(actor, out claimer))
            {
                // First sight: what was already asked before is not paid again.
                claimer = new Claimer { Batch = batch, RoundTicket = round, Way = -1 };
                for (int colour = 0; colour < Colours; colour++) claimer.Paid[colour] = state[5 + colour];
                Claimers[actor] = claimer;
            }
            if (claimer.Batch != batch)
            {
                claimer.Batch = batch;
                claimer.Way = -1;
                // A new batch restarts the paid counts at 0, so the new run's asked counts are
                // paid in full.
                Array.Clear(claimer.Paid, 0, claimer.Paid.Length);
            }
            if (claimer.Way != way)
            {
                claimer.Way = way;
                // Mode.None is 0, the same value as NoneMoved.
                if (way == NoneMoved)                     // the claim stopped
                {
                    ClaimingUntil.Remove(actor);
                    RoundCash.Remove(actor);
                    FreeClaimers.Remove(actor);
                }
                else
                {
                    // A started claim counts as running for ClaimLasts (10 minutes) from this
                    // change.
                    ClaimingUntil[actor] = Time.unscaledTime + ClaimLasts;
                    if (way == (int)Mode.AllAtOnce) FreeClaimers.Add(actor); else FreeClaimers.Remove(actor);
                }
            }
            if (round != claimer.RoundTicket)
            {
                claimer.RoundTicket = round;
                if (kind >= 0 && kind <= 3 && extra > 0)
                {
                    // Stored as {colour, extra capped at 999, request time in whole seconds}.
                    // AfterMoneyPhase drops it after 30 seconds.
                    RoundCash[actor] = new[] { kind, Mathf.Min(extra, MostPerColour), Mathf.RoundToInt(Time.unscaledTime) };
                    ClaimingUntil[actor] = Time.unscaledTime + ClaimLasts;
                }
            }
            for (int colour = 0; colour < Colours; colour++)
            {
                // Only the growth since the last report is paid. Asked 5 of kind 1 with 3 already
                // paid pays 2 × 4 = 8, that is +$8K.
                int more = state[5 + colour] - claimer.Paid[colour];
                if (more <= 0) continue;
                claimer.Paid[colour] = state[5 + colour];
                if (FreeClaimers.Contains(actor) && CosmeticShopMachine.instance != null)
                {
                    int extraCount = Mathf.Min(more, MostPerColour);
                    int money = extraCount * MoneyOf(colour);
                    AddMoney(money);
                    Announce(money, colour, extraCount, actor);
                    HostPlugin.Journal.LogInfo("[tokens] all at once: host added " + extraCount.ToString() + " "
                        + NameOf(colour).ToLowerInvariant() + " token(s) of a guest as money: +$" + money.ToString() + "K");
                }
            }
        }

        // One payment on the host's note list, the newest few kept.
        private static void Announce(int amount, int kind, int extra, int claimer)
        {
            if (!World.Host || !Wire.InRoom) return;
            _paidTicket++;
            PaidLines.Add(string.Join(",", TokenText.ConvertAll(new[] { _paidTicket, claimer, kind, extra, amount })));
            while (PaidLines.Count > PaidKept) PaidLines.RemoveAt(0);
            Wire.Put("aio:tokpay", string.Join(";", PaidLines.ToArray()));
        }

        // Whether a player is in a claim run: the local player's own run, or a guest's run
        // still counted on the host.
        private static bool Claiming(PlayerAvatar who)
        {
            if (who == null) return false;
            // The local player is claiming while its own run is going, whatever ClaimingUntil
            // holds.
            if (who == SemiFunc.PlayerGetLocal()) return _running;
            try
            {
                Player theirs = who.photonView != null ? who.photonView.Owner : null;
                float until;
                return theirs != null && ClaimingUntil.TryGetValue(theirs.ActorNumber, out until)
                    && until > Time.unscaledTime;
            }
            catch (Exception) { return false; }
        }

        private static bool Free(PlayerAvatar who)
        {
            if (who == null) return false;
            if (who == SemiFunc.PlayerGetLocal()) return _running && _allAtOnce;
            // Only the host keeps FreeClaimers.
            if (!World.Host || FreeClaimers.Count == 0) return false;
            try
            {
                Player theirs = who.photonView != null ? who.photonView.Owner : null;
                return theirs != null && FreeClaimers.Contains(theirs.ActorNumber) && Claiming(who);
            }
            catch (Exception) { return false; }
        }

        // A guest reads the host's payment notes, each once; the notes already there when a
        // room is first seen are skipped.
        private static void ReadPayments()
        {
            Player host = Wire.Boss;
            if (host == null) return;
            string from = Wire.RoomName + "#" + host.ActorNumber;
            string text = Wire.Text(host, "aio:tokpay") ?? string.Empty;
            bool newRoom = from != _paidFrom;
            if (newRoom)
            {
                _paidFrom = from;
                _paidSeen = -1;             // the host's numbering starts over with the room
            }
            string[] items = text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int at = 0; at < items.Length; at++)
            {
                string[] fields = items[at].Split(',');
                int number, claimer, colour, extra, money;
                if (fields.Length != 5
                    || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                    || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out claimer)
                    || !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out colour)
                    || !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out extra)
                    || !int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out money)) continue;
                // Note numbers only grow within a room, so each note is acted on once.
                if (number <= _paidSeen) continue;
                _paidSeen = number;
                // On the first look at a room, the numbers are recorded but nothing is paid out or
                // taken.
                if (newRoom) continue;
                if (money > 0) Pop(money);
                Player me = Wire.Self;
                // Only notes naming this player take tokens; the others only show the pop-up.
                if (me != null && claimer == me.ActorNumber) PaidFor(colour, extra);
            }
        }
    }
}
