/*
 * Hosts a WebView2 browser inside a WinForms user control, loads a fixed help page and exchanges
 * JSON messages with it. The constructor builds the child control and then starts asynchronous
 * setup, which creates the user data folder and the browser environment, sets the page source and
 * only then subscribes to web messages. Incoming messages are parsed into MessageData and
 * dispatched on their action. An "UpdateForm" request is answered through SendMessageToWeb with an
 * ExcelPageContent payload.
 */
using Miravik.Common;
using Miravik.Model.Api;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Miravik.Controls.Other
{
	public class ucHelpLink : UserControl
	{
		private IContainer components = null;
		private WebView2 webView21;

		public static string ControlName = "";
        public ucHelpLink()
		{
            InitializeComponent();
            // InitializeWebView is async void, so the constructor returns before the browser is
            // ready, and any SendMessageToWeb call made before then is skipped because
            // CoreWebView2 is still null.
            InitializeWebView();
        }
        private async void InitializeWebView()
        {
			webView21.Dock = DockStyle.Fill;
            try
            {
                string localPagePath = "http://help.example:88/demo/HelpLinkHtml.html";
				string folder = Miravik.Common.MiravikInfo.WebViewUserDataFolder;
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
				try
				{
					CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, folder, null);
					try
					{
						await webView21.EnsureCoreWebView2Async(environment);
					}
					catch (Exception ecAttempt)
					{
						// If the custom environment cannot be attached, retry with the default
						// environment so the page can still load.
						LogHelper.Warn("ucHelpLink WebView2 指定环境失败，回退默认环境：" + ecAttempt.Message);
						await webView21.EnsureCoreWebView2Async(null, null);
					}
					webView21.Source = new Uri(localPagePath);
				}
				catch (Exception ex)
				{
					MessageBox.Show("加载失败，请重试或联系技术人员处理！");
					LogHelper.Info("随机数据 加载页面异常：" + ex.Message);
					// Returning here skips the subscription below, so a failed load leaves the
					// control with no message handler.
					return;
				}
				// CoreWebView2 is only non-null after EnsureCoreWebView2Async completes, so the
				// handler can only be attached at this point.
				webView21.CoreWebView2.WebMessageReceived += webView21_WebMessageReceived;
			}
            catch (Exception ex)
            {
                MessageBox.Show("WebView2初始化失败，请重试或联系技术人员处理！");
				LogHelper.Info("随机数据 初始化异常：" + ex.Message);
			}
			
		}
        public void SendMessageToWeb(string action, object payload)
        {
            if (webView21.CoreWebView2 != null)
            {
                // The JSON shape is {"action":..., "payload":...}; an ExcelPageContent payload
                // becomes a nested object with Title, Body and LinkText.
                var message = new { action = action, payload = payload };
                string json = JsonConvert.SerializeObject(message);
                webView21.CoreWebView2.PostWebMessageAsJson(json);
            }
        }
        private void webView21_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {

            try
            {
                // Because message is dynamic, msg, action and data are resolved at runtime, and
                // the switch compares action as a string.
                dynamic message = JsonConvert.DeserializeObject<MessageData>(args.WebMessageAsJson);
                LogHelper.WriteLog("msg.msg：" + message.msg);
				LogHelper.WriteLog("msg.action：" + message.action);
				switch (message.action)
                {
                    case "OpenHtml":
						break;
                    case "UpdateForm":
						ExcelPageContent content = new ExcelPageContent();
						content.Title = "字符提取帮助";
						content.Body = "1.选择需要提取的区域\n2.选择需要填充的区域\n3.选择要提取的格式并提取";
						content.LinkText = "点击查看详情";
						SendMessageToWeb("UpdateForm", content);
						break;
                    default:
                        LogHelper.WriteLog("未知操作请求: " + message.action + "," + message.data); 
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, is shown and logged here instead of
                // escaping the event handler.
                MessageBox.Show("消息处理出错: " + ex.Message); LogHelper.Error(ex.Message);
            }
        }

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			webView21 = new WebView2();
			((ISupportInitialize)webView21).BeginInit();
			SuspendLayout();
			webView21.AllowExternalDrop = true;
			webView21.CreationProperties = null;
			webView21.DefaultBackgroundColor = Color.White;
			webView21.Location = new Point(44, 56);
			webView21.Name = "webView21";
			webView21.Size = new Size(75, 23);
			webView21.TabIndex = 0;
			webView21.ZoomFactor = 1D;
			AutoScaleDimensions = new SizeF(6F, 12F);
			AutoScaleMode = AutoScaleMode.Font;
			Controls.Add(webView21);
			Name = "ucHelpLink";
			((ISupportInitialize)webView21).EndInit();
			ResumeLayout(false);
		}
    }
	/// <summary>
	/// This is the payload shape the page receives; each property is serialized under its own name.
	/// </summary>
	public class ExcelPageContent
	{
		public string Title { get; set; }
		public string Body { get; set; }
		public string LinkText { get; set; }

		public ExcelPageContent() { }
		public ExcelPageContent(string title, string body, string linkText)
		{
			Title = title;
			Body = body;
			LinkText = linkText;
		}
	}
}
