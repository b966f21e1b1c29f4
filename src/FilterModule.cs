/*
 * Screens every incoming ASP.NET request at BeginRequest and ends the response with a message when
 * it fails a check. On each request it first loads the four-line Filter.txt settings into static
 * fields, if they are not loaded yet. It then requires the id, xuhao, order and Add_ParentId
 * parameters to be plain numbers or identifier-like text. Unless a Member or Master cookie is
 * present with LoginedIgnore set to "true", or the path contains an ExcludeUrl entry, it then
 * matches the decoded query string and, for non-GET requests, the decoded form body against
 * comma-separated forbidden keyword lists.
 */
using System;
using System.Web;
using PageAdmin;

namespace PA
{
    public class FilterModule : IHttpModule
    {
        private HttpContext context;
        /// <summary>
        /// Set as a side effect by IsDangerUrl or HasForbidKeys to the first keyword that matched,
        /// then shown in the rejection message.
        /// </summary>
        private string forbidKeyWord;

        #region 过滤黑名单功能
        /// <summary>
        /// Static, so the settings read from Filter.txt are shared by every module instance; the
        /// check compares it to exactly "true".
        /// </summary>
        private static string loginedIgnore = null; //对登录用户不进行Filter限制
        private static string excludeUrl = null;
        /// <summary>
        /// Stays null until the settings file has been read; ReadConfigTxt treats a non-null value
        /// as "already loaded".
        /// </summary>
        private static string forbidUrlKeywords = null;
        private static string forbidPostKeywords = null;

        #endregion


        public void Dispose() //实现Dispose方法 
        {
        }

        public void Init(HttpApplication context) //实现init方法
        {
            // Only BeginRequest is hooked, so every check runs before the page handler is reached.
            context.BeginRequest += new EventHandler(Application_BeginRequest);

        }

        public void Application_BeginRequest(Object sender, EventArgs e)
        {

            HttpApplication app = (HttpApplication)sender;
            context = app.Context;
            // Settings load first; CheckCommonParam then runs for every request, including
            // logged-in clients and excluded paths.
            ReadConfigTxt();
            CheckCommonParam();
            #region 过滤黑名单功能

            string httpMethod = context.Request.RequestType;
            string clientParams = "";
            // The query string serialises as encoded key=value pairs; decoding lets keywords match
            // the text as typed, so %3Cscript is compared as <script.
            string urlParams = HttpUtility.UrlDecode(context.Request.QueryString.ToString());
            if (httpMethod != "GET")
            {
                clientParams = HttpUtility.UrlDecode(context.Request.Form.ToString());
            }
            string openPath = context.Request.Url.AbsolutePath;
            #region 已经登录的不用过滤
            // A Member cookie is checked before a Master cookie, so when both are present only the
            // member check runs; either way, keyword filtering is skipped.
            if (context.Request.Cookies["Member"] != null && loginedIgnore == "true")
            {
                new Member_Valicate().Member_Check(true, 1);
            }
            else if (context.Request.Cookies["Master"] != null && loginedIgnore == "true")
            {
                new Master_Valicate().Master_Check();
            }
            #endregion
            #region 未登录的或者不排除Filter的，进行Filter
            else
            {
                // An excluded path falls through this empty branch and skips both keyword checks.
                if (IsExcludeFilterUrl(openPath))
                {
                }
                else if (IsDangerUrl(urlParams) && (httpMethod == "GET" || httpMethod == "POST"))
                {
                    // The URL keyword check applies only to GET and POST, so requests with any
                    // other method are not checked here.
                    context.Response.AppendHeader("Content-type", "text/html;charset=UTF-8");
                    context.Response.Write("对不起，您的Url请求中带了非法字符！" + context.Server.HtmlEncode(forbidKeyWord));
                    context.Response.End();
                }
                else if (httpMethod == "POST" && HasForbidKeys(clientParams))
                {
                    // Runs only when the URL passed, so forbidKeyWord names the form keyword here.
                    context.Response.AppendHeader("Content-type", "text/html;charset=UTF-8");
                    context.Response.Write("对不起，您提交的内容中带了非法字符！" + context.Server.HtmlEncode(forbidKeyWord));
                    context.Response.End();
                }
            }
            #endregion
            #endregion
        }
        #region 过滤黑名单功能

        protected bool HasForbidKeys(string content)
        {
            // An empty keyword list or empty body means nothing can match.
            if (string.IsNullOrEmpty(forbidPostKeywords) || string.IsNullOrEmpty(content))
            {
                return false;
            }
            // Both sides are lowercased, so matching ignores case; the first listed keyword that
            // matches is the one reported.
            content = content.ToLower();
            string[] forbids = forbidPostKeywords.Split(',');
            foreach (string forbid in forbids)
            {
                // Empty entries from ",," or a trailing comma are skipped, since every string
                // contains "".
                if (!string.IsNullOrEmpty(forbid) && content.Contains(forbid.ToLower()))
                {
                    forbidKeyWord = forbid;
                    return true;
                }
            }

            return false;
        }

        protected bool IsExcludeFilterUrl(string url)
        {
            if (string.IsNullOrEmpty(excludeUrl))
            {
                return false;
            }

            string[] excludeUrls = excludeUrl.Split(',');
            foreach (string exUrl in excludeUrls)
            {
                // A case-sensitive substring test: "/admin" excludes "/admin/edit.aspx" and also
                // "/x/admin2.aspx".
                if (!string.IsNullOrEmpty(exUrl) && url.Contains(exUrl))
                {
                    return true;
                }
            }
            return false;
        }

