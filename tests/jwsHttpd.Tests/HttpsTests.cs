/*
 * Checks TLS listeners from end to end. TlsWorker builds a worker folder and picks a spare port
 * for the TLS listener. When asked, it also makes a self-signed localhost certificate and points
 * jws.conf at it. Tls opens a client TLS 1.2 session to that port. The first test serves files, a
 * large binary and a proxied POST over TLS, sends plain HTTP to the TLS port, and then checks that
 * a new TLS client still works. The second test expects the handshake to fail and a log line to
 * appear when no certificate is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Xunit;

namespace JwsHttpd.Tests
{
	/// <summary>Job 26: listeners marked TLS, with a certificate made by openssl.</summary>
	public class HttpsTests
	{
		private static Worker TlsWorker(bool withCertificate, out int tlsPort)
		{
			Worker worker = new Worker("root=/ {www}\n");
			if (withCertificate)
			{
				string key = Path.Combine(worker.Folder, "key.pem"), cert = Path.Combine(worker.Folder, "cert.pem");
				// openssl is awaited so that both PEM files exist before jws.conf names them. The
				// subject CN=localhost matches the host name that Tls passes to the handshake.
				Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout " + key + " -out " + cert) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
				worker.Conf("CertificateFile=" + cert + "\nCertificateKeyFile=" + key + "\n");
			}
			// The port is only known to be free at the moment it was probed; callers hand it to
			// StartOn with a ":tls" suffix.
			tlsPort = Worker.FreePort();
			return worker;
		}

		private static SslStream Tls(int port)
		{
			// The callback accepts any server certificate, since the one made above is self-signed
			// and not in any trust store.
			SslStream stream = new SslStream(Http.Connect(port).GetStream(), false, (a, b, c, d) => true);
			stream.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
			return stream;
		}

		[Fact]
		public void FilesAndPostOverTls()
		{
			byte[] large = new byte[200000];
			new Random(3).NextBytes(large);
			using (Backend backend = new Backend((h, b, s) => Backend.Write(s, "HTTP/1.1 200 OK\r\nContent-Length: " + (b.Length + 5) + "\r\n\r\ngot: " + Encoding.ASCII.GetString(b))))
			using (Worker worker = TlsWorker(true, out int tls))
			{
				worker.Site("site0", "root=/ {www}\nproxy=/p/ 127.0.0.1:" + backend.Port + "/\n");
				worker.File_("a.txt", "secure hello");
				worker.File_("big.bin", large);
				// The first listener is a plain one on another port, so worker.Port does not point
				// at TLS; every request in this test uses tls instead.
				worker.StartOn("127.0.0.1:" + Worker.FreePort(), "127.0.0.1:" + tls + ":tls");
				using (SslStream stream = Tls(tls))
				{
					Http.Write(stream, "GET /a.txt HTTP/1.1\r\nHost: a\r\n\r\n");
					Assert.Equal("secure hello", Http.Read(stream).Text);
					Http.Write(stream, "GET /big.bin HTTP/1.1\r\nHost: a\r\nConnection: close\r\n\r\n");
					Assert.Equal(large, Http.Read(stream).Body);
				}
				using (SslStream stream = Tls(tls))
				{
					Http.Write(stream, "POST /p/form HTTP/1.1\r\nHost: a\r\nConnection: close\r\nContent-Length: 7\r\n\r\na=1&b=2");
					Assert.Equal("got: a=1&b=2", Http.Read(stream).Text);
				}
				// Plain HTTP text arrives where a TLS handshake is expected, so the server is
				// expected to close the connection.
				using (TcpClient plain = Http.Connect(tls))
				{
					Http.Write(plain.GetStream(), "GET /a.txt HTTP/1.1\r\nHost: a\r\n\r\n");
					Assert.True(Http.Closed(plain));
				}
				// A fresh TLS session after the failed plain one shows that the listener kept
				// serving.
				using (SslStream stream = Tls(tls))
				{
					Http.Write(stream, "GET /a.txt HTTP/1.1\r\nHost: a\r\nConnection: close\r\n\r\n");
					Assert.Equal("secure hello", Http.Read(stream).Text);
				}
			}
		}

		[Fact]
		public void WithoutCertificateTlsIsClosed()
		{
			using (Worker worker = TlsWorker(false, out int tls))
			{
				worker.StartOn("127.0.0.1:" + tls + ":tls");
				Assert.ThrowsAny<Exception>(() => Tls(tls));
				// WaitFor throws TimeoutException if this line does not appear within 15 seconds.
				worker.WaitFor("CTX IS NULL");
			}
		}
	}
}
