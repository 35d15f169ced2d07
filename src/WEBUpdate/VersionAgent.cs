/*
 * Runs the pre-update checks that Form1's JC calls in this order. checkConnection opens a TCP
 * connection to port 80 of the host named in the ConnectionHost setting. checkNetwork requests the
 * server's Update.xml URL. checkUpdate compares the Version node text of two Update.xml files. The
 * first two return false on any exception instead of throwing.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;

namespace WEBUpdate
{
    //检查客户端版本号
    //检查服务器端版本号，
    //比较，
    class VersionAgent
    {
        // Data Fields
        private string _nowVersion;

        /// <summary>
        /// Set only by checkUpdate when the versions differ, to the Version text read from its
        /// second argument's file.
        /// </summary>
        public string NowVersion    //返回服务器端版本号
        {
            get { return _nowVersion; }
            set { _nowVersion = value; }
        }

        // Methods

        public bool checkConnection()
        {
             
            try
            {
            String host=Dravetor.Properties.Settings.Default.ConnectionHost;//任意一个能访问的网站
            int port=80;//http通讯端口80

            // The DNS lookup is inside the try, so an unknown host or a missing network gives
            // false instead of an exception.
            IPHostEntry hostInfo = Dns.GetHostEntry(host);
            using (Socket testConn = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp))
            {
                // Only the first resolved address is tried, and the socket is IPv4 only. Any
                // failure, including a refused connection, goes to the catch.
                IPEndPoint EPhost = new IPEndPoint(hostInfo.AddressList[0],port);
                testConn.Connect(EPhost);

                if (testConn.Connected)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            }
            catch (Exception)
            {
                return false;
            }
         
        }
        /// <summary>
        /// Returns true only when a response comes back. HttpWebRequest throws WebException on
        /// error statuses such as 404, and that yields false.
        /// </summary>
        public bool checkNetwork(string updateUrl)
        {
            try
            {
                HttpWebRequest checkRequest = (HttpWebRequest)WebRequest.Create(updateUrl);
                checkRequest.Proxy = System.Net.WebProxy.GetDefaultProxy();
                // The response is closed immediately, since only its arrival matters.
                checkRequest.GetResponse().Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary> 
        /// 此方法检查服务器上的Update.XML文件，判断是否为最新版本，
        /// </summary> 

        public bool checkUpdate(string serverXmlFile, string localXmlFile)
        {
            // 使用服务器上的Update.XML文件的Version节点和本应用目录下
            // Update.XML文件中Version节点进行字符串对比，如果不同则说明
            //存在新的版本，如果相同则为最新版本
            XmlFiles clientXmlFile = new XmlFiles(localXmlFile);//本地 
            // GetNodeValue throws if the XML has no Version node, and that exception is not caught
            // here.
            String clientVersion = clientXmlFile.GetNodeValue("//Version");
            Console.WriteLine(clientVersion);
            XmlFiles serverXmlFileObj = new XmlFiles(serverXmlFile);//服务器
            String serverVersion = serverXmlFileObj.GetNodeValue("//Version");
            Console.WriteLine(serverVersion);
            // Any difference in the text counts as an update, including a server version lower
            // than the local one.
            if (clientVersion.Equals(serverVersion))//比较
            {
                return false;
            }
            else
            {
                NowVersion = serverVersion;
                return true;
            }
        }
    }
}
