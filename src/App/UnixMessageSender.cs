/*
 * Sends log records and a kill request as datagrams over a Unix domain socket to two fixed
 * endpoints, one for logs and one for messages. Each log record starts with a one-byte type, then
 * a byte of host length that is zero for plain lines, then a two-byte big-endian length. The host
 * and data bytes follow this header. The log methods serialize sends on the shared socket with
 * lock(this), and all send errors are ignored.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Mono.Unix;
using Mono.Unix.Native;
using System.Globalization;

namespace App {

   public class UnixMessageSender {

      #region ~Fields~

      private Socket _logSender;
      private readonly UnixEndPoint _msgEP = new UnixEndPoint("/var/run/quarino/jwsmsg_socket");
      private readonly UnixEndPoint _logEP = new UnixEndPoint("/var/run/quarino/jwslog_socket");

      #endregion

      #region ~Constructor~

      public UnixMessageSender() {
         _logSender = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.IP);
         // Sends block for at most 500 ms.
         _logSender.SendTimeout = 500;
      }

      #endregion

      #region ~Destructor~

      ~UnixMessageSender() {
         if (_logSender != null) {
            try {
               _logSender.Shutdown(SocketShutdown.Both);
               _logSender.Close();
               _logSender = null;
            }
            catch { }
         }
      }

      #endregion

      public void SendLogWithPayload(string hostName, byte[] payload, ushort length) {
         if (payload == null || length < 1) return;
         if (string.IsNullOrEmpty(hostName)) return;

         if (length > payload.Length) length = (ushort) payload.Length;
         var host = Encoding.Default.GetBytes(hostName);
         // Host bytes beyond 255 are cut so that the length fits the single byte at content[1].
         if (host.Length > 255) {
            Array.Resize(ref host, 255);
         }

         unchecked {
            // Example: host "ab" and length 300 make a 306-byte record starting 2, 2, 1, 44,
            // followed by the two host bytes and 300 payload bytes.
            var content = new byte[host.Length + length + 4];
            content[0] = 2;
            content[1] = (byte) host.Length;
            content[2] = (byte) ((length >> 8) & 0xFF);
            content[3] = (byte) (length & 0xFF);
            var j = 4;
            Buffer.BlockCopy(host, 0, content, j, host.Length);
            j += host.Length;
            Buffer.BlockCopy(payload, 0, content, j, length);
            try {
               lock (this) {
                  _logSender.SendTo(content, 0, content.Length, SocketFlags.None, _logEP);
               }
            }
            catch { }
         }
      }

      public void SendLogLine(string text) {
         if (string.IsNullOrEmpty(text)) return;
         var content = Encoding.Default.GetBytes(text);
         unchecked {
            // Text over 65535 bytes wraps around. Example: 70000 bytes give length 4464, and only
            // the first 4464 bytes are sent.
            var length = (ushort) content.Length;
            var msgBody = new byte[length + 4];
            msgBody[0] = 1;
            msgBody[2] = (byte) ((length >> 8) & 0xFF);
            msgBody[3] = (byte) (length & 0xFF);
            Buffer.BlockCopy(content, 0, msgBody, 4, length);
            try {
               lock (this) {
                  _logSender.SendTo(msgBody, 0, msgBody.Length, SocketFlags.None, _logEP);
               }
            }
            catch { }
         }
      }

      public void SendKillSignal() {
         // The process id appears twice in the ASCII message, which goes to the message endpoint
         // rather than the log one.
         var pid = Syscall.getpid();
         var str = string.Format(CultureInfo.InvariantCulture, "kill:{0}:{1}", pid, pid);
         var ret = Encoding.ASCII.GetBytes(str);

         try {
            _logSender.SendTo(ret, 0, ret.Length, SocketFlags.None, _msgEP);
         }
         catch { }
      }
   }
}
