/*
 * Sends one Source A2S_INFO query over UDP to the server's query port and turns the reply into a
 * ServerStatus. If the server answers with a challenge, the request is sent again with the four
 * challenge bytes appended before the reply is parsed. Any failure, a receive timeout included,
 * returns an offline status that keeps the configured name and map and carries the exception
 * message.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SytaLin.Launcher
{
    public static class ServerQuery
    {
        public static ServerStatus Query(ServerConfig server, int timeoutMilliseconds)
        {
            ServerStatus status = new ServerStatus { Online = false, Name = server.Name, Map = server.Map };
            UdpClient client = null;
            try
            {
                client = new UdpClient();
                client.Client.ReceiveTimeout = timeoutMilliseconds;
                client.Connect(server.Host, server.QueryPort);

                byte[] request = Encoding.ASCII.GetBytes("TSource Engine Query\0");
                byte[] frame = new byte[4 + request.Length];
                // Every single-packet query starts with four 0xFF bytes, followed by the
                // null-terminated request text.
                frame[0] = 0xFF; frame[1] = 0xFF; frame[2] = 0xFF; frame[3] = 0xFF;
                Buffer.BlockCopy(request, 0, frame, 4, request.Length);
                Stopwatch sw = Stopwatch.StartNew();
                client.Send(frame, frame.Length);
                IPEndPoint endpoint = null;
                byte[] response = client.Receive(ref endpoint);
                // Ping counts only the first request and its reply; a challenge round trip is not
                // added to it.
                long ping = sw.ElapsedMilliseconds;

                // 0x41 marks a challenge reply; the four bytes after its type byte are echoed at
                // the end of the resent request.
                if (response.Length >= 9 && response[4] == 0x41)
                {
                    byte[] challenged = new byte[frame.Length + 4];
                    Buffer.BlockCopy(frame, 0, challenged, 0, frame.Length);
                    Buffer.BlockCopy(response, 5, challenged, frame.Length, 4);
                    client.Send(challenged, challenged.Length);
                    response = client.Receive(ref endpoint);
                }

                sw.Stop();
                if (response.Length < 6 || response[4] != 0x49) throw new InvalidOperationException("Unexpected A2S response");

                // Skips the four header bytes, the 0x49 type byte and the protocol byte to reach
                // the server name.
                int offset = 6;
                string name = ReadString(response, ref offset);
                string map = ReadString(response, ref offset);
                // The folder and game strings are read only to move past them; the two-byte app ID
                // is then skipped.
                ReadString(response, ref offset);
                ReadString(response, ref offset);
                offset += 2;
                // A truncated reply gives zero players instead of an index error.
                int players = offset < response.Length ? response[offset++] : 0;
                int maxPlayers = offset < response.Length ? response[offset++] : 0;

                status.Online = true;
                status.Name = string.IsNullOrWhiteSpace(name) ? server.Name : name;
                status.Map = string.IsNullOrWhiteSpace(map) ? server.Map : map;
                status.Players = players;
                status.MaxPlayers = maxPlayers;
                // A reply that takes under one millisecond is shown as 1.
                status.Ping = Math.Max(1, (int)ping);
                return status;
            }
            catch (Exception ex)
            {
                status.Error = ex.Message;
                return status;
            }
            finally
            {
                if (client != null) client.Close();
            }
        }

        /// <summary>
        /// Reads UTF-8 up to the next zero byte and steps past it; with no terminator it returns
        /// the rest of the buffer and leaves offset at the end.
        /// </summary>
        private static string ReadString(byte[] data, ref int offset)
        {
            int start = offset;
            while (offset < data.Length && data[offset] != 0) offset++;
            string value = Encoding.UTF8.GetString(data, start, Math.Max(0, offset - start));
            if (offset < data.Length) offset++;
            return value;
        }
    }
}
