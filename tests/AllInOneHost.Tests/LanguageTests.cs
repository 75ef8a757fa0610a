using System.Linq;
using Xunit;

namespace AllInOneHost.Tests
{
    // The language list on the Settings page: picking a tongue turns the window's texts into it.
    [Collection("game")]
    public sealed class LanguageTests
    {
        readonly Game game;
        public LanguageTests(Game game) => this.game = game;

        // Clicks the topmost drawn text reading one of the given texts, at its middle.
        void Click(params string[] texts)
        {
            var hit = game.Host.Drawn.Where(d => texts.Contains(d.Text.Trim())).OrderBy(d => d.Rect.y).First().Rect;
            game.Run("click " + hit.center.x + " " + hit.center.y, "frames 30");
        }

        // Scrolls the open Settings page from the top until the row of the named language is shown,
        // then clicks it right of the text, clear of the FPS overlay box at the left.
        void Pick(string name)
        {
            game.Run("wheel 500 400 -300", "frames 30");
            for (int i = 0; i < 40; i++)
            {
                var row = game.Host.Drawn.Where(d => d.Text.Trim() == name && d.Rect.y > 225f && d.Rect.yMax < 640f).ToList();
                if (row.Count > 0)
                {
                    game.Run("click 320 " + row[0].Rect.center.y, "frames 30");
                    return;
                }
                game.Run("wheel 500 400 1", "frames 20");
            }
            throw new Xunit.Sdk.XunitException("\"" + name + "\" not found on the page:\n" + game.Screen());
        }

        [Fact]
        public void PickedLanguageChangesTheTextsAndEnglishTurnsThemBack()
        {
            try
            {
                game.Open("Settings", "Interface");
                Pick("Deutsch");
                var screen = game.Screen();
                Assert.Contains(") Einstellungen\n", screen);
                Assert.Contains(") Spieler\n", screen);
                Assert.DoesNotContain(") Settings\n", screen);
                Click("Me", "Ich");
                game.Run("wheel 500 400 -300", "frames 30");   // the page from its top, where other tests left it
                Assert.Contains(") Kräfte\n", game.Screen());
                Assert.DoesNotContain("does not line up", game.Log());

                Click("Einstellungen");
                Click("Oberfläche");
                Pick("English");
                screen = game.Screen();
                Assert.Contains(") Settings\n", screen);
                Assert.Contains(") Players\n", screen);
                Assert.DoesNotContain(") Einstellungen\n", screen);
                Click("Me");
                game.Run("wheel 500 400 -300", "frames 30");
                Assert.Contains(") Powers\n", game.Screen());
            }
            finally
            {
                // Every other test reads the window in English.
                if (HostPlugin.Prefs.Language.Value != "English") HostPlugin.Prefs.Language.Value = "English";
                game.Close();
            }
        }
    }
}
