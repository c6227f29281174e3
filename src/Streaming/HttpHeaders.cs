/*
 * Builds raw HTTP response headers and small complete responses, and maps file extensions to MIME
 * types. Each builder fills a fixed or assembled template, takes the current time from
 * Dispatcher.LastTime converted to UTC, adds the shared ServerHeader line, and returns ASCII
 * bytes; BuildHeader returns a string instead. The static constructor fills the MIME table through
 * SetMimeType before any static member is used. SetMimeType normalizes keys by trimming, dropping
 * one leading dot and lowercasing. GetMimeType lowercases the lookup and falls back to
 * application/octet-stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App;

namespace Streaming
{
    /// <summary>
    /// Http 响应工具类
    /// </summary>
    internal class HttpHeaders
    {
        /// <summary>
        /// Response 304 pattern
        /// </summary>
        private const string NotModifiedPattern =
            "{0} 304 Not Modified\r\nDate: {1}\r\n{2}\r\nAccept-Ranges: bytes\r\nLast-Modified: {3}\r\nETag: \"{4}\"\r\n{5}\r\n\r\n";

        /// <summary>
        /// Response 500 pattern
        /// </summary>
        private const string ServerErrorPattern =
            "HTTP/1.1 500 Server error\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n" +
            "<html><head><title>500 Server Error</title></head><body><h1>Server error</h1>\r\n" +
            "{0}\r\n</body></html>\r\n";

        /// <summary>
        /// Response 400 pattern
        /// </summary>
        private const string BadRequestPattern =
            "HTTP/1.1 400 Bad Request\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n" +
            "<html><head><title>400 Bad Request</title></head><body><h1>Bad Request!</h1>\r\n" +
            "{0}\r\n</body></html>\r\n";

        /// <summary>
        /// Response 502 pattern
        /// </summary>
        private const string BadGatewayPattern = "HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\nServer: Quarino\r\nContent-Length: 0\r\n\r\n";

        /// <summary>
        /// Response 200 OK pattern for prepared data
        /// </summary>
        private const string PlainOkPattern = "HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n";

        /// <summary>
        /// Response 200 pattern
        /// </summary>
        private const string OkPattern =
            "{0} 200 OK\r\nDate: {1}\r\n{2}\r\nAccept-Ranges: bytes\r\nContent-Type: {3}\r\nContent-Length: {4}\r\nLast-Modified: {5}\r\n{6}\r\n\r\n";

        /// <summary>
        /// Option request response head pattern
        /// </summary>
        private const string OptionsPattern = "HTTP/1.1 200 OK\r\nAllow: OPTIONS, GET, POST, HEAD\r\n{0}\r\nDate: {1}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";

        /// <summary>
        /// The server info in http session
        /// </summary>
        internal static string ServerHeader = string.Format("Server: {0}/{1} {2}", Quarino.Httpd.QuarinoConstants.ProductName, Quarino.Httpd.QuarinoConstants.Version, Utility.GetPlatformInfo());

        /// <summary>
        /// Bad gateway response
        /// </summary>
        public static byte[] BadGatewayResponse = Encoding.ASCII.GetBytes(BadGatewayPattern);

        /// <summary>
        /// MIME
        /// </summary>
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>();

        /// <summary>
        /// Static constructor
        /// </summary>
        static HttpHeaders()
        {
            // Runs once before any static member is first used, so GetMimeType never sees an empty
            // table; a later SetMimeType call with an existing key replaces the default.
            RegisterDefaults();
        }

        /// <summary>
        /// Response bad request
        /// </summary>
        /// <param name="message">Bad request</param>
        /// <returns>Response with bad request</returns>
        public static byte[] BadRequest(string message)
        {
            // The message goes into the HTML body exactly as given. ASCII encoding turns any
            // non-ASCII character into '?', both here and in ServerError.
            var text = string.Format(BadRequestPattern, message);
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Response server error
        /// </summary>
        /// <param name="message">Server error</param>
        /// <returns>Response with server error</returns>
        public static byte[] ServerError(string message)
        {
            // Same shape as BadRequest but with status 500; the connection is marked close and no
            // Content-Length is sent, so the body ends when the socket closes.
            var text = string.Format(ServerErrorPattern, message);
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Response options request
        /// </summary>
        /// <param name="withoutBody">Without body or not</param>
        /// <returns>Response for options</returns>
        public static byte[] Options(bool withoutBody)
        {
            // Placeholder {0} takes the Server line and {1} the RFC 1123 date. The response has a
            // fixed Allow list, an empty body (Content-Length 0) and Connection: close.
            var text = string.Format(OptionsPattern, ServerHeader, Dispatcher.LastTime().ToUniversalTime().ToString("r"));
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Response file not found
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>Response with file not found</returns>
        public static byte[] NotFound(string fileName)
        {
            // The file name is HTML-encoded before it goes into the page, so characters such as <
            // or & show as text. This status line is HTTP/1.0, unlike the 1.1 responses.
            var text = string.Format("HTTP/1.0 404 Not Found\r\nContent-Type: text/html\r\n" + ServerHeader + "\r\nConnection: close\r\n\r\n<html><head><title>404 Not Found</title></head>\r\n<body><h1>Can not find:</h1>{0}<p>\r\n</body></html>\r\n", System.Net.WebUtility.HtmlEncode(fileName));
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Response 304 not modified
        /// </summary>
        /// <param name="etag">Etag</param>
        /// <param name="lastModified">Last modified date</param>
        /// <param name="keepAlive">Support keep alive</param>
        /// <param name="maxRequests">Maximum requests on the connection</param>
        /// <returns>Response about 304</returns>
        public static byte[] NotModified(string etag, DateTime lastModified, bool keepAlive, int maxRequests)
        {
            // The "r" format gives the RFC 1123 form ending in GMT, which is why the time is
            // converted to UTC first.
            DateTime now = Dispatcher.LastTime();
            DateTime utc = now.ToUniversalTime();
            string date = utc.ToString("r");

            string connection = "";
            // Keep-alive adds two header lines joined by CRLF, with no CRLF after the last. The
            // template puts one after {5}. For example, maxRequests 100 gives "Keep-Alive:
            // timeout=15, max=100" then "Connection: Keep-Alive".
            if (keepAlive)
            {
                connection = "Keep-Alive: timeout=15, max=" + maxRequests + "\r\n";
                connection += "Connection: Keep-Alive";
            }
            else
            {
                connection = "Connection: close";
            }

            // The template wraps the ETag in double quotes, so callers pass it unquoted.
            // lastModified is formatted as passed, without the UTC conversion applied to Date.
            string response =
                string.Format("{0} 304 Not Modified\r\nDate: {1}\r\n{2}\r\nAccept-Ranges: bytes\r\nLast-Modified: {3}\r\nETag: \"{4}\"\r\n{5}\r\n\r\n",
                    "HTTP/1.1", date, ServerHeader, lastModified.ToString("r"), etag, connection);
            return Encoding.ASCII.GetBytes(response);
        }

        /// <summary>
        /// Response prepared data
        /// </summary>
        /// <param name="text">Data to response</param>
        /// <returns>Packaged response</returns>
        public static byte[] TextResponse(string text)
        {
            // Body and header use the same Encoding.Default. Content-Length is the byte count of
            // the encoded body, so it stays right when a character takes more than one byte.
            byte[] body = Encoding.Default.GetBytes(text);
            string header = string.Format(PlainOkPattern, body.Length);
            byte[] response = Utility.Concat(Encoding.Default.GetBytes(header), body);
            return response;
        }

        /// <summary>
        /// Response to client with file
        /// </summary>
        /// <param name="contentType">Content type</param>
        /// <param name="length">Length of the file</param>
        /// <param name="etag">Etag</param>
        /// <param name="lastWrite">Last write date</param>
        /// <param name="keepAlive">Support keep alive</param>
        /// <param name="gzipped">Is gzipped or not</param>
        /// <returns>Response data</returns>
        public static byte[] FileHeader(string contentType, long length, string etag, DateTime lastWrite, bool keepAlive, bool gzipped)
        {
            // Fills in a max-age of 120 seconds for Cache-Control.
            return FileHeader(contentType, length, etag, lastWrite, 120, keepAlive, gzipped);
        }

        /// <summary>
        /// Response to client with file
        /// </summary>
        /// <param name="contentType">Content type</param>
        /// <param name="length">Length of the file</param>
        /// <param name="etag">Etag</param>
        /// <param name="lastWrite">Last write date</param>
        /// <param name="maxAge">http cache,单位秒</param>
        /// <param name="keepAlive">Support keep alive</param>
        /// <param name="gzipped">Is gzipped or not</param>
        /// <returns>Response data</returns>
        public static byte[] FileHeader(string contentType, long length, string etag, DateTime lastWrite, int maxAge, bool keepAlive, bool gzipped)
        {
            DateTime now = Dispatcher.LastTime();
            DateTime utc = now.ToUniversalTime();
            string date = utc.ToString("r");
            string modified = lastWrite.ToString("r");
            // Unlike NotModified, this inserts the ETag as given with no quotes added. A null or
            // empty etag leaves the line out.
            string extra = string.IsNullOrEmpty(etag) ? "" : string.Format("ETag: {0}\r\n", etag);
            // A maxAge of zero or less leaves out Cache-Control entirely.
            if (maxAge > 0)
            {
                extra = extra + "Cache-Control: max-age=" + maxAge + "\r\n";
            }

            if (keepAlive)
            {
                // This keep-alive form announces timeout 30 with no max, unlike the 15-second form
                // with max in NotModified and BuildHeader. The last line has no trailing CRLF
                // because OkPattern appends "\r\n\r\n" after {6}.
                extra += "Keep-Alive: timeout=" + 30 + "\r\nConnection: Keep-Alive";
            }
            else
            {
                extra += "Connection: close";
            }

            if (gzipped)
            {
                // The Content-Encoding line rides on the content type, so it lands right after
                // Content-Type in OkPattern. length is written unchanged, so for a gzipped body it
                // has to be the compressed size.
                contentType += "\r\nContent-Encoding: gzip";
            }

            // Placeholder order is protocol, date, Server line, content type, length,
            // last-modified, then the extra lines.
            string header = string.Format(OkPattern, "HTTP/1.1", date, ServerHeader, contentType, length, modified, extra);
            return Encoding.ASCII.GetBytes(header);
        }

        /// <summary>
        /// Response to client with file
        /// </summary>
        /// <param name="statusCode">Response code</param>
        /// <param name="contentType">Content type</param>
        /// <param name="cookie">Cookie</param>
        /// <param name="rangeStart">Start pos</param>
        /// <param name="rangeEnd">End pos</param>
        /// <param name="totalLength">Length of the file</param>
        /// <param name="noCache">Don't cache</param>
        /// <param name="keepAlive">Support keep alive</param>
        /// <param name="maxRequests">Maximum requests on the connection</param>
        /// <returns>Response</returns>
        public static string BuildHeader(int statusCode, string contentType, string cookie, long rangeStart, long rangeEnd, long totalLength, bool noCache, bool keepAlive, int maxRequests)
        {
            DateTime now = Dispatcher.LastTime();
            DateTime utc = now.ToUniversalTime();
            // Same UTC, RFC 1123 date as the other builders; both status branches below use it.
            string date = utc.ToString("r");

            string connection = "";
            // Builds the same two-line keep-alive form as NotModified, or a single close line.
            // Each branch appends it with its own CRLF.
            if (keepAlive)
            {
                connection = "Keep-Alive: timeout=15, max=" + maxRequests + "\r\n";
                connection += "Connection: Keep-Alive";
            }
            else
            {
                connection = "Connection: close";
            }

            StringBuilder builder = new StringBuilder();
            if (statusCode == 200)
            {
                builder.Append("HTTP/1.1 200 OK\r\n");
                builder.Append("Date: " + date + "\r\n");
                builder.Append(ServerHeader + "\r\n");
                builder.Append("Accept-Ranges: bytes\r\n");
                builder.Append("Content-Type: " + contentType + "\r\n");
                // The range is inclusive at both ends. Start 0 and end 999 give Content-Length
                // 1000, so a full 200 response for an N-byte file needs start 0 and end N-1.
                builder.Append("Content-Length: " + (rangeEnd - rangeStart + 1).ToString() + "\r\n");
                // Only the empty string leaves out Set-Cookie; any other value is copied into the
                // header as given.
                if (cookie != "")
                {
                    builder.Append("Set-Cookie: " + cookie + "\r\n");
                }

                if (noCache)
                {
                    builder.Append("pragma: no-cache\r\n");
                    builder.Append("Cache-Control: no-cache\r\n");
                }
                else
                {
                    builder.Append("Cache-Control: private, max-age=60\r\n");
                }

                builder.Append(connection + "\r\n");
                builder.Append("\r\n");
                return builder.ToString();
            }

            if (statusCode == 206)
            {
                // The 206 branch repeats the 200 headers but adds Content-Range. Without noCache
                // it sends a plain private Cache-Control with no max-age.
                builder.Append("HTTP/1.1 206 Partial content\r\n");
                builder.Append("Date: " + date + "\r\n");
                builder.Append(ServerHeader + "\r\n");
                builder.Append("Accept-Ranges: bytes\r\n");
                builder.Append("Content-Type: " + contentType + "\r\n");
                builder.Append("Content-Length: " + (rangeEnd - rangeStart + 1) + "\r\n");
                // For example, start 500, end 999 and total 1000 give "Content-Range: bytes
                // 500-999/1000" with Content-Length 500.
                builder.Append("Content-Range: bytes " + rangeStart + "-" + rangeEnd + "/" + totalLength + "\r\n");
                if (cookie != "")
                {
                    builder.Append("Set-Cookie: " + cookie + "\r\n");
                }

                if (noCache)
                {
                    builder.Append("pragma: no-cache\r\n");
                    builder.Append("Cache-Control: no-cache\r\n");
                }
                else
                {
                    builder.Append("Cache-Control: private\r\n");
                }

                builder.Append(connection + "\r\n");
                builder.Append("\r\n");
                return builder.ToString();
            }

            if (statusCode == 400)
            {
                // This branch ignores every other argument and returns a fixed HTTP/1.0 response
                // with a body and no Content-Length.
                return
                    "HTTP/1.0 400 Bad Request\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n<html><head><title>400 Bad Request</title></head><body><h1>Bad Request</h1>The request was not understood<p></body></html>";
            }

            // Any status other than 200, 206 or 400 gives an empty string, so no header is built
            // here for statuses such as 404.
            return "";
        }

        /// <summary>
        /// Pre-fill system data
        /// </summary>
        private static void RegisterDefaults()
        {
            // Defaults are written as lowercase extensions without a dot. SetMimeType would
            // normalize them anyway, and a repeated key keeps the value set last.
            SetMimeType("htm", "text/html");
            SetMimeType("html", "text/html");
            SetMimeType("asp", "text/html");
            SetMimeType("aspx", "text/html");
            SetMimeType("vbs", "text/html");
            SetMimeType("stm", "text/html");
            SetMimeType("shtm", "text/html");
            SetMimeType("shtml", "text/html");
            SetMimeType("hxt", "text/html");
            SetMimeType("php", "text/html");
            SetMimeType("htt", "text/webviewhtml");
            ////real player
            SetMimeType("rm", "application/vnd.rn-realmedia");
            SetMimeType("rmvb", "application/vnd.rn-realmedia");
            SetMimeType("ra", "audio/x-pn-realaudio");
            SetMimeType("ram", "audio/x-pn-realaudio");
            SetMimeType("rpm", "audio/x-pn-realaudio-plugin");
            SetMimeType("wmv", "video/x-ms-wmv");
            ////wmv
            SetMimeType("asf", "video/x-ms-asf");
            SetMimeType("asr", "video/x-ms-asf");
            SetMimeType("asx", "video/x-ms-asf");
            SetMimeType("wmf", "application/x-msmetafile");
            SetMimeType("au", "audio/basic");
            SetMimeType("mpg", "video/mpeg");
            SetMimeType("dat", "video/mpeg");
            SetMimeType("vob", "video/mpeg");
            SetMimeType("mpeg", "video/mpeg");
            //office
            SetMimeType("doc", "application/msword");
            SetMimeType("docx", "application/msword");
            SetMimeType("dot", "application/msword");
            SetMimeType("wps", "application/vnd.ms-works");
            SetMimeType("wri", "application/x-mswrite");
            SetMimeType("xla", "application/vnd.ms-excel");
            SetMimeType("xlc", "application/vnd.ms-excel");
            SetMimeType("xlm", "application/vnd.ms-excel");
            SetMimeType("xls", "application/vnd.ms-excel");
            SetMimeType("xlt", "application/vnd.ms-excel");
            SetMimeType("xlw", "application/vnd.ms-excel");
            SetMimeType("pdf", "application/pdf");
            SetMimeType("ppt", "application/vnd.ms-powerpoint");
            SetMimeType("pot", "application/vnd.ms-powerpoint");
            SetMimeType("rtf", "application/rtf");
            SetMimeType("rtx", "text/richtext");

            SetMimeType("crt", "application/x-x509-ca-cert");
            SetMimeType("der", "application/x-x509-ca-cert");
            SetMimeType("movie", "video/x-sgi-movie");
            SetMimeType("mp3", "audio/mpeg");
            SetMimeType("mp2", "audio/mpeg");
            SetMimeType("mpe", "audio/mpeg");
            SetMimeType("mpa", "audio/mpeg");

            //video
            SetMimeType("mp4", "video/mp4");
            //apple
            SetMimeType("mov", "video/quicktime");
            SetMimeType("qt", "video/quicktime");
            SetMimeType("qtl", "application/x-quicktimeplayer");
            SetMimeType("avi", "video/x-msvideo");

            //flash style
            SetMimeType("swf", "application/x-shockwave-flash");
            SetMimeType("flv", "flv-application/octet-stream");
            SetMimeType("mid", "audio/mid");
            SetMimeType("midi", "audio/mid");
            SetMimeType("rmi", "audio/mid");

            //silverlight
            SetMimeType("xamp", "application/xaml+xml");
            SetMimeType("xaml", "application/xaml+xml");
            SetMimeType("xap", "application/x-silverlight-app");
            SetMimeType("mf", "application/manifest");
            SetMimeType("manifest", "application/manifest");
            SetMimeType("application", "application/x-ms-application");
            SetMimeType("xbap", "application/x-ms-xbap");
            SetMimeType("deploy", "application/octet-stream");
            SetMimeType("xps", "application/vnd.ms-xpsdocument");

            //xml
            SetMimeType("xml", "text/xml");
            SetMimeType("xsl", "text/xml");
            SetMimeType("xslt", "text/xml");
            SetMimeType("xsd", "text/xml");
            SetMimeType("xsf", "text/xml");
            SetMimeType("dtd", "text/xml");
            SetMimeType("ism", "text/xml");
            SetMimeType("ismc", "text/xml");
            SetMimeType("js", "application/x-javascript");
            SetMimeType("json", "application/json");

            //text file
            SetMimeType("txt", "text/plain");
            SetMimeType("bas", "text/plain");
            SetMimeType("c", "text/plain");
            SetMimeType("h", "text/plain");
            SetMimeType("cpp", "text/plain");
            SetMimeType("pas", "text/plain");
            SetMimeType("sh", "application/x-sh");

            //mail and news
            SetMimeType("mht", "message/rfc822");
            SetMimeType("mhtml", "message/rfc822");
            SetMimeType("eml", "message/rfc822");
            SetMimeType("news", "message/rfc822");

            //picture
            SetMimeType("jpe", "image/jpeg");
            SetMimeType("jpg", "image/jpeg");
            SetMimeType("jpeg", "image/jpeg");
            SetMimeType("gif", "image/gif");
            SetMimeType("bmp", "image/bmp");
            SetMimeType("ico", "image/x-ico");
            SetMimeType("tif", "image/tiff");
            SetMimeType("tiff", "image/tiff");
            SetMimeType("png", "image/png");
            SetMimeType("pnz", "image/png");

            //css
            SetMimeType("css", "text/css");

            //wap mime
            SetMimeType("wml", "text/vnd.wap.wml");
            SetMimeType("wmlc", "application/vnd.wap.wmlc");
            SetMimeType("wmls", "text/vnd.wap.wmlscript");
            SetMimeType("wmlsc", "application/vnd.wap.wmlscriptc");
            SetMimeType("wbmp", "image/vnd.wap.wbmp");
            SetMimeType("wsc", "application/vnd.wap/wmlscriptc");
            //symbian
            SetMimeType("jad", "text/vnd.sun.j2me.app-descriptor");
            SetMimeType("jar", "application/java-archive");
            SetMimeType("sis", "application/vnd.symbian.install");
            SetMimeType("amr", "audio/amr");
            SetMimeType("pmd", "audio/pmd");
            SetMimeType("3gp", "video/3gpp");
            SetMimeType("ogg", "audio/ogg");
            SetMimeType("flac", "audio/flac");
            SetMimeType("aac", "audio/aac");
            SetMimeType("webm", "video/webm");

            //压缩包
            SetMimeType("gz", "application/x-gzip");
            SetMimeType("bz2", "application/x-bzip2");
            SetMimeType("tar", "application/x-tar");
            SetMimeType("gtar", "application/x-gtar");
            SetMimeType("tgz", "application/x-compressed");
            SetMimeType("zip", "application/x-zip-compressed");
            SetMimeType("java", "application/octet-stream");
            SetMimeType("jpb", "application/octet-stream");
            SetMimeType("jck", "application/liquidmotion");
            SetMimeType("jcz", "application/liquidmotion");

            //mobile package
            SetMimeType("apk", "application/vnd.android.package-archive");
            SetMimeType("ipa", "application/iphone");
            SetMimeType("pxl", "application/iphone");
            //webOS
            SetMimeType("ipk", "application/vnd.webos.ipk");
        }

        /// <summary>
        /// Get content type
        /// </summary>
        /// <param name="extension">File ext string</param>
        /// <returns>Content type</returns>
        public static string GetMimeType(string extension)
        {
            // A null or empty extension gets the generic binary type rather than a lookup.
            if (string.IsNullOrEmpty(extension))
            {
                return "application/octet-stream";
            }

            // Lowercasing matches keys stored by SetMimeType. No leading dot is removed here, so
            // "PNG" finds image/png but ".png" falls back to application/octet-stream.
            extension = extension.ToLower();
            string mimeType;
            if (!MimeTypes.TryGetValue(extension, out mimeType))
            {
                // Unknown extensions get the same generic binary type as a missing one.
                return "application/octet-stream";
            }

            return mimeType;
        }

        /// <summary>
        /// Set mime type
        /// </summary>
        /// <param name="extension">Ext name</param>
        /// <param name="mimeType">Mime type</param>
        public static void SetMimeType(string extension, string mimeType)
        {
            // A null extension throws at Trim. Input that trims to empty leaves the table
            // unchanged.
            extension = extension.Trim();
            if (string.IsNullOrEmpty(extension))
            {
                return;
            }

            // Only one leading dot is removed, so ".PNG" and "png" both store under "png", while
            // "..png" keeps one dot.
            if (extension[0] == '.')
            {
                extension = extension.Substring(1);
            }

            extension = extension.ToLower();
            // The indexer adds a new key or replaces an existing one, and this is the same
            // dictionary GetMimeType reads.
            MimeTypes[extension] = mimeType;
        }
    }
}
