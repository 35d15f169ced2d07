/*
 * Downloads files over HTTP into a folder and writes each one to disk. downFile first refuses any
 * name whose full path would fall outside the target folder. It then reads the whole response body
 * into a buffer sized from the response's Content-Length. ReadRest handles a body of unknown
 * length and a body that ends early. CreateDirtory creates any missing parent folders before the
 * file is written. downListFiles walks a table keyed 0..n-1 by position, holding {name, version}
 * arrays in the shape UpdateAgent produces, and downloads each name into the startup folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace WEBUpdate
{
    class DownFiles
    {
        public void downFile(string fileUrl, string fileName, string tempPath)
        {
            // Filters out names such as "..\x.dll" that would resolve outside tempPath; such a
            // call returns without any request being made.
            if (!IsInsideFolder(tempPath, tempPath + fileName))
                return;
            // 创建WebRequest对象
            WebRequest webReq = WebRequest.Create(fileUrl);
            // 获得WebResponse对象
            WebResponse webRes = webReq.GetResponse();
            // 获得文件长度
            long totalBytes = webRes.ContentLength;
            // Content-Length is -1 when the server does not send it, so the buffer length is
            // clamped to 0. The read loop is then skipped and ReadRest reads the whole body
            // instead.
            byte[] mbyte=new byte[Math.Max(totalBytes, 0)];
            try
            {
                // 从WebResponse获取响应流
                Stream srm = webRes.GetResponseStream();
                StreamReader stread = new StreamReader(srm);
                int hasRead = 0;
                // A single Read may return fewer bytes than asked for, so this loop keeps reading
                // until the buffer is full or the stream reports its end with 0.
                while (hasRead < mbyte.Length)
                {
                    int ct = srm.Read(mbyte, hasRead, mbyte.Length - hasRead);
                    if (ct == 0)
                        break;
                    hasRead += ct;
                }
                // Any WebException thrown here, including a short body, skips the file write
                // below. A WebException from GetResponse happens before the try block, so it
                // reaches the caller instead.
                mbyte = ReadRest(srm, mbyte, hasRead, totalBytes);

                tempPath += fileName;
                Console.WriteLine(tempPath);
                // The parent folders must exist before the FileStream can be created.
                // FileMode.Create overwrites any existing file of that name.
                CreateDirtory(tempPath);

                FileStream fst = new FileStream(tempPath,FileMode.Create, FileAccess.Write);
                fst.Write(mbyte,0,mbyte.Length);

                srm.Close();
                stread.Close();
                fst.Close();
            }
            catch (WebException)
            {
            }
        }

        public void downListFiles( string updateUrl,Hashtable htFiles)
        {
            int iFile;
            string tempFile;
            string serFileUrl;
            for (iFile = 0; iFile < htFiles.Count; iFile++)
            {
                // Element 0 of each array is the file name, which is also the path appended to
                // updateUrl and to the startup folder.
                tempFile = ((string[])htFiles[iFile])[0];
                Console.WriteLine(tempFile);
                serFileUrl = updateUrl + ((string[])htFiles[iFile])[0];
                downFile(serFileUrl, tempFile, Application.StartupPath + "\\");
            }
        }

        /// <summary> 读取循环之后：服务器未给出文件长度（如分块传输）时一次读完；连接提前断开、文件不完整时抛出 WebException，不写入 </summary>
        internal static byte[] ReadRest(Stream srm, byte[] mbyte, int hasRead, long totalBytes)
        {
            // A length of -1 means the size was never known, so whatever remains in the stream is
            // copied into a new array and returned in its place.
            if (totalBytes < 0)
            {
                MemoryStream ms = new MemoryStream();
                srm.CopyTo(ms);
                return ms.ToArray();
            }
            // With a known length, a loop that stopped early leaves hasRead below totalBytes. For
            // example, 600 of 1000 bytes throws here, and callers then write nothing.
            if (hasRead < totalBytes)
                throw new WebException("连接提前断开，文件不完整");
            return mbyte;
        }

        /// <summary>
        /// Resolves both paths to absolute form and accepts filePath only when it lies under
        /// baseFolder. Any exception from path resolution, such as on invalid characters, returns
        /// false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                // The trailing separator stops a sibling folder such as "C:\appX\" from matching
                // the prefix "C:\app".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(filePath);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Splits on backslashes and creates each prefix folder in turn, leaving out the last
        /// segment, which is the file name. For "C:\a\b\f.dll" it ensures "C:\", "C:\a\" and
        /// "C:\a\b\" exist. Nothing is done when the file already exists.
        /// </summary>
        private void CreateDirtory(string path)
        {
            if (false == File.Exists(path))
            {
                string[] paths = path.Split('\\');

                string pathTemp = string.Empty;

                for (int i = 0; i < paths.Length - 1; i++)
                {
                    pathTemp += paths[i].Trim() + "\\";

                    if (false == Directory.Exists(pathTemp))
                        Directory.CreateDirectory(pathTemp);
                }
            }
        }
    }
}
