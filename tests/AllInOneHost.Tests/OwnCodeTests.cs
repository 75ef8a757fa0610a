using System.Linq;
using AllInOneHost.Features;
using AllInOneHost.Game;
using AllInOneHost.Net;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    /// <summary>The rules the jobs rest on in the plug-in's own code that the first commit lacked.</summary>
    [Collection("game")]
    public sealed class OwnCodeTests
    {
        readonly Game game;
        public OwnCodeTests(Game game) => this.game = game;

        PlayerAvatar Body(string nick) =>
            GameBoot.Avatar(PhotonNetwork.PlayerListOthers.First(p => p.NickName == nick));

        [Fact]
        public void RightsAndMarksAreWrittenToTheGrantTextAndReadBack()
        {
            game.Players("Bob", "Ann");
            var bob = Body("Bob");
            string id = World.Id(bob);
            Rights.Set(bob, Right.Kill | Right.Revive, true);
            Deeds.Godly.Add(id);
            Link.Dirty();
            game.Run("frames 5");
            try
            {
                string table = PhotonNetwork.LocalPlayer.CustomProperties["aio:grant"] as string;
                Assert.True(Rights.Decode(table, id, out Right rights, out Mark marks), table);
                Assert.Equal(Right.Kill | Right.Revive, rights);
                Assert.Equal(Mark.Godly, marks);
                // A player with nothing granted has no row, and a shorter id never reads a longer one's row.
                Assert.False(Rights.Decode(table, World.Id(Body("Ann")), out _, out _));
                Assert.False(Rights.Decode(table, id.Substring(0, id.Length - 1), out _, out _));
            }
            finally
            {
                Rights.Set(bob, Right.Kill | Right.Revive, false);
                Deeds.Godly.Remove(id);
                Link.Dirty();
            }
        }

        [Fact]
        public void TheWatchRecordsAModTeleportButNotTheHostsMove()
        {
            game.Players("Bob");
            game.FreshLevel();
            game.Run("frames 330");  // moves are judged once the level has settled
            Watchman.Forgive();
            var bob = Body("Bob");
            // The host moves him: no offence.
            Assert.True(Moves.Player(bob, bob.transform.position + new Vector3(30f, 0f, 0f), bob.transform.rotation, "test", true));
            game.Run("frames 300");  // the host's move excuses him for a while, then that is over too
            Assert.False(Watchman.Offended(bob));
            // His own mod moves him: an offence, and he is put back.
            Vector3 before = bob.transform.position;
            game.Run("as Bob move by 0 0 60", "frames 60");
            Assert.True(Watchman.Offended(bob), game.Log());
            Assert.Contains("mod teleport put back", Watchman.Why(bob));
            Assert.True(Vector3.Distance(bob.transform.position, before) < 5f);
            Watchman.Forgive();
        }

        [Fact]
        public void ThePilotKeysSendTheCartOnItsErrand()
        {
            game.FreshLevel();
            game.Close();
            Opt.Pilot.Enabled.Value = true;
            try
            {
                game.Run("key J", "frames 10");
                Assert.StartsWith("rolling to you", AllInOneHost.Pilot.Ghost.Status);
                game.Run("key J", "key L", "frames 10");
                Assert.StartsWith("heading for the truck", AllInOneHost.Pilot.Ghost.Status);
                game.Run("key L");
            }
            finally { Opt.Pilot.Enabled.Value = false; }
        }
    }
}
