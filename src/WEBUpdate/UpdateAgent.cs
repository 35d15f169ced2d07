/*
 * Builds the list of files to update by comparing the Files entries in a server Update.xml with
 * those in a local one. Each server file missing locally, or with a newer version than the local
 * entry, is added to a table keyed by position. The method returns how many were added, or -1 when
 * either file is missing. availableNum and CheckForUpdate apply the same rules. CompareVer decides
 * "newer", numerically when it can.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;

namespace WEBUpdate
{
    class UpdateAgent
    {
        ///<summary> 返回更新文件名和版本号 </summary>
        public int availableNum(String serverXmlFile, String localXmlFile, out Hashtable updateFileList)
        {
            // The out table is created before the existence checks, so callers always get a table,
            // empty when -1 is returned.
            updateFileList = new Hashtable();

            if (!File.Exists(localXmlFile))
                return -1;
            else if (!File.Exists(serverXmlFile))
            {
                return -1;
            }

            XmlFiles serverXmlFileObj = new XmlFiles(serverXmlFile);//服务端
            XmlFiles clientXmlFileObj = new XmlFiles(localXmlFile);//客户端

            XmlNodeList serverNodeList = serverXmlFileObj.GetNodeList("AutoUpdater/Files");
            XmlNodeList clientNodeList = clientXmlFileObj.GetNodeList("AutoUpdater/Files");

            int canUpdateNum = 0;//记录可以更新的文件数目

            for (int i = 0; i < serverNodeList.Count; i++)
            {
                string[] htItemFiles = new string[3];
                string serFileName = serverNodeList.Item(i).Attributes["Name"].Value.Trim();
                string serFileVer = serverNodeList.Item(i).Attributes["Ver"].Value.Trim();
                ArrayList arrClientList = new ArrayList();

                // Flattens the client entries into alternating name and version items: [name0,
                // ver0, name1, ver1, ...].
                for (int j = 0; j < clientNodeList.Count; j++)
                {
                    string clientFileName = clientNodeList.Item(j).Attributes["Name"].Value.Trim();
                    string clientFileVer = clientNodeList.Item(j).Attributes["Ver"].Value.Trim();
                    arrClientList.Add(clientFileName);
                    arrClientList.Add(clientFileVer);
                }

                // IndexOf returns the first matching slot, and the version is read from the next
                // slot, index + 1.
                int index = arrClientList.IndexOf(serFileName);//为准备更新的文件名
                if (index == -1)
                {
                    htItemFiles[0] = serFileName;
                    htItemFiles[1] = serFileVer;
                    updateFileList.Add(canUpdateNum, htItemFiles);
                    canUpdateNum++;
                }
                else if (index > -1 && CompareVer(serFileVer, arrClientList[index + 1].ToString()) > 0)
                {
                    htItemFiles[0] = serFileName;
                    htItemFiles[1] = serFileVer;
                    updateFileList.Add(canUpdateNum, htItemFiles);
                    canUpdateNum++;

                }
                else
                    continue;
            }
            // Keys run 0..canUpdateNum-1 with no gaps, so callers can read the table by position.
            return canUpdateNum;
        }
///<summary>返回需要更新的文件个数</summary>
        public int CheckForUpdate(string serverXmlFile, string localXmlFile, out Hashtable updateFileList)
        {
            updateFileList = new Hashtable();
            // Either missing file makes the result -1, which Form1 treats as no update.
            if (!File.Exists(localXmlFile) || !File.Exists(serverXmlFile))
            {
                return -1;
            }

            XmlFiles serverXmlFileObj = new XmlFiles(serverXmlFile);//服务端
            XmlFiles clientXmlFileObj = new XmlFiles(localXmlFile);//客户端

            XmlNodeList serverNodeList = serverXmlFileObj.GetNodeList("AutoUpdater/Files");
            XmlNodeList clientNodeList = clientXmlFileObj.GetNodeList("AutoUpdater/Files");

            int canUpdateNum = 0;//记录可以更新的文件数目
            //循环依次检查
            for (int i = 0; i < serverNodeList.Count; i++)
            {
                // Slot 2 is left null; it becomes the progress column in Form1's list.
                string[] htItemFiles = new string[3];
                string serFileName = serverNodeList.Item(i).Attributes["Name"].Value.Trim();
                string serFileVer = serverNodeList.Item(i).Attributes["Ver"].Value.Trim();
                // Rebuilt for every server entry, so its contents depend only on the client list
                // and not on earlier iterations.
                ArrayList arrClientList = new ArrayList();

                for (int j = 0; j < clientNodeList.Count; j++)
                {
                    string clientFileName = clientNodeList.Item(j).Attributes["Name"].Value.Trim();
                    string clientFileVer = clientNodeList.Item(j).Attributes["Ver"].Value.Trim();
                    arrClientList.Add(clientFileName);
                    arrClientList.Add(clientFileVer);
                }

                int index = arrClientList.IndexOf(serFileName);//为准备更新的文件名
                // A server file with no local entry is always listed, whatever its version.
                if (index == -1)
                {
                    htItemFiles[0] = serFileName;
                    htItemFiles[1] = serFileVer;
                    updateFileList.Add(canUpdateNum, htItemFiles);
                    canUpdateNum++;
                }
                else if (index > -1 && CompareVer(serFileVer, arrClientList[index + 1].ToString()) > 0)
                {
                    htItemFiles[0] = serFileName;
                    htItemFiles[1] = serFileVer;
                    updateFileList.Add(canUpdateNum, htItemFiles);
                    canUpdateNum++;

                }
                else
                    continue;
            }
            // Files that are equal or older locally are left out of the count.
            return canUpdateNum;
        }

        ///<summary>比较版本号：都能解析为版本时按各段数值比较，否则按字符串比较</summary>
        static int CompareVer(string serFileVer, string clientFileVer)
        {
            Version serVer, clientVer;
            // Numeric comparison orders "1.2.10" after "1.2.9". Plain string comparison would put
            // "1.2.10" first, because '1' sorts before '9'.
            if (Version.TryParse(serFileVer, out serVer) && Version.TryParse(clientFileVer, out clientVer))
                return serVer.CompareTo(clientVer);
            // Used when either text is not a valid version, such as "beta". A positive result
            // still means the server version counts as newer.
            return serFileVer.CompareTo(clientFileVer);
        }
    }
}
