/*
 * Reads one key=value site configuration file into private fields and hands the values out through
 * getter methods. The constructor resolves the full path and takes the site name from the text
 * after the last '/'. It then feeds each non-empty, tab- and space-trimmed line to ParseLine,
 * which dispatches on the lowercased key. Scalar keys are overwritten by later lines, while
 * rewrite, proxy, IP, denied-dir and fastcgi lines accumulate. Getters normalize on read, and
 * RootUrl and RootDirectory also rewrite their fields. Denied directories are cut against RootUrl
 * when their line is parsed, so they depend on any root line placed earlier in the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App {
	internal sealed class ConfigFile {
		#region vars
		string rootUrl = "/";            // back or front "/"
        /// <summary>
        /// Filled from the root key; RootDirectory replaces it with Utils.GetDefaultRoot() when it
        /// is empty or names no existing directory.
        /// </summary>
        string rootDirectory = "";             // phisical directory        
        string siteName = "jwsWebSite";
        bool noLog = false;     
        bool checkQuery = true;
        string noFile = "";
        string owinMain = "";
        bool keepAlive = true;
        List<string> proxies = new List<string>();
        string[] hostNames;
        int port = 80;
        /// <summary>
        /// Stays 0 unless an address line holds a value that Utils.IsIpAddress accepts; an address
        /// it rejects resets it to 0.
        /// </summary>
        long bindAddress;
        ArrayList indexes = new ArrayList();
        ArrayList rewriteRules = new ArrayList();
        ArrayList ipDenyList = new ArrayList();
        List<string> ipAllowList = new List<string>();
        bool useGzip = true;
        /// <summary>
        /// Null until the first aspnet_exts line with a usable, non-default extension;
        /// AspNetExtensions reports both null and empty as null.
        /// </summary>
        ArrayList aspNetExtensions;
        bool useHttps;
        ArrayList denyDirs = new ArrayList();
        List<BackendTarget> backends = new List<BackendTarget>();
		#endregion

		#region -------------- ctors ---------------
		public ConfigFile(string fileName) {
            /// check data
            if( string.IsNullOrEmpty( fileName ) || fileName.Trim() == "" ) { throw new Exception("string is null"); }

            fileName = Path.GetFullPath( fileName );
            if( !File.Exists( fileName ) ) { throw new Exception( "Can't found \"" + fileName + "\"" ); }

            // Only '/' is searched, so "/etc/jws/site.conf" gives "site.conf", a path with no '/'
            // becomes the whole site name, and a path ending in '/' keeps the default name.
            int pos = fileName.LastIndexOf( "/" );
            if (pos < 0)
            {
                siteName = fileName;
            }
            else if (pos < (fileName.Length - 1))
            {
                siteName = fileName.Substring( pos + 1);
            }
            /// works with file
            var stream = new StreamReader( fileName );
            string oneLine = "";

            // working...
            for( oneLine = stream.ReadLine(); oneLine != null; oneLine = stream.ReadLine() ) {
                // Only tabs and spaces are trimmed; blank lines never reach ParseLine.
                string line = oneLine.Trim( new char[] { '\t', ' ' } );
                if( !string.IsNullOrEmpty( line ) )
                    ParseLine( line );
            }

            /// end
            stream.Close();
            stream.Dispose();
        }

        /// <summary>
        /// make data from one conf string
        /// </summary>
        void ParseLine( string line ) {
            int pos = 0;
            // A line whose first character is '#', or that starts with "//" or ';', is a
            // whole-line comment, but later on a line only '#' starts a trailing comment.
            if( line.IndexOf( "#" ) == 0 ) return;
            if( line.IndexOf( "//" ) == 0 ) return;
            if( line.IndexOf( ";" ) == 0 ) return;

            /// clear coment string...
            pos = line.IndexOf( "#" );
            if( pos > 0 ) line = line.Substring( 0, pos );


            /// get tag
            string[] strArray = new string[2];
            // The split is at the first '=', so values may contain '=': "rewrite=a=b" gives tag
            // "rewrite" and data "a=b". A line with no key (pos 0 or -1) or with nothing after '='
            // is dropped.
            pos = line.IndexOf( "=" );
            if( pos <= 0 ) return;
            if( pos >= line.Length - 1 ) return;

            strArray[0] = line.Substring( 0, pos );
            strArray[1] = line.Substring( pos + 1 );

            string tag = strArray[0].Trim( new char[] { '\t', ' ' } );
            string data = strArray[1].Trim( new char[] { '\t', ' ' } );
            if( string.IsNullOrEmpty( tag ) ) return;
            if( string.IsNullOrEmpty( data ) ) return;

            // Keys match case-insensitively; unknown keys are ignored without error.
            switch( tag.ToLower() ) {
                case "root":
                    string dir = "", path = "";
                    // For "root=site /var/www", TryParseRoot gives rootUrl "/site/" and
                    // rootDirectory "/var/www" plus the separator; with no space the directory
                    // becomes "".
                    if( PathMapping.TryParseRoot( data, ref dir, ref path ) == true ) {
                        rootUrl = dir;
                        rootDirectory = path;
                    }
                    break;

                case "port":
                    // A failed parse leaves port 0, which is replaced by 80; values outside
                    // 1..65535 also fall back to 80, so "port=70000" gives 80.
                    if( !int.TryParse( data, out port ) )
                        port = 80;

                    if( port < 1 ) port = 80;
                    if( port > 65535 ) port = 80;
                    break;

                case "addr":
                case "address":
                    // Wildcard values leave bindAddress as it was: 0 at first, or the address from
                    // an earlier line.
                    if( data == "*" || data == "0.0.0.0" || data == "any" ) break;
                    if( data == "local" || data == "localhost" ) data = "127.0.0.1";

                    bindAddress = Utils.IsIpAddress( data ) ? Utils.IpToLong( data ) : 0;
                    break;

                case "rewrite":
                rewriteRules.Add( data );
                    break;

                case "checkquery":
                    // Only true, on or yes (any case) turn the flag on; any other value turns it
                    // off.
                    checkQuery = data.ToLower() == "true" || data.ToLower() == "on" || data.ToLower() == "yes";
                    break;

                case "nolog":
                    noLog = data.ToLower() == "true" || data.ToLower() == "on" || data.ToLower() == "yes";
                    break;

                case "ip.deny":
                case "denyfrom":
                    // Entries may be separated by ',' or ';'; each is trimmed and appended, so
                    // repeated lines add up and duplicates are kept.
                    string[] denied = data.Split( new char[] {',',';'}, StringSplitOptions.RemoveEmptyEntries );
                    if( denied.Length < 1 ) break;

                    foreach( string f in denied ) ipDenyList.Add( f.Trim() );
                    break;

                case "ip.allow":
                case "allowfrom":
                    string[] allowed = data.Split( new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries );
                    if( allowed.Length < 1 ) break;

                    foreach( string f in allowed ) ipAllowList.Add( f.Trim() );
                    break;

                case "indexs":
                case "indexes":
                    // Each indexes line replaces the earlier list; ParseNames returns null when no
                    // name survives, and Indexes then returns null.
                    indexes = this.ParseNames( data );
                    break;

                case "nofile":
                case "nofileto":
                        if( string.IsNullOrEmpty( data ) || data.Trim() == "" ) break; /// add nofile error page to some file.

                        noFile = data;
                        break;

                case "aspnet_exts":
                        if( string.IsNullOrEmpty( data ) || data.Trim() == "" ) break; /// add asp_exts file names list...

                        // Each name is lowercased, loses one leading dot and is skipped if
                        // Utils.DefaultAspNetExtensions already has it: ".Foo, bar" yields "foo"
                        // and "bar" unless either is a default.
                        var extensions = new ArrayList(); /// all valid aspnet file extentions + checked data
                        data = data.ToLower();

                        string[] names = data.Split(new char[] { ',', ';' });
                        for( int i = 0; i < names.Length; i++ ) {
                            names[i] = names[i].Trim();
                            if( names[i].StartsWith( "." ) )
                                names[i] = names[i].Substring( 1 );

                            if( names[i].Trim() == "" )
                                continue;

                            /// add only extensions that are not built in
                            if( !Utils.DefaultAspNetExtensions.Contains( names[i] ) )
                                extensions.Add( names[i] );
                        }

                        /// check
                        if( extensions.Count < 1 ) break;

                        /// make data
                        if( aspNetExtensions == null ) {
                            // The first usable list is adopted as is; later lines are merged in,
                            // skipping extensions already present.
                            aspNetExtensions = extensions;
                        }
                        else {
                            foreach( string str in extensions ) {
                                if( !aspNetExtensions.Contains( str ) )
                                    aspNetExtensions.Add( str );
                            }
                        }
                        break;

                case "keep_alive":
                        if( string.IsNullOrEmpty( data ) || data.Trim() == "" ) break;

                        // Unlike the other flags, "on" is not accepted here: only true or yes keep
                        // connections alive, and anything else disables them.
                        if( data.ToLower() == "true" || data.ToLower() == "yes" )
                            keepAlive = true;
                        else
                            keepAlive = false;
                        break;

                case "hosts":
                case "host":
                    // Names split on ',' or ';' and are trimmed; empty entries from doubled
                    // separators stay in the array, and each hosts line replaces the previous one.
                    string[] hosts = this.ParseHosts( data ); // get all hosts data to alias

                    if (hosts != null ) 
                        hostNames = hosts; // overwrite
                    break;

                case "reproxy":
                case "proxy":
                    proxies.Add(data);
                    break;

                case "usegzip":
                    // Only true, yes or on change the flag; any other value leaves it as it was
                    // (true by default).
                    if (data.ToLower() == "true" || data.ToLower() == "yes" || data.ToLower() == "on")
                    {
                        useGzip = true;
                    }

                    break;

                case "usehttps":
                    // As with usegzip, only true, yes or on set the flag; other values leave it
                    // false or as set earlier.
                    if (data.ToLower() == "true" || data.ToLower() == "yes" || data.ToLower() == "on")
                    {
                        useHttps = true;
                    }

                    break;

                case "denydirs":
                    // Uses the current RootUrl, so a root line placed after denydirs does not
                    // affect the entries parsed here.
                    ParseDeniedDirs(data);
                    break;

                case "fastcgi":
                case "fastcgi.add":
                    this.ParseFastCgi(data);
                    break;

                case "owinmain":
                case "owinadapter":
                    owinMain = data;
                    break;
            }
        }
		#endregion

        /// <summary>
        /// make fastcgi location by data, parse data
        /// </summary>
        /// <param name="data">extensions|type:target</param>
        void ParseFastCgi( string data ) {
            /// fastcgi.add=.php,.php4|tcp:127.0.0.1:9000
            if( string.IsNullOrEmpty( data ) ) return;

            /// string lenght fo use 
            if( data.IndexOf( '|' ) < 2 ) return;

            string[] list = data.Split( new char[] {'|'} );

            /// get extentions
            string[] extensions = list[0].Split( new char[] { ',' } );

            /// type name before ':' must have at least 3 chars
            if( list[1].IndexOf( ':' ) < 3 ) return;

            string UnixPath = "", TcpIP = "";
            int TcpPort = 9000;
            var type = BackendKind.None;

            string backendType = "";
            // The earlier check guarantees the type name before this colon has at least three
            // characters.
            int colon = list[1].IndexOf( ':' ); // see the prev if IndexOf() is >= 3

            backendType = list[1].Substring( 0, colon );

            if( string.Equals( backendType, "socket", StringComparison.OrdinalIgnoreCase ) ) {
                type = BackendKind.Socket;    
            }
            else if( string.Equals( backendType, "tcp", StringComparison.OrdinalIgnoreCase ) ) {
                type = BackendKind.Tcp;    
            }
            else {
                return; /// error incorrect par 0 of FastCGI setting
            }

            /// error bad type of fast cgi server
            if( type == BackendKind.None ) return;


            /// env members...
            if( type == BackendKind.Socket ) {
                // Everything after the first colon is the socket path, so the path itself may
                // contain colons.
                UnixPath = list[1].Substring( colon + 1 ).Trim();

                /// error path?
                if( string.IsNullOrEmpty( UnixPath ) ) return;
            } else {
                /// type tcp...
                string[] fields = list[1].Split( new char[] { ':' } );
                TcpIP = fields[1].Trim();

                /// error 
                if( string.IsNullOrEmpty( TcpIP ) ) return;

                /// get port
                if( fields.Length > 2 ) {
                    // A port that does not parse falls back to 9000.
                    if( !int.TryParse( fields[2], out TcpPort ) )
                        TcpPort = 9000; /// error to default port use...
                }
            }

            /// add to fcgi list...
            var backend = new BackendTarget();

            /// set
            backend.Kind = type;
            // Only the fields for the chosen kind are filled; the others stay "" (Host for
            // sockets, SocketPath for TCP).
            backend.Host = TcpIP;
            backend.Port = TcpPort;
            backend.SocketPath = UnixPath;

            // Extensions are stored lowercased without spaces or a leading dot, as the lookup uses them.
            foreach( string s in extensions )
                backend.ServerNames.Add( s.Trim().TrimStart( '.' ).ToLower() );

            /// add to class
            backends.Add( backend );
        }


        /// <summary>
        /// make deny dirs from data
        /// </summary>
        void ParseDeniedDirs( string data ) {
            if( string.IsNullOrEmpty( data ) ) return;

            string[] dirs = data.Split( new char[] {','} );
            string path = RootUrl();
            foreach( string entry in dirs ) {
                string dir = entry.Trim();
                if( string.IsNullOrEmpty( dir ) ) continue;

                // An entry starting with '/' loses as many leading characters as RootUrl has: with
                // root "/site/", "/site/admin" becomes "admin", and an entry no longer than the
                // root is skipped.
                if( dir[0] == '/' ) {
                    if( dir.Length <= path.Length ) continue; /// bad dir path

                    /// correct to valid path
                    dir = dir.Substring( path.Length ).Trim();
                    if( string.IsNullOrEmpty( dir ) ) continue;
                }
                else if( dir[0] == '~' ) {
                    // A '~' entry loses its first two characters, so "~/logs" becomes "logs";
                    // anything shorter than three characters is skipped.
                    if (dir.Length < 3) continue; /// error string: path without ~/ not destination
                    dir = dir.Substring( 2 ).Trim();
                    if( string.IsNullOrEmpty( dir ) ) continue;
                }

                /// add data
                denyDirs.Add( dir );
            }
        }

        /// <summary>
        /// make ArrayList data from CSV filenames...
        /// </summary>
        ArrayList ParseNames( string data ) {
            // Returns null both for empty input and when every comma- or semicolon-separated part
            // is blank.
            if( string.IsNullOrEmpty( data ) || data.Trim() == "" ) return null;

            var list = new ArrayList();

            /// convert CSV to list
            string[] names = data.Split( new char[] { ',', ';' } );
            for( int i = 0; i < names.Length; i++ ) {
                if( names[i] == "" ) continue;

                names[i] = names[i].Trim();
                if( names[i] == "" ) continue;

                list.Add( names[i] );
            }

            if (list.Count > 0) return  list;
            return null;
        }

        /// <summary>
        /// make host alias names from string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string[] ParseHosts( string data ) {

            string[] hosts = null;
            // The "*" branch is taken only for empty input, which ParseLine never passes, since it
            // drops empty values first.
            if( data != "" ) {
                hosts = data.Split( new char[] { ',', ';' } );

                /// fix by space '\t...
                for( int i = 0; i < hosts.Length; i++ )
                    hosts[i] = hosts[i].Trim();

            }
            else {
                hosts = new string[] { "*" };
            }

            return hosts;
        }


        #region -------------- get ---------------
        /// <summary>
        /// get http site name
        /// </summary>
        public string SiteName() {
            // Trimming happens on read; the stored name keeps any surrounding spaces from the file
            // name.
            return siteName.Trim();
        }

        /// <summary>
        /// get added asp.net file extensions,
        /// return null, if none set
        /// </summary>
        public string[] AspNetExtensions() {
            if( aspNetExtensions == null ) return null;
            if( aspNetExtensions.Count < 1 ) return null;

            string[] strArr = new string[aspNetExtensions.Count];
            // Returns a copy, so callers cannot change the stored list through it.
            aspNetExtensions.CopyTo( strArr );

            return strArr;
        }

        /// <summary>
        /// get nolog flag
        /// </summary>
        public bool NoLog() {
            return noLog;
        }

        public bool CheckQuery() {
            return checkQuery;
        }

        /// <summary>
        /// get listen port
        /// </summary>
        public int Port() {
            return port;
        }

        public long BindAddress() {
            return bindAddress;
        }

        public string[] Indexes() {
            if( indexes != null ) {
                if( indexes.Count < 1 ) return null;

                string[] names = new string[indexes.Count];
                indexes.CopyTo( names );

                return names;
            }

            return null;
        }

        /// <summary>
        /// get all fastcgi servers...
        /// </summary>
        public List<BackendTarget> Backends() {
            // Returns the stored list itself, so changes made by a caller are seen by later calls.
            return backends;
        }

        /// <summary>
        /// get site working path
        /// </summary>
        public string RootUrl() {
            // Normalizes the field in place on every call, so "site" becomes "/site/" and ""
            // becomes "/".
            if( rootUrl == "" ) rootUrl = "/";
            rootUrl = rootUrl.Trim();
            if( rootUrl[0] != '/' ) rootUrl = "/" + rootUrl;
            if( !rootUrl.EndsWith( "/" ) ) rootUrl += "/";

            return rootUrl;
        }

        public string OwinMain() {
            return owinMain;
        }   

        public string NoFile() {
            return noFile;
        }


        /// <summary>
        /// get full valid by OS path to web site
        /// </summary>
        public string RootDirectory() {
            if( rootDirectory != "" ) rootDirectory = rootDirectory.Trim();
            if( string.IsNullOrEmpty( rootDirectory ) ) {
                // The default root is also used when the configured path, once made absolute, does
                // not exist; this check runs again on each call.
                rootDirectory = Utils.GetDefaultRoot();
            }
            rootDirectory = Path.GetFullPath( rootDirectory );

            if( !Directory.Exists( rootDirectory ) ) {
                rootDirectory = Utils.GetDefaultRoot();
            }

            // Ensures a trailing separator so callers can append relative file paths directly.
            if( rootDirectory[rootDirectory.Length - 1] != Path.DirectorySeparatorChar ) rootDirectory += Path.DirectorySeparatorChar;

            return rootDirectory;
        }

        /// <summary>
        /// get rewrite to rules
        /// </summary>
        public string[] RewriteRules() {
            if( rewriteRules == null ) return null;
            if( rewriteRules.Count <= 0 ) return null;

            int sz = 0;
            sz = rewriteRules.Count;
            var list = new String[sz];

            rewriteRules.CopyTo( list );
            return list;
        }

        public string[] IpDenyList() {
            if( ipDenyList == null ) return null;
            if( ipDenyList.Count <= 0 ) return null;

            int sz = 0;
            sz = ipDenyList.Count;
            var list = new String[sz];

            ipDenyList.CopyTo( list );
            return list;
        }

        /// <summary>
        /// get allowed access IP,
        /// return "*", if not set
        /// </summary>
        public string[] IpAllowList() {
            // An empty allow list is reported as the single wildcard "*", unlike the deny list,
            // which is reported as null.
            if( ipAllowList == null || ipAllowList.Count < 1 ) return new string[] {"*"};

            return ipAllowList.ToArray();
        }

        /// <summary>
        /// get keep_alive
        /// </summary>
        public bool KeepAlive() {
            return keepAlive;
        }

        public string[] HostNames() {
            // With no hosts line the site answers for every host name, shown as "*".
            if( hostNames == null ) return new string[] { "*" };

            return hostNames;
        }

        public string[] Proxies() {
            if( this.proxies.Count < 1 ) return null;

            string[] list = new string[this.proxies.Count];
            this.proxies.CopyTo( list ); return list;
        }

        public bool UseGzip() {
            return useGzip;
        }

        public bool UseHttps() {
            return useHttps;
        }
        
        public ArrayList DenyDirs() {
            // Returns the stored list rather than a copy, or null when no directory was denied.
            if( this.denyDirs.Count < 1 ) return null;
            return this.denyDirs;
        }

        #endregion

        /// <summary>
        /// fastcgi backend target
        /// </summary>
        public class BackendTarget {
            /// <summary>
            /// None marks a target not yet configured; ParseFastCgi only stores Socket or Tcp
            /// targets.
            /// </summary>
            public BackendKind Kind = BackendKind.None;
            public int Port = 0;
            /// <summary>
            /// Holds the lowercased, dot-less file extensions routed to this backend.
            /// </summary>
            public List<string> ServerNames = new List<string>();
            public string Host = "";
            public string SocketPath = "";
            public BackendTarget() { }
        };

        public enum BackendKind {
            None = 0,
            Socket = 1,
            Tcp = 2
        };
	}
}
