using System;
using System.Collections.Generic;
using System.IO;

namespace App {
    /// <summary>
    /// Helpers that split "alias path" and upstream lists; every alias they return starts and ends
    /// with '/'.
    /// </summary>
    internal static class PathMapping {
        /// <summary>
        /// make format from input "alias path":
        /// alias must start from '/' and end with '/',
        /// path ends with directory separator
        /// </summary>
        public static bool TryParseRoot( string data, ref string alias, ref string dir ) {
            if( string.IsNullOrEmpty( data ) ) return false;

            int pos = data.IndexOf( " " );
            // The space must have something before it and after it; "/ " falls to the alias-only
            // branch with dir "".
            if( pos >= 1 && pos <= (data.Length - 2) ) {
                // get format sting...
                alias = data.Substring( 0, pos );
                alias = alias.Trim();

                /// fix string
                if( alias[0] != '/' ) {
                    alias = "/" + alias;
                }

                if( alias[alias.Length - 1] != '/' ) {
                    alias = alias + "/";
                }

                /// out dir name...
                dir = data.Substring( pos + 1 );
                // An all-space remainder trims to "" and stays "", as in the alias-only branch; "a  b"
                // keeps its inner spaces and ends in the separator.
                dir = dir.Trim();

                /// fix string end..
                if( dir.Length > 0 && dir[dir.Length - 1] != Path.DirectorySeparatorChar ) dir += Path.DirectorySeparatorChar;
            }
            else {
                /// get format sting...
                alias = data.Trim();

                /// fix string
                if( alias[0] != '/' ) {
                    alias = "/" + alias;
                }

                if( alias[alias.Length - 1] != '/' ) {
                    alias = alias + "/";
                }

                dir = "";
            }

            return true;
        }


        /// <summary>
        /// make from "/aliasname/  host:port/url, host2:port/url"
        /// the alias and arrays of hosts, ports and urls
        /// </summary>
        public static bool TryParseUpstreams( string data, ref string  alias, out string[] hosts, out int[] ports, out string[] urls ) {
            // data is not checked for null, and IndexOf throws on a null value.
            hosts = null; ports = null; urls = null;
            string strb = ""; int intb = 0;

            /// start valid validation...
            int pos = data.IndexOf( " " );
            // After the space there must be at least four more characters, the shortest upstream
            // entry such as "a:80".
            if( pos >= 1 && pos <= ( data.Length - 5 )) {
                // get format sting...
                alias = data.Substring( 0, pos );
                alias = alias.Trim();

                /// fix string
                if( alias[0] != '/' ) {
                    alias = "/" + alias;
                }

                if( alias[alias.Length - 1] != '/' ) {
                    alias = alias + "/";
                }

                data = data.Substring( pos + 1 );
                data = data.Trim();

                if( data.Length < 5 ) return false;

                /// hosts and ports
                string[] src = data.Split( new char[] { ',', ';' } );
                if( src.Length < 1 ) return false;

                /// out result
                var list1 = new List<string>();

                for( int i = 0; i < src.Length; i++ ) {

                    // First pass: only keep entries that parse; the out values are thrown away
                    // because strb is reused for both string outputs.
                    if( TryParseUpstream( src[i].Trim(), out strb, out intb, out strb ) )
                        list1.Add( src[i].Trim() );
                }

                /// check result
                if( list1.Count < 1 ) return false;

                /// fill out arrayes
                hosts = new string[list1.Count];
                ports = new int[list1.Count];
                urls = new string[list1.Count];

                src = new string[list1.Count];
                list1.CopyTo( src ); // from list to array

                /// make out values
                for( int i = 0; i < list1.Count; i++ ) {
                    // Second pass: parse again to fill the arrays in step, so hosts[i], ports[i]
                    // and urls[i] describe the same entry.
                    TryParseUpstream( src[i], out hosts[i], out ports[i], out urls[i] );
                }


                return true;
            }
            
            return false;
        }

        /// <summary>
        ///  find "host" and "port" and full "url" format from input
        /// input= http://host:port/url
        /// </summary>
        static bool TryParseUpstream( string text, out string host, out int port, out string url ) {
            host = ""; port = 0; url = "";

            /// get data. remove space and tabs
            text = text.Trim();

            /// for correct URL format
            if( string.IsNullOrEmpty( text ) || text.Length < 6 ) return false;

            /// fix if 'http://'
            if( text.StartsWith( "http://", StringComparison.CurrentCultureIgnoreCase ) )
                text = text.Substring( 7 );

            // The trailing '/' ensures IndexOf("/") below always finds a match, so pos is never
            // -1.
            if (text[text.Length-1] != '/') text += "/";

            if (text.Length < 5) return false;

            /// url part starts at first '/'
            int pos = text.IndexOf("/", System.StringComparison.Ordinal);

            url = text.Substring( pos );
            url = url.Trim();

            /// remove all, after site settings.
            text = text.Substring( 0, pos );

            /// check valid of size a=127.0.0.1:8081
            if( text.Length < 4 ) return false;

            /// get host and port
            pos = text.IndexOf( ":", System.StringComparison.Ordinal );
            // With no port, or a bare trailing ':', the port is 80 and the colon is removed from
            // the host.
            if( pos == -1 || pos == text.Length - 1 ) {
                /// default to http:// port = 80
                port = 80;

                /// data to host
                host = text;
                if( pos == text.Length - 1 ) {
                    host = host.Substring( 0, host.Length - 1 );
                }

                host = host.Trim();

                return true;
            }


            /// get host="..."
            host = text.Substring( 0, pos );
            host = host.Trim();
            text = text.Substring( pos + 1 );

            // A port that is not a number or is out of range quietly becomes 80 rather than
            // failing the entry.
            if ( !int.TryParse(text, out port) ) port = 80; // if error to port

            if( port < 1 ) port = 80; /// invalid port
            if( port > 65535 ) port = 80;

            return true;
        }
    };
}
