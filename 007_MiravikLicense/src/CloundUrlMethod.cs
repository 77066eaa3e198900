/*
 * Static helpers for network calls, XML and data mapping, file transfer and network time.
 * SetClound, SetCloundV2 and GetCloudData each call isConnected first, which tries WinInet and
 * then a short ping, and they return an empty string when offline or on failure. GetUrlAllData
 * sends a request through SetClound and passes the reply text to Deserialize, which uses
 * XmlSerializer to build an object. FillDataRowToObject copies DataRow cells onto same-named
 * properties by reflection. Other members build an HTML title-bar page whose script calls
 * window.external, download or upload files, and read the time from an NTP server over UDP.
 */
using Miravik.Common;
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Miravik.License
{
    public static class CloundUrlMethod
    {
        /// <summary>
        /// Path of user.ini in the folder of the assembly that holds this class; the static
        /// initializer evaluates it once, when the class is first used.
        /// </summary>
        public static string UserFilePath = $"{Path.GetDirectoryName(Assembly.GetAssembly(typeof(CloundUrlMethod)).Location)}\\user.ini";

        /// <summary>
        /// 获取当前登陆路径
        /// </summary>
        /// <returns></returns>
        public static string SysUserPath
        {
            // Each read builds the path from the SYSTEMDRIVE environment variable and creates the
            // folder if it is missing, so callers can write the file at once; the file itself is
            // not created here.
            get
            {
                var strPath = Environment.GetEnvironmentVariable("systemdrive") + @"\Program Files\Microsoft F#\sysuser.ini";

                var directoryName = Path.GetDirectoryName(strPath);

                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                return strPath;
            }
        }

        /// <summary>
        /// 获取当前线路路径
        /// </summary>
        /// <returns></returns>
        public static string LinePath
        {
            // Same pattern as SysUserPath, pointing at sysline.ini in the same fixed folder.
            get
            {
                var strPath = Environment.GetEnvironmentVariable("systemdrive") + @"\Program Files\Microsoft F#\sysline.ini";

                var directoryName = Path.GetDirectoryName(strPath);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                return strPath;
            }
        }

        public static string NotOnlineTime = string.Empty;

        /// <summary>
        /// P/Invoke into WinInet: it returns true when the system reports an internet connection
        /// and writes connection flags to the out parameter.
        /// </summary>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int connectionDescription, int reservedValue);
        /// <summary>
        /// 确认是否联网
        /// </summary>
        /// <returns></returns>
        public static bool isConnected()
        {
            // A true result from WinInet is accepted at once. A false result or an exception falls
            // through to one ping with an 800 ms timeout, so a machine that WinInet reports as
            // offline still counts as connected if the host answers.
            try
            {
                if (InternetGetConnectedState(out int i, 0)) { return true; }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"WinInet 网络状态检测异常：{ex.Message}");

            }

            return PingIpOrDomainName("ntp1.aliyun.com", 1, 800);
        }

        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public static string SendPostRequest(string url, NameValueCollection requestData)
        {
            string HtmlCode = string.Empty;
            try
            {
                // UploadValues form-encodes requestData as the POST body; the reply bytes are
                // decoded as UTF-8 whatever charset the server declares.
                using (WebClient client = new WebClient())
                {
                    client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                    byte[] byte_result = client.UploadValues(url, "POST", requestData);

                    HtmlCode = Encoding.UTF8.GetString(byte_result);
                }
            }
            catch (WebException webEx)
            {
                // An HTTP error that carries a response, such as a 500 with a body, shows that
                // body in a message box and returns empty. A WebException without a response, such
                // as a DNS failure or timeout, is swallowed, and the method returns the
                // still-empty HtmlCode.
                if (webEx.Response != null)
                {
                    using (HttpWebResponse errorResponse = (HttpWebResponse)webEx.Response)
                    {
                        using (StreamReader streamReader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            MessageBox.Show($"网络错误{streamReader.ReadToEnd()}");

                            return string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is shown to the user; the caller only sees an empty string.
                MessageBox.Show($"发生异常：{ex.Message}");

                return string.Empty;
            }

            return HtmlCode;
        }

        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="UrlPath"></param>
        /// <param name="formData"></param>
        /// <returns></returns>
        public static string SetClound(string UrlPath, string formData)
        {
            // The connectivity check runs first, so an offline machine returns empty before the
            // URL is even validated.
            if (!isConnected()) { return string.Empty; }

            if (string.IsNullOrWhiteSpace(UrlPath)) { return string.Empty; }

            string PageUrl = string.Empty;

            if (string.IsNullOrWhiteSpace(formData))
            {
                PageUrl = UrlPath;
            }
            else
            {
                // formData is joined to the URL with '&', which expects UrlPath to already carry a
                // query string; the same formData is also written as the POST body below. Example:
                // UrlPath "api?a=1" and formData "b=2" give the URL "api?a=1&b=2" and the body
                // "b=2".
                PageUrl = UrlPath + "&" + formData;
            }

            // Relative paths get MiravikInfo.Domain put in front; a path that already starts with
            // "http" or with the domain is left as it is. Example: "/login?x=1" becomes Domain +
            // "/login?x=1".
            if (!PageUrl.StartsWith("http") && !PageUrl.StartsWith(MiravikInfo.Domain))
            {
                PageUrl = MiravikInfo.Domain + PageUrl;
            }

            CookieContainer a = new CookieContainer();

            System.Text.Encoding html_ding = System.Text.Encoding.GetEncoding("gb2312");

            // A null formData becomes an empty body, and ContentLength is taken from these same
            // UTF-8 bytes, so it matches exactly what is written.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(formData ?? string.Empty);

            HttpWebRequest req = WebRequest.Create(PageUrl) as HttpWebRequest;

            req.Method = "POST";
            req.KeepAlive = false;
            req.AllowAutoRedirect = true;
            req.ContentType = "application/x-www-form-urlencoded";
            req.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)";
            // A new cookie container is made for each call, so cookies never carry over from one
            // request to the next.
            req.CookieContainer = a;
            req.ContentLength = data.Length;

            try
            {
                // The body must be written and the stream closed before GetResponse. If
                // ContentLength differs from the bytes written, HttpWebRequest throws.
                Stream s = req.GetRequestStream();

                s.Write(data, 0, data.Length);

                s.Close();

                // The reply is read as UTF-8 text. Any exception is logged and turned into an
                // empty string, including the WebException that GetResponse throws for HTTP error
                // statuses.
                StreamReader sr = new StreamReader((req.GetResponse() as HttpWebResponse).GetResponseStream(),
                                                    System.Text.Encoding.UTF8);

                string str = sr.ReadToEnd();

                sr.Close();

                return str;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"登录 异常：{ex.Message}");

                return string.Empty;
            }
        }

        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="UrlPath"></param>
        /// <param name="formData"></param>
        /// <returns></returns>
        public static string SetCloundV2(string UrlPath, string formData)
        {
            if (!isConnected()) { return string.Empty; }

            if (string.IsNullOrWhiteSpace(UrlPath)) { return string.Empty; }

            // Unlike SetClound, the domain is always put in front of UrlPath, and formData goes
            // only into the body.
            string PageUrl = MiravikInfo.Domain + UrlPath;

            CookieContainer a = new CookieContainer();

            System.Text.Encoding html_ding = System.Text.Encoding.GetEncoding("gb2312");

            // formData must not be null: Encoding.GetBytes throws here, outside the try block, so
            // the exception reaches the caller.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(formData);

            HttpWebRequest req = WebRequest.Create(PageUrl) as HttpWebRequest;

            req.Method = "POST";
            req.KeepAlive = false;
            req.AllowAutoRedirect = true;
            req.ContentType = "application/x-www-form-urlencoded";
            req.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)";
            req.CookieContainer = a;
            req.ContentLength = data.Length;

            try
            {
                Stream s = req.GetRequestStream();

                s.Write(data, 0, data.Length);

                s.Close();

                StreamReader sr = new StreamReader((req.GetResponse() as HttpWebResponse).GetResponseStream(),
                                                    System.Text.Encoding.UTF8);

                string str = sr.ReadToEnd();

                sr.Close();

                return str;
            }
            catch (Exception ex)
            {
                // Failures return empty without logging, so a caller cannot tell an error from an
                // empty reply.
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取云端数据
        /// </summary>
        /// <param name="DirUrl"></param>
        /// <returns></returns>
        public static string GetCloudData(string DirUrl, System.Text.Encoding enc)
        {
            string ReturnData = string.Empty;

            // When offline, the method returns before any WebClient is created.
            if (!isConnected()) { return string.Empty; }

            WebClient webClient = null;
            try
            {
                webClient = new WebClient();

                // The current Windows credentials are sent if the server asks for authentication.
                webClient.Credentials = CredentialCache.DefaultCredentials;

                byte[] data = webClient.DownloadData(DirUrl);

                Stream xmlFile = new MemoryStream(data);

                // The raw bytes are decoded with the caller's encoding. A null enc throws inside
                // the try block and yields an empty result.
                ReturnData = enc.GetString(data);

                xmlFile.Close();

                return ReturnData;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Disposal runs on success and on failure. Errors are swallowed, and the empty
                // ReturnData is returned.
                if (webClient != null)
                {
                    webClient.Dispose();
                }
            }

            return ReturnData;
        }

        /// <summary>
        /// 反序列化
        /// </summary>
        /// <param name="type"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static object Deserialize(System.Type type, string xml)
        {
            // Any failure returns null instead of throwing, so callers must check for null. This
            // covers null xml, which StringReader rejects, text that is not XML, and XML that does
            // not match type.
            try
            {
                using (StringReader sr = new StringReader(xml))
                {
                    XmlSerializer xmldes = new XmlSerializer(type);

                    return xmldes.Deserialize(sr);
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// 序列化
        /// </summary>
        /// <param name="type"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string Serializer(System.Type type, object obj)
        {
            // Unlike Deserialize, errors here reach the caller: the InvalidOperationException from
            // XmlSerializer is rethrown unchanged.
            MemoryStream ms = new MemoryStream();

            XmlSerializer xz = new XmlSerializer((type));

            try
            {
                xz.Serialize(ms, obj);
            }
            catch (InvalidOperationException)
            {
                throw;
            }

            // Rewinds the stream to the start of the XML just written; without this, ReadToEnd
            // would start at the end and return an empty string.
            ms.Position = 0;

            StreamReader sr = new StreamReader(ms);

            string rstring = sr.ReadToEnd();
            sr.Dispose();
            ms.Dispose();

            return rstring;
        }

        /// <summary>
        /// DataRow转换为对象类型
        /// </summary>
        /// <param name="dataRow">源数据行</param>
        /// <param name="typeOfObject">对象类型</param>
        /// <returns></returns>
        public static object FillDataRowToObject(DataRow dataRow, Type typeOfObject)
        {
            if (dataRow == null)
                return null;

            // typeOfObject needs a public parameterless constructor; otherwise GetConstructor
            // returns null and the Invoke call throws NullReferenceException.
            object rstObject = typeOfObject.GetConstructor(Type.EmptyTypes).Invoke(null);   //使用默认的构造函数构造对象类型的一个实例
            // Every column of the row's table is tried, and the helper skips columns that have no
            // matching property.
            foreach (DataColumn column in dataRow.Table.Columns)  //对象行的每一列
            {
                FillDataRowValueToOjbect(dataRow, column, rstObject);  //目标类型实例对象的赋值
            }

            return rstObject;
        }

        /// <summary>
        /// DataRow转换为对象类型
        /// </summary>
        /// <param name="dataRow">源数据行</param>
        /// <param name="rstObject">目标对象类型</param>
        public static void FillDataRowValueToOjbect(DataRow dataRow, DataColumn column, object rstObject)
        {
            // The lookup ignores case, so a column named "USERNAME" fills the property UserName.
            // Only public instance properties count, so public fields are never set.
            PropertyInfo rstProperty = rstObject.GetType().GetProperty(column.ColumnName
                                        , BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);
            //.NET框架中没有对应的属性,直接退出不赋值：
            if (rstProperty == null)
                return;

            //数据行中的属性值为空,不需要赋值操作：
            if (dataRow.IsNull(column.ColumnName))
                return;

            // The cell value is assigned as it is, with no conversion, so the column type must be
            // assignable to the property type. For example, an Int64 cell assigned to an int
            // property throws ArgumentException.
            rstProperty.SetValue(rstObject, dataRow[column.ColumnName], null);
        }

        /// <summary>
        /// 获取完整内容
        /// </summary>
        /// <param name="methodUrl"></param>
        /// <param name="urlData"></param>
        /// <returns></returns>
        public static object GetUrlAllData(string methodUrl, string urlData, Type type)
        {
            object result = null;

            // Goes through SetClound, so an offline machine or a failed request gives an empty
            // string here.
            string responseString = SetClound(methodUrl, urlData);

            // Only the literal reply "0" is treated as no data. An empty string from a failure
            // still reaches Deserialize, which cannot parse it and returns null.
            if (responseString != "0")
            {
                result = Deserialize(type, responseString);
            }

            return result;
        }


        #region MyRegion

        ///<summary> 
        ///判断网络状态,是否链接外网 
        ///</summary> 
        public static bool PingIpOrDomainName()
        {
            // Uses the defaults of the single-argument overload: 3 attempts of 1000 ms each.
            return PingIpOrDomainName("ntp1.aliyun.com");
        }

        ///   <summary> 
        ///   ping命令验证网络是否畅通(可判断Ip或域名) 
        ///   </summary> 
        ///   <param   name="strIpOrDName">输入Ip或域名</param> 
        /// <returns>true:通畅；false:不通畅</returns>
        public static bool PingIpOrDomainName(string strIpOrDName)
        {
            return PingIpOrDomainName(strIpOrDName, 3, 1000);
        }

        ///   <summary> 
        ///   ping命令验证网络是否畅通(可判断Ip或域名) 
        ///   </summary> 
        ///   <param   name="strIpOrDName">输入Ip或域名</param> 
        /// <returns>true:通畅；false:不通畅</returns>
        public static bool PingIpOrDomainName(string strIpOrDName, int maxRetries, int timeout)
        {
            //判断是否链接了互联网 Ping 通返回True 否则返回False 
            int retryC = 0;
            // One Ping instance is reused for every attempt and disposed when the loop ends.
            using (Ping ping = new Ping())
            {
                PingOptions options = new PingOptions();

                options.DontFragment = true;

                string data = "";

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(data);

                // Returns true on the first successful reply. A timeout, any other status, or an
                // exception such as an unresolvable name counts as a failed attempt. With
                // maxRetries of 0 the loop never runs, and the result is false.
                while (retryC < maxRetries)
                {
                    try
                    {

                        PingReply reply = ping.Send(strIpOrDName, timeout, buffer, options);

                        if (reply.Status == IPStatus.Success)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"网络连接异常：{ex.Message}");
                    }

                    retryC++;
                }

            }
            return false;
        }

        /// <summary>
        /// Http下载文件
        /// </summary>
        /// <param name="url">文件地址：可带参数</param>
        /// <param name="path">本地路径</param>
        /// <param name="overwrite">是否覆盖</param>
        /// <returns>下载后的文件路径，失败时为空</returns>
        public static string HttpDownloadFile(string url, string path, bool overwrite, string FileName)
        {
            // flag becomes true only after the whole body has been copied; the finally block reads
            // it to decide whether to delete the file at the returned path.
            bool flag = false;

            Stream netStream = null; //提交请求并获取响应流

            Stream localStream = null; //初始化写入本地文件流对象

            string RetunFileFullName = string.Empty;

            try
            {
                HttpWebRequest request = (WebRequest.Create(url) as HttpWebRequest);

                // GetResponse throws for HTTP error statuses, and the catch below turns that into
                // an empty result.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                //返回成功状态
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string filename = FileName;

                    string disposition = response.Headers["Content-Disposition"];

                    string contentType = response.Headers["Content-Type"];

                    // The body is saved only when the server sends a Content-Disposition header;
                    // without one nothing is written and an empty string is returned. The header's
                    // value is not parsed, and the caller's FileName is used instead.
                    if (!string.IsNullOrEmpty(disposition))
                    {
                        using (netStream = response.GetResponseStream())
                        {
                            long totalBytes = response.ContentLength;

                            //本地文件已存在
                            if (File.Exists(Path.Combine(path, filename)))
                            {
                                // If a file of that name already exists, the current tick count is
                                // put in front of the name: "report.xls" becomes the tick value
                                // followed by "report.xls". overwrite then matters only if that
                                // new name also exists.
                                filename = DateTime.Now.Ticks.ToString() + filename;
                            }

                            // An empty filename makes the returned path the folder itself.
                            if (!string.IsNullOrEmpty(filename))
                            {
                                RetunFileFullName = path + "\\" + filename;
                            }
                            else
                            {
                                RetunFileFullName = path;
                            }

                            // overwrite selects FileMode.Create, which truncates an existing file,
                            // or FileMode.CreateNew, which throws if the file exists; that
                            // exception is caught below.
                            using (localStream = new FileStream(Path.Combine(path, filename), overwrite ? FileMode.Create : FileMode.CreateNew))
                            {

                                // Copies in 1024-byte chunks until Read returns 0, which marks the
                                // end of the response stream.
                                byte[] by = new byte[1024];
                                int osize = netStream.Read(by, 0, (int)by.Length);

                                //开始下载文件

                                while (osize > 0)
                                {
                                    localStream.Write(by, 0, osize);

                                    osize = netStream.Read(by, 0, (int)by.Length);

                                }

                                flag = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure makes the method return an empty string.
                RetunFileFullName = string.Empty;
            }
            finally
            {
                if (localStream != null)
                {
                    localStream.Dispose();
                    localStream.Close();
                }

                if (netStream != null)
                {
                    netStream.Dispose();
                    netStream.Close();
                }

                // A file at the returned path is deleted when flag is still false, that is, when
                // the copy loop did not finish.
                if (File.Exists(RetunFileFullName) && !flag)
                {
                    File.Delete(RetunFileFullName);
                }
            }

            return RetunFileFullName;
        }

        /// <summary>
        /// Http上传文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="filePath"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string HttpUploadFile(string url, string filePath, string filename)
        {
            // When no filename is given, the name part of filePath is used.
            if (string.IsNullOrEmpty(filename))
            {
                filename = Path.GetFileName(filePath);
            }

            WebClient webClient = new WebClient();
            try
            {
                webClient.Credentials = System.Net.CredentialCache.DefaultCredentials;

                webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                // The value handed to UploadFile as the local file is filename, not filePath; when
                // filename came from Path.GetFileName above, it is a bare name without a folder.
                byte[] result = webClient.UploadFile(new Uri(url), "POST", filename);

                return System.Text.Encoding.UTF8.GetString(result);
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (webClient != null)
                {
                    webClient.Dispose();
                }
            }

            // A failed upload is swallowed and reaches this empty return.
            return string.Empty;
        }

        #endregion

        /// <summary>
        /// Builds a complete HTML page: a styled title bar whose close link calls
        /// window.external.ClosePage and whose mousedown handler calls
        /// window.external.MouseDownPage. The hosting control must therefore expose both members to
        /// script. The page also turns off the right-click context menu.
        /// </summary>
        public static string GetHeadHtml(string strTitle)
        {
            StringBuilder sbHead = new StringBuilder();

            sbHead.Append("<html><head>");

            sbHead.Append("<meta charset=\"utf-8\" /><meta name=\"renderer\" content=\"webkit|ie-comp|ie-stand\" />");

            sbHead.Append("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge,chrome=1\" />");

            sbHead.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1, maximum-scale=1\" />");

            sbHead.Append("<style type=\"text/css\">*{margin: 0;padding: 0;font-family: '微软雅黑';}");
            sbHead.Append("#pop{border: 1px solid #0072C6;font-size: 14px;}#popHead{line-height: 30px;background: #0072C6;border-bottom: 1px solid #e0e0e0;font-size: 14px;padding: 0 0 0 10px;}");
            sbHead.Append("#popHead h2{font-size: 14px;color: #FFFFFF;line-height: 30px;font-weight: 400;}");
            sbHead.Append("#popHead #popClose{position: absolute;right: 10px;top: 1px;color: #FFFFFF;}");
            sbHead.Append("#popHead a:hover{color: #FFFFFF;cursor: pointer;}");
            sbHead.Append("</style>");
            sbHead.Append("<script type='text/javascript'>function stop() {return false;}document.oncontextmenu = stop;</script>");
            sbHead.Append("</head>");

            sbHead.Append("<body style=\"border-left: 2px solid #0072C6; border-right: 2px solid #0072C6;\">");

            sbHead.Append("<div id=\"popHead\" onmousedown=\"headMousedwn(event)\">");
            sbHead.Append("<a id=\"popMinimze\" style=\"right: 40px; right: 40px; top: -5px; position: absolute;color: #FFFFFF;\"><i class=\"\"></i></a>");

            sbHead.Append("<a id=\"popClose\" onclick=\"CloseWind();\"><i> <img src=\"http://assets.example/refprice/layui/images/1.jpg\" /></i></a><h2>");
            // The titles 消息 and 消息通知 also get an extra icon in front of the title text.
            if (strTitle == "消息" || strTitle == "消息通知")
            {
                sbHead.Append("<i><img src=\"http://assets.example/refprice/layui/images/2.jpg\" /></i></i>");
            }

            sbHead.Append(strTitle + "</h2></div>");


            sbHead.Append("<script type=\"text/javascript\">");
            sbHead.Append("function CloseWind() {");
            sbHead.Append("window.external.ClosePage();}");
            sbHead.Append("function headMousedwn(event) {");
            sbHead.Append(" var isflag = true;");

            // For each of the four known titles, a mousedown whose clientX falls in the listed
            // range sets isflag to false, so MouseDownPage is not called there. The "if" opened
            // here is closed by the "isflag = false;}" appended after this chain.
            if (strTitle == "发送")
            {
                sbHead.Append("if (event.clientX >= 690 && event.clientX <= 702) {");
            }
            else if (strTitle == "我的云端文件")
            {
                sbHead.Append("if (event.clientX >= 1176 && event.clientX <= 1188) { ");
            }
            else if (strTitle == "消息" || strTitle == "消息通知")
            {
                sbHead.Append(" if (event.clientX >= 296 && event.clientX <= 308) {");
            }
            else if (strTitle == "获取运输距离")
            {
                sbHead.Append("  if (event.clientX >= 957 && event.clientX <= 969) {");
            }

            sbHead.Append("isflag = false;}");
            sbHead.Append("if (isflag) {window.external.MouseDownPage(); }");
            sbHead.Append("};</script>");

            sbHead.Append("</body></html>");

            return sbHead.ToString();
        }

        /// <summary>
        /// 获取当前网络时间
        /// </summary>
        /// <returns></returns>
        public static DateTime GetWebTime()
        {
            try
            {
                // A 48-byte NTP packet; the same buffer is reused to receive the server's reply.
                byte[] ntpData = new byte[48];
                ntpData[0] = 0x1B; //第一个字节的值一般为0x1B
                var addresses = Dns.GetHostEntry("ntp1.aliyun.com").AddressList;

                foreach (var ip in addresses)
                {
                }

                // Uses the first resolved address. An empty list throws IndexOutOfRangeException,
                // and the catch returns the local clock.
                IPEndPoint endPoint = new IPEndPoint(addresses[0], 123); //EndPoint代表主机端的IP地址和端口号,123是NTP使用的固定端口号.
                // The socket is IPv4 only, so if the first address is IPv6, Connect throws, and
                // the method again returns the local clock.
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Connect(endPoint);
                //设置接收数据超时3秒.
                socket.ReceiveTimeout = 3 * 1000;
                socket.Send(ntpData);
                socket.Receive(ntpData);
                socket.Close();
                //从第40字节起是服务器发送时间戳:整数部分为从1900年1月1日起经过的秒数,随后4字节为小数部分.
                ulong intPart = BitConverter.ToUInt32(ntpData, 40); //指的是第40,41,42,43这四个字节
                ulong fractPart = BitConverter.ToUInt32(ntpData, 44);//指的是第44,45,46,47这四个字节

                // NTP fields are big-endian, while BitConverter reads in machine order, which is
                // little-endian on x86 and x64, so each 32-bit value is byte-swapped.
                ulong intPart2 = swapEndian(intPart);
                fractPart = swapEndian(fractPart);

                // Seconds become milliseconds, and the 32-bit fraction is scaled into 0–999 ms.
                // Example: a fraction of 0x80000000 gives 2147483648 * 1000 / 4294967296 = 500 ms.
                // Both products fit in a ulong.
                ulong milliseconds = (intPart2 * 1000) + ((fractPart * 1000) / 0x100000000L); //0x100000000L即0x1,0000,0000,16进制的1后面有8个零,0x100000000L=4294967296,是2的32次方


                DateTime networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds); //ntp明确规定服务器保存的是从1900年开始的时间.
                // Converted from UTC to the machine's local time zone. Because failures return
                // DateTime.Now, callers cannot tell network time from local time.
                var dateTime = networkDateTime.ToLocalTime();
                return dateTime;
            }
            catch (Exception ex)
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Reverses the byte order of the low 32 bits, ignoring any higher bits; for example,
        /// 0x11223344 becomes 0x44332211.
        /// </summary>
        private static uint swapEndian(ulong x)
        {
            return (uint)(((x & 0x000000ff) << 24) +
                   ((x & 0x0000ff00) << 8) +
                    ((x & 0x00ff0000) >> 8) +
                     ((x & 0xff000000) >> 24));
        }

    }
}
