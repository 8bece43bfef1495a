// Stand-in of the proxy service: loads the plugins, hands them each client request and
// answers the client itself. It forwards nothing to servers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// the stand-in service
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// the loaded plugins
        /// </summary>
        public static List<SharpProxyPlugin> Plugins = new List<SharpProxyPlugin>();

        /// <summary>
        /// usage: ProxyHost.exe [port | --settings]
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string CWD = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            foreach (string Dll in Directory.GetFiles(Path.Combine(CWD, "plugins"), "*.dll"))
            {
                foreach (Type T in Assembly.LoadFrom(Dll).GetTypes())
                {
                    if (T.IsSubclassOf(typeof(SharpProxyPlugin)) && !T.IsAbstract)
                    {
                        Plugins.Add((SharpProxyPlugin)Activator.CreateInstance(T));
                    }
                }
            }
            foreach (SharpProxyPlugin P in Plugins)
            {
                P.LoadPluginSettings(CWD);
            }
            foreach (SharpProxyPlugin P in Plugins)
            {
                P.OnPlug(Plugins);
            }

            if (args.Length > 0 && args[0] == "--settings")
            {
                Form Window = new Form();
                Window.Text = "Plugins settings";
                Window.IsMdiContainer = true;
                Window.Shown += delegate
                {
                    foreach (SharpProxyPlugin P in Plugins)
                    {
                        P.Show_Setting_For_User_To_Edit(Window);
                    }
                };
                Application.Run(Window);
            }
            else
            {
                TcpListener Listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 8080);
                Listener.Start();
                Thread Acceptor = new Thread(delegate ()
                {
                    while (true)
                    {
                        Socket Client = Listener.AcceptSocket();
                        Thread Worker = new Thread(delegate () { Serve(Client); });
                        Worker.IsBackground = true;
                        Worker.Start();
                    }
                });
                Acceptor.IsBackground = true;
                Acceptor.Start();
                Console.WriteLine("Listening on " + Listener.LocalEndpoint + ", Enter to stop");
                Console.ReadLine();
            }
            foreach (SharpProxyPlugin P in Plugins)
            {
                P.OnUnPlug(UnplugReason.ServiceShutdown);
            }
        }

        /// <summary>
        /// hands each request of a client connection to the plugins and answers it
        /// </summary>
        /// <param name="Client">the client connection</param>
        public static void Serve(Socket Client)
        {
            foreach (SharpProxyPlugin P in Plugins)
            {
                P.OnClientConnected(Client);
            }
            try
            {
                string Head;
                while ((Head = ReadHead(Client)) != null)
                {
                    ProxyRequest Request = new ProxyRequest(Client, Head);
                    string Answer = null;
                    foreach (SharpProxyPlugin P in Plugins)
                    {
                        PluginVoidResult Result = P.OnNewProxyRequestBuild(Request);
                        if (Result.WriteToPluginsLog != null)
                        {
                            Console.WriteLine(P.PluginName + ": " + Result.WriteToPluginsLog);
                        }
                        if (P.TheType == PluginType.TH_Authorization_Plugin)
                        {
                            Answer = (string)P.PluginSettings["NTLM"];
                        }
                    }
                    if (Request.AUTHORIZATION.Count > 0)
                    {
                        string Body = "";
                        foreach (ProxyRequest.Authorization A in Request.AUTHORIZATION)
                        {
                            Body += A.Type + " " + A.Domain + " " + A.User + "\r\n";
                        }
                        Answer = "HTTP/1.1 200 OK\r\nContent-Length: " + Body.Length + "\r\nProxy-Connection: Keep-Alive\r\n\r\n" + Body;
                    }
                    Client.Send(Encoding.ASCII.GetBytes(Answer));
                }
            }
            catch (SocketException)
            {
            }
            foreach (SharpProxyPlugin P in Plugins)
            {
                P.OnClientDisconnected(Client);
            }
            Client.Close();
        }

        /// <summary>
        /// reads one request up to its blank line, null when the client has closed
        /// </summary>
        static string ReadHead(Socket Client)
        {
            StringBuilder Head = new StringBuilder();
            byte[] One = new byte[1];
            while (Head.Length < 4 || Head.ToString(Head.Length - 4, 4) != "\r\n\r\n")
            {
                if (Client.Receive(One) == 0)
                {
                    return null;
                }
                Head.Append((char)One[0]);
            }
            return Head.ToString();
        }
    }
}
