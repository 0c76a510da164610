/*
 * Applies staged updates from an earlier run, starts the local program, fetches a file list from a
 * web site and downloads, one row at a time, each file whose local copy is missing or differs into
 * a staging folder. Rows are processed in a chain: beginDownload handles the row at ciDownNum,
 * downloadFile starts an async download, and wc_DownloadFileCompleted calls endDownload, which
 * advances the index and either calls beginDownload again or finishes. Finishing writes a marker
 * file that the next load checks before copying staged files over the startup folder. Failures are
 * reported to the site in an encrypted query and then end the application.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using App.Strings;

namespace evveVo
{
    public class frmMain : Form
    {
        private IContainer components;
        private Label lblShow;
        /// <summary>
        /// Set once by the static constructor and embedded in every error report.
        /// </summary>
        private static string CstrNsName;
        /// <summary>
        /// Base address used for the reachability check, the list request and all error reports.
        /// </summary>
        private string cstrSite;
        /// <summary>
        /// Index of the dtProList row being processed; only endDownload advances it.
        /// </summary>
        private int ciDownNum;
        /// <summary>
        /// Row count of dtProList, set once after parsing; the download chain stops when ciDownNum
        /// reaches it.
        /// </summary>
        private int ciTotal;
        /// <summary>
        /// Rows parsed from the server response, with one extra column added to hold each local
        /// file's hash.
        /// </summary>
        private DataTable dtProList;
        /// <summary>
        /// Staging folder under the startup folder: downloads land here and are later copied to the
        /// same relative paths under the startup folder.
        /// </summary>
        private string strUpdatePath;
        /// <summary>
        /// Set by StartMain when neither program file exists; endDownload then applies staged files
        /// at once instead of leaving them for the next run.
        /// </summary>
        private bool cblNoPro;

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form starts minimized and hidden from the taskbar; only StartMain makes it visible,
        /// and only when it finds nothing to launch.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(frmMain));
            this.lblShow = new Label();
            this.SuspendLayout();
            this.lblShow.AutoSize = true;
            this.lblShow.Location = new Point(68, 22);
            this.lblShow.Name = StringDecoder.Decode(154);
            this.lblShow.Size = new Size(83, 12);
            this.lblShow.TabIndex = 0;
            this.lblShow.Text = StringDecoder.Decode(172);
            this.lblShow.TextAlign = ContentAlignment.TopCenter;
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(230, 56);
            this.Controls.Add(this.lblShow);
            this.Icon = (Icon)componentResourceManager.GetObject(StringDecoder.Decode(192));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = StringDecoder.Decode(216);
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = StringDecoder.Decode(234);
            this.WindowState = FormWindowState.Minimized;
            this.Load += new EventHandler(this.frmMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public frmMain()
        {
            this.components = null;
            this.cstrSite = StringDecoder.Decode(266);
            this.ciDownNum = 0;
            this.ciTotal = 0;
            this.dtProList = null;
            // Built before InitializeComponent so frmMain_Load can rely on it.
            this.strUpdatePath = Application.StartupPath + StringDecoder.Decode(310);
            this.cblNoPro = false;
            this.InitializeComponent();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            try
            {
                // Created up front so the later GetFiles and File.Exists calls on this folder do
                // not fail.
                if (!Directory.Exists(this.strUpdatePath))
                    Directory.CreateDirectory(this.strUpdatePath);
                // The marker file means a previous run finished staging downloads.
                if (this.CheckNeedUpdate())
                {
                    // While a process with this name runs, the application quits without copying,
                    // so the staged files stay for a later run.
                    if (Process.GetProcessesByName(StringDecoder.Decode(328)).Length > 0)
                    {
                        Application.Exit();
                        return;
                    }
                    // Each staged file is mapped by swapping the staging prefix for the startup
                    // folder: with startup folder S and staging folder S+X, S+X\sub\a.dll becomes
                    // S\sub\a.dll.
                    foreach (string path in Directory.GetFiles(this.strUpdatePath, StringDecoder.Decode(344), SearchOption.AllDirectories))
                    {
                        if (new FileInfo(path).Name != StringDecoder.Decode(354))
                        {
                            string strFilePath = path.Replace(this.strUpdatePath, Application.StartupPath);
                            // Cuts at the last occurrence of the same decoded joiner that
                            // beginDownload puts between folder and file name.
                            string strDirPath = strFilePath.Substring(0, strFilePath.LastIndexOf(StringDecoder.Decode(372)));
                            if (!Directory.Exists(strDirPath))
                                Directory.CreateDirectory(strDirPath);
                            System.IO.File.Copy(path, strFilePath, true);
                        }
                    }
                    // Deleting and recreating the folder also removes the marker, so the same
                    // files are not applied twice.
                    Directory.Delete(this.strUpdatePath, true);
                    Directory.CreateDirectory(this.strUpdatePath);
                }
                // With the site unreachable the user is told and the application exits without
                // launching anything.
                if (!pubfunc.getWebStatusCode(this.cstrSite))
                {
                    MessageBox.Show(StringDecoder.Decode(378), StringDecoder.Decode(398), MessageBoxButtons.OK);
                    Application.Exit();
                    return;
                }
                string webHtml = pubfunc.getWebHtml(this.cstrSite + StringDecoder.Decode(406) + pubfunc.stringEncrypt(StringDecoder.Decode(442)));
                if (webHtml != "")
                {
                    // Cuts from the first start marker to 13 characters past where the end marker
                    // begins; if either marker is absent IndexOf gives -1, Substring throws and
                    // the catch below handles it.
                    string xmlString = webHtml.Substring(webHtml.IndexOf(StringDecoder.Decode(478)), webHtml.IndexOf(StringDecoder.Decode(506)) - webHtml.IndexOf(StringDecoder.Decode(478)) + 13);
                    this.dtProList = pubfunc.getDtFromXMLString(xmlString);
                    if (this.dtProList != null && this.dtProList.Rows.Count > 0)
                    {
                        this.dtProList.Columns.Add(StringDecoder.Decode(536));
                        this.ciTotal = this.dtProList.Rows.Count;
                        for (int iNum = 0; iNum < this.ciTotal; ++iNum)
                        {
                            // Local path is the startup folder, then the row's folder column, the
                            // joiner and the row's name column.
                            string path = Application.StartupPath + this.dtProList.Rows[iNum][StringDecoder.Decode(554)].ToString() + StringDecoder.Decode(372) + this.dtProList.Rows[iNum][StringDecoder.Decode(568)].ToString();
                            string md5HashFromFile = pubfunc.getMD5HashFromFile(path);
                            this.dtProList.Rows[iNum][StringDecoder.Decode(536)] = md5HashFromFile;
                        }
                        // The program is launched before downloading, so downloads normally only
                        // take effect on the next run.
                        this.StartMain();
                        this.beginDownload();
                    }
                    else
                    {
                        this.StartMain();
                        pubfunc.getWebHtml(this.cstrSite + StringDecoder.Decode(406) + pubfunc.stringEncrypt(StringDecoder.Decode(582) + CstrNsName + StringDecoder.Decode(616)));
                        Application.Exit();
                    }
                }
                else
                {
                    // An empty response still launches the program, then reports and exits.
                    this.StartMain();
                    pubfunc.getWebHtml(this.cstrSite + StringDecoder.Decode(406) + pubfunc.stringEncrypt(StringDecoder.Decode(582) + CstrNsName + StringDecoder.Decode(680)));
                    Application.Exit();
                }
            }
            catch (System.Exception ex)
            {
                // Any failure in loading still tries to launch the program before reporting the
                // message.
                this.StartMain();
                pubfunc.getWebHtml(this.cstrSite + StringDecoder.Decode(406) + pubfunc.stringEncrypt(StringDecoder.Decode(582) + CstrNsName + StringDecoder.Decode(764) + ex.Message));
                Application.Exit();
            }
        }

        private bool CheckNeedUpdate()
        {
            return System.IO.File.Exists(this.strUpdatePath + StringDecoder.Decode(798));
        }

        /// <summary>
        /// Decides for the current row whether to skip it through endDownload or download it; every
        /// path ends in endDownload, directly or after the download callback.
        /// </summary>
        private void beginDownload()
        {
            string path = Application.StartupPath + this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(554)].ToString() + StringDecoder.Decode(372) + this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(568)].ToString();
            string strFileName = this.strUpdatePath + this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(554)].ToString() + StringDecoder.Decode(372) + this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(568)].ToString();
            // Rows whose paths resolve outside the startup or staging folder are skipped, not
            // downloaded.
            if (!blPathInFolder(Application.StartupPath, path) || !blPathInFolder(this.strUpdatePath, strFileName))
            {
                this.endDownload();
                return;
            }
            if (System.IO.File.Exists(path))
            {
                FileInfo fileInfo = new FileInfo(path);
                // A file with this specific name is kept whenever it is non-empty; any other file
                // is kept only when its local hash and byte length both match the row's values.
                if (this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(568)].ToString() == StringDecoder.Decode(818) && fileInfo.Length > 0L)
                    this.endDownload();
                else if (this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(536)].ToString() == this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(838)].ToString() && fileInfo.Length.ToString() == this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(850)].ToString())
                    this.endDownload();
                else
                    this.downloadFile(this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(868)].ToString(), strFileName);
            }
            else
                this.downloadFile(this.dtProList.Rows[this.ciDownNum][StringDecoder.Decode(868)].ToString(), strFileName);
        }

        /// <summary>
        /// Normalizes both paths and adds exactly one separator to the base, so a base of C:\App
        /// matches C:\App\x.dll but not C:\AppX\x.dll; any path error yields false.
        /// </summary>
        private static bool blPathInFolder(string strFolder, string strPath)
        {
            try
            {
                string strBase = Path.GetFullPath(strFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(strPath).StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only starts the transfer; the WebClient is disposed and the chain continues in
        /// wc_DownloadFileCompleted.
        /// </summary>
        private void downloadFile(string strURL, string strFileName)
        {
            WebClient webClient = new WebClient();
            try
            {
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(this.wc_DownloadFileCompleted);
                string strDirPath = strFileName.Substring(0, strFileName.LastIndexOf(StringDecoder.Decode(372)));
                if (!Directory.Exists(strDirPath))
                    Directory.CreateDirectory(strDirPath);
                webClient.DownloadFileAsync(new Uri(strURL), strFileName);
            }
            catch (System.Exception ex)
            {
                // Setup failures such as a malformed address are reported with both the address
                // and the target path, then end the application.
                string str = strURL + StringDecoder.Decode(880) + strFileName;
                pubfunc.getWebHtml(this.cstrSite + StringDecoder.Decode(406) + pubfunc.stringEncrypt(StringDecoder.Decode(582) + CstrNsName + StringDecoder.Decode(886) + str + StringDecoder.Decode(918) + ex.Message));
                Application.Exit();
            }
        }

        private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // A failed download stops the whole chain; the report carries only the error message
            // because str is empty.
            if (e.Error != null)
            {
                string str = "";
                pubfunc.getWebHtml(this.cstrSite + StringDecoder.Decode(406) + pubfunc.stringEncrypt(StringDecoder.Decode(582) + CstrNsName + StringDecoder.Decode(924) + str + StringDecoder.Decode(918) + e.Error.Message));
                Application.Exit();
            }
            else
                this.endDownload();
        }

        private void endDownload()
        {
            ++this.ciDownNum;
            if (this.ciDownNum >= this.ciTotal)
            {
                // The file list is taken before the marker is created, so the copy loop below
                // never sees the marker.
                string[] files = Directory.GetFiles(this.strUpdatePath, StringDecoder.Decode(344), SearchOption.AllDirectories);
                if (files.Length > 0)
                {
                    // The marker is written only if at least one file was staged, telling the next
                    // load to apply them.
                    System.IO.File.Create(this.strUpdatePath + StringDecoder.Decode(798)).Close();
                    // With no program launched earlier, staged files are applied now, the staging
                    // folder is cleared and StartMain is tried again.
                    if (this.cblNoPro)
                    {
                        foreach (string path in files)
                        {
                            if (new FileInfo(path).Name != StringDecoder.Decode(354))
                            {
                                string strFilePath = path.Replace(this.strUpdatePath, Application.StartupPath);
                                string strDirPath = strFilePath.Substring(0, strFilePath.LastIndexOf(StringDecoder.Decode(372)));
                                if (!Directory.Exists(strDirPath))
                                    Directory.CreateDirectory(strDirPath);
                                System.IO.File.Copy(path, strFilePath, true);
                            }
                        }
                        Directory.Delete(this.strUpdatePath, true);
                        Directory.CreateDirectory(this.strUpdatePath);
                        this.StartMain();
                    }
                }
                // Reached whenever all rows are processed, whether or not anything was staged.
                Application.Exit();
            }
            else
                this.beginDownload();
        }

        /// <summary>
        /// Has three outcomes: show a message and run an installer-style process then exit, launch
        /// the main program, or reveal this form and set cblNoPro when the program file is missing.
        /// </summary>
        private void StartMain()
        {
            if (this.blNeedFlashUpdate())
            {
                MessageBox.Show(StringDecoder.Decode(980), StringDecoder.Decode(398), MessageBoxButtons.OK);
                if (System.IO.File.Exists(Application.StartupPath + StringDecoder.Decode(1054)))
                {
                    Process process = new Process();
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = Application.StartupPath + StringDecoder.Decode(1054);
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.Verb = StringDecoder.Decode(1078);
                    process.Start();
                }
                else
                    Process.Start(StringDecoder.Decode(1092));
                Application.Exit();
            }
            else if (System.IO.File.Exists(Application.StartupPath + StringDecoder.Decode(1170)))
            {
                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Application.StartupPath + StringDecoder.Decode(1170);
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.Verb = StringDecoder.Decode(1078);
                process.Start();
            }
            else
            {
                this.cblNoPro = true;
                this.WindowState = FormWindowState.Normal;
                this.ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// Returns true when the registry key is missing, when the first segment of its value
        /// parsed as an integer is below 12, or when reading or parsing throws.
        /// </summary>
        private bool blNeedFlashUpdate()
        {
            bool bl = false;
            try
            {
                if (pubfunc.blRegSubKeyNameIsExists(Microsoft.Win32.Registry.LocalMachine, StringDecoder.Decode(1196), StringDecoder.Decode(1276)))
                {
                    string regValue = pubfunc.getRegValue(Microsoft.Win32.Registry.LocalMachine, StringDecoder.Decode(1196), StringDecoder.Decode(1276));
                    if (Convert.ToInt32(regValue.Split(StringDecoder.Decode(1294).ToCharArray())[0]) < 12)
                        bl = true;
                }
                else
                    bl = true;
            }
            catch
            {
                bl = true;
            }
            return bl;
        }

        /// <summary>
        /// Captures the namespace once for use in every error report.
        /// </summary>
        static frmMain()
        {
            CstrNsName = MethodBase.GetCurrentMethod().DeclaringType.Namespace;
        }
    }
}
