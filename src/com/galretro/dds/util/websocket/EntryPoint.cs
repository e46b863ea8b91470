/*
 * Hosts websocket-sharp services inside a DCI application module and also acts as a console test
 * WebSocket client. The constructor stores the host's configuration and log in static DDSHelper
 * fields. It reads the server type, bind URL and service table through DDSHelper, registers each
 * listed service on either a WebSocketServer or an HttpServer that also serves static files, and
 * starts that server. start() then blocks in a three-second heartbeat loop until the module is
 * stopped, and stop() shuts the servers and any client down. The client methods share one socket
 * field, so connect() must come before the send methods and close().
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;
using vs.com.galretro.dds.util.websocket.itf;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using vs.com.galretro.dds.util.websocket.util;

namespace vs.com.galretro.dds.util.websocket
{
    using WebSocketSharp;
    using WebSocketSharp.Net;
    using WebSocketSharp.Server;

    /// <summary>
    /// The IWebSocketTest client methods work apart from the servers the constructor starts; they
    /// only log results to the console.
    /// </summary>
    public class EntryPoint : DCIApplicationBase, IWebSocketTest
    {
        /// <summary>
        /// Set by connect(): an IsAsyn of 1 switches every later send to SendAsync, and any other
        /// value leaves the current mode as it is.
        /// </summary>
        private bool                        m_IsAsyn = false;
        /// <summary>
        /// Client socket shared by connect, the send methods and close; null means there is no
        /// connection.
        /// </summary>
        private WebSocketSharp.WebSocket    m_wsTest;
        /// <summary>
        /// Exactly one of these two servers is created, chosen by DDSHelper.ConfigServerType;
        /// stop() null-checks both.
        /// </summary>
        private HttpServer                  m_httpsv = null;
        private WebSocketServer             m_wssv = null;


        #region IWebSocketTest implement

        public int connect(string sServiceURL, int IsAsyn)
        {
            if (IsAsyn == 1)
                m_IsAsyn = true;

            // An existing client is closed first, so its socket is not left open when the field is
            // replaced.
            if (m_wsTest != null)
            {
                close();
            }

            m_wsTest = new WebSocketSharp.WebSocket(sServiceURL);

            m_wsTest.OnOpen += (sender, e) => Console.WriteLine("[Client] connected to server.");

            m_wsTest.OnMessage += (sender, e) => Console.WriteLine("[Client] received response message => {0}", e.Data);

            m_wsTest.OnError += (sender, e) => Console.WriteLine("[Client] ERROR={0}, EXP={1}", e.Message, e.Exception?.Message);

            m_wsTest.OnClose += (sender, e) => Console.WriteLine("[Client] close connection to server: code={0}, reason={1}", e.Code, e.Reason);

            // EmitOnPing makes ping frames raise OnMessage too, so a ping is printed by the
            // response handler above as well as by the handler below.
            m_wsTest.EmitOnPing = true;
            m_wsTest.OnMessage += (sender, e) =>
            {
                if (e.IsPing)
                    Console.WriteLine("[Client] received PING message => {0}", e.Data);
            };

            // The method returns 0 whatever the handshake outcome; how the connection went is
            // reported only through the handlers above.
            m_wsTest.Connect();

            return 0x0000;
        }

        public void sendText(string sTextData)
        {
            if (m_wsTest == null)
                Console.Out.WriteLine("IWebSocketTest.sendText(): failed: please do connect() before sendText().");
            else
            {
                // In async mode the callback receives whether the send completed.
                if (m_IsAsyn)
                    m_wsTest.SendAsync(sTextData, (IsOK) => { Console.Out.WriteLine("IWebSocketTest.sendText()\\SendAsync(callback): Ret = {0}", IsOK); });
                else
                    m_wsTest.Send(sTextData);
            }
        }

        public void sendBinary(string sHexFormatBinaryData)
        {
            if (m_wsTest == null)
                Console.Out.WriteLine("IWebSocketTest.sendBinary(): failed: please do connect() before sendBinary().");
            else
            {
                // The hex text is parsed before either send, so a malformed string throws here in
                // both modes.
                if (m_IsAsyn)
                    m_wsTest.SendAsync(HexDashStringToByteArray(sHexFormatBinaryData), (IsOK) => {
                        Console.Out.WriteLine("IWebSocketTest.sendBinary()\\SendAsync(callback): Ret = {0}", IsOK);
                    });
                else
                    m_wsTest.Send(HexDashStringToByteArray(sHexFormatBinaryData));
            }
        }

        public void sendFile(string sFileName)
        {
            if (m_wsTest == null)
                Console.Out.WriteLine("IWebSocketTest.sendFile(): failed: please do connect() before sendFile().");
            else
            {
                if (m_IsAsyn)
                    m_wsTest.SendAsync(new FileInfo(sFileName), (IsOK) => { Console.Out.WriteLine("IWebSocketTest.sendFile()\\SendAsync(callback): Ret = {0}", IsOK); } );
                else
                    m_wsTest.Send(new FileInfo(sFileName));
            }
        }

        public int close()
        {
            if (m_wsTest == null)
            {
                Console.Out.WriteLine("IWebSocketTest.close(): failed: please do connect() before close(). ");
                return -1;
            }

            m_wsTest.Close();
            // Clearing the field makes the send methods and a second close() report that there is
            // no connection.
            m_wsTest = null;

            return 0x0000;
        }
        #endregion

        #region override DCIApplicationBase members

        public EntryPoint(IDCIConfiguration idcic, IDCILog idcil)
            : base(idcic, idcil)
        {
            // 取得共享變數
            DDSHelper.IDCIConfiguration = idcic;
            DDSHelper.IDCILog = idcil;

            Console.Out.WriteLine("你好, 這是 websocket-sharp 的 dds-module");

            // 從 service.list 取出所有的 services
            // 設定如何實作每一支 ws-service
            // 設定各 ws-service 的 URL path

            if (DDSHelper.ConfigServerType == DDSHelper.ServerType.WEBSOCKET)
            {
                // Every DDSHelper property reads IDCIConfiguration, so the two assignments above
                // must run before this branch.
                m_wssv = new WebSocketServer(DDSHelper.BindList);
                foreach (DataRow dr in DDSHelper.ServiceList.Rows)
                {
                    // Each service.list row needs Path and ServiceType columns; e.g. Path "/Chat"
                    // with ServiceType "vs.com.galretro.dds.util.websocket.service.ChatService"
                    // registers ChatService at /Chat.
                    string sServicePath = dr["Path"].ToString();
                    string sSvcTypeName = dr["ServiceType"].ToString();

                    // Type.GetType resolves a name without an assembly only in the calling
                    // assembly and mscorlib. An unresolved name yields null, and MakeGenericMethod
                    // then throws, ending the constructor.
                    Type tServiceType = Type.GetType(sSvcTypeName);
                    // The generic AddWebSocketService<TBehavior>(string) overload is chosen by its
                    // single string parameter. Its type argument is bound at run time because it
                    // comes from configuration, and it must derive from WebSocketBehavior and have
                    // a parameterless constructor.
                    MethodInfo method = m_wssv.GetType().GetMethod("AddWebSocketService", new Type[] { typeof(string) });
                    method.MakeGenericMethod(new Type[] { tServiceType }).Invoke(m_wssv, new object[] { sServicePath });

                    Console.WriteLine("WebSocket\\EntryPoint.ctor: ServiceType = {0}, ServiceAddress = {1}{2}", sSvcTypeName, DDSHelper.BindList, sServicePath);
                }

                foreach (var Domain in m_wssv.WebSocketServices.Paths)
                    Console.WriteLine("Path = {0}", Domain);

                // IsListening is checked only to print the port.
                m_wssv.Start();
                if (m_wssv.IsListening)
                {
                    Console.WriteLine("Listening on port {0}, and providing WebSocket services:", m_wssv.Port);
                }
            } else
            {
                // Used when ServerType parses to HTTP. The same services are added to an
                // HttpServer, which also answers plain GET requests with files from the document
                // root.
                m_httpsv = new HttpServer(DDSHelper.BindList);
                m_httpsv.DocumentRootPath = DDSHelper.HTTPDocumentRootPath;
                m_httpsv.OnGet += (sender, e) => {
                    var req = e.Request;
                    var res = e.Response;

                    // RawUrl keeps any query string, which is cut off before the file path is
                    // looked up.
                    var path = req.RawUrl.Split('?')[0];

                    if (DDSHelper.IsDebug)
                        Console.WriteLine("client = {0}, path = {1}", req.RemoteEndPoint, path);

                    // A request for the bare root is served index.html.
                    if (path == "/")
                        path += "index.html";

                    byte[] contents;
                    // A path containing ".." would make TryReadFile throw, so it is answered 404.
                    if (path.IndexOf("..") > -1 || !TryReadFile(path, out contents)) {
                        res.StatusCode = (int)HttpStatusCode.NotFound;
                        return;
                    }

                    // Only .html and .js get a content type and UTF-8 encoding; other files are
                    // written without one.
                    if (path.EndsWith(".html")) {
                        res.ContentType = "text/html";
                        res.ContentEncoding = Encoding.UTF8;
                    } else if (path.EndsWith(".js")) {
                      res.ContentType = "application/javascript";
                      res.ContentEncoding = Encoding.UTF8;
                    }

                    res.WriteContent(contents);
                };

                // Same reflective registration as the WebSocket branch, applied to the HttpServer.
                foreach (DataRow dr in DDSHelper.ServiceList.Rows)
                {
                    string sServicePath = dr["Path"].ToString();
                    string sSvcTypeName = dr["ServiceType"].ToString();

                    Type tServiceType = Type.GetType(sSvcTypeName);
                    MethodInfo method = m_httpsv.GetType().GetMethod("AddWebSocketService", new Type[] { typeof(string) });
                    method.MakeGenericMethod(new Type[] { tServiceType }).Invoke(m_httpsv, new object[] { sServicePath });

                    Console.WriteLine("WebSocket\\EntryPoint.ctor: ServiceType = {0}, ServiceAddress = {1}{2}", sSvcTypeName, DDSHelper.BindList, sServicePath);
                }

                m_httpsv.Start();
                if (m_httpsv.IsListening)
                {
                    Console.WriteLine("Listening on port {0}, and providing WebSocket services:", m_httpsv.Port);
                }

            }
        }

        private string createFilePath(string childPath)
        {
            // Leading separators are dropped so the child joins the root with one slash. With root
            // C:\www and "/js/app.js", this gives "C:\www/js/app.js", and the Replace turns it
            // into "C:/www/js/app.js".
            childPath = childPath.TrimStart(new char[] { '/', '\\' });
            return new StringBuilder(DDSHelper.HTTPDocumentRootPath, 32)
                   .AppendFormat("/{0}", childPath)
                   .ToString()
                   .Replace('\\', '/');
        }

        private static bool tryReadFile(string path, out byte[] contents)
        {
            contents = null;

            // A missing file and a failed read both return false and leave contents null.
            if (!File.Exists(path))
                return false;

            try {
                contents = File.ReadAllBytes(path);
            } catch {
                return false;
            }

            return true;
        }

        #region Private Members

        private byte[] HexDashStringToByteArray(string sHexDash)
        {
            // Expects the BitConverter style "0A-FF-10", giving bytes 0x0A, 0xFF, 0x10. A piece
            // that is not hex throws FormatException, and one above FF throws OverflowException.
            string[] ssHexByes = sHexDash.Split(new char[] { '-' });
            byte[] abData = new byte[ssHexByes.Length];
            for (int ii = 0; ii < ssHexByes.Length; ii++)
                abData[ii] = Convert.ToByte(ssHexByes[ii], 16);

            return abData;
        }

        private string ByteArrayToHexDashString(byte[] abByes)
        {
            // Inverse of HexDashStringToByteArray: {0x0A, 0xFF} becomes "0A-FF".
            return BitConverter.ToString(abByes);
        }
        #endregion

        public byte[] ReadFile(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            if (path.Length == 0)
                throw new ArgumentException("An empty string.", "path");

            if (path.IndexOf("..") > -1)
                throw new ArgumentException("It contains '..'.", "path");

            // Unlike TryReadFile, a missing or unreadable file comes back as null rather than
            // false.
            byte[] contents;
            tryReadFile(createFilePath(path), out contents);
            return contents;
        }

        public bool TryReadFile(string path, out byte[] contents)
        {
            // Bad arguments throw; only a missing or unreadable file returns false.
            if (path == null)
                throw new ArgumentNullException("path");

            if (path.Length == 0)
                throw new ArgumentException("An empty string.", "path");

            if (path.IndexOf("..") > -1)
                throw new ArgumentException("It contains '..'.", "path");

            return tryReadFile(createFilePath(path), out contents);
        }

        public override bool init()
        {
            base.init();

            Console.Out.WriteLine(Assembly.GetExecutingAssembly().FullName + ": init() is called.");

            // Returns true regardless of what base.init() returned.
            return true;
        }

        public override bool start()
        {
            base.start();

            Console.Out.WriteLine(Assembly.GetExecutingAssembly().FullName + ": start() is called.");

            // Blocks the caller until IsStopped becomes true, beating every 3000 ms. A heartbeat
            // exception is logged at level 5 and the loop carries on.
            while (!IsStopped)
            {
                try
                {
                    DCIProcessLife.onHeartBeating();
                }
                catch (Exception e)
                {
                    log(5, "Intertimer_Tick(): DCIProcessLife.onHeartBeating(): is failed.\n" + e);
                }
                Thread.Sleep(3000);
            }
            Console.Out.WriteLine("EntryPoint.Intertimer_Tick(): down.");
            return true;
        }

        public override void stop()
        {
            // The IsTaskDisposing flag makes shutdown run once; repeated calls return at once.
            if (IsTaskDisposing)
                return;

            IsTaskDisposing = true;

            if (m_httpsv != null) {
                // CloseStatusCode.Away sends close code 1001 with this reason to connected clients
                // before the server stops.
                m_httpsv.Stop(CloseStatusCode.Away, "module is shutdown, then close the http server.");
                m_httpsv = null;
            }

            if (m_wsTest != null)
            {
                close();
            }

            if (m_wssv != null) {
                m_wssv.Stop(CloseStatusCode.Away, "module is shutdown, then close the websocket server.");
                m_wssv = null;
            }

            // base.stop() runs last, after every socket has been closed.
            base.stop();
        }
        #endregion
    }
}

namespace vs.com.galretro.dds.util.websocket.util
{
    #region Helper Classes

    internal class DDSHelper
    {
        public enum ServerType
        {
            WEBSOCKET,
            HTTP
        };

        public static IDCIConfiguration IDCIConfiguration;
        public static IDCILog IDCILog;
         
        public static ServerType ConfigServerType
        {
            get {
                ServerType stRet = ServerType.WEBSOCKET;

                // Parsing ignores case. A failed parse sets stRet to default(ServerType), which is
                // WEBSOCKET, and a missing key throws KeyNotFoundException.
                Enum.TryParse(((Dictionary<string, object>)IDCIConfiguration.GlobalParamMap)["ServerType"].ToString(), true, out stRet);
                    
                return stRet;
            }
        }

        public static string HTTPDocumentRootPath
        {
            get {
                return ((Dictionary<string, object>)IDCIConfiguration.GlobalParamMap)["HTTP.DocumentRootPath"].ToString();
            }
        }

        public static DataTable ServiceList
        {
            get
            {
                // The as cast yields null when the entry is not a DataTable.
                return ((Dictionary<string, object>)IDCIConfiguration.GlobalParamMap)["service.list"] as DataTable;
            }
        }

        public static string BindList
        {
            get
            {
                // Used as the URL for either server's constructor and put before each service path
                // in log lines.
                return ((Dictionary<string, object>)IDCIConfiguration.GlobalParamMap)["bind.list"].ToString();
            }
        }

        public static bool IsDebug
        {
            get
            {
                // Only the exact text "1" turns debug output on.
                return ((Dictionary<string, object>)IDCIConfiguration.GlobalParamMap)["IsDebug"].ToString() == "1";
            }
        }

        public static void Log(DCILogLevel LogLevel, string sMsg, object oValue = null)
        {
            IDCILog.write((int)LogLevel, sMsg, oValue);
        }

        public static void terminateDDSSystem(IDCITask idcitRoot)
        {
            // Climbs ParentApplication links to the topmost task and stops that task.
            while (idcitRoot.ParentApplication != null)
                idcitRoot = idcitRoot.ParentApplication;

            if (idcitRoot != null)
                idcitRoot.stop();
        }
    }

    #endregion

}
