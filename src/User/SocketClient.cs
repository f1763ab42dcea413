/*
 * Connects once over TCP to the configured address and port, sends one UTF-8 message carrying the
 * current local time, then blocks for a single reply and prints it to the console.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace evridor.User
{
    /// <summary>
    /// TCP Socket客户端
    /// </summary>
    class SocketClient
    {
        /// <summary>
        /// Each Receive call fills at most these 1024 bytes.
        /// </summary>
        private static byte[] result = new byte[1024];
        public static string serverIp = "127.0.0.1";//IP地址
        public static int severPort = 8888;
        
        public static void Start()
        {
            // Parse throws on a malformed serverIp before any socket is created.
            IPAddress ip = IPAddress.Parse(serverIp);
            //4.创建Socket对象  客户端仅仅负责通信 采用流式作为传输方式 使用tcp协议
            using Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                //5.连接服务器  创建一个包含IP地址和端口的EndPoint对象
                clientSocket.Connect(new IPEndPoint(ip, severPort));
                Console.WriteLine("连接服务器成功");
            }
            catch
            {

                Console.WriteLine("连接服务器失败");
                // Returning here skips sending and receiving, and the using declaration still
                // disposes the socket.
                return;
            }
            string msg = string.Format("客户端发送的消息,当前时间{0}", DateTime.Now.ToString());
            //转成码流
            byte[] buffer = Encoding.UTF8.GetBytes(msg);
            //发送数据
            clientSocket.Send(buffer);
            Console.WriteLine("像服务发送的消息:{0}", msg);

            //等待接受服务器发过来的数据

            //注意事项:参数是个缓冲区  表示接收到的数据存放的地方
            int length = clientSocket.Receive(result);
            //把收到的数据  按照UTF8解码
            string getMsg = Encoding.UTF8.GetString(result, 0, length);
            Console.WriteLine("Sever> {0}", getMsg);
        }
    }
}
