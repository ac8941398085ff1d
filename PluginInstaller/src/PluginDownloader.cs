/*
 * Builds the installer's view of plugins by downloading an XML list of categories and plugins,
 * parsing it, scanning the local plugins folder for installed assemblies, and merging the two.
 * GetAllLists drives the flow: it calls ReadXml on the downloaded stream and GetLocalPluginList on
 * disk, then fetches icons for categories, installed plugins and new plugins. The static path must
 * point at the install root before GetAllLists runs, because the local scan and cleanup are
 * resolved against it. Matching relies on PluginInfo's two comparisons: Equals pairs by assembly
 * name alone, while == also requires the same version.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Drawing;
using ElroTor.CrashLog;


namespace PluginInstaller
{
    /// <summary>
    /// Stateless apart from the two static fields, so every call to GetAllLists does a full
    /// download and disk scan.
    /// </summary>
    class PluginDownloader
    {
        /// <summary>
        /// Root folder under which the plugins and oldplugs subfolders are looked up; left empty,
        /// Path.Combine yields bare relative names, so they resolve against the process's current
        /// directory.
        /// </summary>
        public static string path = "";

        /// <summary>
        /// Read once, when the class is first used, from the SDK's per-user registry value
        /// plugins.list, falling back to the built-in default address when that value is absent.
        /// </summary>
        static string url = (string)ECommunicator.PluginSDK.Tools.UserAppDataRegistry.GetValue("plugins.list", "http://plugins.example/plugins/samplexml.xml");

        /// <summary>
        /// Returns three lists boxed in an object array: index 0 the categories with their icons,
        /// index 1 the installed plugins updated from the remote list, and index 2 the remote
        /// plugins that don't match an installed name and version. Callers must cast each slot back
        /// to its List type.
        /// </summary>
        public static object[] GetAllLists()
        {
            

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create( url );
            // NoCacheNoStore bypasses local caches so every call sees the current list, and a null
            // proxy makes the request connect directly.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy( System.Net.Cache.RequestCacheLevel.NoCacheNoStore );
            request.Proxy = null;
            request.Method = "GET";

            // GetResponse throws WebException for most failed requests, so a network or HTTP error
            // usually leaves this method through an exception rather than through the else branch
            // below.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            List<PluginInfo> plugins = new List<PluginInfo>();
            List<CategoryInfo> categories = new List<CategoryInfo>();

            if( response.StatusCode == HttpStatusCode.OK )
            {
                // Disabling the resolver keeps the reader from fetching external DTDs or entities
                // named in the downloaded XML; ReadXml returns plugins in slot 0 and categories in
                // slot 1.
                object[] result = ReadXml( new XmlTextReader( response.GetResponseStream() ) { XmlResolver = null } );
                plugins = (List<PluginInfo>)result[ 0 ];
                categories = (List<CategoryInfo>)result[ 1 ];
            }
            else
            {
                // The user is told before the exception is thrown, so callers that catch it don't
                // need to show their own message.
                ECommunicator.PluginSDK.MyMessageBox.Show( "Error retrieving plugin list", "Installer" );

                throw new WebException();
            }


            var obiekty = new object[3];

            //load icons
            foreach( var catInfo in categories )
            {
                // Each category icon is fetched separately from the URL given in its cat element's
                // iconurl attribute.
                request = (HttpWebRequest)HttpWebRequest.Create( catInfo.iconUrl );
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy( System.Net.Cache.RequestCacheLevel.NoCacheNoStore );
                request.Proxy = null;

                // An icon that cannot be fetched is left out; the list is read on.
                try
                {
                    response = (HttpWebResponse)request.GetResponse();

                    if( response.StatusCode == HttpStatusCode.OK )
                    {
                        // Only a 200 response sets the icon; on any other outcome icon stays null,
                        // and GetCatIcon returns null for that category.
                        catInfo.icon = new Bitmap( response.GetResponseStream() );
                    }

                    response.Close();
                }
                catch( WebException )
                {
                }
            }

            obiekty[ 0 ] = categories;

            var localPlugins = GetLocalPluginList();

            //create list with updated info
            foreach( var info in localPlugins )
            {
                // Equals compares assembly names only, so an installed Foo 1.0 pairs with a remote
                // Foo 1.1 and takes on its URL, category, author, description and name, while its
                // Version stays 1.0.
                var found = plugins.Find( i => i.Equals( info ) );
                if( found != null )
                {

                    // Copying onto the local object keeps diskPath and the installed Version,
                    // which come only from the disk scan.
                    info.Url = found.Url;
                    info.IconUrl = found.IconUrl;
                    info.Category = found.Category;
                    info.Author = found.Author;
                    info.Description = found.Description;
                    info.Name = found.Name;

                    //load new icon
                    request = (HttpWebRequest)HttpWebRequest.Create( found.IconUrl );
                    request.CachePolicy = new System.Net.Cache.RequestCachePolicy( System.Net.Cache.RequestCacheLevel.NoCacheNoStore );                                      
                    request.Proxy = null;

                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();

                        if( response.StatusCode == HttpStatusCode.OK )
                        {
                            // On failure the installed plugin keeps a null IconBitmap, because the
                            // catch below swallows the WebException.
                            info.IconBitmap = new Bitmap( response.GetResponseStream() );
                        }

                        response.Close();
                    }
                    catch( WebException )
                    {
                    }
                }
            }

            obiekty[ 1 ] = localPlugins;


            //create list of new plugins, load new icons
            var newPlugins = new List<PluginInfo>();

            foreach( var info in plugins )
            {
                // Here == requires both assembly name and version to match, so in the Foo example,
                // local 1.0 against remote 1.1 finds nothing and Foo 1.1 is listed as new even
                // though Foo is also in slot 1.
                if( localPlugins.Find( p => p == info ) == null )
                {
                    request = (HttpWebRequest)HttpWebRequest.Create( info.IconUrl );
                    request.CachePolicy = new System.Net.Cache.RequestCachePolicy( System.Net.Cache.RequestCacheLevel.NoCacheNoStore );
                    request.Proxy = null;

                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();

                        if( response.StatusCode == HttpStatusCode.OK )
                        {
                            try
                            {
                                // A body that isn't a readable image falls back to the embedded
                                // empty resource instead of aborting the whole list.
                                info.IconBitmap = new Bitmap( response.GetResponseStream() );
                            }
                            catch( Exception )
                            {
                                info.IconBitmap = Resource.empty;
                            }
                        }

                        response.Close();
                    }
                    catch( WebException )
                    {
                    }

                    // The plugin is added whether or not its icon loaded; after a WebException its
                    // IconBitmap is left null rather than set to the empty resource.
                    newPlugins.Add( info );
                }
            }
            obiekty[ 2 ] = newPlugins;

            return obiekty;
        }

        /// <summary>
        /// Returns one PluginInfo per .dll under path/plugins that loads as a .NET assembly,
        /// filling only AssemblyName, Version and diskPath; the other fields stay null until
        /// GetAllLists merges remote data in.
        /// </summary>
        private static List<PluginInfo> GetLocalPluginList()
        {
            List<PluginInfo> pluginList = new List<PluginInfo>();

            //clear olderversions
            if( Directory.Exists( Path.Combine( path, "oldplugs" ) ) )
            {
                // Files with the .dl_ extension in oldplugs are deleted first; a file that can't
                // be removed, for example because it's still locked, is skipped silently.
                var tmpDir = new DirectoryInfo( Path.Combine( path, "oldplugs" ) );

                foreach( var fil in tmpDir.GetFiles( "*.dl_" ) )
                {
                    try
                    {
                        fil.Delete();
                    }
                    catch { }
                }
            }

            //get local plugins
            if( Directory.Exists( Path.Combine( path, "plugins" ) ) )
            {
                var pluginDir = new DirectoryInfo( Path.Combine( path, "plugins" ) );
                foreach( var file in pluginDir.GetFiles( "*.dll" ) )
                {
                    try
                    {
                        PluginInfo pluginInfo = new PluginInfo();

                        // A file that isn't a loadable assembly throws here, and the empty catch
                        // below drops it from the list without reporting.
                        pluginInfo.AssemblyName = Assembly.LoadFile( file.FullName ).GetName().Name;

                        pluginInfo.Version = Assembly.LoadFile( file.FullName ).GetName().Version;

                        // Location is the full file path of the loaded assembly, kept so the
                        // installed copy can be found again.
                        pluginInfo.diskPath = Assembly.LoadFile( file.FullName ).Location;



                        pluginList.Add( pluginInfo );

                    }
                    catch
                    {
                    }
                }
            }
            return pluginList;
        }

        /// <summary>
        /// Single forward pass over the document that collects cat elements inside categories and
        /// one PluginInfo per item element, returning plugins in slot 0 and categories in slot 1.
        /// </summary>
        private static object[] ReadXml( XmlTextReader reader )
        {
            List<PluginInfo> pluginList = new List<PluginInfo>();
            List<CategoryInfo> cats = new List<CategoryInfo>();

            while( reader.Read() )
            {
                if( reader.NodeType == XmlNodeType.Element )
                {
                    //parse categories
                    if( reader.NodeType == XmlNodeType.Element && reader.Name == "categories" )
                    {
                        // ReadSubtree limits reading to the categories element and its
                        // descendants; disposing it moves the outer reader to the end of that
                        // element, so the outer loop continues after it.
                        using( var xmlSubtreeReaderCats = reader.ReadSubtree() )
                        {
                            while( xmlSubtreeReaderCats.Read() )
                            {
                                if( xmlSubtreeReaderCats.NodeType == XmlNodeType.Element && xmlSubtreeReaderCats.Name == "cat" )
                                {
                                    var tmpCat = new CategoryInfo();

                                    // Only the name and iconurl attributes are taken; any other
                                    // attribute is ignored, and a missing one leaves its field
                                    // null.
                                    while( xmlSubtreeReaderCats.MoveToNextAttribute() )
                                    {
                                        if( xmlSubtreeReaderCats.Name == "name" )
                                        {
                                            tmpCat.name = xmlSubtreeReaderCats.Value;
                                        }
                                        else if( xmlSubtreeReaderCats.Name == "iconurl" )
                                        {
                                            tmpCat.iconUrl = xmlSubtreeReaderCats.Value;
                                        }
                                    }

                                    cats.Add( tmpCat );
                                }
                                else if( ( reader.NodeType == XmlNodeType.EndElement ) && ( reader.Name == "categories" ) )
                                {
                                    break;
                                }
                            }
                        }

                        //end cats reading
                    }


                    //parse items
                    else if( reader.NodeType == XmlNodeType.Element && reader.Name == "item" )
                    {
                        // A fresh object per item, so fields absent from the XML stay null or at
                        // their defaults, while a repeated child element overwrites the earlier
                        // value.
                        PluginInfo pluginInfo = new PluginInfo();

                        using( var xmlSubtreeReader = reader.ReadSubtree() )
                        {
                            while( xmlSubtreeReader.Read() )
                            {
                                if( xmlSubtreeReader.NodeType == XmlNodeType.Element )
                                {
                                    switch( xmlSubtreeReader.Name )
                                    {
                                        case "name":
                                        {
                                            // The type attribute marks the entry: exe sets isExe,
                                            // link sets isUrl, and any other value or no attribute
                                            // leaves both false.
                                            while( xmlSubtreeReader.MoveToNextAttribute() )
                                            {
                                                if( xmlSubtreeReader.Name == "type" )
                                                {
                                                    if( xmlSubtreeReader.Value == "exe" )
                                                    {
                                                        pluginInfo.isExe = true;
                                                    }
                                                    else if( xmlSubtreeReader.Value == "link" )
                                                    {
                                                        pluginInfo.isUrl = true;
                                                    }
                                                }
                                            }
                                            // Read moves from the start tag (or its last
                                            // attribute) to the next node, which is taken to be
                                            // the element's text; the same pattern is used for
                                            // every child below.
                                            xmlSubtreeReader.Read();
                                            pluginInfo.Name = xmlSubtreeReader.Value;
                                            break;
                                        }
                                        case "description":
                                        {
                                            xmlSubtreeReader.Read();
                                            pluginInfo.Description = xmlSubtreeReader.Value;
                                            break;
                                        }
                                        case "version":
                                        {
                                            xmlSubtreeReader.Read();
                                            // The Version constructor throws on text it can't
                                            // parse, such as 1.x, and nothing here catches that,
                                            // so a bad version aborts the whole list.
                                            pluginInfo.Version = new Version( xmlSubtreeReader.Value );
                                            break;
                                        }
                                        case "category":
                                        {
                                            xmlSubtreeReader.Read();
                                            pluginInfo.Category = xmlSubtreeReader.Value;
                                            break;
                                        }
                                        case "url":
                                        {
                                            xmlSubtreeReader.Read();
                                            // Several download URLs can share one element,
                                            // separated by pipes: a|b becomes the two-element
                                            // array [a, b].
                                            pluginInfo.Url = xmlSubtreeReader.Value.Split( "|".ToCharArray() );
                                            break;
                                        }
                                        case "iconurl":
                                        {
                                            xmlSubtreeReader.Read();
                                            pluginInfo.IconUrl = xmlSubtreeReader.Value;
                                            break;
                                        }
                                        case "author":
                                        {
                                            xmlSubtreeReader.Read();
                                            pluginInfo.Author = xmlSubtreeReader.Value;
                                            break;
                                        }
                                        case "assembly":
                                        {
                                            xmlSubtreeReader.Read();
                                            pluginInfo.AssemblyName = xmlSubtreeReader.Value;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        pluginList.Add( pluginInfo );
                    }
                }
            }


            var result = new object[2];
            result[ 0 ] = pluginList;
            result[ 1 ] = cats;

            return result;
        }

        
    }

    /// <summary>
    /// Holds a category's display name and icon, both taken from a cat element of the downloaded
    /// list.
    /// </summary>
    public class CategoryInfo
    {
        public CategoryInfo()
        {
          
        }

        public string name;
        public Bitmap icon;
        public string iconUrl;

        public Bitmap GetCatIcon()
        {
            return this.icon;
        }

        public event EventHandler Clicked;

        /// <summary>
        /// The rectangle argument isn't read; subscribers receive the category name as the sender,
        /// and the name is also written to debug output.
        /// </summary>
        public void Click( Rectangle rect )
        {
            if( this.Clicked != null )
            {
                Clicked( this.name, EventArgs.Empty );
            }
            Debug.WriteLine( this.name );
        }
    }

    /// <summary>
    /// Describes one plugin, either remote from the XML list or local from a scanned assembly; its
    /// two comparisons deliberately differ, as GetAllLists relies on.
    /// </summary>
    public class PluginInfo : IEquatable<PluginInfo>
    {
        public event EventHandler Clicked;

        /// <summary>
        /// Set by ReadXml from the name element's type attribute; both stay false for ordinary
        /// assembly plugins.
        /// </summary>
        public bool isExe = false;
        public bool isUrl = false;

        #region fields 
        public string Name;
        public Version Version;        
        public string Category;
        public string Description;
        /// <summary>
        /// Split from a pipe-separated url element, so an entry can carry several addresses.
        /// </summary>
        public string[] Url;
        public string IconUrl;
        /// <summary>
        /// Filled only by the local disk scan; plugins that appear only in the remote list have no
        /// disk path.
        /// </summary>
        public string diskPath;
        public string Author;

        public Bitmap IconBitmap;
        public string AssemblyName;
        #endregion


        public Bitmap GetIcon()
        {
            return this.IconBitmap;
        }
          
        /// <summary>
        /// Subscribers receive AssemblyName, not Name, as the sender, so handlers can identify the
        /// assembly directly.
        /// </summary>
        public void Click( Rectangle rect )
        {
            if( this.Clicked != null )
            {
                Clicked( this.AssemblyName, EventArgs.Empty );
            }
            Debug.WriteLine( this.Name );
        }

        #region operators
        /// <summary>
        /// Identical in identity rules to Equals, but also compares Version; Version equality is by
        /// value, so two plugins with null versions and the same name count as equal.
        /// </summary>
        public static bool operator ==( PluginInfo first, PluginInfo second )
        {
            if( object.ReferenceEquals( first, second ) )
            {
                return true;
            }

            if( (object)first == null || (object)second == null )
            {
                return false;
            }

            if( first.AssemblyName == second.AssemblyName && first.Version == second.Version)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Written out as the exact negation of == rather than calling it, so the two must be
        /// changed together.
        /// </summary>
        public static bool operator !=( PluginInfo first, PluginInfo second )
        {
            if( object.ReferenceEquals( first, second ) )
            {
                return false;
            }

            if( (object)first == null || (object)second == null )
            {
                return true;
            }

            if( first.AssemblyName == second.AssemblyName && first.Version == second.Version )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looser than ==: only AssemblyName decides, so different versions of the same assembly
        /// are equal here, which is how GetAllLists pairs installed plugins with their remote
        /// entries.
        /// </summary>
        public bool Equals( PluginInfo other )
        {
            if( object.ReferenceEquals( this, other ) )
            {
                return true;
            }

            if( (object)other == null )
            {
                return false;
            }


            if( this.AssemblyName == other.AssemblyName )
            {
                return true;
            }

            return false; 
        }
        #endregion

    }
}
