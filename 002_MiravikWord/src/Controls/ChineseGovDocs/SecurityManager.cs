/*
 * Opens Word's own protection and password dialogs for the active document, removes editing
 * protection through a password prompt, and sets or clears the open and modify passwords. Every
 * entry point runs its work through WordStaHandler.Instance.InvokeOnSTAAsync and first checks that
 * an application and an active document exist. The password methods also require a non-empty
 * document Path, and EncryptDocumentSetPassword plus the two clear methods refuse read-only
 * documents. Setting an open password saves the document at once, while clearing a password only
 * marks the document unsaved and leaves saving to the user.
 */
using System;
using System.Drawing.Text;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Mix.Controls;
using Miravik.Word.Controls;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Controls.ChineseGovDocs
{
	/// <summary>
	/// 文档安全管理器
	/// 负责文档保护、密码设置等安全相关功能
	/// </summary>
	public class SecurityManager
	{
		/// <summary>
		/// 限制编辑
		/// </summary>
		public static void RestrictEditing()
		{
			// Starts RestrictEditingCore through the handler and returns without awaiting the
			// returned task.
			Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(RestrictEditingCore);
		}

		private static void RestrictEditingCore()
		{
			Microsoft.Office.Interop.Word.Application app = Miravik.Common.WordStaHandler.Instance.GetApplication();
			if (app == null || app.ActiveDocument == null)
			{
				Miravik.Mix.Controls.InfoBox.ShowWarning("Word 应用程序或文档未初始化");
				return;
			}

			try
			{
				Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;
				object missing = System.Type.Missing;
				// The protection task pane is shown whatever the current state. An unprotected
				// document then gets Word's Protect Document dialog, while a protected one is
				// offered removal after a Yes/No question.
				app.TaskPanes[Microsoft.Office.Interop.Word.WdTaskPanes.wdTaskPaneDocumentProtection].Visible = true;
				if (doc.ProtectionType == Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
				{
					// Type.Missing leaves the dialog's optional timeout unset, so it stays open
					// until the user closes it.
					app.Dialogs[Microsoft.Office.Interop.Word.WdWordDialog.wdDialogToolsProtectDocument].Show(ref missing);
				}
				else if (MessageBox.Show("当前文档已启用保护，需要解除保护吗？", "保护文档", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
                    // Allows up to three password attempts; answering No leaves protection
                    // unchanged.
                    TryUnprotectWithRetry(doc, 3);
					
				}
			}
			catch (Exception ex)
			{
				app.StatusBar = ex.Message;
				Miravik.Mix.Controls.InfoBox.ShowError("打开限制编辑功能时出错：" + ex.Message);
                Miravik.Common.LogHelper.WriteLog("打开限制编辑功能异常：" + ex.Message + "\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// 尝试解除保护（自定义密码框 + 带重试）。
		/// </summary>
		private static void TryUnprotectWithRetry(Microsoft.Office.Interop.Word.Document doc, int maxRetry)
		{
			// With maxRetry 3, two wrong passwords followed by the right one show the retry
			// warning twice and then the success message; three wrong ones log a warning and end
			// with the final error box.
			for (int attempt = 1; attempt <= maxRetry; attempt++)
			{
				string password = PromptForPassword(attempt, maxRetry);
				// A cancelled or empty prompt ends the loop at once, with no further messages and
				// no attempt counted.
				if (string.IsNullOrEmpty(password)) { return; }
				try
				{
					object pwd = password;
					doc.Unprotect(ref pwd);
					// Success is judged by the resulting ProtectionType, not by Unprotect
					// returning; a document that is still protected is thrown into the catch and
					// counted as a failed attempt.
					if (doc.ProtectionType == Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
					{
						MessageBox.Show("文档保护已解除。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
						return;
					}
					throw new InvalidOperationException("解除保护后文档仍处于保护状态。");
				}
				catch (Exception ex)
				{
					if (attempt == maxRetry)
					{
						Miravik.Common.LogHelper.Warn(string.Format("解除文档保护失败（第 {0} 次）：{1}", attempt, ex.Message));
						MessageBox.Show("无法解除文档保护。请确认密码正确，或在 Word/WPS 中检查文档限制设置。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					else
					{
						MessageBox.Show("密码错误或文档仍受限制，请重试！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
			}
		}

		/// <summary>
		/// 解除保护时通过自定义密码框输入密码，取消时返回 null。
		/// </summary>
		private static string PromptForPassword(int attempt, int maxAttempt)
		{
			// The form receives the attempt number and the maximum; any dialog result other than
			// OK returns null, which the caller treats as a cancel.
			using (var form = new PasswordInputForm(attempt, maxAttempt))
			{
				if (form.ShowDialog() == DialogResult.OK) { return form.Password; }
			}
			return null;
		}

		/// <summary>
		/// 设置文档密码
		/// </summary>
		public static async System.Threading.Tasks.Task SetDocumentPassword()
		{
			await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
			{
				Microsoft.Office.Interop.Word.Application app = Miravik.Common.WordStaHandler.Instance.GetApplication();

				if (app == null || app.ActiveDocument == null)
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("Word 应用程序或文档未初始化");
					Miravik.Common.LogHelper.WriteLog("设置文档密码失败：Word应用程序或文档未初始化");
					return;
				}

				// An empty Path means the document has never been saved to a file, so it is
				// refused before any dialog opens.
				try
				{
					// 检查是否已保存
					if (string.IsNullOrEmpty(app.ActiveDocument.Path))
					{
						Miravik.Mix.Controls.InfoBox.ShowWarning("请先保存文档后再设置密码");
						Miravik.Common.LogHelper.WriteLog("设置文档密码取消：文档未保存");
						return;
					}

					Miravik.Common.LogHelper.WriteLog("开始设置文档密码");
					// Type.Missing leaves the security dialog's timeout unset, so Show blocks
					// until the user closes it.
					object missing = System.Type.Missing;

					// 显示安全选项对话框
					int dialogResult = app.Dialogs[Microsoft.Office.Interop.Word.WdWordDialog.wdDialogToolsOptionsSecurity].Show(ref missing);

					// A return of 0 means the dialog was cancelled; any other value is reported as
					// confirmed. The outcome only goes to the log and the status bar, and nothing
					// is saved here.
					string statusMessage = dialogResult != 0
						? "文档密码设置已确认，请按 Word/WPS 提示保存文档"
						: "已取消文档密码设置";

					Miravik.Common.LogHelper.WriteLog(string.Format(
						"文档密码设置对话框已关闭，结果：{0}",
						dialogResult));
					app.StatusBar = statusMessage;
				}
				catch (Exception ex)
				{
					Miravik.Mix.Controls.InfoBox.ShowError("设置文档密码时出错：\n" + ex.Message);
					Miravik.Common.LogHelper.WriteLog("设置文档密码异常：" + ex.Message + "\n" + ex.StackTrace);
					app.StatusBar = ex.Message;
				}
			});
		}
		
		/// <summary>
		/// 加密文档功能
		/// </summary>
		public static async System.Threading.Tasks.Task EncryptDocumentSetPassword()
		{
			await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
			{
				Microsoft.Office.Interop.Word.Application app = Miravik.Common.WordStaHandler.Instance.GetApplication();

				if (app == null || app.ActiveDocument == null)
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("Word 应用程序或文档未初始化");
					Miravik.Common.LogHelper.WriteLog("设置加密密码失败：Word应用程序或文档未初始化");
					return;
				}

				try
			{
				// 获取当前文档
				Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;

				// 检查文档是否已保存
				if (string.IsNullOrEmpty(doc.Path))
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("请先保存文档后再设置密码");
					Miravik.Common.LogHelper.WriteLog("设置加密密码取消：文档未保存");
					return;
				}

				// 检查文档是否只读
				if (doc.ReadOnly)
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("当前文档为只读状态，无法设置密码。");
					return;
				}

				// 显示密码输入对话框
				using (PasswordSetForm passwordForm = new PasswordSetForm("设置打开密码", "请输入打开密码："))
				{
					// Cancelling the form leaves the document untouched and shows no message.
					if (passwordForm.ShowDialog() == DialogResult.OK)
					{
						string password = passwordForm.Password;

						// An empty password is rejected, since assigning an empty Password is how
						// ClearDocumentOpenPassword removes the open password.
						if (string.IsNullOrEmpty(password))
						{
							Miravik.Mix.Controls.InfoBox.ShowWarning("密码不能为空");
							return;
						}

						// 只设置打开密码
						doc.Password = password;

						// 保存文档
						doc.Save();

						// The password was assigned and the document saved just above, so this
						// message appears only after Save has succeeded.
						Miravik.Mix.Controls.InfoBox.ShowInfo("文档打开密码已设置");
						Miravik.Common.LogHelper.WriteLog("文档打开密码设置成功");
					}
				}
			}
			catch (Exception ex)
			{
				Miravik.Mix.Controls.InfoBox.ShowError("设置加密密码时出错：\n" + ex.Message);
				Miravik.Common.LogHelper.WriteLog("设置加密密码异常：" + ex.Message + "\n" + ex.StackTrace);
				}
			});
		}
		
		/// <summary>
		/// 清除文档打开密码
		/// </summary>
		public static async System.Threading.Tasks.Task ClearDocumentOpenPassword()
		{
			await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
			{
				Microsoft.Office.Interop.Word.Application app = Miravik.Common.WordStaHandler.Instance.GetApplication();

				if (app == null || app.ActiveDocument == null)
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("Word 应用程序或文档未初始化");
					Miravik.Common.LogHelper.WriteLog("清除打开密码失败：Word应用程序或文档未初始化");
					return;
				}

				try
				{
					// 获取当前文档
					Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;

					// 检查文档是否已保存
				if (string.IsNullOrEmpty(doc.Path))
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("请先保存文档后再清除密码");
					Miravik.Common.LogHelper.WriteLog("清除打开密码取消：文档未保存");
					return;
				}

				// 检查文档是否只读
				if (doc.ReadOnly)
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("当前文档为只读状态，无法清除密码。");
					return;
				}

				// An empty string removes the open password, and Saved = false marks the document
				// as changed; nothing is saved here, so the file keeps its password until the user
				// saves.
				doc.Password = string.Empty;
				doc.Saved = false;

				Miravik.Mix.Controls.InfoBox.ShowInfo("文档打开密码已清除，请保存文档使修改生效");
					Miravik.Common.LogHelper.WriteLog("文档打开密码已清除");
					app.StatusBar = "文档打开密码已清除，请保存文档";
				}
				catch (Exception ex)
				{
					Miravik.Mix.Controls.InfoBox.ShowError("清除打开密码时出错：\n" + ex.Message);
					Miravik.Common.LogHelper.WriteLog("清除打开密码异常：" + ex.Message + "\n" + ex.StackTrace);
				}
			});
		}
		
		/// <summary>
		/// 清除文档修改密码
		/// </summary>
		public static async System.Threading.Tasks.Task ClearDocumentModifyPassword()
		{
			await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
			{
				Microsoft.Office.Interop.Word.Application app = Miravik.Common.WordStaHandler.Instance.GetApplication();

				if (app == null || app.ActiveDocument == null)
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("Word 应用程序或文档未初始化");
					Miravik.Common.LogHelper.WriteLog("清除修改密码失败：Word应用程序或文档未初始化");
					return;
				}

				try
				{
					// 获取当前文档
					Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;

					// 检查文档是否已保存
				if (string.IsNullOrEmpty(doc.Path))
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("请先保存文档后再清除密码");
					Miravik.Common.LogHelper.WriteLog("清除修改密码取消：文档未保存");
					return;
				}

				// 检查文档是否只读
				if (doc.ReadOnly)
				{
					Miravik.Mix.Controls.InfoBox.ShowWarning("当前文档为只读状态，无法清除密码。");
					return;
				}

				// WritePassword guards modification rather than opening; it is cleared the same
				// way, marking the document unsaved without saving it.
				doc.WritePassword = string.Empty;
				doc.Saved = false;

				Miravik.Mix.Controls.InfoBox.ShowInfo("文档修改密码已清除，请保存文档使修改生效");
					Miravik.Common.LogHelper.WriteLog("文档修改密码已清除");
					app.StatusBar = "文档修改密码已清除，请保存文档";
				}
				catch (Exception ex)
				{
					Miravik.Mix.Controls.InfoBox.ShowError("清除修改密码时出错：\n" + ex.Message);
					Miravik.Common.LogHelper.WriteLog("清除修改密码异常：" + ex.Message + "\n" + ex.StackTrace);
				}
			});
		}
		
	}
}
