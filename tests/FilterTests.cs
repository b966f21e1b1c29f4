/*
 * Tests run a hosted copy of the site over HTTP and check each request's outcome: rejected with an
 * exact message body, or passed through to a 404. ShippedSettings shares one Site fixture across
 * all its facts through IClassFixture, so those facts hit one server with the shipped Filter.txt.
 * OtherSettings builds a Site per test with its own Filter.txt and disposes it afterwards.
 */
using System.Net;
using Xunit;

namespace FilterModule.Tests;

// The site as shipped: LoginedIgnore=true, ExcludeUrl=/admin/, keywords select,union,insert,delete,drop,exec,script.
public class ShippedSettings(Site site) : IClassFixture<Site>
{
    [Fact]
    public async Task Bad_common_parameters_are_rejected_on_every_path()
    {
        // The common-parameter check covers GET query strings and POST forms alike.
        await site.Answers("对不起，无效的参数值id！1a", "/?id=1a");
        await site.Answers("对不起，无效的参数值xuhao！1,2", "/?xuhao=1,2");
        await site.Answers("对不起，无效的参数值order！a;b", "/?order=a;b");
        await site.Answers("对不起，无效的参数值Add_ParentId！-1", "/page.aspx", "Add_ParentId=-1");
        // This check applies even under the excluded /admin/ prefix.
        await site.Answers("对不起，无效的参数值id！x", "/admin/list?id=x");
        // Comma-separated numbers in id and a column name with a space in order are both accepted.
        await site.Passes("/?id=1,2&xuhao=3&order=add_time%20desc&Add_ParentId=4");
    }

    [Fact]
    public async Task Get_with_a_forbidden_url_keyword_is_blocked()
    {
        // Matching ignores case. The reported word is select, not union, even though UNION comes
        // first in the URL, because keywords are tried in list order.
        await site.Answers("对不起，您的Url请求中带了非法字符！select", "/?q=1%20UNION%20SELECT%20password");
        await site.Passes("/?q=hello");
    }

    [Fact]
    public async Task Post_with_a_forbidden_form_keyword_is_blocked()
    {
        await site.Answers("对不起，您提交的内容中带了非法字符！drop", "/save.aspx", "title=hi&body=DROP%20table");
        await site.Passes("/save.aspx", "title=hi&body=hello");
        // A POST's query string still goes through the URL check, and a clean form does not save
        // it.
        await site.Answers("对不起，您的Url请求中带了非法字符！select", "/save.aspx?q=select", "title=hi");
    }

    [Fact]
    public async Task Excluded_url_skips_the_keyword_checks()
    {
        await site.Passes("/admin/list?q=select");
        await site.Passes("/admin/save.aspx", "body=drop");
    }

    [Fact]
    public async Task Logged_in_user_skips_the_keyword_checks()
    {
        // Either a Member or a Master cookie counts as logged in.
        await site.Passes("/?q=select", cookie: "Member=7");
        await site.Passes("/save.aspx", "body=drop", cookie: "Master=admin");
    }
}

public class OtherSettings
{
    [Fact]
    public async Task Settings_come_from_the_sites_Filter_txt()
    {
        // Filter.txt is key=value lines separated by CRLF.
        using var site = Site.With("LoginedIgnore=false\r\nExcludeUrl=/open/\r\nForbidUrlKeywords=foo\r\nForbidPostKeywords=bar\r\n");
        await site.Answers("对不起，您的Url请求中带了非法字符！foo", "/?q=foo");
        await site.Answers("对不起，您提交的内容中带了非法字符！bar", "/save.aspx", "q=bar");
        // The configured keywords replace the shipped ones, so select now passes.
        await site.Passes("/?q=select");
        await site.Passes("/open/?q=foo");
        // LoginedIgnore is not true: a login cookie changes nothing.
        await site.Answers("对不起，您的Url请求中带了非法字符！foo", "/?q=foo", cookie: "Member=7");
    }

    [Fact]
    public async Task Missing_or_short_Filter_txt_is_reported()
    {
        using (var site = Site.With(null))
        {
            var (status, body) = await site.Send("/");
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            // The message includes the file's path, so the regex allows any text before
            // Filter.txt.
            Assert.Matches("文件[^<]*Filter.txt不存在！", body);
        }
        // Two settings lines are not enough: this Filter.txt is reported as malformed.
        using (var site = Site.With("LoginedIgnore=true\r\nExcludeUrl=/admin/\r\n"))
            await site.Answers("配置文件格式错误！", "/");
    }
}
