/*
 * Static helpers shared across the program: HTTP status and page fetches, XOR-based string
 * encoding, reading tables from XML text through DataSet inference, unpacking a single-file
 * package, MD5 file hashing and registry lookups. Literal strings such as the HTTP method, format
 * strings and XML paths come from StringDecoder.Decode by index. Most helpers catch every
 * exception and return false, an empty string or null. getFuncName, getArgArray, getFileUnzip and
 * getRegValue let exceptions reach the caller.
 */
using System;
using System.Text;
using System.Net;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Microsoft.Win32;
using App.Bootstrap;
using App.Strings;

namespace evveVo
{
    /// <summary>
    /// 公共函数类
    /// </summary>
    public class pubfunc
    {
        public pubfunc()
        {
            Bootstrapper.Initialize();
        }

        /// <summary>
        /// 获取网站打开状态
        /// </summary>
        /// <param name="url">网站地址</param>
        /// <returns>状态true或false</returns>
        public static bool getWebStatusCode(string url)
        {
            // Only a 200 response gives true; other success codes such as 204 give false. Error
            // statuses make GetResponse throw, and these land in the catch along with bad URIs and
            // timeouts. The timeout of 100000 ms is 100 seconds.
            try
            {
                HttpWebRequest myRequest = null;
                myRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
                myRequest.Method = StringDecoder.Decode(0);
                myRequest.Timeout = 100000;
                using (HttpWebResponse myResponse = (HttpWebResponse)myRequest.GetResponse())
                {
                    if (myResponse.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取网站内容
        /// </summary>
        /// <param name="strurl">网站url</param>
        /// <param name="strcoding">编码</param>
        /// <returns></returns>
        public static string getWebHtml(string strurl, string strcoding)
        {
            // Any failure returns an empty string, including an unknown encoding name passed to
            // Encoding.GetEncoding, so callers cannot tell a failed fetch from an empty page.
            string strHtml = "";
            try
            {
                WebRequest myRequest = WebRequest.CreateDefault(new Uri(strurl));
                myRequest.Timeout = 100000;
                using (WebResponse myResponse = myRequest.GetResponse())
                using (StreamReader sr = new StreamReader(myResponse.GetResponseStream(), Encoding.GetEncoding(strcoding)))
                {
                    strHtml = sr.ReadToEnd();
                }
            }
            catch
            {
            }
            return strHtml;
        }

        /// <summary>
        /// Same as the overload above but always decodes the body as UTF-8.
        /// </summary>
        public static string getWebHtml(string strurl)
        {
            string strHtml = "";
            try
            {
                WebRequest myRequest = WebRequest.CreateDefault(new Uri(strurl));
                myRequest.Timeout = 100000;
                using (WebResponse myResponse = myRequest.GetResponse())
                using (StreamReader sr = new StreamReader(myResponse.GetResponseStream(), Encoding.UTF8))
                {
                    strHtml = sr.ReadToEnd();
                }
            }
            catch
            {
            }
            return strHtml;
        }

        /// <summary>
        /// 字符串加密
        /// </summary>
        /// <param name="str">字符串</param>
        /// <param name="ipw">加密密码</param>
        /// <returns></returns>
        public static string stringEncrypt(string str, int ipw)
        {
            // Each UTF-8 byte is XORed with ipw, formatted with the decoded format string and
            // appended in order. For example, with ipw 19 the letter A (byte 65) becomes 65 ^ 19 =
            // 82 before formatting. An ipw above 255 can give values that no longer fit in a byte.
            string strCode = "";
            Byte[] ByteArr = System.Text.Encoding.UTF8.GetBytes(str);
            for (int i = 0; i < ByteArr.Length; i++)
            {
                strCode += (Convert.ToInt32(ByteArr[i]) ^ ipw).ToString(StringDecoder.Decode(12));
            }
            return strCode;
        }

        /// <summary>
        /// Same result as stringEncrypt(str, 19).
        /// </summary>
        public static string stringEncrypt(string str)
        {
            string strCode = "";
            Byte[] ByteArr = System.Text.Encoding.UTF8.GetBytes(str);
            for (int i = 0; i < ByteArr.Length; i++)
            {
                strCode += (Convert.ToInt32(ByteArr[i]) ^ 19).ToString(StringDecoder.Decode(12));
            }
            return strCode;
        }

        /// <summary>
        /// 解析功能函数底层XML
        /// </summary>
        /// <param name="strXml"></param>
        /// <returns></returns>
        public static string getFuncName(string strXml)
        {
            // A null XmlResolver stops external resources named in the XML from being resolved.
            // The selected node becomes the DataSet's first table, and the named column of its
            // first row is returned. A missing node or an empty table throws.
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(strXml);

            DataSet ds = new DataSet();
            StringReader strReader = new StringReader(xmldoc.SelectSingleNode(StringDecoder.Decode(18)).OuterXml);
            ds.ReadXml(strReader);

            return ds.Tables[0].Rows[0][StringDecoder.Decode(34)].ToString();
        }

        /// <summary>
        /// 根据xml返回参数数组
        /// </summary>
        /// <param name="strXml"></param>
        /// <returns></returns>
        public static string[] getArgArray(string strXml)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(strXml);
            string[] strTab = null;
            // Returns null when the node has no children and throws when the node is missing. Each
            // character of the decoded separator string splits the first child's text.
            if (xmldoc.SelectSingleNode(StringDecoder.Decode(46)).ChildNodes.Count > 0)
            {
                string strArgs = xmldoc.SelectSingleNode(StringDecoder.Decode(46)).ChildNodes[0].InnerText;
                strTab = strArgs.Split(StringDecoder.Decode(82).ToCharArray());
            }
            return strTab;
        }

        /// <summary>
        /// 解压缩文件
        /// </summary>
        /// <param name="strUnzipFile">压缩包文件</param>
        /// <param name="strUnzipPath">解压后的文件保存目录</param>
        public static void getFileUnzip(string strUnzipFile, string strUnzipPath)
        {
            // Package layout: 8 bytes holding a decimal length N, then N bytes of XML manifest,
            // then the file bodies back to back in manifest row order, each as long as its size
            // column. For example, a header of 00000120 means a 120-byte manifest. Reads are
            // sequential, so row order must match body order. The package is deleted at the end,
            // even when it is empty, but an exception leaves it in place.
            FileInfo fi = new FileInfo(strUnzipFile);
            if (fi.Length > 0)
            {
                FileStream fs = new FileStream(strUnzipFile, FileMode.Open, FileAccess.Read);
                byte[] byteReadLen = new byte[8];
                fs.Position = 0;
                fs.Read(byteReadLen, 0, byteReadLen.Length);
                string strReadLen = Encoding.Default.GetString(byteReadLen);
                int iReadlenth = Convert.ToInt32(strReadLen);
                byte[] byteReadTPath = new byte[iReadlenth];
                fs.Read(byteReadTPath, 0, byteReadTPath.Length);
                string strReadTPath = Encoding.Default.GetString(byteReadTPath);

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(strReadTPath);

                DataSet ds = new DataSet();
                StringReader strReader = new StringReader(xmldoc.SelectSingleNode(StringDecoder.Decode(88)).OuterXml);
                ds.ReadXml(strReader);
                DataTable dt = ds.Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Both paths go through getUnzipTarget, which throws for entries that resolve
                    // outside the target directory.
                    string strDirPath = getUnzipTarget(strUnzipPath, dt.Rows[i][StringDecoder.Decode(100)].ToString());
                    string strFilePath = getUnzipTarget(strUnzipPath, dt.Rows[i][StringDecoder.Decode(34)].ToString());
                    if (!Directory.Exists(strDirPath))
                    {
                        Directory.CreateDirectory(strDirPath);
                    }
                    byte[] bytereadfile = new byte[Convert.ToInt32(dt.Rows[i][StringDecoder.Decode(112)])];
                    fs.Read(bytereadfile, 0, bytereadfile.Length);
                    FileStream fswriter = new FileStream(strFilePath, FileMode.Create);
                    BinaryWriter bw = new BinaryWriter(fswriter);
                    bw.Write(bytereadfile);
                    bw.Close();
                    fswriter.Close();
                }
                fs.Close();
            }
            File.Delete(strUnzipFile);
        }

        /// <summary>
        /// strUnzipPath is joined to the entry with no separator added, so it must already end with
        /// one. The resolved target must equal the root or lie under root plus a separator,
        /// compared case-insensitively. For example, root C:\out\ with entry ..\x resolves to C:\x
        /// and throws. The unresolved joined string is returned, not the full path.
        /// </summary>
        private static string getUnzipTarget(string strUnzipPath, string strEntry)
        {
            string strSep = Path.DirectorySeparatorChar.ToString();
            string strRoot = Path.GetFullPath(string.IsNullOrEmpty(strUnzipPath) ? "." : strUnzipPath).TrimEnd(Path.DirectorySeparatorChar);
            string strTarget = Path.GetFullPath(strUnzipPath + strEntry).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(strTarget, strRoot, StringComparison.OrdinalIgnoreCase)
                && !strTarget.StartsWith(strRoot + strSep, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(strEntry);
            }
            return strUnzipPath + strEntry;
        }

        /// <summary>
        /// 获取文件Md5码
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <returns></returns>
        public static string getMD5HashFromFile(string fileName)
        {
            // FileShare.ReadWrite allows hashing a file that another process has open for writing.
            // Each hash byte is formatted with the decoded format string. Any failure returns an
            // empty string.
            string strMd5 = "";
            try
            {
                byte[] retVal;
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    System.Security.Cryptography.MD5 md5 = new MD5CryptoServiceProvider();
                    retVal = md5.ComputeHash(file);
                }
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString(StringDecoder.Decode(122)));
                }
                strMd5 = sb.ToString();
            }
            catch
            {
            }
            return strMd5;
        }

