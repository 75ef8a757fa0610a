using AllInOneHost.Ui;

// The pages, one per subject, in the order the panel shows them.
namespace AllInOneHost.Pages
{
    internal static class Book
    {
        /// <summary>
        /// A fresh set of pages on every call; this order is the order the panel shows.
        /// </summary>
        internal static Page[] All() => new Page[]
        {
            new MePage(),
            new HomePage(),
            new PlayersPage(),
            new SpawnPage(),
            new LevelPage(),
            new ValuablesPage(),
            new CartsPage(),
            new LobbyPage(),
            new SettingsPage(),
        };
    }
}
