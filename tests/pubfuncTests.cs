/*
 * Exercises the pubfunc helpers on inputs the tests build themselves: function and argument XML, a
 * pack file written by writePack, an open temporary file, an XML table, a local HttpListener and a
 * registry key under the current user. XML element names and pack header tags are taken from
 * StringDecoder. Tests that create files, a listener or a registry key remove them in a finally
 * block. The HTTP test gets a port from getFreePort and is answered by serve, which runs on a
 * background thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using App.Strings;
using Xunit;

namespace evveVo.Tests
{
    public class pubfuncTests
    {
        [Fact]
        public void getFuncNameAndGetArgArrayReadTheFunctionXml()
        {
            // The function document has a root element with an id of 7 and a decoded-name element
            // holding doUpdate, and getFuncName must return that element's text.
            string strFunc = "<" + StringDecoder.Decode(18) + "><id>7</id><" + StringDecoder.Decode(34) + ">doUpdate</" + StringDecoder.Decode(34) + "></" + StringDecoder.Decode(18) + ">";
            Assert.Equal("doUpdate", pubfunc.getFuncName(strFunc));

            // The three values are joined with the first character of the decoded string, and
            // getArgArray must split them back into exactly three.
            string strArgs = string.Join(StringDecoder.Decode(82).Substring(0, 1), new[] { "ab", "cd", "ef" });
            string strArg = "<" + StringDecoder.Decode(46) + "><a>" + strArgs + "</a></" + StringDecoder.Decode(46) + ">";
            Assert.Equal(new[] { "ab", "cd", "ef" }, pubfunc.getArgArray(strArg));
            // An argument root with no children must give null, not an empty array.
            Assert.Null(pubfunc.getArgArray("<" + StringDecoder.Decode(46) + "/>"));
        }

        [Fact]
        public void getFileUnzipWritesEachFileOfThePackAndDeletesIt()
        {
            string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            try
            {
                string strSep = Path.DirectorySeparatorChar.ToString();
                byte[] byteA = Encoding.ASCII.GetBytes("first");
                byte[] byteB = { 0, 1, 2, 255 };
                string strPack = Path.Combine(strDir, "pack.bin");
                // Entries pair up per file as (entries[2i], entries[2i+1]), so a.txt gets "" and
                // "\a.txt", and b.bin gets "\sub" and "\sub\b.bin". The names begin with the
                // separator, which is why the reads below join them to strTarget with plain
                // concatenation.
                writePack(strPack, new[] { "", strSep + "a.txt", strSep + "sub", strSep + "sub" + strSep + "b.bin" }, byteA, byteB);
                string strTarget = Path.Combine(strDir, "out");
                pubfunc.getFileUnzip(strPack, strTarget);
                Assert.Equal(byteA, File.ReadAllBytes(strTarget + strSep + "a.txt"));
                Assert.Equal(byteB, File.ReadAllBytes(strTarget + strSep + "sub" + strSep + "b.bin"));
                // The pack is expected to be deleted once it has been unpacked.
                Assert.False(File.Exists(strPack));

                // out plus "/../evil.txt" would resolve to strDir/evil.txt, so a name containing
                // ".." must be rejected with InvalidDataException before anything is written
                // there.
                writePack(strPack, new[] { "", strSep + ".." + strSep + "evil.txt" }, byteA);
                Assert.Throws<InvalidDataException>(() => pubfunc.getFileUnzip(strPack, strTarget));
                Assert.False(File.Exists(strDir + strSep + "evil.txt"));

                // A zero-byte pack has no header at all, yet it must unpack without an exception
                // and still be deleted.
                string strEmpty = Path.Combine(strDir, "empty.bin");
                File.WriteAllBytes(strEmpty, new byte[0]);
                pubfunc.getFileUnzip(strEmpty, strTarget);
                Assert.False(File.Exists(strEmpty));
            }
            finally
            {
                Directory.Delete(strDir, true);
            }
        }

        /// <summary>
        /// 按 getFileUnzip 的读法写压缩包：8 位头长度、头 XML、各文件内容
        /// </summary>
        private static void writePack(string strPack, string[] strEntries, params byte[][] byteFiles)
        {
            // Each <f> element holds two name fields and the byte length of one file. For example,
            // "first" is recorded as 5 and byteB as 4.
            StringBuilder sb = new StringBuilder("<" + StringDecoder.Decode(88) + ">");
            for (int i = 0; i < byteFiles.Length; i++)
            {
                sb.Append("<f><" + StringDecoder.Decode(100) + ">" + strEntries[2 * i] + "</" + StringDecoder.Decode(100) + "><"
                    + StringDecoder.Decode(34) + ">" + strEntries[2 * i + 1] + "</" + StringDecoder.Decode(34) + "><"
                    + StringDecoder.Decode(112) + ">" + byteFiles[i].Length + "</" + StringDecoder.Decode(112) + "></f>");
            }
            sb.Append("</" + StringDecoder.Decode(88) + ">");
            using (FileStream fs = new FileStream(strPack, FileMode.Create))
            {
                byte[] byteHead = Encoding.ASCII.GetBytes(sb.ToString());
                // The header is ASCII, so its character count equals its byte count. A 120-byte
                // header is written as "00000120".
                byte[] byteLen = Encoding.ASCII.GetBytes(byteHead.Length.ToString("D8"));
                fs.Write(byteLen, 0, byteLen.Length);
                fs.Write(byteHead, 0, byteHead.Length);
                // Contents follow the header in entry order with no separators, so only the
                // recorded lengths mark where each file ends.
                foreach (byte[] byteFile in byteFiles)
                {
                    fs.Write(byteFile, 0, byteFile.Length);
                }
            }
        }

        [Fact]
        public void getMD5HashFromFileReadsAFileThatIsOpen()
        {
            string strFile = Path.GetTempFileName();
            try
            {
                // The temporary file, empty but present, stays open with FileShare.Read. The hash
                // call therefore has to succeed while another reader holds the file.
                using (new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Assert.NotEqual("", pubfunc.getMD5HashFromFile(strFile));
                }
                // A missing file must give "" instead of an exception.
                Assert.Equal("", pubfunc.getMD5HashFromFile(strFile + ".missing"));
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void getDtFromXMLStringGivesTheRowsOrNull()
        {
            string strXml = "<" + StringDecoder.Decode(130) + "><r><name>a.exe</name></r><r><name>b.dll</name></r></" + StringDecoder.Decode(130) + ">";
            System.Data.DataTable dt = pubfunc.getDtFromXMLString(strXml);
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("a.exe", dt.Rows[0]["name"]);
            Assert.Equal("b.dll", dt.Rows[1]["name"]);
            // A root with no closing tag is not well-formed XML, and for it getDtFromXMLString
            // must return null.
            Assert.Null(pubfunc.getDtFromXMLString("<" + StringDecoder.Decode(130) + ">"));
        }

        [Fact]
        public void getWebStatusCodeAndGetWebHtmlAskTheSite()
        {
            string strSite = "http://localhost:" + getFreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(strSite);
            listener.Start();
            Thread thread = new Thread(() => serve(listener));
            // As a background thread, serve does not keep the test process alive if its loop never
            // ends.
            thread.IsBackground = true;
            thread.Start();
            try
            {
                // serve answers "utf-8" with status 200 and any other path with 404, so the two
                // calls must give true and false.
                Assert.True(pubfunc.getWebStatusCode(strSite + "utf-8"));
                Assert.False(pubfunc.getWebStatusCode(strSite + "missing"));
                Assert.Equal("更新列表", pubfunc.getWebHtml(strSite + "utf-8"));
                // Without an encoding argument the body must decode as UTF-8. With "gb2312" named,
                // the GB2312 bytes must decode to the same text.
                Assert.Equal("更新列表", pubfunc.getWebHtml(strSite + "gb2312", "gb2312"));
            }
            finally
            {
                // Closing the listener makes the blocked GetContext throw, which ends serve's loop
                // through its catch.
                listener.Close();
            }
            // A fresh free port with nothing listening must give false and "" rather than an
            // exception.
            string strClosed = "http://localhost:" + getFreePort() + "/";
            Assert.False(pubfunc.getWebStatusCode(strClosed));
            Assert.Equal("", pubfunc.getWebHtml(strClosed));
        }

        private static int getFreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and then released for
            // the listener to use.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int iPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return iPort;
        }

        /// <summary>
        /// 按路径名的编码回答“更新列表”，其余路径回答 404
        /// </summary>
        private static void serve(HttpListener listener)
        {
            // The loop has no exit of its own. It runs until GetContext throws after the listener
            // is closed, and that exception is swallowed.
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // "/utf-8" trims to "utf-8", which doubles as the encoding name passed to
                    // Encoding.GetEncoding.
                    string strName = context.Request.Url.AbsolutePath.Trim('/');
                    if (strName == "utf-8" || strName == "gb2312")
                    {
                        byte[] byteBody = Encoding.GetEncoding(strName).GetBytes("更新列表");
                        context.Response.OutputStream.Write(byteBody, 0, byteBody.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    // The status stays at the default 200 unless 404 was set above, and Close
                    // sends the response.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public void blRegSubKeyNameIsExistsAndGetRegValueReadTheRegistry()
        {
            string strSubKey = @"Software\evveVoTests";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(strSubKey))
            {
                // The version is stored as a string value so that getRegValue can be compared with
                // the same text.
                key.SetValue("Version", "12,0,0,77");
            }
            try
            {
                Assert.True(pubfunc.blRegSubKeyNameIsExists(Registry.CurrentUser, strSubKey, "Version"));
                Assert.Equal("12,0,0,77", pubfunc.getRegValue(Registry.CurrentUser, strSubKey, "Version"));
                // The subkey exists but has no value named Missing, so the result must be false.
                Assert.False(pubfunc.blRegSubKeyNameIsExists(Registry.CurrentUser, strSubKey, "Missing"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(strSubKey);
            }
        }
    }
}
