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
        public static readonly AdsManager Instance = new AdsManager();

        public delegate void Add(System.Drawing.Image image, string link);
        public Add OnLeft;
        public Add OnRight;

        private string link1, link2;
        private Image image1, image2;

        private AdsManager()
        {
            // The background flag lets the process exit while this loop is still running or
            // sleeping.
            new Thread(this.worker){ IsBackground = true }.Start();
        }
        
        private void worker()
        {
            while (Thread.CurrentThread.IsAlive)
            {
                Image pImage1, pImage2;
                string pTXT1, pTXT2;
                string server = (string)ECommunicator.PluginSDK.Tools.UserAppDataRegistry.GetValue("ads.server", "http://ads.example");
                // Each fetch waits up to 5000 ms, so one pass can block for about 20 seconds
                // before any handler fires.
                pImage1 = SToolkit.Web.FetchImage(server + "/banner.php?action=img&id=1", 5000);
                pTXT1 = SToolkit.Web.FetchPage(server + "/banner.php?action=url&id=1", 5000);

                pImage2 = SToolkit.Web.FetchImage(server + "/banner.php?action=img&id=2", 5000);
                pTXT2 = SToolkit.Web.FetchPage(server + "/banner.php?action=url&id=2", 5000);


                // A banner is replaced only when both its image and its link arrived; otherwise
                // the previous pair stays shown.
                if (pImage1 != null && !String.IsNullOrEmpty(pTXT1))
                {
                    Image k = image1;
                    image1 = pImage1;

                    link1 = pTXT1;
                    if (OnLeft != null)
                        OnLeft(image1, link1);
                    // The old image is disposed only after the handler has received the new one.
                    if (k !=null)
                    {
                        k.Dispose();
                        k = null;
                    }
                }
                if (pImage2 != null && !String.IsNullOrEmpty(pTXT2))
                {
                    Image k = image2;
                    image2 = pImage2;

                    link2 = pTXT2;
                    if (OnRight != null)
                        OnRight(image2, pTXT2);
                    if (k != null)
                    {
                        k.Dispose();
                        k = null;
                    }
                }
                
                // When either image failed, the loop retries after 100 ms instead of waiting a
                // minute.
                if (pImage1 != null && pImage2 != null)
                    Thread.Sleep(TimeSpan.FromSeconds(60));
                else
                    Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Re-raises both events with the current banners, which are null until the first
        /// successful fetch.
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
