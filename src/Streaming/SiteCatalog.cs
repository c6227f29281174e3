namespace Streaming {
    using System;
    using System.IO;
    using System.Collections.Generic;
    using App;

    /// <summary>
    /// class for init parametars from all config files in a dir
    /// (files starting with '~' or '.' or ending with '~' are skipped)
    /// 
    /// conf file options: conf_0.conf
    /// Root=/ /var/www/default
    /// Hosts=*
    /// Port=80
    /// 
    /// format [Root=alias path]; ex Root=/ /var/www/default/
    /// [Port=?] - site port, defaul - 80 example: Port=8080
    /// [Hosts=?] - where "?" is domain name or "*" for all
    /// [Hosts=?a;?b] - domain list for one site/alias
    /// Workers=4 - count of workers for server (1... 4), defalult = 1
    /// 
    /// implemented  settings:
    /// 
    /// DenyFrom          - for IP ...
    /// Hosts             - for all config files !!
    /// Port              - for all config files !!
    /// Root              - for all config files !!
    /// usehttps, nolog, usegzip - yes / true / on
    /// </summary>
    internal sealed class SiteCatalog {
        /// <summary>
        /// Vars --------------------------------------------------------------
        /// </summary>
        readonly string confPath = "";
        /// <summary>
        /// Names of the accepted config files; after loading it is rebuilt from the dictionary
        /// keys, and null means no site was loaded.
        /// </summary>
        readonly string[] siteFiles;

        /// <summary>
        /// Keyed by file name, so each file gives at most one site and lookups by a name not loaded
        /// fall back to each getter's default.
        /// </summary>
        readonly Dictionary<string, SiteSettings> sites = new Dictionary<string, SiteSettings>();
        /// <summary>
        /// Filled lazily by GetPorts and then cached, so later changes to sites would not show up
        /// in it.
        /// </summary>
        int[] ports;

        /// <summary>
        /// Constructor -------------------------------------------------------
        /// </summary>
        public SiteCatalog( string path ) {
            // A blank or whitespace-only path is rejected before GetFullPath, which would
            // otherwise resolve it against the current directory.
            if( string.IsNullOrEmpty( path ) || path.Trim() == "" ) {
                throw new Exception( "Error, path is null!" );
            }

            path = Path.GetFullPath( path );
            if( !Directory.Exists( path ) ) {
                throw new Exception( "Error, Path not found!" );
            }

            /// get all conf files in dir
            var dir = new DirectoryInfo( path );

            FileInfo[] files;
            try {
                // An unreadable directory is not fatal: files stays null and the catalog ends up
                // empty, so SiteCount returns 0.
                files = dir.GetFiles();
            }
            catch {
                files = null;
            }

            if( files != null ) {
                var list = new List<string>();

                foreach( FileInfo f in files ) {
                    // Files whose names start with '~' or '.' or end with '~' are skipped, which
                    // drops hidden files and editor backups.
                    if (f.Name[0] != '~' && f.Name[0] != '.' && ! f.Name.EndsWith("~"))
                        list.Add( f.Name );
                }

                /// create db, if found files...
                if (list.Count > 0) siteFiles = list.ToArray();
                else
                    siteFiles = null;
            }

            confPath = path;
            // With no usable files the constructor returns early; confPath is already set, so
            // ReadSiteSetting still works on the directory.
            if( files == null || siteFiles == null || siteFiles.Length < 1 ) {
                return;
            }

            /// get all data from all conf files, all conf files load to dictionary

            for( int i = 0; i < siteFiles.Length; i++ ) {
                string fileName = Path.Combine( confPath, siteFiles[i] );

                /// try open conf files in path
                FileStream stm = null;
                try {
                    // A file that cannot be opened is skipped silently and is never added to
                    // sites.
                    stm = new FileStream( fileName, FileMode.Open, FileAccess.Read, FileShare.Read );
                }
                catch {
                    /// can't open file
                    continue;
                }

                /// data for host
                var member = new SiteSettings();

                /// options
                member.Workers = ReadWorkers( stm );

                /// get root= (support)
                string str = Utils.ReadValue( stm, "root" );
                // A missing Root= key maps "/" to /var/www/default/, as if "Root=/
                // /var/www/default/" had been written.
                if( string.IsNullOrEmpty( str ) ) {
                    str = "/ /var/www/default/";
                }

                str = str.Trim();
                int pos = str.IndexOf( ' ' );
                // With no space, or a leading space that was trimmed away, the whole value is
                // taken as the directory and is not given a trailing separator; only the two-part
                // form is normalized.
                if( pos < 1 ) {
                    member.UrlPrefix = "/";
                    member.Directory = str;
                }
                else {
                    member.UrlPrefix = str.Substring( 0, pos );
                    member.Directory = str.Substring( pos + 1 );

                    /// make format
                    member.UrlPrefix = member.UrlPrefix.Trim();
                    // The prefix always ends in '/': "Root=/app /srv/app" gives UrlPrefix "/app/"
                    // and Directory "/srv/app/" on Unix.
                    if( member.UrlPrefix[member.UrlPrefix.Length - 1] != '/' ) {
                        member.UrlPrefix += '/';
                    }

                    member.Directory = member.Directory.Trim();
                    if( !member.Directory.EndsWith( Path.DirectorySeparatorChar.ToString() ) ) {
                        member.Directory += Path.DirectorySeparatorChar;
                    }
                }

                /// get port (supported)
                int port = ReadPort( stm );// port < 65535, default for http = 80
                member.Port = port;

                /// get DenyFrom= [supported]
                string nameStr = Utils.ReadValue( stm, "DenyFrom" );
                if( !string.IsNullOrEmpty( nameStr ) ) {
                    // Commas and semicolons both separate entries and empty entries are dropped;
                    // if the key is absent DenyFrom stays null.
                    string[] strArr = nameStr.Split( new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries );
                    member.DenyFrom = new string[strArr.Length];
                    for( int id = 0; id < strArr.Length; id++ ) {
                        member.DenyFrom[id] = strArr[id].Trim();
                    }
                }

                /// get Hosts= [supply]
                nameStr = Utils.ReadValue( stm, "Hosts" );
                if( !string.IsNullOrEmpty( nameStr ) ) {
                    string[] strArr = nameStr.Split( new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries );
                    member.Hosts = new string[strArr.Length];
                    for( int id = 0; id < strArr.Length; id++ ) {
                        member.Hosts[id] = strArr[id].Trim();
                    }
                }
                else {
                    // With no Hosts= key the site answers every host name.
                    member.Hosts = new string[] { "*" };
                }

                /// get usehttps= bool
                nameStr = Utils.ReadValue( stm, "usehttps" );
                if( !string.IsNullOrEmpty( nameStr ) ) {
                    nameStr = nameStr.ToLower();
                    if( ( nameStr == "yes" ) || ( nameStr == "true" ) || ( nameStr == "on" ) ) {
                        member.UseHttps = true;
                    }
                    else
                        member.UseHttps = false;
                }
                else {
                    member.UseHttps = false;
                }

                /// get nolog bool
                nameStr = Utils.ReadValue( stm, "nolog" );
                if( !string.IsNullOrEmpty( nameStr ) ) {
                    nameStr = nameStr.ToLower();
                    if( ( nameStr == "yes" ) || ( nameStr == "true" ) || ( nameStr == "on" ) ) {
                        member.NoLog = true;
                    }
                    else /// no or something else
                        member.NoLog = false;
                }
                else {
                    member.NoLog = false;
                }

                /// get "usegzip"
                nameStr = Utils.ReadValue( stm, "usegzip" );
                if( !string.IsNullOrEmpty( nameStr ) ) {
                    nameStr = nameStr.ToLower();
                    member.UseGzip = nameStr == "yes" || nameStr == "true" || nameStr == "on";
                }
                else member.UseGzip = false;


                // fertig
                stm.Close(); stm.Dispose();

                try {
                    // Add throws on a repeated key; the catch keeps the entry that was added
                    // first.
                    sites.Add( siteFiles[i], member );
                }
                catch {
                    /// don't use last, or equal key
                }
            }

            /// if no valid domain data
            if( sites.Count < 1 ) {
                // If no file gave a site, siteFiles is reset to null so SiteCount reports 0.
                siteFiles = null;
                return;
            }

            /// renew siteFiles as fast list of sites.
            siteFiles = new string[sites.Count];
            // Dictionary key order is not guaranteed, so SiteNames may not follow the directory
            // listing order.
            sites.Keys.CopyTo( siteFiles, 0 );
        }


        /// <summary>
        /// get count of site config files
        /// </summary>
        /// <returns></returns>
        public int SiteCount() {
            if( siteFiles == null ) return 0;
            return siteFiles.Length;
        }

        /// <summary>
        /// get site config file names
        /// </summary>
        /// <returns></returns>
        public string[] SiteNames() {
            // This returns the internal array itself, or null when there are no sites.
            return siteFiles;
        }


        /// <summary>
        /// get port from stream file/settings
        /// </summary>
        /// <returns> port, default 80 (http) </returns>
        int ReadPort( FileStream stream ) {
            /// get port (supported)
            string portString = Utils.ReadValue( stream, "port" );
            // TryParse also rejects a null value, which likewise gives 80.
            if( portString == "" ) return 80;

            int port = 0;
            if( !int.TryParse( portString, out port ) ) {
                /// ERROR 
                return 80;
            }

            // Only ports 1 to 65534 are kept; 0, negatives, 65535 and above all become 80.
            if( port <= 0 || port >= 65535 ) {
                port = 80; /// set default port, if incorrect
            }

            return port;
        }

        /// <summary>
        /// get workers count from stream file/settings...
        /// </summary>
        /// <param name="stream">...stream file</param>
        /// <returns> workers count, default 1, max 4 </returns>
        int ReadWorkers( FileStream stream ) {
            /// get workers count from config files/stream
            string portString = Utils.ReadValue( stream, "workers" );
            if( portString == "" ) return 1;

            int count = 0;
            if( !int.TryParse( portString, out count ) ) {
                /// ERROR 
                return 1;
            }

            // The value is clamped to 1..4, so "Workers=10" gives 4 and "Workers=0" gives 1.
            if( count < 1 ) count = 1;
            if( count > 4 ) count = 4;

            return count;
        }

        /// <summary>
        /// get workers from site conf file
        /// </summary>
        /// <param name="name">... file name (site name)</param>
        /// <returns> workers count, default 1, max count 4 </returns>
        public int GetWorkers( string name ) {

            if( !sites.ContainsKey( name ) ) return 1;

            SiteSettings m = sites[name];
            // SiteSettings is a struct, so this clamp only changes the local copy and does not
            // touch the stored entry.
            if( m.Workers > 4 ) m.Workers = 4;
            return m.Workers; ;
        }

        /// <summary>
        /// get bool data nolog= from site...
        /// </summary>
        /// <returns></returns>
        public bool IsNoLog( string name ) {
            // Every getter returns a fallback for an unknown name: false, null, "", 0 or 1,
            // depending on the getter.
            if( !sites.ContainsKey( name ) ) return false;

            return sites[name].NoLog;
        }
        /// <summary>
        /// get string[] data Hosts= from site..
        /// </summary>
        /// <returns></returns>
        public string[] GetHosts( string name ) {
            if( !sites.ContainsKey( name ) ) return null;

            return sites[name].Hosts;
        }

        /// <summary>
        /// DenyFrom
        /// </summary>
        public string[] GetDenyFrom( string name ) {
            if( !sites.ContainsKey( name ) ) return null;

            return sites[name].DenyFrom;
        }

        /// <summary>
        /// get alias of "Root=" from config file...
        /// </summary>
        public string GetUrlPrefix( string name ) {
            if( !sites.ContainsKey( name ) ) return null;

            return sites[name].UrlPrefix;
        }

        /// <summary>
        /// get "dir root" for given site...
        /// </summary>
        public string GetDirectory( string name ) {
            if( !sites.ContainsKey( name ) ) return "";

            return sites[name].Directory;
        }

        /// <summary>
        /// get "gzip files" flag for config file
        /// </summary>
        public bool UsesGzip( string name ) {
            if( !sites.ContainsKey( name ) ) return false;

            return sites[name].UseGzip;
        }

        /// <summary>
        /// get option from site conf file...
        /// </summary>
        public string ReadSiteSetting( string name, string key ) {
            // The config file is opened again on every call; this value is never cached.
            if( string.IsNullOrEmpty( key ) || key.Trim() == "" ) return "";
            key = key.Trim();

            /// get config file
            string fileName = Path.Combine( confPath, name );
            // Because name is combined and then made absolute, a name containing ".." can reach
            // files outside confPath.
            fileName = Path.GetFullPath( fileName ); ;

            if( !File.Exists( fileName ) ) return ""; /// no config file

            /// try open conf file in path
            FileStream stm = null;
            try {
                stm = new FileStream( fileName, FileMode.Open, FileAccess.Read );
            }
            catch {
                /// can't open file
                return "";
            }

            string str = Utils.ReadValue( stm, key );
            stm.Close(); stm.Dispose();

            return str;
        }

        /// <summary>
        /// [supply]
        /// <return>
        /// site port from conf file
        /// </return>    
        /// </summary>
        public int GetPort( string name ) {
            // 0 for an unknown name, whereas loaded sites always have a port from 1 to 65534.
            if( !sites.ContainsKey( name ) ) return 0;

            return sites[name].Port;
        }

        /// <summary>
        /// get https flag from setting...
        /// </summary>
        /// <param name="name"> site name</param>
        /// <returns></returns>
        public bool UsesHttps( string name ) {
            if( !sites.ContainsKey( name ) ) return false;

            return sites[name].UseHttps;
        }

        /// <summary>
        /// get all host ports from conf files...
        /// inter use..
        /// </summary>
        /// <returns></returns>
        public int[] GetPorts() {
            // The cached array is returned as-is, so callers share one instance.
            if( ports != null ) return ports;

            /// flag for HTTPS
            bool isHtpp = false;

            // sites is readonly and set when declared, so this null check never succeeds; an empty
            // catalog returns null on the next check.
            if( sites == null ) return null;
            if( sites.Keys.Count < 1 ) return null;

            var list = new List<int>();

            foreach( string n in sites.Keys ) {
                SiteSettings mem = sites[n];
                int pm = mem.Port;

                // If any site has UseHttps set, the extra port below is added to the set.
                if( mem.UseHttps ) isHtpp = true;

                /// dublicate controll
                if( !list.Contains( pm ) ) list.Add( pm );
            }

            if( list.Count < 1 && !isHtpp ) return null;
            // Port 443 is added once when some site uses HTTPS and no site already lists it.
            if( isHtpp && !list.Contains( 443 ) ) list.Add( 443 ); /// set default HTTPS port, if no other...

            ports = list.ToArray();
            return ports;
        }

        /// <summary>
        /// Structs ---------------------------------------------------------
        /// </summary>
        struct SiteSettings {
            /// <summary>
            /// Struct: values read out of the dictionary are copies, so changing one does not
            /// update the stored site.
            /// </summary>
            public int Port;
            public bool UseHttps;
            public int Workers;
            public string[] Hosts;
            public string[] DenyFrom;
            public string UrlPrefix;
            public string Directory;
            public bool NoLog;
            public bool UseGzip;

        };
    };
}
