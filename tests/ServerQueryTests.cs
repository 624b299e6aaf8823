/*
 * ServerQuery against UDP answers made here: the challenge round, a short reply, a wrong reply and
 * no reply at all.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SytaLin.Launcher.Tests
{
    /// <summary>
    /// Checks ServerQuery.Query against loopback UDP servers that answer with prepared A2S replies
    /// in a fixed order and record the requests they receive. Info builds an A2S_INFO reply. Serve
    /// runs the server on a background thread and returns a ServerConfig with the marker names
    /// CONFIG and SAKHAL, so each test can tell values taken from the reply from values kept from
    /// the config.
    /// </summary>
    public class ServerQueryTests
    {
        internal static byte[] Info(string name, string map, byte players, byte maxPlayers)
        {
            // The reply header is four 0xFF bytes, 0x49 for an info reply, then the protocol byte;
            // name, map, folder and game follow as null-ended UTF-8 strings.
            List<byte> reply = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
            foreach (string text in new[] { name, map, "dayz", "DayZ" })
            {
                reply.AddRange(Encoding.UTF8.GetBytes(text));
                reply.Add(0);
            }
            // Two bytes fill the game ID field, followed by players, max players and a bot count
            // of zero.
            reply.AddRange(new byte[] { 0xAC, 0x5F, players, maxPlayers, 0 });
            return reply.ToArray();
        }

        /// <summary>
        /// Answers each request with the next reply; the requests it received are kept.
        /// </summary>
        private static ServerConfig Serve(List<byte[]> requests, params byte[][] replies)
        {
            UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            new Thread(delegate ()
            {
                // The using block closes the socket after the last reply and a 1.5 s pause; any
                // request beyond the prepared replies goes unanswered.
                using (server)
                {
                    foreach (byte[] reply in replies)
                    {
                        IPEndPoint peer = null;
                        requests.Add(server.Receive(ref peer));
                        server.Send(reply, reply.Length, peer);
                    }
                    Thread.Sleep(1500);
                }
            }) { IsBackground = true }.Start();
            return new ServerConfig { Name = "CONFIG", Map = "SAKHAL", Host = "127.0.0.1", QueryPort = ((IPEndPoint)server.Client.LocalEndPoint).Port };
        }

        [Fact]
        public void ChallengeIsEchoedAndInfoRead()
        {
            List<byte[]> requests = new List<byte[]>();
            ServerConfig server = Serve(requests, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 9, 8, 7, 6 }, Info("Real Name", "sakhal", 12, 60));
            ServerStatus status = ServerQuery.Query(server, 2000);
            Assert.True(status.Online, status.Error);
            Assert.Equal("Real Name", status.Name);
            Assert.Equal("sakhal", status.Map);
            Assert.Equal(12, status.Players);
            Assert.Equal(60, status.MaxPlayers);
            Assert.True(status.Ping >= 1);
            // The second request must be the 25-byte query with the challenge from the first reply
            // appended at offset 25.
            Assert.Equal(new byte[] { 9, 8, 7, 6 }, new ArraySegment<byte>(requests[1], 25, 4));
        }

        [Fact]
        public void ShortReplyKeepsConfiguredNamesAndZeroPlayers()
        {
            // Header and protocol byte followed by two empty strings, ending before the player
            // bytes; the test expects the configured names and 0 players.
            byte[] reply = { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, 0, 0 };
            ServerStatus status = ServerQuery.Query(Serve(new List<byte[]>(), reply), 2000);
            Assert.True(status.Online, status.Error);
            Assert.Equal("CONFIG", status.Name);
            Assert.Equal("SAKHAL", status.Map);
            Assert.Equal(0, status.Players);
        }

        [Fact]
        public void WrongReplyOrSilenceIsOffline()
        {
            ServerStatus wrong = ServerQuery.Query(Serve(new List<byte[]>(), new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x44, 0 }), 2000);
            Assert.False(wrong.Online);
            // 0x44 is the A2S player-reply header, not the info header, so the query must report
            // offline with this error.
            Assert.Equal("Unexpected A2S response", wrong.Error);

            // The socket is bound but never read, so the query gets no answer and must give up
            // after its 300 ms timeout while keeping the configured name.
            using (UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ServerConfig server = new ServerConfig { Name = "CONFIG", Map = "SAKHAL", Host = "127.0.0.1", QueryPort = ((IPEndPoint)silent.Client.LocalEndPoint).Port };
                ServerStatus status = ServerQuery.Query(server, 300);
                Assert.False(status.Online);
                Assert.Equal("CONFIG", status.Name);
                Assert.False(string.IsNullOrEmpty(status.Error));
            }
        }
    }
}
