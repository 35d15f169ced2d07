/*
 * Runs the update wizard: it checks connectivity and the version, lists the files that changed,
 * downloads them and starts the main program. The text of the single button is the wizard's state.
 * JC sets it to "重新检测", "取消" or "下一步", GX sets it to "完成", and btnOK_Click picks its action from
 * that text. The constructor reads the server base URL from the local Update.xml. JC downloads the
 * server's Update.xml into a temp folder and compares it with the local one through UpdateAgent.
 * GX then fetches each listed file on a background thread, and killProcess stops running programs
 * first and records the entry point that "完成" launches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Collections;
using System.Diagnostics;

namespace WEBUpdate
{
    public class Form1 : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button btnOK;
        private ProgressBar progressBar;
        private Label label1;
        private ListView lvUpdateList;
        private ColumnHeader chFileName;
        private ColumnHeader chVersion;
        private ColumnHeader chProgress;
        private Label lbState;
        private GroupBox groupBox1;
        private Label label2;

        private VersionAgent versionAgent;//对象
        private DownFiles downFiles;
        string locVerXmlFile;//本地Update.XML路径
        /// <summary>
        /// Despite the name, this holds the Url node's text, used as a base: "Update.xml" and each
        /// file name are appended to it directly.
        /// </summary>
        string serVerXmlFile;//服务端Update.XML路径

        XmlFiles xmlFiles = null;
        /// <summary>
        /// Updated files are written here, under the program's own folder, and IsInsideFolder
        /// checks each name against it.
        /// </summary>
        string tempPath = Application.StartupPath + "\\";
        string tempList = string.Empty;
        /// <summary>
        /// CheckForUpdate's result: -1 when either XML file is missing, otherwise the number of
        /// changed files. Only a value above 0 lets "下一步" start a download.
        /// </summary>
        int availableUpdate = 0;
        bool isRun = false;
        UpdateAgent updateAgent;

        /// <summary>
        /// Stays empty until killProcess reads the EntryPoint node, so "完成" relies on killProcess
        /// having run first.
        /// </summary>
        string mainAppExe = "";

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

       
     

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.lvUpdateList = new System.Windows.Forms.ListView();
            this.chFileName = new System.Windows.Forms.ColumnHeader();
            this.chVersion = new System.Windows.Forms.ColumnHeader();
            this.chProgress = new System.Windows.Forms.ColumnHeader();
            this.lbState = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(314, 226);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "开始更新";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 182);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(377, 18);
            this.progressBar.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(136, 16);
            this.label1.TabIndex = 13;
            this.label1.Text = "以下为更新文件列表";
            // 
            // lvUpdateList
            // 
            this.lvUpdateList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chFileName,
            this.chVersion,
            this.chProgress});
            this.lvUpdateList.Location = new System.Drawing.Point(12, 40);
            this.lvUpdateList.Name = "lvUpdateList";
            this.lvUpdateList.Size = new System.Drawing.Size(377, 120);
            this.lvUpdateList.TabIndex = 12;
            this.lvUpdateList.UseCompatibleStateImageBehavior = false;
            this.lvUpdateList.View = System.Windows.Forms.View.Details;
            // 
            // chFileName
            // 
            this.chFileName.Text = "组件名";
            this.chFileName.Width = 130;
            // 
            // chVersion
            // 
            this.chVersion.Text = "版本号";
            this.chVersion.Width = 115;
            // 
            // chProgress
            // 
            this.chProgress.Text = "进度";
            this.chProgress.Width = 120;
            // 
            // lbState
            // 
            this.lbState.Location = new System.Drawing.Point(12, 163);
            this.lbState.Name = "lbState";
            this.lbState.Size = new System.Drawing.Size(240, 16);
            this.lbState.TabIndex = 11;
            this.lbState.Text = "点击“开始更新”开始更新文件";
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(12, 206);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(377, 8);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.Color.Red;
            this.label2.Location = new System.Drawing.Point(26, 230);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(0, 12);
            this.label2.TabIndex = 14;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(401, 259);
            this.ControlBox = false;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lvUpdateList);
            this.Controls.Add(this.lbState);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.Text = "搜搜宝更新程序……";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public Form1()
        {
            versionAgent = new VersionAgent();//实例化对象

            locVerXmlFile = Application.StartupPath + "\\Update.xml";
            xmlFiles = new XmlFiles(locVerXmlFile);
            serVerXmlFile = xmlFiles.GetNodeValue("//Url");

            downFiles = new DownFiles();

            // Turning this check off lets GX, running on a worker thread, set the list, label,
            // progress bar and button properties directly.
            CheckForIllegalCrossThreadCalls = false; 
            InitializeComponent();

    
 
        }

        //程序加载事件
        private void Form1_Load(object sender, EventArgs e)
        {
            //执行升级动作
            JC();
            
        }
        /// <summary> 确认按钮事件 </summary>

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The button's current text decides the action, so these literals must match the texts
            // that JC and GX assign.
            if (btnOK.Text == "重新检测")
            {
                JC();
            }
            else if (btnOK.Text == "取消")
            {
                Close();
                Application.ExitThread();
                Application.Exit();
            }
            else if (btnOK.Text == "下一步") //注意这个按钮的值
            {
           

                if (availableUpdate > 0)
                {
                    // The download runs on a background thread so the form keeps repainting. Being
                    // a background thread, it does not keep the process alive once the form exits.
                    Thread gx_thread = new Thread(new ThreadStart(this.GX));
                    gx_thread.IsBackground = true;
                    gx_thread.Start();
                }
                else
                {
                    MessageBox.Show("没有可用的更新!", "自动更新",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
                    Close();
                    Application.ExitThread();
                    Application.Exit();
                }

                
                
            }
            else if (btnOK.Text == "完成")
            {

                // The entry point comes from the local Update.xml through killProcess. Setting the
                // working directory to the startup folder makes relative paths in the started
                // program resolve there.
                String appfile = Application.StartupPath + "\\" + mainAppExe;
                System.Diagnostics.ProcessStartInfo proStartInfo = new System.Diagnostics.ProcessStartInfo();
                proStartInfo.WorkingDirectory = Application.StartupPath;
                proStartInfo.FileName = appfile;
                System.Diagnostics.Process.Start(proStartInfo);
               
                
                Close();
                Application.ExitThread();
                Application.Exit();
            }
        }

        //检查更新，检查是否有连接，检查是否有最新更新
        private void JC()
        {
            // The checks run in order, and the first failure decides the message and button text.
            // A version mismatch leaves the text at "下一步", which is the only case that triggers
            // the work below.
            if (versionAgent.checkConnection() == false)
            {
                label2.Text = "网络链接出错，请检查网络链接！";
                btnOK.Text = "重新检测";
            } 
            else if (versionAgent.checkNetwork(serVerXmlFile+"Update.xml") == false)
            {
                label2.Text = "无效服务器地址！";
                btnOK.Text = "重新检测";

            } 
            else if (versionAgent.checkUpdate(locVerXmlFile, serVerXmlFile + "Update.xml") == false)
            {
                label2.Text = "当前软件为最新版本，无需更新！";
                btnOK.Text = "取消";
            } 
            else 
            {
                
                btnOK.Text = "下一步";
            }

            if (btnOK.Text == "下一步")
            {
                killProcess();

                // The temp folder is named after the applicationId attribute. For example, Temp
                // "C:\Temp" and id "X" give "C:\Temp\_X_y_x_m_\", so the server's Update.xml lands
                // at that path plus "Update.xml".
                tempList = Environment.GetEnvironmentVariable("Temp") + "\\_" + xmlFiles.FindNode("//Application").Attributes["applicationId"].Value + "_y_x_m_\\";
                string strTempUpdateXmlFile = tempList + "Update.xml";



                downFiles.downFile(serVerXmlFile + "Update.xml", "Update.xml", tempList);//下载更新文件
                Hashtable htFileNeedUpdate = new Hashtable();
                if (false == File.Exists(locVerXmlFile))
                {
                    return;
                }
                
                
                updateAgent = new UpdateAgent();

                // Argument order is server list, then local list. The out table maps 0..n-1 to
                // {name, version, null} arrays, so it can be read by position below.
                availableUpdate = updateAgent.CheckForUpdate (strTempUpdateXmlFile,locVerXmlFile, out htFileNeedUpdate);//可用的文件

                if (availableUpdate > 0)
                {
                    for (int i = 0; i < htFileNeedUpdate.Count; i++)
                    {
                        string[] info = (string[])htFileNeedUpdate[i];
                        // Each array fills the file name, version and progress columns. GX later
                        // writes the percentage into column 2.
                        lvUpdateList.Items.Add(new ListViewItem(info));
                    }
                }
            }
        }

        /// <summary>
        /// Downloads every listed file in turn into tempPath, updating the progress bar and the
        /// file's progress column as bytes arrive. After each success it sets the button to "完成".
        /// On a WebException it shows a message, re-enables the button with its current text and
        /// moves on to the next file.
        /// </summary>
        public void GX()
        {
            killProcess();
            for (int i = 0; i < lvUpdateList.Items.Count; i++)
            {
                string tempFile = lvUpdateList.Items[i].Text.Trim();//文件名
                string serFileUrl = serVerXmlFile + tempFile;
                long totalBytes = 0;

                // Names that resolve outside the startup folder are skipped silently, with no
                // request and no progress shown.
                if (!IsInsideFolder(tempPath, tempPath + tempFile))
                {
                    continue;
                }

                try
                {
                    WebRequest webReq = WebRequest.Create(serFileUrl);

                    WebResponse webRes = webReq.GetResponse();
                    totalBytes = webRes.ContentLength;

                    lbState.Text = "正在下载更新文件,请稍后...";
                    btnOK.Enabled = false;

                    progressBar.Value = 0;
                    // With an unknown length (-1) the maximum becomes 0 and the loop below never
                    // runs, so no progress is shown while ReadRest reads the body.
                    progressBar.Maximum = (int)Math.Max(totalBytes, 0);

                    // 从WebResponse获取响应流
                    Stream srm = webRes.GetResponseStream();
                    StreamReader stread = new StreamReader(srm);
                    byte[] mbyte = new byte[Math.Max(totalBytes, 0)];

                    // start counts the bytes still missing, so each Read asks for exactly the rest
                    // of the buffer.
                    int start = mbyte.Length;
                    int hasRead = 0;
                    while (totalBytes > 0)
                    {
                        // Lets queued window messages run between reads. Here that is on the
                        // worker thread, not the form's own thread.
                        Application.DoEvents();
                        int ct = srm.Read(mbyte, hasRead, start);
                        if (ct == 0)
                        {
                            break;
                        }
                        hasRead += ct;
                        start -= ct;

                        //进度条
                        progressBar.Value += ct;

                        float f1 = (float)hasRead / 1024;
                        float f2 = (float)mbyte.Length / 1024;

                        // Both values are divided by 1024, which cancels out. For example, 512 KB
                        // read of 2048 KB gives 0.25 × 100 = 25%.
                        int prog = Convert.ToInt32(f1 / f2 * 100);

                        lvUpdateList.Items[i].SubItems[2].Text = prog.ToString() + "%";
                    }
                    // Throws WebException if the loop stopped early, which lands in the catch
                    // below with nothing written for this file.
                    mbyte = DownFiles.ReadRest(srm, mbyte, hasRead, totalBytes);

                    string tempPathFile = tempPath + tempFile;
                    CreateDirtory(tempPathFile);
                    FileStream fst = new FileStream(tempPathFile, FileMode.Create, FileAccess.Write);
                    fst.Write(mbyte, 0, mbyte.Length);
                    srm.Close();
                    stread.Close();
                    fst.Close();

                    // This is set after each file that succeeds, not only after the last one.
                    btnOK.Text = "完成";
                    btnOK.Enabled = true;
                }
                catch (WebException ex)
                {
                    MessageBox.Show("更新文件下载失败！" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    btnOK.Enabled = true;
                }
            }
           
        }

        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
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

        private void CreateDirtory(string path)
        {
            //更新文件不存在则创建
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
        /// <summary>
        /// Reads EntryPoint into mainAppExe, then kills every process whose name plus ".exe"
        /// matches one of two fixed names, compared without regard to case. It also kills any
        /// process matching mainAppExe, but that comparison is case-sensitive. Each match's thread
        /// objects are disposed before Kill is called.
        /// </summary>
        public void killProcess()
        {
            mainAppExe = xmlFiles.GetNodeValue("//EntryPoint");

            string pro = "ssb.exe";
            string pro1 = "jalretra.exe";
            Process[] ps = Process.GetProcesses();     //得到所有打开的进程
            foreach (Process pa in ps)
            {
                if (pa.ProcessName.ToLower() + ".exe" == pro.ToLower())
                {
                    for (int i = 0; i < pa.Threads.Count; i++)
                    {
                        pa.Threads[i].Dispose();
                    }
                    pa.Kill();
                }
                if (pa.ProcessName.ToLower() + ".exe" == pro1.ToLower())
                {
                    for (int i = 0; i < pa.Threads.Count; i++)
                    {
                        pa.Threads[i].Dispose();
                    }
                    pa.Kill();
                }

                if (pa.ProcessName + ".exe" == mainAppExe)
                {
                    for (int i = 0; i < pa.Threads.Count; i++)
                    {
                        pa.Threads[i].Dispose();
                    }
                    pa.Kill();
                    isRun = true;
                }

            }
            
        }
             
    }
}
