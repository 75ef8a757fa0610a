namespace AllInOneHost.Pilot
{
    /// <summary>What the pilot is sent to do: come to the player, go to an extraction, go to the truck, or open one and drive in.</summary>
    internal enum Errand
    {
        Call,
        Pad,
        Truck,
        Enter
    }
}
