/*
 * Adds a plugin installer to a host application. Installer registers an "Installer" group whose
 * handler is InstallerClass.Start, which fetches the category and plugin lists on a
 * BackgroundWorker while a modal wait form is shown. It then registers one group per category plus
 * a "Remove" group. Selecting an available plugin leads to addBtn_Click, which either launches its
 * URL or downloads its files on a second worker. Installed and available entries move between
 * localPlugList and plugList, and the registeredItems key list stops any group or item from being
 * registered twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using System.Xml;
using System.Net;
using System.IO;
using System.Diagnostics;

namespace PluginInstaller
{
    public class InstallerClass
    {
        /// <summary>
        /// Filled from the worker result in bw_RunWorkerCompleted: categories, installed plugins
        /// (with diskPath) and available plugins; installs move entries from plugList to
        /// localPlugList and removals move them back.
        /// </summary>
        private List<CategoryInfo> catList = new List<CategoryInfo>();
        private List<PluginInfo> plugList = new List<PluginInfo>();
        List<PluginInfo> localPlugList = new List<PluginInfo>();

        private BackgroundWorker bw;
        private PluginHost pHost;
        private Bitmap recycler;
        /// <summary>
        /// Keys of everything already registered with the host: "cat"+name, "catRemove", "rem"+Name
        /// and Category+Name, checked before each Register call.
        /// </summary>
        private List<String> registeredItems = new List<string>();
        private List<PluginInfo> registeredPlugins = new List<PluginInfo>();
        private WaitForm wf;

        public event EventHandler Done;
        /// <summary>
        /// Set in Start to the storage path plus the skin's profile name; the plugins and oldplugs
        /// folders live under it.
        /// </summary>
        private String path = "";

        public InstallerClass(PluginHost _pHost)
        {
            pHost = _pHost;
            recycler = Resource.trash;
        }

        /// <summary>
        /// The worker is started before ShowDialog, which blocks until bw_RunWorkerCompleted closes
        /// the form; rect gives the form's position and size.
        /// </summary>
        public void Start(System.Drawing.Rectangle rect)
        {
            bw = new BackgroundWorker();
            bw.WorkerSupportsCancellation = true;
            bw.DoWork +=
              new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted +=
              new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            wf = new WaitForm();

            path = Path.Combine(Tools.GetStoragePath(), pHost.GetSkin().ProfileName);

            bw.RunWorkerAsync();
            
            try
            {
                wf.StartPosition = FormStartPosition.Manual;
                wf.Location = new Point(rect.X, rect.Y);
                wf.Width = rect.Width;
                wf.Height = rect.Height;
                wf.BackColor = pHost.GetSkin().BackColor1;
                wf.ShowDialog();
                
            }
            catch
            {
            }
        }

        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is read only when Error is null, because reading it after a worker exception
            // throws; a null result, including the one left when bw_DoWork catches a web or XML
            // error, just closes the form without registering anything.
            object[] res = e.Error == null ? (object[])e.Result : null;
            if (res != null)
            {
                catList = (List<CategoryInfo>)res[0];
                localPlugList = (List<PluginInfo>)res[1];
                plugList = (List<PluginInfo>)res[2];

                ShowCatlist();

                try
                {
                    // m_ignoreClose is cleared before Close in both branches so the wait form can
                    // be closed.
                    wf.m_ignoreClose = false;
                    wf.Close();
                    
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    wf.m_ignoreClose = false;
                    wf.Close();
                    
                }
                catch
                {
                }
            }
        }
        
        /// <summary>
        /// sender is the assembly name string; the matching available entry becomes the
        /// downloader's argument.
        /// </summary>
        private void addBtn_Click(object sender, EventArgs e)
        {
            bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_Downloader);
            bw.RunWorkerCompleted +=
              new RunWorkerCompletedEventHandler(bw_DownloaderCompleted);
            bw.RunWorkerAsync(plugList.Find(pi => (pi.AssemblyName == (String)sender)));
        }

        private void bw_DownloaderCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private void bw_Downloader(Object sender, DoWorkEventArgs e)
        {
            try
            {
                // Exe and URL entries both just launch Url[0] with Process.Start and raise Done;
                // nothing is downloaded for them.
                if (((PluginInfo)e.Argument).isExe)
                {
                    Process.Start(((PluginInfo)e.Argument).Url[0]);
                    if (Done != null)
                    {
                        Done(this, EventArgs.Empty);
                    }
                }
                else
                {
                    if (((PluginInfo)e.Argument).isUrl)
                    {
                        Process.Start(((PluginInfo)e.Argument).Url[0]);
                        if (Done != null)
                        {
                            Done(this, EventArgs.Empty);
                        }
                    }
                    else
                    {

                        String plugPath = Path.Combine(path, "plugins");
                        String oldPlugPath = Path.Combine(path, "oldplugs");
                        String pathAndName = Path.Combine(plugPath, ((PluginInfo)e.Argument).AssemblyName);
                        String oldPathAndName = Path.Combine(oldPlugPath, ((PluginInfo)e.Argument).AssemblyName);

                        // Rejects assembly names that resolve outside the plugins folder, such as
                        // ones containing "..", before any file is touched.
                        if (!IsInsideFolder(plugPath, pathAndName + ".dll"))
                        {
                            throw new InvalidDataException("Invalid plugin name: " + ((PluginInfo)e.Argument).AssemblyName);
                        }

                        if (!Directory.Exists(plugPath))
                        {
                            Directory.CreateDirectory(plugPath);
                        }
                        if (!Directory.Exists(oldPlugPath))
                        {
                            Directory.CreateDirectory(oldPlugPath);
                        }
                        // Each download goes to a file of its own in oldplugs: the working dll is
                        // replaced only once the new one has arrived whole.
                        FileStream fs = File.Create(oldPathAndName + ".dl_");
                        fs.Close();

                        WebClient wc = new WebClient();
                        // Cache is disabled and Proxy set to null, so each download goes straight
                        // to the server without a cached copy or a proxy.
                        wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                        wc.Proxy = null;
                        wc.DownloadFile(((PluginInfo)e.Argument).Url[0], oldPathAndName + ".dl_");
                        // An existing dll is renamed to its name plus the current tick count with
                        // a .dl_ extension, freeing the .dll name for the new file.
                        if (File.Exists(pathAndName + ".dll"))
                        {
                            File.Move(pathAndName + ".dll", pathAndName + System.Convert.ToString(DateTime.Now.Ticks) + ".dl_");
                        }
                        File.Move(oldPathAndName + ".dl_", pathAndName + ".dll");
                        // Only an entry still in plugList is unregistered from its category view
                        // and moved to localPlugList with diskPath set.
                        if (plugList.Remove(((PluginInfo)e.Argument)))
                        {
                            pHost.UnregisterItem(((PluginInfo)e.Argument).Category, ((PluginInfo)e.Argument).Name);
                            PluginInfo p = (PluginInfo)e.Argument;
                            p.diskPath = pathAndName + ".dll";
                            localPlugList.Add(p);
                        }
                        // Url entries from index 1 on are extra files; fileName keeps the leading
                        // '/', so a URL ending in /lib/x.dll is stored as path + "/x.dll". A URL
                        // with no '/' makes Substring throw, which the catch below reports.
                        for (int j = 1; j < ((PluginInfo)e.Argument).Url.Length; j++)
                        {
                            string fileName = ((PluginInfo)e.Argument).Url[j].Substring(((PluginInfo)e.Argument).Url[j].LastIndexOf("/"), ((PluginInfo)e.Argument).Url[j].Length - ((PluginInfo)e.Argument).Url[j].LastIndexOf("/"));
                            if (!IsInsideFolder(path, path + fileName))
                            {
                                throw new InvalidDataException("Invalid plugin file name: " + fileName);
                            }
                            // Extra files that already exist are kept as they are; each missing
                            // one goes through the same .dl_ temp file and is then moved to its
                            // place.
                            if (!File.Exists(path + fileName))
                            {
                                fs = File.Create(oldPathAndName + ".dl_");
                                fs.Close();
                                wc.DownloadFile(((PluginInfo)e.Argument).Url[j], oldPathAndName + ".dl_");
                                File.Move(oldPathAndName + ".dl_", path + fileName);

                            }
                        }
                        if (Done != null)
                        {
                            Done(this, EventArgs.Empty);                            
                        }

                        MyMessageBox.Show("Changes will take place on next start of communicator.", "Installer");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the name checks, ends the install with only this message;
                // Done is not raised and files already moved stay where they are.
                MyMessageBox.Show(ex.Message, "Installer");
            }
        }

        /// <summary>
        /// Runs on the worker thread and sets the static PluginDownloader.path before fetching;
        /// Result must be the three-element array that bw_RunWorkerCompleted unpacks. Web and XML
        /// errors are shown and swallowed, while other exceptions reach e.Error.
        /// </summary>
        private void bw_DoWork(Object sender, DoWorkEventArgs e)
        {
            PluginDownloader.path = path;

            try
            {
                e.Result = PluginDownloader.GetAllLists();
            }
            catch (System.Net.WebException ex)
            {
                MyMessageBox.Show("Error while retrievieng plugin list. Full message: " + ex.Message, "Installer");
            }
            catch (XmlException ex)
            {
                MyMessageBox.Show("Error while parsing plugin list. Full message: " + ex.Message, "Installer");
            }


        }

        private Bitmap GetRecyclerIcon()
        {
            return recycler;
        }

        private static bool IsInsideFolder(String baseDir, String candidate)
        {
            // The root is rebuilt with exactly one trailing separator, so a folder named plugins2
            // does not pass as inside plugins; an empty base means the current directory.
            String root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Comparison is case-insensitive on the full paths; for example, base C:\p\plugins
            // with candidate C:\p\plugins\..\x.dll resolves to C:\p\x.dll and fails.
            return Path.GetFullPath(candidate).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Calling this again after another Start registers only categories whose key is not yet in
        /// registeredItems; the Remove group is registered once.
        /// </summary>
        public void ShowCatlist()
        {
            foreach (CategoryInfo item in catList)
            {
                
                if (!registeredItems.Exists(s => (s == "cat" + item.name)))
                {

                    pHost.RegisterGroup("Installer", item.name, item.GetCatIcon, item.Click);
                    // cat_Clicked receives the category name as sender through this event.
                    item.Clicked += new EventHandler(cat_Clicked);
                    registeredItems.Add("cat" + item.name);
                }
            }


            if (!registeredItems.Exists(s => (s == "catRemove")))
            {
                pHost.RegisterGroup("Installer", "Remove", GetRecyclerIcon, RecyclerClick);
                
                registeredItems.Add("catRemove");
            }
        }

        /// <summary>
        /// Lists each installed plugin under "Remove" once, keyed "rem"+Name, with rem_Clicked
        /// hooked to its Clicked event.
        /// </summary>
        void RecyclerClick(System.Drawing.Rectangle rect)
        {

            foreach (PluginInfo pi in localPlugList)
            {
                if (!registeredItems.Exists(s => (s == ("rem" + pi.Name))))
                {
                    pHost.RegisterItem(pi.GetIcon, pi.Click, null, pi.Name, "Remove", null);
                    pi.Clicked += new EventHandler(rem_Clicked);
                    registeredItems.Add("rem" + pi.Name);
                    
                }
            }
        }

        void rem_Clicked(object sender, EventArgs e)
        {
            
            // sender is the assembly name; the body runs only when the question is confirmed.
            MyMessageBox.QuestionBox("remove " + (String)sender + " ?", delegate()
            {
                try
                {
                    PluginInfo pi = localPlugList.Find(p => (p.AssemblyName == (String)sender));
                    String path = pi.diskPath;
                    String bak = Path.Combine(Path.Combine(Path.GetDirectoryName(path), "oldplugs"), Path.GetFileName(path));
                    // Drops the last four characters, the ".dll" extension that bw_Downloader
                    // gives diskPath, before adding the tick count and .dl_.
                    String pathWithoutExtension = path.Substring(0,path.Length - 4);
                    File.Move(path, pathWithoutExtension + System.Convert.ToString(DateTime.Now.Ticks) + ".dl_");
                    localPlugList.Remove(pi);
                    // The entry returns to the available list, so its category view can offer it
                    // again.
                    plugList.Add(pi);
                    pHost.UnregisterItem("Remove", pi.Name);

                    MyMessageBox.Show("Changes will take place on next start of communicator.", "Installer");
                }
                catch (Exception ex)
                {
                    MyMessageBox.Show(ex.Message, "Installer");
                }
            }
            , null);
        }

        /// <summary>
        /// sender is the category name; each available plugin in it is registered once with a
        /// DetailsControl whose arguments are the entry, the addBtn_Click handler and this
        /// installer.
        /// </summary>
        void cat_Clicked(object sender, EventArgs e)
        {
            foreach (PluginInfo pi in plugList)
            {
                if (pi.Category == (String)sender)
                {
                    if (!registeredItems.Exists(s => (s == (pi.Category + pi.Name))))
                    {
                        pHost.RegisterItem(pi.GetIcon, null, typeof(DetailsControl), pi.Name, pi.Category, new object[]
                    {
                        pi,
                        new EventHandler(addBtn_Click),
                        this
                    });
                        registeredItems.Add(pi.Category + pi.Name);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Plugin entry point: Load builds the InstallerClass and registers a top-level "Installer"
    /// group whose icon comes from ProtocolImage and whose handler is the installer's Start.
    /// </summary>
    public class Installer : IPlugin
    {
        private InstallerClass installer;
        private PluginHost host;

        public Bitmap ProtocolImage()
        {
            // Uses host, which is set only in Load.
            return host.GetSkin().GetBitmap("icons\\installer.png");
        }

        public void Load(PluginHost pHost)
        {

            installer = new InstallerClass(pHost);
            host = pHost;
            pHost.RegisterGroup(null, "Installer", new BitmapReturner(ProtocolImage), new IconMenuHandler(installer.Start));
        }

        public string QueryInfo()
        {
            // QueryInfo always throws.
            throw new Exception("The method or operation is not implemented.");
        }
    }

}
