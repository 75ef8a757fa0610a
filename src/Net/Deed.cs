namespace AllInOneHost.Net
{
    /// <summary>What a player asks the host to do. Sent as an int, so a number once written never changes.</summary>
    internal enum Deed
    {
        MeFriend = 0, Steady = 1, Unseen = 2,
        MeTruck = 3, MePad = 4,
        Fetch = 5, FriendTruck = 6, FriendPad = 7,
        PullLoot = 8, PadOpen = 9, PadFinish = 10, Boot = 11,
        BeastSlay = 12, BeastFetch = 13, BeastGone = 14,
        RaiseMe = 15, RaiseFriend = 16, Slay = 17, Wings = 18, Exile = 19, Make = 20,
        CarryLift = 21, CarryPin = 22, CarryDrop = 23, CarryClimb = 24, CarryLeave = 25,
        PilotCall = 26, PilotPad = 27, PilotTruck = 28, PilotEnter = 29, PilotNext = 30, PilotHalt = 31
    }
}
