/*
 * These tests drive the updater window and its download helper against a real loopback HTTP server
 * that the tests run themselves. Each test instance gets its own temp work folder holding the
 * server's files. Serve starts the listener, and Open writes the local Update.xml and shows the
 * form, whose Load performs the check. Get reads the form's private controls by reflection.
 * WaitFor pumps the message loop until background work shows its result. Dispose removes the files
 * that downloads and tests left in the application folder, then deletes the work folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WEBUpdate.Tests
{
    // 通过 Form1 测试各项工作：本地 Update.xml 放在 Application.StartupPath（测试主机的目录，用后删除），
    // 服务端文件由测试自己在 127.0.0.1:80 上提供。
    public class Form1Tests : IDisposable
    {
        readonly string appDir = Application.StartupPath;
        /// <summary>
        /// A per-instance GUID name keeps parallel or leftover runs from sharing server files.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "webupdate-" + Guid.NewGuid().ToString("N"));
        HttpListener server;
        /// <summary>
        /// Both flags are read by the server thread on every request, so a test must set them
        /// before the request is made.
        /// </summary>
        bool chunked;        // 服务器不给出长度，分块传输
        string cut;          // 此路径的文件少发一个字节即断开连接
        Form1 form;

        public Form1Tests()
        {
            Directory.CreateDirectory(Path.Combine(work, "server", "sub"));
            // Points the Temp variable at the work folder, which Dispose deletes along with its
            // contents.
            Environment.SetEnvironmentVariable("Temp", work);
            // Mono 在测试主机下读的是主机自己的 .config，故在此设定 App.config 中的连接检测主机
            Dravetor.Properties.Settings.Default["ConnectionHost"] = "127.0.0.1";
            // The server's list has a.txt newer than the local 1.0, same.txt at the same version,
            // and sub\b.txt absent locally.
            File.WriteAllText(Path.Combine(work, "server", "Update.xml"),
                Xml("2.0", "<File Name='a.txt' Ver='1.1'/><File Name='same.txt' Ver='1.0'/><File Name='sub\\b.txt' Ver='1.0'/>", "http://127.0.0.1/"));
            File.WriteAllText(Path.Combine(work, "server", "a.txt"), "new a");
            File.WriteAllText(Path.Combine(work, "server", "sub", "b.txt"), "new b");
        }

        public void Dispose()
        {
            if (form != null) form.Dispose();
            if (server != null) server.Close();
            // These are the names that tests write into the application folder; File.Delete
            // ignores names that do not exist.
            foreach (string name in new[] { "Update.xml", "a.txt", "MainApp.exe", Path.Combine("sub", "b.txt") })
                File.Delete(Path.Combine(appDir, name));
            // The non-recursive delete only succeeds because sub\b.txt was removed just above.
            if (Directory.Exists(Path.Combine(appDir, "sub"))) Directory.Delete(Path.Combine(appDir, "sub"));
            Directory.Delete(work, true);
        }

        static string Xml(string version, string files, string url)
        {
            return "<AutoUpdater><Url>" + url + "</Url><Version>" + version + "</Version>"
                + "<Application applicationId='t'><EntryPoint>MainApp.exe</EntryPoint></Application>"
                + "<Files>" + files + "</Files></AutoUpdater>";
        }

        /// <summary>
        /// The listener binds loopback port 80, so the tests need permission to open that port.
        /// </summary>
        void Serve()
        {
            server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:80/");
            server.Start();
            new Thread(() =>
            {
                // Close in Dispose makes GetContext throw, which ends this background loop.
                while (true)
                {
                    HttpListenerContext context;
                    try { context = server.GetContext(); } catch (Exception) { return; }
                    // A request path such as /sub/b.txt maps to work/server/sub/b.txt, and
                    // anything missing gets a 404.
                    string file = Path.Combine(work, "server", context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        bool cutHere = context.Request.Url.AbsolutePath == cut;
                        if (chunked)
                            context.Response.SendChunked = true;
                        else
                            context.Response.ContentLength64 = bytes.Length + (cutHere ? 1 : 0);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        // Abort has already torn the connection down, so Close is skipped.
                        if (cutHere) { context.Response.Abort(); continue; }
                    }
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        // 写本地 Update.xml，打开窗口（Load 执行检测）
        void Open(string version = "1.0", string url = "http://127.0.0.1/")
        {
            // Against the server list this leaves a.txt 1.1 (newer) and sub\b.txt (new) to update,
            // while same.txt matches and is skipped.
            File.WriteAllText(Path.Combine(appDir, "Update.xml"), Xml(version, "<File Name='a.txt' Ver='1.0'/><File Name='same.txt' Ver='1.0'/>", url));
            form = new Form1();
            form.Show();
        }

        T Get<T>(string name)
        {
            // GetField returns null for a wrong name, so a renamed control surfaces here as a
            // NullReferenceException.
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void WaitFor(Func<bool> done)
        {
            // At most 1000 polls of 20 ms each, about 20 seconds. DoEvents lets the form process
            // the invokes and events raised by its worker.
            for (int i = 0; i < 1000 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        void Download()
        {
            Assert.NotEmpty(Get<ListView>("lvUpdateList").Items); // 没有可用的更新时会弹出模态框
            // The check is asserted first because the click opens the modal box when the list is
            // empty.
            Get<Button>("btnOK").PerformClick();
            // 每个文件下完按钮都会变为可用的“完成”：等最后一个文件写出后再看按钮
            WaitFor(() => File.Exists(Path.Combine(appDir, "sub", "b.txt")) && Get<Button>("btnOK").Text == "完成" && Get<Button>("btnOK").Enabled);
        }

        [Fact]
        public void StartWithoutConnection_SaysSoAndRechecks()
        {
            // No server is listening yet, so the check on Load must fail to connect.
            Open();
            Assert.Equal("网络链接出错，请检查网络链接！", Get<Label>("label2").Text);
            Assert.Equal("重新检测", Get<Button>("btnOK").Text);

            Serve();
            // Clicking "重新检测" repeats the check, which now reaches the server.
            Get<Button>("btnOK").PerformClick();
            Assert.Equal("下一步", Get<Button>("btnOK").Text);
        }

        [Fact]
        public void ListsNewAndNewerFiles()
        {
            Serve();
            Open();
            var items = Get<ListView>("lvUpdateList").Items.Cast<ListViewItem>()
                .Select(item => item.SubItems[0].Text + " " + item.SubItems[1].Text);
            Assert.Equal(new[] { "a.txt 1.1", "sub\\b.txt 1.0" }, items);
            Assert.Equal("下一步", Get<Button>("btnOK").Text);
        }

        [Fact]
        public void Check_InvalidServerUrl()
        {
            Serve();
            // The server has no /none/ folder, so requests under that URL get 404.
            Open(url: "http://127.0.0.1/none/");
            Assert.Equal("无效服务器地址！", Get<Label>("label2").Text);
            Assert.Equal("重新检测", Get<Button>("btnOK").Text);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DownloadsListedFilesIntoExeFolder(bool chunked)
        {
            // Runs once with a declared Content-Length and once with chunked transfer and no
            // length.
            this.chunked = chunked;
            Serve();
            Open();
            Download();
            Assert.Equal("new a", File.ReadAllText(Path.Combine(appDir, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(appDir, "sub", "b.txt")));
        }

        [Fact]
        public void FailedFilesAreReportedNotWritten_AndButtonComesBack()
        {
            // a.txt arrives truncated and sub\b.txt returns 404, which is expected to give one
            // "错误" box per file.
            cut = "/a.txt";
            File.Delete(Path.Combine(work, "server", "sub", "b.txt"));
            Serve();
            Open();
            Get<Button>("btnOK").PerformClick();
            Form box = null, last = null;
            for (int k = 0; k < 2; k++, last = box) // 两个文件各报一次“错误”，逐个关闭
            {
                // OpenForms is locked while it is enumerated. Excluding last skips the box closed
                // in the previous round if it is still listed.
                WaitFor(() => { lock (Application.OpenForms) box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "错误" && f != last); return box != null; });
                // Close runs through Invoke on the box's own thread.
                box.Invoke(new Action(box.Close));
            }
            WaitFor(() => Get<Button>("btnOK").Enabled);
            // A truncated download must leave no file behind.
            Assert.False(File.Exists(Path.Combine(appDir, "a.txt")));
        }

        [Fact]
        public void FinishStartsEntryPoint()
        {
            string started = Path.Combine(work, "started");
            // The entry point is a shell script, and pwd proves it ran.
            File.WriteAllText(Path.Combine(appDir, "MainApp.exe"), "#!/bin/sh\npwd > '" + started + "'\n");
            Process.Start("chmod", "+x \"" + Path.Combine(appDir, "MainApp.exe") + "\"").WaitForExit();
            Serve();
            Open();
            Download();
            Get<Button>("btnOK").PerformClick();
            // The shell creates the file before pwd writes to it, so the wait also requires
            // non-empty content.
            WaitFor(() => File.Exists(started) && File.ReadAllText(started).Length > 0);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void SameVersionSaysLatestAndCancelCloses()
        {
            Serve();
            // The local version equals the server's 2.0, so nothing is offered.
            Open(version: "2.0");
            Assert.Equal("当前软件为最新版本，无需更新！", Get<Label>("label2").Text);
            Assert.Equal("取消", Get<Button>("btnOK").Text);
            Get<Button>("btnOK").PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void DownListFilesIntoExeFolder()
        {
            Serve();
            // Each Hashtable entry maps an index to {name, version}. The file is expected to land
            // in the application folder.
            new DownFiles().downListFiles("http://127.0.0.1/", new Hashtable { { 0, new[] { "a.txt", "1.1" } } });
            Assert.Equal("new a", File.ReadAllText(Path.Combine(appDir, "a.txt")));
        }

        [Fact]
        public void DownFile_RefusesNameOutsideFolderAndCutFile()
        {
            Serve();
            // The trailing backslash marks the folder argument as a directory prefix.
            string folder = Path.Combine(work, "inner") + "\\";
            // A name that climbs out of the folder must not be written one level up.
            new DownFiles().downFile("http://127.0.0.1/a.txt", "..\\a.txt", folder);
            Assert.False(File.Exists(Path.Combine(work, "a.txt")));
            cut = "/a.txt";
            new DownFiles().downFile("http://127.0.0.1/a.txt", "a.txt", folder);
            Assert.False(File.Exists(Path.Combine(work, "inner", "a.txt")));
            cut = null;
            new DownFiles().downFile("http://127.0.0.1/a.txt", "a.txt", folder);
            Assert.True(File.Exists(Path.Combine(work, "inner", "a.txt")));
        }
    }
}