        /// <summary>
        /// XML字符串转换Datatable
        /// </summary>
        /// <param name="strXml"></param>
        /// <returns></returns>
        public static DataTable getDtFromXMLString(string strXml)
        {
            // Returns the first table inferred from the selected node, or null on any failure.
            DataTable dt = null;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(strXml);
                DataSet ds = new DataSet();
                StringReader strReader = new StringReader(xmldoc.SelectSingleNode(StringDecoder.Decode(130)).OuterXml);
                ds.ReadXml(strReader);
                dt = ds.Tables[0];
            }
            catch
            {
            }
            return dt;
        }

        /// <summary>
        /// The subkey is opened read-only. The result is true only when the subkey opens and the
        /// value exists. Any exception gives false.
        /// </summary>
        public static bool blRegSubKeyNameIsExists(RegistryKey root, string strSubKey, string strName)
        {
            bool bl = false;
            try
            {
                RegistryKey hklm = root.OpenSubKey(strSubKey);
                if (hklm != null)
                {
                    Object ovalue = hklm.GetValue(strName);
                    if (ovalue != null)
                    {
                        bl = true;
                    }
                    hklm.Close();
                }
            }
            catch
            {

            }
            return bl;
        }

        /// <summary>
        /// Nothing is caught here: a missing subkey or value throws, so callers can check with
        /// blRegSubKeyNameIsExists first.
        /// </summary>
        public static string getRegValue(RegistryKey root, string strSubKey, string strName)
        {
            using (RegistryKey hklm = root.OpenSubKey(strSubKey))
            {
                return hklm.GetValue(strName).ToString();
            }
        }
    }
}
