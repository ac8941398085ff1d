/*
 * Downloads avatar images for user names on one background thread and stores the resized bitmaps
 * in a dictionary supplied by the caller. CacheElveNexAvatar starts the thread on its first call
 * and queues each name once. The worker takes names from the queue, fetches each image with a
 * 5-second timeout, puts a name with no image back at the tail, and stores usable images while
 * holding the dictionary's lock. The queue's lock guards both the queue and m_asked.
 */
using System.Collections.Generic;
using System.Text;
using ECommunicator.PluginSDK;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using SToolkit;
using ECommunicator.Forms;

namespace ECommunicator.Classes {
    class AvatarsFetcher {
        /// <summary>
        /// Shared with the caller; the worker adds and replaces entries only inside lock (m_dict).
        /// </summary>
        private Dictionary<string, Bitmap> m_dict;

        public AvatarsFetcher(Dictionary<string, Bitmap> pDict) {
            m_dict = pDict;
        }
 
        Thread fetcher;
        Queue<string> fetcherQ;
        readonly HashSet<string> m_asked = new HashSet<string>();

        public void CacheElveNexAvatar(string pUser) {
            if (fetcher == null) {
                fetcher = new Thread(TryFetchAdd);
                fetcher.IsBackground = true;
                fetcherQ = new Queue<string>();
                fetcher.Start();
            }

            lock (fetcherQ) {
                // Add returns false for a repeated name, so it is not queued twice; a name already
                // in the dictionary is still marked as asked.
                if (m_asked.Add(pUser) && !m_dict.ContainsKey(pUser))
                    fetcherQ.Enqueue(pUser);
            }
        }

        void TryFetchAdd() {
            while (Thread.CurrentThread.IsAlive) {
                string user = null;
                lock (fetcherQ) {
                    if (fetcherQ.Count > 0) {
                        user = fetcherQ.Dequeue();
                    }
                }

                if (!string.IsNullOrEmpty(user)) {
                    try {
                        System.Drawing.Image img = SToolkit.Web.FetchImage(Tools.GetString("{0}/vbulletin/image.php?u={1}", (string)Tools.UserAppDataRegistry.GetValue("avatars.server", "http://community.example"), user), 5000);
                        // Spaces successive requests at least a second apart.
                        Thread.Sleep(1000);
                        if (img == null) {
                            // Tried again behind the users queued meanwhile, so one whose avatar
                            // cannot be fetched holds up no other.
                            lock (fetcherQ) {
                                fetcherQ.Enqueue(user);
                            }
                        }
                        // An image only 1 pixel wide or high is dropped for good, since only a
                        // null result is queued again.
                        if (img != null && img.Width > 1 && img.Height > 1) {
                            Bitmap ava = MainForm.MakeNewAva((Bitmap)img);
                            img.Dispose();
                            lock (m_dict) {
                                // Dictionary.Add throws on an existing key, so the older avatar is
                                // removed and disposed first.
                                if (m_dict.ContainsKey(user)) {
                                    Bitmap oldAva = m_dict[user];
                                    m_dict.Remove(user);
                                    oldAva.Dispose();
                                }
                                m_dict.Add(user, ava);
                            }
                        }
                    }
                    catch { }
                }
                else {
                    Thread.Sleep(100);
                }
                Thread.Sleep(10);
            }
        }

        delegate void StringD(string p);
    }
}
