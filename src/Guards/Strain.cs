using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Guards
{
    // Tells whether the game is struggling: several frames at the engine's longest frame within a
    // short window, or Photon's outgoing queue past its warning size. The guard rails may ask Behind,
    // and Note logs what was going on while it struggled, at most every ten seconds. Hosts only.
    internal static class Strain
    {
        // What counts as having frames that are too long together.
        private const float Window = 2.0f;
        private const float NoteGap = 10.0f;
        private static readonly Queue<float> SlowFrames = new Queue<float>();
        /// <summary>
        /// Far enough back that the first Note can log at once.
        /// </summary>
        private static float _notedAt = -100.0f;

        internal static void Attach()
        {
            Features.Hub.Join("Load watch", Sample, null, null);
        }

        private static void Sample()
        {
            // Slow frames older than Window are dropped on each sample, so the queue holds only
            // the last 2 s; the 0.99 lets a frame just under the cap count.
            float now = Time.unscaledTime;
            // The engine caps how long a frame is told it took (Time.maximumDeltaTime), so this is
            // measured against that cap and not against the frame rate.
            if (Time.unscaledDeltaTime >= Time.maximumDeltaTime * 0.99f) SlowFrames.Enqueue(now);
            while (SlowFrames.Count > 0 && now - SlowFrames.Peek() > Window) SlowFrames.Dequeue();
        }

        // Null while the game is keeping up.
        private static string Cause()
        {
            try
            {
                LoadBalancingClient client = PhotonNetwork.NetworkingClient;
                if (client != null && PhotonNetwork.InRoom)
                {
                    LoadBalancingPeer peer = client.LoadBalancingPeer;
                    // With no peer the queue counts as empty.
                    int queued = peer != null ? peer.QueuedOutgoingCommands : 0;
                    // Past Photon's warning size, outgoing messages are backing up.
                    if (peer != null && peer.WarningSize > 0 && queued >= peer.WarningSize)
                        return "network, " + queued + " messages queued (Photon's warning size is " + peer.WarningSize + ")";
                }
                // The network is checked first, so when both fall behind the network is named. One
                // capped frame alone does not count.
                if (SlowFrames.Count >= 2)
                    return "game, " + SlowFrames.Count + " frames at the engine's " + (Time.maximumDeltaTime * 1000).ToString("0") + " ms ceiling within " + Window.ToString("0") + " s";
            }
            catch { }
            // A failure reads as keeping up.
            return null;
        }

        // Whether the game is struggling right now; always false for anyone but the host.
        internal static bool Behind
        {
            // Host is tested first, so Cause is not worked out for anyone else.
            get { try { return Game.World.Host && Cause() != null; } catch { return false; } }
        }

        // Logs what the game was busy with while it struggled.
        internal static void Note(string doing)
        {
            try
            {
                if (!Game.World.Host) return; // Hosts only.
                string cause = Cause();
                // _notedAt moves only when a line is written, so a quiet stretch does not push
                // back the next note.
                if (cause == null || Time.unscaledTime - _notedAt < NoteGap) return;
                _notedAt = Time.unscaledTime;
                HostPlugin.Journal.LogInfo("[load] busy while " + doing + " (" + cause + "); it carries on");
            }
            catch (System.Exception) { }
        }
    }
}
