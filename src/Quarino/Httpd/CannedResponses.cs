/*
 * Supplies ready-made raw HTTP responses (status line, headers and HTML body) as byte arrays. The
 * static constructor encodes the 500, 400 and 403.6 responses once and keeps the welcome page as a
 * format template. Those three accessors return the same cached array on every call. The 404, 204,
 * 302 and welcome responses are built anew on each call, from their argument or the current
 * uptime. Every response carries Connection: close.
 */
using System;
using System.Net;
using System.Text;

using App;

using Streaming;

namespace Quarino.Httpd
{
    internal class CannedResponses
    {
        // 静态构造函数
        static CannedResponses()
        {
            string format = "HTTP/1.1 500 Server error\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n"
                            + "<html><head><title>500 Server Error</title></head><body><h1>Server error</h1>\r\n"
                            + "Your client sent a request that was not understood by this server.\r\n</body></html>\r\n";
            // Cached arrays are shared by every caller, so writing into a returned array would
            // change the response for all later requests.
            CannedResponses.ServerErrorBytes = Encoding.ASCII.GetBytes(format);
            CannedResponses.BadRequestBytes = Encoding.ASCII
                .GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n"
                          + "<html><head><title>400 Bad Request</title></head><body><h1>Bad Request</h1>"
                          + "The request was not understood<p></body></html>");
            // HttpHeaders.ServerHeader becomes a header line of its own between the status line and
            // Content-Type.
            format = "HTTP/1.0 403.6 IP address rejected\r\n" + HttpHeaders.ServerHeader +
                        "\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n"
                     + "<html><head><title>403.6 IP address rejected</title></head><body>"
                     + @"<span style=""font-size:32px; color:red"">The IP address has been rejected!</span>"
                     + "</body></html>";
            CannedResponses.IpRejectedBytes = Encoding.ASCII.GetBytes(format);

            // Keeps only {0} as a placeholder; any other brace in the markup would make
            // string.Format in WelcomeResponse throw.
            format = "HTTP/1.0 200 OK\r\n" + HttpHeaders.ServerHeader +
                        "\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n"
                     + @"<html><head><title>Welcome to quarino!</title></head><body style=""text-align:center"">"
                     + @"<br><p style=""font-size:xx-large;color:red;font-family:'Times New Roman',Times,serif""><em><strong>"
                     + @"Welcome to Quarino!</strong></em></p><p style=""color:#666666;font-family:Arial"">Quarino web "
                     + "server uptime: {0}</p></body></html>\r\n";
            CannedResponses.WelcomeTemplate = format;
        }

        private static readonly byte[] ServerErrorBytes;

        private static readonly byte[] BadRequestBytes;

        private static readonly byte[] IpRejectedBytes;

        private static readonly string WelcomeTemplate;

        public static byte[] NotFoundResponse(string path)
        {
            // The path is HTML-encoded before insertion, so "/a<b>" appears as "/a&lt;b&gt;"; a
            // new array is built on each call.
            var response = string.Format("HTTP/1.1 404 Not Found\r\n" + HttpHeaders.ServerHeader +
                                 "\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n"
                                 + "<html><head><title>404 Not Found</title></head><body>"
                                 + "<h1>Not found:{0}</h1>"
                                 + "</body></html>\r\n", WebUtility.HtmlEncode(path));
            // UTF-8 rather than ASCII, so non-ASCII characters that HtmlEncode leaves in place
            // keep their bytes instead of becoming '?'.
            return Encoding.UTF8.GetBytes(response);
        }

        public static byte[] IpRejectedResponse()
        {
            return CannedResponses.IpRejectedBytes;
        }

        public static byte[] NoContentResponse()
        {
            // Format has no arguments here, so the literal passes through unchanged;
            // Content-Length: 0 marks the empty body.
            string response = string.Format("HTTP/1.1 204 No Content\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            return Encoding.ASCII.GetBytes(response);
        }

        public static byte[] RedirectResponse(string location)
        {
            // The location is inserted exactly as given; ASCII encoding replaces any non-ASCII
            // character in it with '?'.
            string str = string.Format("HTTP/1.1 302 Found\r\nLocation: {0}\r\nConnection: close\r\n\r\n", location);
            return Encoding.ASCII.GetBytes(str);
        }

        // 读取网站欢迎语
        public static byte[] WelcomeResponse()
        {
            // Formatted on each call so the page shows the uptime at the moment of the request.
            return Encoding.ASCII.GetBytes(string.Format(CannedResponses.WelcomeTemplate, (object)UptimeFormatter.CurrentUptime()));
        }

        public static byte[] BadRequestResponse()
        {
            return CannedResponses.BadRequestBytes;
        }

        public static byte[] ServerErrorResponse()
        {
            return CannedResponses.ServerErrorBytes;
        }
    }
}
