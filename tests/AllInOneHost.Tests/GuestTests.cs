using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Photon.Pun;
using Xunit;

namespace AllInOneHost.Tests
{
    [Collection("game")]
    public class GuestTests
    {
        readonly Game game;
        public GuestTests(Game game) { this.game = game; }

        // The test's game hosts and serves its room; a second start program joins it as a guest with the
        // plug-in, is seen with its stamp, and asks the host (Players page, "Teleport To Player"): the host does it.
        [Fact]
        public void GuestJoinsTheServedRoomAndItsAskIsCarriedOutOnTheHost()
        {
            game.Lobby();
            for (int i = 0; i < 600 && !PhotonNetwork.CurrentRoom.IsOpen; i++) game.Host.Step(1);
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Assert.StartsWith("serving", game.Run("serve 127.0.0.1:" + port));
            string dir = Path.Combine(Path.GetTempPath(), "aio-guest-" + Guid.NewGuid().ToString("N"));
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] { StartDll(), "--dir", dir, "--join-room", "127.0.0.1:" + port, "--name", "Gus" }) info.ArgumentList.Add(a);
            using var guest = Process.Start(info);
            guest.OutputDataReceived += (s, e) => { };
            guest.ErrorDataReceived += (s, e) => { };
            guest.BeginOutputReadLine();
            guest.BeginErrorReadLine();
            try
            {
                Photon.Realtime.Player gus = null;
                // The host keeps playing while the guest boots and joins; its plug-in then stamps itself.
                for (int i = 0; i < 3000 && (gus == null || !gus.CustomProperties.ContainsKey("aio:ver")) && !guest.HasExited; i++)
                {
                    game.Host.Step(1);
                    gus = PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.NickName == "Gus");
                    if (gus == null) System.Threading.Thread.Sleep(5);
                }
                Assert.NotNull(gus);
                Assert.True(PhotonNetwork.IsMasterClient);
                Assert.False(gus.IsMasterClient);
                Assert.Contains("Gus", game.World());
                Assert.Equal("1.0.0", gus.CustomProperties["aio:ver"]);
                game.Log();
                guest.StandardInput.Write("frames 30\nkey F5\nclick \"Players\"\nframes 5\nclick \"Teleport To Player\"\nframes 30\n");
                guest.StandardInput.Flush();
                string log = "";
                for (int i = 0; i < 2000 && !log.Contains("[asks] Gus (allowed) teleported to") && !guest.HasExited; i++)
                {
                    game.Host.Step(1);
                    log += game.Log();
                    System.Threading.Thread.Sleep(5);
                }
                Assert.Contains("[asks] Gus (allowed) teleported to", log);
            }
            finally
            {
                try { guest.Kill(true); } catch (InvalidOperationException) { }
                guest.WaitForExit(5000);
                RoomLink.Stop();
                for (int i = 0; i < 400 && PhotonNetwork.PlayerListOthers.Any(p => p.NickName == "Gus"); i++) { game.Host.Step(1); System.Threading.Thread.Sleep(5); }
                try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            Assert.True(!PhotonNetwork.PlayerListOthers.Any(p => p.NickName == "Gus"), string.Join("\n", game.Log().Split('\n').Where(l => l.Contains("room") || l.Contains("Gus") || l.Contains("network"))));
        }

        // The start program next to the tests, or the one its own build put beside them.
        static string StartDll()
        {
            string here = Path.GetDirectoryName(typeof(Start.Host).Assembly.Location);
            if (File.Exists(Path.Combine(here, "Start.runtimeconfig.json"))) return Path.Combine(here, "Start.dll");
            return Path.GetFullPath(Path.Combine(here, "..", "..", "Start", "debug", "Start.dll"));
        }
    }
}
