using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SharpProxyService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// the test's side: a service folder, a proxy client over loopback and its NTLM messages
    /// </summary>
    static class Client
    {
        /// <summary>
        /// the client's header that opens the NTLM handshake
        /// </summary>
        public const string Negotiate = "Proxy-Authorization: NTLM TlRMTVNTUAABAAAABoIIAAAAAAAAAAAAAAAAAAAAAAA=\r\n";

        /// <summary>
        /// a fresh service folder, with the helper program in its plugins folder or without it
        /// </summary>
        public static string Folder(bool WithHelper)
        {
            string CWD = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(CWD, "plugins"));
            if (WithHelper)
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mswin_ntlm_auth.exe"), Path.Combine(CWD, "plugins", "mswin_ntlm_auth.exe"));
            }
            return CWD;
        }

        /// <summary>
        /// a loopback connection: the service's socket, and the client's
        /// </summary>
        public static Socket Connect(out Socket ClientSide)
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            ClientSide = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            ClientSide.Connect(Listener.LocalEndpoint);
            Socket ServiceSide = Listener.AcceptSocket();
            Listener.Stop();
            return ServiceSide;
        }

        /// <summary>
        /// a request as the service builds it from the client's header
        /// </summary>
        public static ProxyRequest Request(Socket ServiceSide, string Headers)
        {
            return new ProxyRequest(ServiceSide, "GET http://intranet.test/ HTTP/1.1\r\nHost: intranet.test\r\n" + Headers + "\r\n");
        }

        /// <summary>
        /// what the client receives next
        /// </summary>
        public static string Receive(Socket ClientSide)
        {
            byte[] BYTES = new byte[4096];
            return Encoding.ASCII.GetString(BYTES, 0, ClientSide.Receive(BYTES));
        }

        /// <summary>
        /// hands a request that opens the NTLM handshake to the plugin, the client answering its challenge with Reply
        /// in two TCP segments
        /// </summary>
        public static PluginVoidResult SignIn(SharpProxyPlugin Plugin, ProxyRequest Request, Socket ClientSide, string Reply)
        {
            Task<PluginVoidResult> Result = Task.Run(() => Plugin.OnNewProxyRequestBuild(Request));
            Assert.Matches("^HTTP/1.1 407 Unauth\r\nProxy-Authenticate: NTLM +TlRMTVNTUAAC", Receive(ClientSide));
            ClientSide.Send(Encoding.ASCII.GetBytes("GET http://intranet.test/ HTTP/1.1\r\n"));
            System.Threading.Thread.Sleep(200);
            ClientSide.Send(Encoding.ASCII.GetBytes(Reply + "\r\n"));
            return Result.Result;
        }

        /// <summary>
        /// the client's header that answers the challenge as Domain\User
        /// </summary>
        public static string Authenticate(string Domain, string User)
        {
            byte[] DomainBytes = Encoding.Unicode.GetBytes(Domain);
            byte[] UserBytes = Encoding.Unicode.GetBytes(User);
            byte[] Message = new byte[64 + DomainBytes.Length + UserBytes.Length];
            Encoding.ASCII.GetBytes("NTLMSSP\0").CopyTo(Message, 0);
            BitConverter.GetBytes(3).CopyTo(Message, 8);
            Field(Message, 28, DomainBytes, 64);
            Field(Message, 36, UserBytes, 64 + DomainBytes.Length);
            BitConverter.GetBytes(1).CopyTo(Message, 60); // unicode
            return "Proxy-Authorization: NTLM " + Convert.ToBase64String(Message) + "\r\n";
        }

        static void Field(byte[] Message, int At, byte[] Value, int Offset)
        {
            BitConverter.GetBytes((short)Value.Length).CopyTo(Message, At);
            BitConverter.GetBytes((short)Value.Length).CopyTo(Message, At + 2);
            BitConverter.GetBytes(Offset).CopyTo(Message, At + 4);
            Value.CopyTo(Message, Offset);
        }

        /// <summary>
        /// the process ids of the helper pool: takes free helpers until the next one waits, then frees them all
        /// </summary>
        public static List<int> Pool(Config MyConfig)
        {
            List<HelperProcess> Taken = new List<HelperProcess>();
            List<int> Ids = new List<int>();
            while (true)
            {
                Task<HelperProcess> Next = Task.Run(() => MyConfig.GetFreeHelper());
                if (!Next.Wait(2000))
                {
                    foreach (HelperProcess H in Taken)
                    {
                        H.Busy = false;
                    }
                    Next.Result.Busy = false;
                    return Ids;
                }
                Assert.DoesNotContain(Next.Result, Taken);
                Assert.False(Next.Result.Helper.HasExited);
                Taken.Add(Next.Result);
                Ids.Add(Next.Result.Helper.Id);
            }
        }
    }
}
