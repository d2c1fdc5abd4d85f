/*
 * Defines plain records for assistant line profiles and order records, and a static queue that
 * plays sound files one after another on a single background task. Enqueue adds a path and starts
 * a worker only when none is running. The worker drains the queue with blocking playback and
 * clears its running flag under the same lock that Enqueue checks, so no queued path is left
 * without a worker. ClearPending drops queued paths and interrupts the current playback.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PanAssistantDesktop
{
    public sealed class AssistantLineProfile
    {
        public string Id;
        public string Provider;
        public string Note;
    }

    public sealed class AssistantOrderRecord
    {
        public string ReceivedAt;
        public string Room;
        public string OrderId;
        public string Account;
        public string Game;
        public string Issue;
        public string Content;
        public string RouteLine;
        public string RouteName;
        public string Outcome;
        public string Message;
        public string UpstreamState;
        public string UpstreamOrderId;
        public decimal UpstreamOdds;
        public decimal Amount;
        public decimal TransferAmount;
        public int ItemCount;
    }

    internal static class AssistantSoundQueue
    {
        /// <summary>
        /// Guards Pending, activePlayer and workerRunning; every access to those three fields takes
        /// this lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Queue<string> Pending = new Queue<string>();
        private static System.Media.SoundPlayer activePlayer;
        /// <summary>
        /// True while a PlayPending task is draining the queue, so at most one worker runs at a
        /// time.
        /// </summary>
        private static bool workerRunning;

        public static void Enqueue(string path)
        {
            // Blank or missing paths are dropped here and never reach the queue.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            lock (Gate)
            {
                Pending.Enqueue(path);
                if (workerRunning) return;
                workerRunning = true;
            }
            // Started outside the lock; the flag set above keeps a concurrent Enqueue from
            // starting a second worker.
            Task.Run(PlayPending);
        }

        public static void ClearPending()
        {
            lock (Gate)
            {
                // Only queued paths are dropped; a running worker finds the queue empty on its
                // next check and exits.
                Pending.Clear();
                try
                {
                    if (activePlayer != null)
                        activePlayer.Stop();
                }
                catch (Exception)
                {
                }
            }
        }

        private static void PlayPending()
        {
            while (true)
            {
                string path;
                lock (Gate)
                {
                    if (Pending.Count == 0)
                    {
                        // Reset inside the same lock as the empty check, so an Enqueue that
                        // arrives afterwards sees false and starts a fresh worker.
                        workerRunning = false;
                        break;
                    }
                    path = Pending.Dequeue();
                }

                // Errors from loading or playing one file are swallowed so the loop moves on to
                // the next path.
                try
                {
                    using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(path))
                    {
                        // Published so ClearPending can stop this sound; PlaySync blocks the
                        // worker until playback ends.
                        lock (Gate) activePlayer = player;
                        try
                        {
                            player.PlaySync();
                        }
                        finally
                        {
                            lock (Gate)
                            {
                                // Compared before clearing so a different player recorded in the
                                // meantime is not discarded.
                                if (ReferenceEquals(activePlayer, player))
                                    activePlayer = null;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
