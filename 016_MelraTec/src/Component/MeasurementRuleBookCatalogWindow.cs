/*
 * Builds an embedded web view over a deployed HTML catalog page and answers the actions that page
 * posts: loading and saving the panel's collapse settings, listing rule books from one shared
 * repository, opening a chosen book through the caller's delegate, and opening help or feedback.
 * Each handled action returns a JObject reply, and when the request carries no id the same reply
 * is also pushed back as an "<action>Response" message. Failures inside a handler become a
 * success=false reply with a message and a dialog. Failures while creating the control yield null.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
	/// <summary>
	/// Shows the rule-book catalog as an embedded web view control.
	/// Opening a book is delegated to the caller.
	/// </summary>
	public static class MeasurementRuleBookCatalogWindow
	{
		private const string HtmlName = "MeasurementRuleBookCatalog.html";

		/// <summary>
		/// Creates the embedded catalog control, or returns null when it cannot be created.
		/// </summary>
		public static WebViewUserControl Show(
			Action<string> openBook,
			Func<string> loadConfig,
			Action<string> saveConfig)
		{
			try
			{
				// Checked inside the try, so a missing delegate is logged and shown like any other
				// setup failure, and the method returns null instead of throwing.
				if (openBook == null) throw new ArgumentNullException(nameof(openBook));
				string html = Path.Combine(
					MiravikInfo.CurrentPath, "CostHtml", HtmlName);
				if (!File.Exists(html))
					throw new FileNotFoundException(
						"计量规则目录网页未部署到：" + html, html);

				// A single repository is captured by the handler and shared by every later action
				// for the life of the control.
				MeasurementRuleBookRepository repository = new MeasurementRuleBookRepository();
				WebViewUserControl control = new WebViewUserControl(
					MiravikInfo.GetLocalUrl("CostHtml\\MeasurementRuleBookCatalog.html"));
				control.RegisterHandler(async (action, payload, id) =>
				{
					try
					{
						switch (action)
						{
							case "LoadCatalogConfig":
								var configResponse = new JObject
								{
									["success"] = true,
									["data"] = LoadConfig(loadConfig)
								};
								// A request without an id gets its reply as a pushed message as
								// well as the return value. Every branch and the catch block
								// repeat this pattern.
								if (string.IsNullOrEmpty(id))
									control.SendSafeMessage(
										action + "Response", configResponse);
								return configResponse;
							case "SaveCatalogConfig":
								if (saveConfig == null)
									throw new InvalidOperationException(
										"规范目录设置存储尚未接入。");
								// A payload without a "config" object is saved as the defaults,
								// and keys other than the two flags are dropped before storing.
								saveConfig(FilterConfig(
									payload?["config"] as JObject).ToString(
										Formatting.None));
								var saveResponse = new JObject { ["success"] = true };
								if (string.IsNullOrEmpty(id))
									control.SendSafeMessage(
										action + "Response", saveResponse);
								return saveResponse;
							case "ListRuleBooks":
								// The catalog is refreshed first, so the listing and
								// DownloadStatus reflect that refresh. The listing itself runs on
								// a worker thread.
								await repository.RefreshCatalogAsync();
								var catalog = await Task.Run(() =>
									repository.ListBooks(true));
								var listResponse = new JObject
								{
									["success"] = true,
									["data"] = new JObject
									{
										["books"] = catalog,
										["statusMessage"] = repository.DownloadStatus
									}
								};
								if (string.IsNullOrEmpty(id))
									control.SendSafeMessage(
										action + "Response", listResponse);
								return listResponse;
							case "OpenRuleBook":
								string bookId = payload?.Value<string>("bookId");
								// The id must match a book currently listed by the repository, so
								// a stale selection throws an ArgumentException, which the catch
								// turns into a warning.
								if (string.IsNullOrWhiteSpace(bookId)
									|| !repository.ListBooks(false).OfType<JObject>()
										.Any(book => book.Value<string>("bookId")
											== bookId))
									throw new ArgumentException(
										"所选规范版本已不存在，请刷新目录。");
								var response = new JObject { ["success"] = true };
								if (string.IsNullOrEmpty(id))
									control.SendSafeMessage(
										action + "Response", response);
								// The open is queued to the control's thread after the success
								// reply is built. If it then fails, a second OpenRuleBookResponse
								// with success=false is sent.
								control.BeginInvoke(new Action(() =>
								{
									try { openBook(bookId); }
									catch (Exception openException)
									{
										LogHelper.Error(
											"从规范目录打开书籍失败", openException);
										InfoBox.ShowError(
											"打开规范失败：" + openException.Message);
										control.SendSafeMessage(
											"OpenRuleBookResponse",
											new { success = false });
									}
								}));
								return response;
							case "BookHelp":
								var helpResponse = JObject.FromObject(
									CostCalculationHelpActions.OpenHelp(
										"btnMeasurementRuleBook", "计量规则规范", null));
								if (string.IsNullOrEmpty(id))
									control.SendSafeMessage(
										action + "Response", helpResponse);
								return helpResponse;
							case "BookFeedback":
								var feedbackResponse = JObject.FromObject(
									CostCalculationHelpActions.OpenFeedback(
										"btnMeasurementRuleBook", "计量规则规范"));
								if (string.IsNullOrEmpty(id))
									control.SendSafeMessage(
										action + "Response", feedbackResponse);
								return feedbackResponse;
						}
						// Unrecognized actions get a null reply and no pushed message.
						return null;
					}
					catch (Exception ex)
					{
						LogHelper.Error("计量规则目录操作失败：" + action, ex);
						// ArgumentException messages are shown unprefixed as warnings. Any other
						// exception is prefixed and shown as an error.
						string message = ex is ArgumentException
							? ex.Message : "计量规则目录操作失败：" + ex.Message;
						if (ex is ArgumentException)
							InfoBox.ShowWarning(message);
						else
							InfoBox.ShowError(message);
						var response = new JObject
						{
							["success"] = false,
							["message"] = message
						};
						if (string.IsNullOrEmpty(id))
							control.SendSafeMessage(action + "Response", response);
						return response;
					}
				});
				return control;
			}
			catch (Exception ex)
			{
				LogHelper.Error("创建计量规则目录任务窗格失败", ex);
				InfoBox.ShowError("计量规则目录无法打开：" + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Reads the stored catalog settings, keeping only the supported Boolean
		/// settings and falling back to the defaults when they are missing or corrupt.
		/// </summary>
		private static JObject LoadConfig(Func<string> loadConfig)
		{
			try
			{
				string raw = loadConfig?.Invoke();
				return FilterConfig(string.IsNullOrWhiteSpace(raw)
					? null : JObject.Parse(raw));
			}
			catch (Exception ex)
			{
				// Any read or parse failure falls back to the defaults rather than failing the
				// load.
				LogHelper.Warning("计量规则目录设置损坏，已恢复默认状态：" + ex.Message);
				return FilterConfig(null);
			}
		}

		/// <summary>
		/// Only two flags survive, with defaults applied per key. For example,
		/// {"booksCollapsed":true,"x":1} becomes booksCollapsed=true and helpCollapsed=true, and a
		/// null source gives false and true.
		/// </summary>
		private static JObject FilterConfig(JObject source) => new JObject
		{
			["booksCollapsed"] = source?.Value<bool?>("booksCollapsed") ?? false,
			["helpCollapsed"] = source?.Value<bool?>("helpCollapsed") ?? true
		};
	}
}
