/*
 * Binds the Spawn section: how many copies one spawn makes, whether spawned enemies and items
 * stay, the name part that Spawn Shotgun searches for, and how many entries a spawn list may draw.
 */
namespace AllInOneHost
{
    using BepInEx.Configuration;

    internal static partial class Opt
    {
        /// <summary>Spawning.</summary>
        internal static class Make
        {
            internal static ConfigEntry<int> Amount;
            /// <summary>Most entries one list draws at once; every entry is a button.</summary>
            internal static ConfigEntry<int> ListLimit;
            internal static ConfigEntry<bool> EnemiesStay, ItemsStay;
            internal static ConfigEntry<string> ShotgunName;

            internal static void Bind()
            {
                // The range keeps the copy count between 1 and 100, so it can never be 0.
                Amount = Whole("Spawn", "Amount", 1, 1, 100, "How many copies one spawn click makes.");
                EnemiesStay = On("Spawn", "Enemies Stay", false, "Enemies spawned from the window never despawn by themselves.");
                ItemsStay = On("Spawn", "Items Stay", false, "Host: spawned items count as bought, so they return next level like shop items.");
                ShotgunName = Text("Spawn", "Shotgun Item", "shotgun", "Part of the item name that Spawn Shotgun looks for.");
                // Runs from 50 to 3000 entries, 800 by default; the floor keeps a list from being
                // cut too short.
                ListLimit = Whole("Spawn", "Spawn List Limit", 800, 50, 3000, "Most entries a spawn list draws at once. Each entry is a button, so very long lists stutter.");
            }
        }
    }
}
