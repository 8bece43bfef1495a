using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.DirectoryServices.ActiveDirectory;

namespace SharpProxyService
{
    /// <summary>
    /// Class for plugin
    /// </summary>
    public class Auth_NTLM : SharpProxyPlugin
    {
        /// <summary>
        /// run-time configuration to be used
        /// </summary>
        public static Config MyConfig;

        /// <summary>
        /// the plugin setting form
        /// </summary>
        private Form1 TheForm;

        /// <summary>
        /// to be return to avoid editing any tcp data
        /// </summary>
        private PluginVoidResult DoNothing = new PluginVoidResult();

        /// <summary>
        /// array of authorized endpoints
        /// </summary>
        private Hashtable EndPoint_TO_AUTH = new Hashtable();

        /// <summary>
        /// temp variable to hold configuration
        /// </summary>
        private Hashtable Settings = new Hashtable();

        /// <summary>
        /// ascii encoder
        /// </summary>
        private ASCIIEncoding Encode = new ASCIIEncoding();

        /// <summary>
        /// The plugin class constructor
        /// </summary>
        public Auth_NTLM()
        {
        }

        /// <summary>
        /// must handle this event, this event fires after a proxy request class dispose
        /// </summary>
        /// <param name="DisposedRequest">the request that was already released from memory</param>
        public override void AfterProxyRequestDisposed(ProxyRequest DisposedRequest)
        {

        }

        /// <summary>
        /// must handle this event, this event fires after there was a Transmission ending connection with a server and before disposing the request
        /// </summary>
        /// <param name="CurrentRequest">the request to which the transmission was mad</param>
        public override void AfterServerDisconnected(ProxyRequest CurrentRequest)
        {

        }

        /// <summary>
        /// must handle this event, the data arrived here before its send back to client "browser"
        /// </summary>
        /// <param name="BYTES">the data and your can modify it, this array size will be at 8192 bytes always != to the real size (count)</param>
        /// <param name="BytesCount">the real data count in the array</param>
        /// <param name="CurrentProxyRequest">the request which holds the data</param>
        /// <returns>the result of the plugin</returns>
        public override PluginVoidResult BeforeSendDataToClient(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest)
        {
            return DoNothing;
        }

        /// <summary>
        /// must handle this event, the data arrived here before its send to server
        /// </summary>
        /// <param name="BYTES">the data and your can modify it, this array size will be at 8192 bytes always != to the real size (count)</param>
        /// <param name="BytesCount">the real data count in the array</param>
        /// <param name="CurrentProxyRequest">the request which holds the data</param>
        /// <returns>the result of the plugin</returns>
        public override PluginVoidResult BeforeSendDataToServer(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest)
        {
            return DoNothing;
        }

        /// <summary>
        /// must handle this event, this event provide the CWD of the plugins
        /// </summary>
        /// <param name="CWD">the full path to the current folder, at this point your are free to access the file system, Console, MessageBox, etc. But not allowed to write to files</param>
        public override void LoadPluginSettings(string CWD)
        {
            // The file name comes from PluginName, so settings live in "HTTP Authorization
            // NTLM.xml" beside the plugins; the helper executable is expected under the plugins
            // subfolder.
            MyConfig = new Config(CWD + "\\" + PluginName + ".xml",CWD + "\\plugins\\mswin_ntlm_auth.exe");
            // Whether the XML exists or defaults are written, this ends by setting ProcessCount,
            // which starts the helper processes (three by default).
            MyConfig.LoadOrSetDefault();
            
            EndPoint_TO_AUTH = new Hashtable();
            // Hashtable.Add throws on an existing key, so this must run once per instance.
            // Content-length 3 matches the three spaces sent as the body.
            Settings.Add("NTLM", "HTTP/1.1 407 Unauth\r\nProxy-Authenticate: NTLM\r\nContent-length: 3\r\nProxy-Connection: Keep-Alive\r\n\r\n   ");
        }

        /// <summary>
        /// must handle this event, fires when network client connect to our server socket
        /// </summary>
        /// <param name="ClientSocket">the client socket to be handled</param>
        /// <returns>the result of the plugin</returns>
        public override PluginVoidResult OnClientConnected(System.Net.Sockets.Socket ClientSocket)
        {
            try
            {
                // Any exception here is swallowed so a new connection always proceeds with
                // DoNothing.
                if (EndPoint_TO_AUTH.ContainsKey(ClientSocket.RemoteEndPoint))
                {
                    EndPoint_TO_AUTH.Remove(ClientSocket.RemoteEndPoint);
                }
            }
            catch (Exception)
            {

            }
            return DoNothing;
        }

