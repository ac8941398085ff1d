/*
 * A single shared instance polls an ad server for two banner slots, each an image plus a link, on
 * a background thread started when the instance is first created. The server base address is read
 * from the user registry on every pass, so a changed setting applies from the next poll. A new
 * pair replaces the stored one and is pushed to OnLeft or OnRight, and Refresh replays the stored
 * pairs on demand.
 */
using System;
using System.Threading;
using SToolkit;
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows.Forms;

namespace ECommunicator.Classes
{
    public sealed class AdsManager
    {
        /// <summary>
        /// Creating this instance also starts the polling thread, so there is only one poller.
        /// </summary>
        public static readonly AdsManager Instance = new AdsManager();

        public delegate void BannerHandler(System.Drawing.Image image, string link);
        public BannerHandler OnLeft;
        public BannerHandler OnRight;

        private string link1, link2;
        private Image image1, image2;

        private AdsManager()
        {
            // Marked as a background thread so the endless loop does not keep the process running
            // on exit.
            new Thread(this.worker){ IsBackground = true }.Start();
        }
        
        private void worker()
        {
            while (Thread.CurrentThread.IsAlive)
            {
                Image newImage1, newImage2;
                string newLink1, newLink2;
                string server = (string)ECommunicator.PluginSDK.Tools.UserAppDataRegistry.GetValue("ads.server", "http://ads.example");
                newImage1 = SToolkit.Web.FetchImage(server + "/banner.php?action=img&id=1", 5000);
                newLink1 = SToolkit.Web.FetchPage(server + "/banner.php?action=url&id=1", 5000);

                newImage2 = SToolkit.Web.FetchImage(server + "/banner.php?action=img&id=2", 5000);
                newLink2 = SToolkit.Web.FetchPage(server + "/banner.php?action=url&id=2", 5000);


                // The slot changes only when both the image and a non-empty link arrive; otherwise
                // the previous banner and link stay in place.
                if (newImage1 != null && !String.IsNullOrEmpty(newLink1))
                {
                    Image oldImage = image1;
                    image1 = newImage1;

                    link1 = newLink1;
                    if (OnLeft != null)
                        OnLeft(image1, link1);
                    // The old image is disposed only after the handler has been given the new one;
                    // handlers run synchronously on the polling thread.
                    if (oldImage !=null)
                    {
                        oldImage.Dispose();
                        oldImage = null;
                    }
                }
                if (newImage2 != null && !String.IsNullOrEmpty(newLink2))
                {
                    Image oldImage = image2;
                    image2 = newImage2;

                    link2 = newLink2;
                    if (OnRight != null)
                        OnRight(image2, newLink2);
                    if (oldImage != null)
                    {
                        oldImage.Dispose();
                        oldImage = null;
                    }
                }
                
                // Only the images decide the wait: both fetched gives a 60 second pause, while
                // either one missing retries after 100 ms.
                if (newImage1 != null && newImage2 != null)
                    Thread.Sleep(TimeSpan.FromSeconds(60));
                else
                    Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Before the first successful fetch for a slot, its handler receives a null image and
        /// link.
        /// </summary>
        public void Refresh()
        {
            if (OnLeft != null)
                OnLeft(image1, link1);
            if (OnRight != null)
                OnRight(image2, link2);
        }
    }
}
