using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SharpProxyService;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The settings file that the plugin is expected to write in the service folder; the tests
        /// read it and rewrite it.
        /// </summary>
        const string XmlName = "HTTP Authorization NTLM.xml";

        [Fact]
        public void LoadPluginSettings_WritesDefaultsOnFirstStartAndReadsThemLater()
        {
            string CWD = Client.Folder(true);
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(CWD);
            string Xml = File.ReadAllText(Path.Combine(CWD, XmlName));
            Assert.Contains("<UseVerbose>false</UseVerbose>", Xml);
            Assert.Contains("<UseAD>true</UseAD>", Xml);
            Assert.Contains("<PCount>3</PCount>", Xml);
            // Client.Pool counts the helpers it can take before GetFreeHelper blocks for 2
            // seconds, so 3 here means the default count started three live helpers.
            Assert.Equal(3, Client.Pool(Auth_NTLM.MyConfig).Count);
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);

            // Only verbose and the count change in the file, so a second load must read them back
            // rather than write the defaults again.
            File.WriteAllText(Path.Combine(CWD, XmlName), Xml.Replace("<UseVerbose>false", "<UseVerbose>true").Replace("<PCount>3", "<PCount>2"));
            Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(CWD);
            Assert.True(Auth_NTLM.MyConfig.UseVerbose);
            Assert.Equal(2, Client.Pool(Auth_NTLM.MyConfig).Count);
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
        }

        [Fact]
        public void SignIn_AddsTheUserAndKeepsItForTheConnectionUntilDisconnected()
        {
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(Client.Folder(true));
            Socket ClientSide;
            Socket ServiceSide = Client.Connect(out ClientSide);

            ProxyRequest First = Client.Request(ServiceSide, Client.Negotiate);
            PluginVoidResult Result = Client.SignIn(Plugin, First, ClientSide, Client.Authenticate("CORP", "alice"));
            Assert.Equal("<-AF CORP\\alice\r\n", Result.WriteToPluginsLog);
            ProxyRequest.Authorization A = Assert.Single(First.AUTHORIZATION);
            // The fields are compared in the order Type, User, Domain, not in the order the
            // Authenticate helper takes them.
            Assert.Equal(new[] { "NTLM", "alice", "CORP" }, new[] { A.Type, A.User, A.Domain });

            // A second request on the same socket carries no header. It must get the very same
            // Authorization object, log nothing and send nothing to the client, so
            // ClientSide.Available stays 0.
            ProxyRequest Second = Client.Request(ServiceSide, "");
            Assert.Null(Plugin.OnNewProxyRequestBuild(Second).WriteToPluginsLog);
            Assert.Same(A, Assert.Single(Second.AUTHORIZATION));
            Assert.Equal(0, ClientSide.Available);

            // After the disconnect event for this socket, the kept sign-in must be gone, even
            // though the socket object is reused.
            Plugin.OnClientDisconnected(ServiceSide);
            ProxyRequest Third = Client.Request(ServiceSide, "");
            Plugin.OnNewProxyRequestBuild(Third);
            Assert.Empty(Third.AUTHORIZATION);
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
        }

        [Fact]
        public void SignIn_AddsNothingWhenTheClientOrTheHelperRefuses()
        {
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(Client.Folder(true));
            Socket ClientSide;
            Socket ServiceSide = Client.Connect(out ClientSide);

            // The client answers the challenge with a Basic header instead of NTLM, so no user may
            // be added.
            ProxyRequest NoAnswer = Client.Request(ServiceSide, Client.Negotiate);
            Client.SignIn(Plugin, NoAnswer, ClientSide, "Proxy-Authorization: Basic Ym9iOnB3\r\n");
            Assert.Empty(NoAnswer.AUTHORIZATION);

            ProxyRequest NotAuthenticate = Client.Request(ServiceSide, Client.Negotiate);
            PluginVoidResult Result = Client.SignIn(Plugin, NotAuthenticate, ClientSide, Client.Negotiate);
            Assert.StartsWith("<-NA ", Result.WriteToPluginsLog);
            Assert.Empty(NotAuthenticate.AUTHORIZATION);

            // A refused handshake must leave nothing kept for the connection.
            ProxyRequest Later = Client.Request(ServiceSide, "");
            Plugin.OnNewProxyRequestBuild(Later);
            Assert.Empty(Later.AUTHORIZATION);
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
        }

        [Fact]
        public void RequestWithoutProxyAuthorization_IsAnsweredWithThePluginsOwn407()
        {
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(Client.Folder(true));
            // Serve hands requests to every plugin in the static Program.Plugins list, so the list
            // is cleared to hold this plugin alone.
            Program.Plugins.Clear();
            Program.Plugins.Add(Plugin);
            Socket ClientSide;
            Socket ServiceSide = Client.Connect(out ClientSide);
            Task Service = Task.Run(() => Program.Serve(ServiceSide));

            // This request has no Proxy-Authorization header, so no authorization is added. Serve
            // then sends the plugin's PluginSettings["NTLM"] text as the answer, and the client
            // must receive exactly that text.
            ClientSide.Send(Encoding.ASCII.GetBytes("GET http://intranet.test/ HTTP/1.1\r\nHost: intranet.test\r\n\r\n"));
            Assert.Equal(Plugin.PluginSettings["NTLM"], Client.Receive(ClientSide));
            Assert.Contains("Proxy-Authenticate: NTLM\r\n", (string)Plugin.PluginSettings["NTLM"]);
            // Closing the client makes ReadHead see a zero-byte receive and return null. Serve
            // then leaves its loop, and the Wait checks that it ends within 5 seconds.
            ClientSide.Close();
            Assert.True(Service.Wait(5000));
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
        }

        [Fact]
        public void VerboseLog_TellsEachStepOfTheHandshake()
        {
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(Client.Folder(true));
            // Verbose is set on the shared config directly, without going through the file or the
            // form.
            Auth_NTLM.MyConfig.UseVerbose = true;
            Socket ClientSide;
            Socket ServiceSide = Client.Connect(out ClientSide);

            // With no header, the verbose log names the header value as null.
            Assert.Equal(" REQUEST BUILDED UP. [PROXY-AUTHORIZATION:]=>null\r\n", Plugin.OnNewProxyRequestBuild(Client.Request(ServiceSide, "")).WriteToPluginsLog);
            PluginVoidResult Result = Client.SignIn(Plugin, Client.Request(ServiceSide, Client.Negotiate), ClientSide, Client.Authenticate("CORP", "alice"));
            // The expected log shows the header's scheme, then each line sent to the helper
            // prefixed "->" and each reply prefixed "<-": YR, the TT challenge, KK logged without
            // its base64, then AF.
            Assert.Matches("^ REQUEST BUILDED UP\\. \\[PROXY-AUTHORIZATION:\\]=>NTLM->YR\r\n<-TT TlRMTVNTUAAC.*\r\n->KK\r\n<-AF CORP\\\\alice\r\n$", Result.WriteToPluginsLog);
            Assert.EndsWith(" already secured\r\n", Plugin.OnNewProxyRequestBuild(Client.Request(ServiceSide, "")).WriteToPluginsLog);
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
        }

        [Fact]
        public void HelperPool_RestartsAnExitedHelper()
        {
            string CWD = Client.Folder(true);
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(CWD);
            // Takes a helper, which marks it busy, then kills its process and marks it free again,
            // leaving a free entry whose process has exited.
            HelperProcess H = Auth_NTLM.MyConfig.GetFreeHelper();
            int Id = H.Helper.Id;
            H.Helper.Kill();
            H.Helper.WaitForExit();
            H.Busy = false;

            string Program = Path.Combine(CWD, "plugins", "mswin_ntlm_auth.exe");
            // With the program moved away no helper can be restarted. Each of the two calls must
            // still return a helper, and never the dead one.
            File.Move(Program, Program + ".away");
            for (int i = 0; i < 2; i++)
            {
                HelperProcess Other = Auth_NTLM.MyConfig.GetFreeHelper();
                Assert.NotNull(Other);
                Assert.NotSame(H, Other);
                Other.Busy = false;
            }
            File.Move(Program + ".away", Program);
            // Once the program is back, the next call must return the same entry with a new
            // process. The process id changes, and the new process answers YR with TT.
            Assert.Same(H, Auth_NTLM.MyConfig.GetFreeHelper());
            Assert.NotEqual(Id, H.Helper.Id);
            H.Helper.StandardInput.WriteLine("YR");
            Assert.StartsWith("TT ", H.Helper.StandardOutput.ReadLine());
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
        }

        [Fact]
        public void HelperProgramMissing_LogsNullHelperAndAddsNothing()
        {
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(Client.Folder(false));
            Socket ClientSide;
            ProxyRequest Request = Client.Request(Client.Connect(out ClientSide), Client.Negotiate);
            // With no helper program in the folder, the request gets this log line and no
            // authorization.
            Assert.Equal("NULL HELPER!!!\r\n", Plugin.OnNewProxyRequestBuild(Request).WriteToPluginsLog);
            Assert.Empty(Request.AUTHORIZATION);
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
        }

        [Fact]
        public void SettingsForm_SavesToTheFileAndRestartsThePool()
        {
            string CWD = Client.Folder(true);
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(CWD);
            Form Window = new Form();
            Window.IsMdiContainer = true;
            Window.Show();
            Plugin.Show_Setting_For_User_To_Edit(Window);
            // DoEvents lets pending window messages run before the test inspects the MDI child
            // that the plugin added.
            Application.DoEvents();

            Form Settings = Assert.Single(Window.MdiChildren);
            Assert.Equal(FormWindowState.Maximized, Settings.WindowState);
            // The controls are found by their designer names. Form1_Load must have copied the
            // config into them: verbose off and count 3.
            CheckBox Verbose = (CheckBox)Settings.Controls.Find("checkBoxVerbose", true)[0];
            NumericUpDown Count = (NumericUpDown)Settings.Controls.Find("numericProcessCount", true)[0];
            Assert.False(Verbose.Checked);
            Assert.Equal(3, Count.Value);
            Verbose.Checked = true;
            Count.Value = 2;
            ((Button)Settings.Controls.Find("buttonSave", true)[0]).PerformClick();

            // Clicking Save writes the new values to MyConfig and calls Save. The test expects
            // both the file and a pool of two helpers to follow.
            string Xml = File.ReadAllText(Path.Combine(CWD, XmlName));
            Assert.Contains("<UseVerbose>true</UseVerbose>", Xml);
            Assert.Contains("<PCount>2</PCount>", Xml);
            Assert.Equal(2, Client.Pool(Auth_NTLM.MyConfig).Count);
            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
            Window.Dispose();
        }

        [Fact]
        public void UnPlug_ClosesTheFormAndEndsEveryHelper()
        {
            Auth_NTLM Plugin = new Auth_NTLM();
            Plugin.LoadPluginSettings(Client.Folder(true));
            Form Window = new Form();
            Window.IsMdiContainer = true;
            Window.Show();
            Plugin.Show_Setting_For_User_To_Edit(Window);
            Form Settings = Assert.Single(Window.MdiChildren);
            // The ids of the running helpers are collected first, so they can be checked after the
            // pool is gone.
            List<int> Ids = Client.Pool(Auth_NTLM.MyConfig);

            Plugin.OnUnPlug(UnplugReason.ServiceShutdown);
            Assert.True(Settings.IsDisposed);
            Assert.Null(Auth_NTLM.MyConfig);
            foreach (int Id in Ids)
            {
                Process Helper = null;
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // counts as the helper having already exited.
                    Helper = Process.GetProcessById(Id);
                }
                catch (ArgumentException)
                {
                }
                Assert.True(Helper == null || Helper.WaitForExit(5000));
            }
            Window.Dispose();
        }

        [Fact]
        public void Identity_IsWhatTheServiceReads()
        {
            Auth_NTLM Plugin = new Auth_NTLM();
            Assert.Equal("HTTP Authorization NTLM", Plugin.PluginName);
            Assert.Equal(3, Plugin.PluginVersion);
            Assert.Equal(PluginType.TH_Authorization_Plugin, Plugin.TheType);
        }

        [Fact]
        public void DataEvents_HandBackTheSharedResultAndLeaveTrafficAlone()
        {
            Auth_NTLM Plugin = new Auth_NTLM();
            byte[] BYTES = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n");
            // A null socket is enough here, because the ProxyRequest constructor only stores it.
            ProxyRequest Request = new ProxyRequest(null, "GET / HTTP/1.1\r\n\r\n");
            PluginVoidResult Shared = Plugin.BeforeSendDataToClient(BYTES, BYTES.Length, Request);
            Assert.Null(Shared.WriteToPluginsLog);
            // Every data event must hand back the very same result object with a null log.
            Assert.Same(Shared, Plugin.BeforeSendDataToServer(BYTES, BYTES.Length, Request));
            Assert.Same(Shared, Plugin.OnClientDataArrived(BYTES, BYTES.Length, Request));
            Assert.Same(Shared, Plugin.OnServerDataArrived(BYTES, BYTES.Length, Request));
            Assert.Same(Shared, Plugin.OnFtpDataArrived(BYTES, BYTES.Length, Request));
            Assert.Same(Shared, Plugin.OnProxyRequestDisposing(Request));
            Plugin.OnPlug(new List<SharpProxyPlugin> { Plugin });
            Plugin.AfterServerDisconnected(Request);
            Plugin.AfterProxyRequestDisposed(Request);
            // The bytes stay unchanged and no authorization is added, so the data events must not
            // alter traffic.
            Assert.Equal("GET / HTTP/1.1\r\n\r\n", Encoding.ASCII.GetString(BYTES));
            Assert.Empty(Request.AUTHORIZATION);
        }
    }
}
