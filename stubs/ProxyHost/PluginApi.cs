// Stand-in of the proxy service's plug-in API: the service itself is not in this repository.
// Only the members that the plug-in and the stand-in service use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SharpProxyService
{
    /// <summary>
    /// the kind of a plugin
    /// </summary>
    public enum PluginType
    {
        TH_Authorization_Plugin
    }

    /// <summary>
    /// why the plugins are unplugged
    /// </summary>
    public enum UnplugReason
    {
        ServiceShutdown
    }

    /// <summary>
    /// the result of a plugin event
    /// </summary>
    public class PluginVoidResult
    {
        /// <summary>
        /// text for the plugins log, null for nothing
        /// </summary>
        public string WriteToPluginsLog;
    }

    /// <summary>
    /// a client request as the service hands it to the plugins
    /// </summary>
    public class ProxyRequest
    {
        /// <summary>
        /// an authorization granted to the request
        /// </summary>
        public class Authorization
        {
            public readonly string Type;
            public readonly string User;
            public readonly string Domain;

            public Authorization(string _Type, string _User, string _Domain)
            {
                Type = _Type;
                User = _User;
                Domain = _Domain;
            }
        }

        /// <summary>
        /// the client connection, the same for every request on it
        /// </summary>
        public Socket ClientSocket;

        /// <summary>
        /// header name upper-cased with its colon => the text after it
        /// </summary>
        public Hashtable HeadersFields = new Hashtable();

        /// <summary>
        /// authorizations added by the plugins
        /// </summary>
        public List<Authorization> AUTHORIZATION = new List<Authorization>();

        /// <summary>
        /// build the request from the client's header lines
        /// </summary>
        /// <param name="_ClientSocket">the client connection</param>
        /// <param name="Head">the request up to its blank line</param>
        public ProxyRequest(Socket _ClientSocket, string Head)
        {
            ClientSocket = _ClientSocket;
            string[] LINES = Head.Replace("\r", "").Split('\n');
            for (int i = 1; i < LINES.Length; i++)
            {
                int Colon = LINES[i].IndexOf(':');
                if (Colon > 0)
                {
                    HeadersFields[LINES[i].Substring(0, Colon + 1).ToUpper()] = LINES[i].Substring(Colon + 1).Trim();
                }
            }
        }
    }

    /// <summary>
    /// base of every plugin the service loads
    /// </summary>
    public abstract class SharpProxyPlugin
    {
        public abstract void AfterProxyRequestDisposed(ProxyRequest DisposedRequest);
        public abstract void AfterServerDisconnected(ProxyRequest CurrentRequest);
        public abstract PluginVoidResult BeforeSendDataToClient(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract PluginVoidResult BeforeSendDataToServer(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract void LoadPluginSettings(string CWD);
        public abstract PluginVoidResult OnClientConnected(Socket ClientSocket);
        public abstract PluginVoidResult OnClientDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract void OnClientDisconnected(Socket ClientSocket);
        public abstract PluginVoidResult OnFtpDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract PluginVoidResult OnNewProxyRequestBuild(ProxyRequest CurrentProxyRequest);
        public abstract void OnPlug(List<SharpProxyPlugin> TheAllLoadedPlugins);
        public abstract PluginVoidResult OnProxyRequestDisposing(ProxyRequest CurrentProxyRequest);
        public abstract PluginVoidResult OnServerDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract void OnUnPlug(UnplugReason TheReason);
        public abstract String PluginName { get; }
        public abstract Hashtable PluginSettings { get; }
        public abstract int PluginVersion { get; }
        public abstract PluginType TheType { get; }
        public abstract void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form);
    }
}
