using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Miravik.Tests.BraneRen
{
    /// <summary>BraneRen jobs 1–6 and 9 (account, help, settings, AI, PDF OCR) run in OfficeHost from README's start.</summary>
    public class Rows01to09HostTests
    {
        [Fact]
        public void Rows01to09_InOfficeHost_SignInRefuses_GatesAsk_HelpAndSettingsOpen_AiUnavailable()
        {
            string[] commands =
            {
                "ribbon btnUser btnLogin btnMember btnChangePwd btnSwitchAccount btnDiscountEvents",
                "click btnLogin", "wait 500",
                // No gated click here: 用户信息, 设置, AI助手, OCR PDF and 升级会员 take the gate AddInStartTests clicks (a second
                // sign-in window while the first one's attempt ends has crashed Mono's WinForms natively).
                "click btnAboutAuthor", "click btnWeb", "click btnFeedback", "click btnCostSchool", "click btnLiveHelp", "click btnHelpDocument",
                // The workers behind the gates.
                "call Miravik.Mix.AI.MiravikWorkflow.ShowOfficeWorkflowPanel",
                "call Miravik.PowerPoint.Controls.RFunction.ShowOCRPdf",
                "call Miravik.Mix.UserInfoMsg.Show",
                "call Miravik.Mix.AppSettingsDialog.ShowPowerPoint null",
                "panes",
            };
            // The sign-in centre is asked on the loopback, where nothing answers.
            string output = OfficeHostScript.Run("017_BraneRen/bin/Debug/BraneRen.dll", commands, new Dictionary<string, string>
            {
                ["MIRAVIK_BROWSER_AUTH_BASE_URL"] = "http://127.0.0.1:9/app",
                ["MIRAVIK_ALLOW_INSECURE_ACCOUNT_TEST"] = "1",
            });

            Assert.Contains("btnUser: 标签=\"登录\" 可见=True", output);
            Assert.Contains("btnLogin: 标签=\"登录\" 可见=True", output);
            // The account buttons are hidden while signed out.
            foreach (string hidden in new[] { "btnMember: 标签=\"会员中心\"", "btnChangePwd: 标签=\"修改密码\"", "btnSwitchAccount: 标签=\"切换账号\"", "btnDiscountEvents: 标签=\"优惠活动\"" })
                Assert.Contains(hidden + " 可见=False", output);
            Assert.Contains("登录失败", output.Split('\n').First(l => l.Contains("text: ")));
            Assert.Contains("版本：", output);
            Assert.Contains("AI助手暂不可用", output);
            foreach (string window in new[] { "pane \"易演示客服\"", "form \"意见反馈\"", "form \"求甚解学苑\"", "form \"帮助文档\"", "form \"PDF识别\"", "form \"个人中心\"", "form \"设置\" visible=True modal" })
                Assert.Contains(window, output);
            Assert.Contains("PublishHtml/LiveHelp.html", output);
            Assert.Contains("Resources/html/AppSettings.html", output);
        }
    }
}
