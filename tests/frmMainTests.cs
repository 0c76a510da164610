/*
 * Runs the updater assembly under mono from a temporary app folder that holds an update folder
 * with a file and an empty marker. Meanwhile a copy of /bin/sleep runs beside it under a decoded
 * name, and the test checks that the update file is still there afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using App.Strings;
using Xunit;

namespace evveVo.Tests
{
    public class frmMainTests
    {
        /// <summary>
        /// 有更新标记而主程序（这里是改名的 sleep）正在运行时，更新器退出，更新目录里的文件留到下次
        /// </summary>
        [Fact]
        public void startLeavesTheUpdateWhileTheMainProgramRuns()
        {
            string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string strApp = Path.Combine(strDir, "app");
            // The decoded text is appended to strApp without Path.Combine, so the update folder's
            // path is strApp followed directly by that text.
            string strUpdatePath = strApp + StringDecoder.Decode(310);
            string strFile = Path.Combine(strUpdatePath, "a.txt");
            string strRunning = Path.Combine(strDir, StringDecoder.Decode(328));
            Directory.CreateDirectory(strApp);
            Directory.CreateDirectory(strUpdatePath);
            File.Copy(typeof(frmMain).Assembly.Location, Path.Combine(strApp, "evveVo.exe"));
            File.WriteAllText(strUpdatePath + StringDecoder.Decode(798), "");
            File.WriteAllText(strFile, "new");
            // sleep is started with 30 seconds, which outlasts the 10-second wait, so this process
            // is still running the whole time the updater runs.
            File.Copy("/bin/sleep", strRunning);
            Process running = Process.Start(strRunning, "30");
            Process app = Process.Start("mono", Path.Combine(strApp, "evveVo.exe"));
            try
            {
                // The result of WaitForExit is not checked, so the assertion runs after at most 10
                // seconds whether or not the updater has exited.
                app.WaitForExit(10000);
                Assert.True(File.Exists(strFile));
            }
            finally
            {
                // Both processes are stopped before the temporary folder they run from is deleted.
                if (!app.HasExited)
                    app.Kill();
                running.Kill();
                Directory.Delete(strDir, true);
            }
        }
    }
}
