// Stand-in for the CMS's login checks, which are not part of this project.
// Each only checks that its login cookie has a value; without one it ends the
// request with a not-logged-in answer. It grants nothing more.
using System.Web;

namespace PageAdmin
{
    public class Member_Valicate
    {
        public void Member_Check(bool mustLogin, int level)
        {
            LoginCheck.Require("Member");
        }
    }

    public class Master_Valicate
    {
        public void Master_Check()
        {
            LoginCheck.Require("Master");
        }
    }

    internal static class LoginCheck
    {
        internal static void Require(string cookieName)
        {
            HttpContext context = HttpContext.Current;
            HttpCookie cookie = context.Request.Cookies[cookieName];
            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
            {
                context.Response.AppendHeader("Content-type", "text/html;charset=UTF-8");
                context.Response.Write("Not logged in.");
                context.Response.End();
            }
        }
    }
}