        /// <summary>
        /// must handle this event, this event fires after a client soceket is connected and contains data
        /// </summary>
        /// <param name="BYTES">the data and your can modify it, this array size will be at 8192 bytes always != to the real size (count)</param>
        /// <param name="BytesCount">the real data count in the array</param>
        /// <param name="CurrentProxyRequest">the request associated with them</param>
        /// <returns>the plugin result</returns>
        public override PluginVoidResult OnClientDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest)
        {
            return DoNothing;
        }

        /// <summary>
        /// must handle this event, fires after the client tcp session was disconnected from us
        /// </summary>
        /// <param name="ClientSocket">the socket it self (for removing it from any list before your have lost the refrence to it from Object Disposing plugin event)</param>
        public override void OnClientDisconnected(System.Net.Sockets.Socket ClientSocket)
        {
            try
            {
                // Cached authorizations are keyed by the socket object, so removing it means a
                // later connection must authenticate again.
                if (EndPoint_TO_AUTH.ContainsKey(ClientSocket))
                {
                    EndPoint_TO_AUTH.Remove(ClientSocket);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// must handle this event, fires when there is data arrive from a ftp server (only for ftp passive mode responds)
        /// </summary>
        /// <param name="BYTES">the data and your can modify it, this array size will be at 8192 bytes always != to the real size (count)</param>
        /// <param name="BytesCount">the real data count in the array</param>
        /// <param name="CurrentProxyRequest">the related request</param>
        /// <returns>returns the plugin result</returns>
        public override PluginVoidResult OnFtpDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest)
        {
            return DoNothing;
        }

        /// <summary>
        /// must handle this event, this happens after the client request is ready, allows use to even modify the host and port, create custom responds and more...
        /// </summary>
        /// <param name="CurrentProxyRequest">all the informations shared from request converted from client request</param>
        /// <returns>plugin result</returns>
        public override PluginVoidResult OnNewProxyRequestBuild(ProxyRequest CurrentProxyRequest)
        {
            // A fresh result is built instead of the shared DoNothing because log text is appended
            // to it below.
            PluginVoidResult result = new PluginVoidResult();
            if (MyConfig.UseVerbose == true)
            {
                result.WriteToPluginsLog = " REQUEST BUILDED UP.";
            }

            // NTLM authenticates a connection, not a request, so once a socket has passed the
            // handshake its cached Authorization is attached to every later request on it.
            if (EndPoint_TO_AUTH.ContainsKey(CurrentProxyRequest.ClientSocket))
            {
                CurrentProxyRequest.AUTHORIZATION.Add((ProxyRequest.Authorization)EndPoint_TO_AUTH[CurrentProxyRequest.ClientSocket]);
                if (MyConfig.UseVerbose == true)
                {
                    result.WriteToPluginsLog += "Connection from " + CurrentProxyRequest.ClientSocket.RemoteEndPoint.ToString() + " already secured\r\n";
                }
            }
            else if (CurrentProxyRequest.HeadersFields.ContainsKey("PROXY-AUTHORIZATION:"))
            {
                // Header names are stored upper-cased with the trailing colon, so the key must
                // match that form.
                string PROXYAUTH = (string)CurrentProxyRequest.HeadersFields["PROXY-AUTHORIZATION:"];
                if (MyConfig.UseVerbose == true)
                {
                    result.WriteToPluginsLog += " [PROXY-AUTHORIZATION:]=>" + (PROXYAUTH == null ? null : PROXYAUTH.Split(' ')[0]);
                }
                // Only the NTLM scheme is handled; any other scheme leaves the request with no
                // authorization added.
                if (PROXYAUTH.ToUpper().StartsWith("NTLM"))
                {
                    // Offset 5 skips "NTLM" plus the following space.
                    PROXYAUTH = PROXYAUTH.Substring(5);//remove NTLM
                    // Blocks, polling every 100 ms, until a helper is free; the returned helper is
                    // marked busy and must be released below.
                    HelperProcess H = MyConfig.GetFreeHelper();
                    if (H == null)
                    {
                        result.WriteToPluginsLog += "NULL HELPER!!!\r\n";
                        // Nothing was taken from the pool yet, so there is nothing to release.
                        return result;
                    }
                    try
                    {
                        // "YR" asks the helper for a new challenge; the exchange is line based,
                        // one command line in, one reply line out.
                        H.Helper.StandardInput.WriteLine("YR");
                        if (MyConfig.UseVerbose == true)
                        {
                            result.WriteToPluginsLog += "->YR\r\n";
                        }
                        // ReadLine blocks until the helper answers; a null reply makes the
                        // Substring below throw, which the catch logs.
                        String HelperResponse = H.Helper.StandardOutput.ReadLine();
                       if (MyConfig.UseVerbose == true)
                    {
                        result.WriteToPluginsLog += "<-" + HelperResponse + "\r\n";
                    }
             
                        // Substring(2) drops the two-character reply code. Keep-Alive matters
                        // because the rest of the NTLM handshake has to arrive on this same TCP
                        // connection.
                        string Challenge = "HTTP/1.1 407 Unauth\r\nProxy-Authenticate: NTLM " + HelperResponse.Substring(2) + "\r\nContent-length: 3\r\nProxy-Connection: Keep-Alive\r\n\r\n   ";
                        byte[] BYTES = Encode.GetBytes(Challenge);

                        //send to client
                        CurrentProxyRequest.ClientSocket.Send(BYTES);
                        //get respond, up to the blank line that ends its head
                        BYTES = new byte[2048];
                        // Reads are appended until the blank line ending the head appears; a
                        // header split across several 2048-byte reads is rebuilt this way. Receive
                        // returning 0 means the client closed, which also ends the loop.
                        String ClientResponse = "";
                        int Count;
                        while (!ClientResponse.Contains("\r\n\r\n") && (Count = CurrentProxyRequest.ClientSocket.Receive(BYTES)) > 0)
                        {
                            ClientResponse += Encode.GetString(BYTES, 0, Count);
                        }
                        // Carriage returns are stripped so lines can be split on LF alone.
                        string[] LINES = ClientResponse.Replace("\r", "").Split('\n');
                        string ClientToken = null;
                        foreach (string LIN in LINES)
                        {
                            // Case-insensitive, but exactly one space must follow the colon.
                            if (LIN.ToUpper().StartsWith("PROXY-AUTHORIZATION: NTLM"))
                            {
                                // 25 is the length of "PROXY-AUTHORIZATION: NTLM" (20 for the name
                                // with colon, 1 space, 4 for NTLM), so the token keeps its leading
                                // space.
                                ClientToken = LIN.Substring(25);
                                break;
                            }
                        }
                        //send respond for final
                        if (ClientToken != null)
                        {
                            if (MyConfig.UseVerbose == true)
                            {
                                result.WriteToPluginsLog += "->KK\r\n";
                            }
                            // "KK" hands the client's answer to the helper for verification.
                            H.Helper.StandardInput.WriteLine("KK " + ClientToken);
                            HelperResponse = H.Helper.StandardOutput.ReadLine();
                            // This reply is logged even when verbose mode is off.
                            result.WriteToPluginsLog += "<-" + HelperResponse + "\r\n";

                            //if up do the stupid DANCE
                            if (HelperResponse.ToUpper().StartsWith("AF"))
                            {
                                String[] Details = HelperResponse.Replace("AF ", "").Split('\\');
                                // Domain.GetDomain queries the directory to resolve the domain
                                // name; if that fails nothing is cached and the connection stays
                                // unauthenticated.
                                ProxyRequest.Authorization RT = new ProxyRequest.Authorization("NTLM", Details[1], Domain.GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, Details[0])).ToString());
                                // Cached by socket so the first branch above skips the handshake
                                // for later requests on this connection.
                                EndPoint_TO_AUTH.Add(CurrentProxyRequest.ClientSocket, RT);
                                CurrentProxyRequest.AUTHORIZATION.Add(RT);
                            }
                        }
                        else
                        {
                            if (MyConfig.UseVerbose == true)
                            {
                                result.WriteToPluginsLog += "There is no PROXY-AUTHORIZATION: NTLM\r\n";
                                result.WriteToPluginsLog += "Client response was:\r\n" + ClientResponse;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        result.WriteToPluginsLog += ex.Message + "\r\n";
                    }
                    // Placed after the try/catch so the helper returns to the pool whether the
                    // exchange succeeded or failed.
                    H.Busy = false;

                }

            }
            else
            {
                if (MyConfig.UseVerbose == true)
                {
                    result.WriteToPluginsLog += " [PROXY-AUTHORIZATION:]=>null\r\n";
                }
            }
            return result;
        }

        /// <summary>
        /// must handle this event, Fired from the service when all plugins are up and ready to be used
        /// </summary>
        /// <param name="TheAllLoadedPlugins">all the plugins</param>
        public override void OnPlug(List<SharpProxyPlugin> TheAllLoadedPlugins)
        {

        }

        /// <summary>
        /// must handle this event, this event fires only when a request is disposing because we have no connection with this client soceket anymore
        /// </summary>
        /// <param name="CurrentProxyRequest">the request which will be disposed</param>
        /// <returns>plugin result</returns>
        public override PluginVoidResult OnProxyRequestDisposing(ProxyRequest CurrentProxyRequest)
        {
            return DoNothing;
        }

        /// <summary>
        /// must handle this event, this event fires after the proxy got respond from server. 
        /// if this is the first data from the server side ProxyRequest.ServerAcknowledged becomes true!
        /// this event should be fired only after the server responded to us and we confirmed it with the above ProxyRequest.ServerAcknowledged become true
        /// who sent us here? can be true is its Original Sender (so we will know that we can send to the queue the request [DO NOTHING THIS IS DONE BY THE HOST!])
        /// </summary>
        /// <param name="BYTES">the data state to be changed (full responed only, not parted, will be sent via array of bytes) [NO NEED FOR ADDITIONAL API TO BE WRITTEN]</param>
        /// <param name="BytesCount">the bytes count of the data passed</param>
        /// <param name="CurrentProxyRequest">the proxy request object</param>
        /// <returns>plugin result</returns>
        public override PluginVoidResult OnServerDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest)
        {
            return DoNothing;
        }

        /// <summary>
        /// must handle this event, this event fires when the service is shutting down
        /// </summary>
        /// <param name="TheReason">the shutdown reason (service shutdown softly (At any order), service doing UnPlug gesture (At first order), there was error in the client soceket (implement this only if you know what you are doing))</param>
        public override void OnUnPlug(UnplugReason TheReason)
        {
            try
            {
                // TheForm is null when settings were never opened; that exception is swallowed.
                TheForm.Dispose();
            }
            catch
            {
            }
            // Kills and releases every helper process.
            MyConfig.Dispose();
            MyConfig = null;
            // All cached authorizations are dropped, so every client re-authenticates after the
            // plugin is loaded again.
            EndPoint_TO_AUTH = new Hashtable();
        }

        /// <summary>
        /// take the plugin name here
        /// </summary>
        public override String PluginName
        {
            get
            {
                return "HTTP Authorization NTLM";
            }
        }

        /// <summary>
        /// for version check
        /// </summary>
        public override Hashtable PluginSettings
        {
            get { return this.Settings; }
        }

        /// <summary>
        /// for version check
        /// </summary>
        public override int PluginVersion
        {
            get { return 3; }
        }

        /// <summary>
        /// take the type here
        /// </summary>
        public override PluginType TheType
        {
            get
            {
                return PluginType.TH_Authorization_Plugin;
            }
        }

        /// <summary>
        /// this function will be called only when the user choosed this plugin to edit its settings, this function provide the plugins container form as function parameter. add your form of your plugin and show it if wish.
        /// </summary>
        /// <param name="TheMDIParent_Form">your form must be shown into this form in MDI Style, provided in the parameter</param>
        public override void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form)
        {
            // Only one settings form exists at a time; the previous one is disposed first.
            if (TheForm != null)
            {
                try
                {
                    TheForm.Dispose();
                }
                catch
                {
                }
            }
            TheForm = new Form1();
            // The form is shown as an MDI child of the host window.
            TheForm.MdiParent = TheMDIParent_Form;
            TheForm.Visible = true;
            TheForm.WindowState = FormWindowState.Maximized;
        }
    }
}
