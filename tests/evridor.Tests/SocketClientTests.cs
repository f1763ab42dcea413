/*
 * Runs SocketClient.Start against a loopback TcpListener, with Console output captured. The static
 * server IP and port are swapped in and then restored in finally. One test answers the client's
 * message and checks both sides; the other stops the listener first so the connection fails, and
 * checks the failure text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using evridor.User;
using Xunit;

namespace evridor.Tests
{
    public class SocketClientTests
    {
        public SocketClientTests()
        {
            TestSite.Use();
        }

        private static string RunStart(int port)
        {
            var console = Console.Out;
            var captured = new StringWriter();
            string ip = SocketClient.serverIp;
            int oldPort = SocketClient.severPort;
            // Console and the SocketClient fields are process-wide statics, so they are restored
            // even if Start throws.
            try
            {
                Console.SetOut(captured);
                SocketClient.serverIp = "127.0.0.1";
                SocketClient.severPort = port;
                SocketClient.Start();
            }
            finally
            {
                Console.SetOut(console);
                SocketClient.serverIp = ip;
                SocketClient.severPort = oldPort;
            }
            return captured.ToString();
        }

        // 服务端收到客户端的消息，客户端读到服务端的回复
        [Fact]
        public void Start_SendsMessage_AndReadsReply()
        {
            // Port 0 lets the OS pick a free port, which is then read from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var server = Task.Run(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var buffer = new byte[1024];
                        int length = stream.Read(buffer, 0, buffer.Length);
                        byte[] reply = Encoding.UTF8.GetBytes("服务端回复ok");
                        stream.Write(reply, 0, reply.Length);
                        return Encoding.UTF8.GetString(buffer, 0, length);
                    }
                });
                string output = RunStart(((IPEndPoint)listener.LocalEndpoint).Port);
                // The 10-second limit makes a client that never connects fail the test instead of
                // hanging it.
                Assert.True(server.Wait(10000));
                Assert.StartsWith("客户端发送的消息,当前时间", server.Result);
                Assert.Contains("Sever> 服务端回复ok", output);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Start_WithoutServer_ReturnsAfterSayingSo()
        {
            // Binding and then stopping gives a port that was free a moment ago and now has no
            // listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Contains("连接服务器失败", RunStart(port));
        }
    }
}
