using Miravik.Mix;
using Xunit;

namespace Miravik.Tests.Mix
{
    /// <summary>检查更新：更新程序的启动参数；网页错误提示的转义。</summary>
    public class WebPageHelperTests
    {
        [Fact]
        public void UpdaterStartsBesideTheAddInWithProductNameAndSilentFlag()
        {
            var mono = WebPageHelper.CreateUpdaterStartInfo("/opt/addin", "大眼夹Excel助手", true, true);
            Assert.Equal("mono", mono.FileName);
            Assert.Equal("\"" + System.IO.Path.Combine("/opt/addin", "Miravik.Update.exe") + "\" \"大眼夹Excel助手\" --silentWhenNoUpdate", mono.Arguments);
            Assert.Equal("/opt/addin", mono.WorkingDirectory);

            var windows = WebPageHelper.CreateUpdaterStartInfo("/opt/addin", "易造价", false, false);
            Assert.Equal(System.IO.Path.Combine("/opt/addin", "Miravik.Update.exe"), windows.FileName);
            Assert.Equal("\"易造价\"", windows.Arguments);
        }

        [Fact]
        public void WebErrorParseCanBeEmbeddedInAJavaScriptString()
        {
            Assert.Equal("操作失败（E1）：it\\'s \\\"x\\\"\\n\\u003c/script\\u003e", Library.WebErrorParse("E1", "it's \"x\"\n</script>"));
        }
    }
}