        protected bool IsDangerUrl(string paramsText)
        {
            if (string.IsNullOrEmpty(forbidUrlKeywords) || string.IsNullOrEmpty(paramsText)) return false;
            paramsText = paramsText.ToLower();

            string[] keywords = forbidUrlKeywords.Split(',');
            for (int i = 0; i < keywords.Length; i++)
            {

                // Same rule as HasForbidKeys: lowercase substring match, empty entries skipped,
                // first match wins.
                if (!string.IsNullOrEmpty(keywords[i]) && paramsText.IndexOf(keywords[i].ToLower()) >= 0)
                {
                    forbidKeyWord = keywords[i];
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region 认证公共参数和标准格式

        private void CheckCommonParam()
        {
            // The HttpRequest indexer looks in the query string, form, cookies and server
            // variables, so a value from any of them is checked.
            string id = context.Request["id"];
            if (!string.IsNullOrEmpty(id))
            {
                // Commas are removed so a list like "1,2,3" passes, while "1,a" fails and ","
                // alone becomes empty and fails.
                if (!IsNum(id.Replace(",", "")))
                {
                    context.Response.AppendHeader("Content-type", "text/html;charset=UTF-8");
                    context.Response.Write("对不起，无效的参数值id！" + context.Server.HtmlEncode(id));
                    context.Response.End();
                }
            }
            string xuhao = context.Request["xuhao"];
            if (!string.IsNullOrEmpty(xuhao) && !IsNum(xuhao))
            {
                context.Response.AppendHeader("Content-type", "text/html;charset=UTF-8");
                context.Response.Write("对不起，无效的参数值xuhao！" + context.Server.HtmlEncode(xuhao));
                context.Response.End();
            }
            string order = context.Request["order"];
            if (!string.IsNullOrEmpty(order))
            {
                // Spaces are removed so "addtime desc" passes as "addtimedesc", while "id;x" fails
                // on the semicolon.
                if (!IsStr(order.Replace(" ", "")))
                {
                    context.Response.AppendHeader("Content-type", "text/html;charset=UTF-8");
                    context.Response.Write("对不起，无效的参数值order！" + context.Server.HtmlEncode(order));
                    context.Response.End();
                }
            }
            string Add_ParentId = context.Request["Add_ParentId"];
            if (!string.IsNullOrEmpty(Add_ParentId) && !IsNum(Add_ParentId))
            {
                context.Response.AppendHeader("Content-type", "text/html;charset=UTF-8");
                context.Response.Write("对不起，无效的参数值Add_ParentId！" + context.Server.HtmlEncode(Add_ParentId));
                context.Response.End();
            }
        }

        private bool IsNum(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }
            // Only ASCII digits, so signs, decimal points and "-1" are rejected.
            string allowedChars = "0123456789";
            string text = str.ToLower();
            for (int i = 0; i < text.Length; i++)
            {
                if (allowedChars.IndexOf(text[i]) == -1) { return false; }
            }
            return true;
        }


        private bool IsStr(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }
            // Letters, digits and underscore only; the ToLower call lets uppercase letters pass
            // too.
            string allowedChars = "abcdefghijklmnopqrstuvwxyz0123456789_";
            string text = str.ToLower();
            for (int i = 0; i < text.Length; i++)
            {
                if (allowedChars.IndexOf(text[i]) == -1) { return false; }
            }
            return true;
        }

        #endregion


        #region 公共方法

        private void ReadConfigTxt()
        {
            // Once a load has set this field, later requests return here without touching the
            // file.
            if (forbidUrlKeywords != null) return;
            string filePath = "/Filter.txt";
            string str = ReadFile(filePath);
            // Lines are split on CRLF only, with blank lines dropped, and read by position:
            // LoginedIgnore, ExcludeUrl, ForbidUrlKeywords, ForbidPostKeywords.
            string[] arr = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // With fewer than four lines the request ends with an error message before any array
            // index is read.
            if (arr.Length < 4)
            {
                context.Response.Write("配置文件格式错误！");
                context.Response.End();
            }
            // Each value is the line with its key text removed, so "LoginedIgnore=true" yields
            // "true".
            loginedIgnore = arr[0].Replace("LoginedIgnore=", "");
            excludeUrl = arr[1].Replace("ExcludeUrl=", "");
            forbidPostKeywords = arr[3].Replace("ForbidPostKeywords=", "");
            forbidUrlKeywords = arr[2].Replace("ForbidUrlKeywords=", ""); //最后赋值：其它请求以它判断配置已读取
        }

        /// <summary>
        /// 读取文件
        /// </summary>
        private string ReadFile(string filePath)
        {
            // A colon is taken to mean a physical path such as one with a drive letter, which is
            // used as given.
            if (filePath.IndexOf(":") < 0)
            {
                filePath = MapPath(filePath);
            }
            // A missing file throws, so the exception leaves BeginRequest and the request fails.
            if (!System.IO.File.Exists(filePath))
            {
                throw new Exception("文件" + filePath + "不存在！");
            }
            string str;
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("UTF-8");
            System.IO.FileStream cFile = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            System.IO.StreamReader sr = new System.IO.StreamReader(cFile, encoding);
            str = sr.ReadToEnd();
            sr.Close();
            cFile.Close();
            return str;
        }

        public string MapPath(string path)
        {
            if (path.Contains(":"))//说明是物理路径或包含物理路径，直接返回
            {
                return path;
            }
            // "/Filter.txt" becomes AppDomainAppPath plus "\Filter.txt"; "~" is removed, so
            // "~/Filter.txt" maps to the same place.
            return (HttpRuntime.AppDomainAppPath + path.Replace("/", "\\").Replace("~", ""));
        }


        #endregion
    }
}
