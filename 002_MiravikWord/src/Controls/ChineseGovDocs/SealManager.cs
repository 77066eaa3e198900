/*
 * Lets the user choose an official seal image, stores its path in the add-in's settings, and
 * places that image in the active Word document as a floating picture in front of text. SetSeal
 * picks the file through a dialog. SetSealPathNoUiAsync stores a given path and returns a JSON
 * result. Both write and save Settings.Default.SealPath. ConnectSeal and InsertSeal read that
 * setting, resolve a path starting with "Resources" against MiravikInfo.CurrentPath, and insert at
 * a collapsed cursor: ConnectSeal links the picture to the file, while InsertSeal embeds it. Both
 * wrap their edits in one custom undo record, pause screen updating, and release each COM object
 * they obtain, innermost first.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Controls;
using Miravik.Word.Properties;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Word.Controls.ChineseGovDocs

{
	public class SealManager
	{
        /// <summary>
        /// All dialog and settings work runs inside the delegate passed to
        /// WordStaDispatcher.Instance.InvokeAsync, which is awaited; errors inside the delegate are
        /// caught, logged and shown rather than rethrown.
        /// </summary>
        public static async System.Threading.Tasks.Task SetSeal()
		{
            await WordStaDispatcher.Instance.InvokeAsync(() => 
            {
                try
                {
                    using (var openFileDialog = new OpenFileDialog())
                    {
                        // 安全警告：不要上传伪造的公章或未经授权的印章图片
                        openFileDialog.Title = "选择公章图片";
                        // Two filter entries: image formats that can carry transparency first,
                        // then all files; FilterIndex is 1-based, so 1 opens the dialog with the
                        // image filter selected.
                        openFileDialog.Filter = "支持透明度的图片(*.PNG,*.gif,*.TIFF)|*.png;*.gif;*.tiff|所有文件(*.*)|*.*";
                        openFileDialog.FilterIndex = 1;
                        // Preselects the previously stored seal so the dialog opens in its folder
                        // with its name filled in; an empty setting or a missing file leaves the
                        // dialog at its default location.
                        string sealPath = Miravik.Word.Properties.Settings.Default.SealPath;
                        if (!string.IsNullOrWhiteSpace(sealPath))
                        {
                            // A stored path starting with "Resources" is treated as relative to
                            // MiravikInfo.CurrentPath, e.g. "Resources\seal.png" becomes that
                            // folder combined with "Resources\seal.png"; the match is
                            // case-sensitive, so "resources\..." is used unchanged.
                            if (sealPath.StartsWith("Resources"))
                            {
                                sealPath = Path.Combine(MiravikInfo.CurrentPath,sealPath);
                            }
                            if (File.Exists(sealPath))
                            {
                                openFileDialog.InitialDirectory = Path.GetDirectoryName(sealPath);
                                openFileDialog.FileName = Path.GetFileName(sealPath);
                            }
                        }
                        if (openFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            string selectedFile = openFileDialog.FileName;
                            // Existence is checked again after the dialog closes; a missing file
                            // aborts before the setting is touched.
                            if (!File.Exists(selectedFile))
                            {
                                InfoBox.ShowWarning("所选文件不存在，请重新选择。");
                                LogHelper.WriteLog("设置公章路径失败：文件不存在 - " + selectedFile);
                                return;
                            }

                            // 安全提示：公章文件合规使用
                            // 1. 仅使用用户明确选择的公章文件，不得自动扫描或上传公章图片
                            // 2. 公章路径仅保存在本地配置文件中，插件不会复制、保存或上传公章文件
                            // 3. 使用公章文件时，由用户承担相应的法律责任
                            Miravik.Word.Properties.Settings.Default.SealPath = selectedFile;
			                // Save persists the new path in the settings store; without it the
			                // change would only last for the running session.
			                Miravik.Word.Properties.Settings.Default.Save();
                            LogHelper.WriteLog("成功设置公章路径：" + selectedFile);
                            LogHelper.WriteLog("安全提示：插件不存储或上传公章文件，使用公章造成的法律责任由用户承担。");
                            InfoBox.ShowInfo("公章路径已设置：\n" + selectedFile + 
                                "\n\n【安全提示】插件仅记录本地路径，不保存、不复制、不上传公章文件。\n请确保您具有合法使用公章的授权并妥善保管公章文件。");
                        }
                        else
                        {
                            // Cancelling the dialog only writes a log entry; the stored path stays
                            // as it was.
                            LogHelper.WriteLog("用户取消设置公章路径");
                        }
                    }    
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog("设置公章路径失败：" + ex.Message);
                    InfoBox.ShowError("设置公章路径失败：" + ex.Message);
                }
            });
		}

		/// <summary>
		/// 静默设置公章路径（无用户交互）
		/// </summary>
		/// <param name="sealImagePath">用户已选择的公章图片路径</param>
		/// <returns>JSON 包装的操作结果</returns>
		public static Task<JToken> SetSealPathNoUiAsync(string sealImagePath)
		{
			// Returns the task from InvokeOnSTAAsync that wraps the core call, so the JSON object
			// built there becomes the task's result.
			return WordStaHandler.Instance.InvokeOnSTAAsync(() => 
			{
				return SetSealPathNoUiCore(sealImagePath);
			});
		}

		/// <summary>
		/// 公章路径设置核心方法（供 SetSealPathNoUiAsync 调用，运行在 STA 线程）
		/// </summary>
		private static JToken SetSealPathNoUiCore(string sealImagePath)
		{
			// Validation failures return an object with success false and a message instead of
			// throwing; callers read the outcome from the success and message fields.
			if (string.IsNullOrWhiteSpace(sealImagePath))
				return JToken.FromObject(new { success = false, message = "公章图片路径不能为空" });

			try
			{
				// The path is checked and stored exactly as given, without the "Resources" prefix
				// resolution that ConnectSeal and InsertSeal apply when they read it back.
				if (!File.Exists(sealImagePath))
					return JToken.FromObject(new { success = false, message = "公章文件不存在：" + sealImagePath });

				Settings.Default.SealPath = sealImagePath;
				Settings.Default.Save();
				LogHelper.WriteLog("成功设置公章路径（无交互）：" + sealImagePath);
				return JToken.FromObject(new { success = true, message = "公章路径已设置：" + sealImagePath });
			}
			catch (Exception ex)
			{
				// Exceptions from the file check or the settings save also become a failed result
				// rather than propagating.
				LogHelper.WriteLog("SetSealPathNoUiCore失败：" + ex.Message);
				return JToken.FromObject(new { success = false, message = "设置公章路径失败：" + ex.Message });
			}
		}

		/// <summary>
		/// Inserts the stored seal as a linked picture: the document keeps a link to the file and
		/// not the image itself, so moving the source file stops the picture from showing, as the
		/// success message warns.
		/// </summary>
		public static async System.Threading.Tasks.Task ConnectSeal()
		{
		    await WordStaHandler.Instance.InvokeOnSTAAsync(() => 
            {
                Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();

                // This is thrown before the try below, so it is not logged or shown here; it
                // leaves the delegate.
                if (app == null ||app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                // Any protection type other than none stops the insertion before the seal setting
                // is even read.
                if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
				{
					InfoBox.ShowWarning("文档受保护，无法插入公章。");
					return;
				}

                string sealPath = Miravik.Word.Properties.Settings.Default.SealPath;
				if (string.IsNullOrWhiteSpace(sealPath))
				{
					InfoBox.ShowWarning("未设置公章路径，请先在设置中配置公章文件路径。");
					LogHelper.WriteLog("连接插入公章失败：未设置公章路径");
					return;
				}
                // Same "Resources" prefix resolution as in SetSeal, so a path stored in that
                // relative form is found relative to MiravikInfo.CurrentPath.
                if (sealPath.StartsWith("Resources"))
                {
                    sealPath = Path.Combine(MiravikInfo.CurrentPath, sealPath);
                }
				if (!File.Exists(sealPath))
				{
					InfoBox.ShowWarning("公章文件不存在：" + sealPath + "\n请检查文件路径是否正确。");
					LogHelper.WriteLog("连接插入公章失败：文件不存在 - " + sealPath);
					return;
				}

				Microsoft.Office.Interop.Word.Selection selection = app.Selection;
				// Requires a collapsed cursor (Start equal to End), so the seal is placed at a
				// point and never replaces selected text.
				if (selection == null || selection.Start != selection.End)
				{
					InfoBox.ShowWarning("请先取消文本选区，再在需要的位置插入公章。");
					return;
				}

				// These flags drive the finally block; previousScreenUpdating starts as true, so
				// if reading the old value fails, updating is switched back on afterwards.
				bool undoRecordStarted = false;
				bool previousScreenUpdating = true;
				try
				{
					try { previousScreenUpdating = app.ScreenUpdating; } catch { }
					// Groups the insert, convert and reorder steps into a single named undo entry;
					// false means no record was opened, and EndCustomRecord is then skipped.
					undoRecordStarted = TryStartCustomRecord(app, "连接插入公章");
					// Screen updating is turned off only after its old value is saved; each access
					// is wrapped so a failure here cannot stop the insertion.
					try { app.ScreenUpdating = false; } catch { }

					// A duplicate range is used so that collapsing it does not move the user's own
					// selection.
					Microsoft.Office.Interop.Word.Range selectionRange = selection.Range.Duplicate;
                    try
					{
						// The emptiness check is repeated on the duplicate; throwing here lands in
						// the outer catch, which logs the message and shows it as an error.
						if (selectionRange.Start != selectionRange.End)
						{
							throw new InvalidOperationException("请先取消文本选区，再在需要的位置插入公章。");
						}

						selectionRange.Collapse(WdCollapseDirection.wdCollapseEnd);
						Microsoft.Office.Interop.Word.InlineShapes inlineShapes = selectionRange.InlineShapes;
                        try
						{
							// LinkToFile true with SaveWithDocument false keeps only a link to
							// sealPath in the document; InsertSeal uses the opposite pair.
							object linkToFile = true;
							object saveWithDocument = false;
							object anchor = selectionRange;
							Microsoft.Office.Interop.Word.InlineShape insertedSeal = inlineShapes.AddPicture(sealPath, ref linkToFile, ref saveWithDocument, ref anchor);
                            try
							{
								// ConvertToShape turns the inline picture into a floating shape;
								// ZOrder then puts it in front of text so it overlays the
								// paragraph instead of pushing text aside.
								Microsoft.Office.Interop.Word.Shape sealShape = insertedSeal.ConvertToShape();
                                try
								{
									sealShape.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoBringInFrontOfText);
								}
								finally
								{
									// Each COM object is released in its own finally, in reverse
									// order of creation, so a failure at any step still releases
									// everything obtained before it.
									ReleaseOwnedComObject(sealShape);
								}
							}
							finally
							{
								ReleaseOwnedComObject(insertedSeal);
							}
						}
						finally
						{
							ReleaseOwnedComObject(inlineShapes);
						}
					}
					finally
					{
						ReleaseOwnedComObject(selectionRange);
					}

					LogHelper.WriteLog("成功以连接方式插入公章（浮动）：" + sealPath);
					InfoBox.ShowInfo("已成功以连接方式插入公章图片（浮动在文字上方）。\n注意：该图片链接到源文件，移动源文件会导致图片无法显示。");
				}
				catch (Exception ex)
				{
					LogHelper.WriteLog("连接插入公章失败：" + ex.Message);
					InfoBox.ShowError("插入公章失败：" + ex.Message);
				}
				finally
				{
					// Runs on success and failure alike: restores the saved screen-updating state,
					// then closes the undo record only if it was opened.
					try { app.ScreenUpdating = previousScreenUpdating; } catch { }
					if (undoRecordStarted) { EndCustomRecord(app); }
				}

               
            });
		}

    /// <summary>
    /// Same checks and steps as ConnectSeal, except that the picture is embedded: it is stored in
    /// the document and no longer depends on the source file.
    /// </summary>
    public static async System.Threading.Tasks.Task InsertSeal()
    {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() => 
            {
                Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();

                // As in ConnectSeal, this throw sits outside the try, so it escapes the delegate
                // without a message box.
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
						{
							InfoBox.ShowWarning("文档受保护，无法插入公章。");
							return;
						}

						string sealPath = Miravik.Word.Properties.Settings.Default.SealPath;
						if (string.IsNullOrWhiteSpace(sealPath))
						{
							InfoBox.ShowWarning("未设置公章路径，请先在设置中配置公章文件路径。");
							LogHelper.WriteLog("嵌入公章失败：未设置公章路径");
							return;
						}
						if (sealPath.StartsWith("Resources"))
						{
                            sealPath = Path.Combine(MiravikInfo.CurrentPath, sealPath);
						}
						if (!File.Exists(sealPath))
						{
							InfoBox.ShowWarning("公章文件不存在：" + sealPath + "\n请检查文件路径是否正确。");
							LogHelper.WriteLog("嵌入公章失败：文件不存在 - " + sealPath);
							return;
						}

						Microsoft.Office.Interop.Word.Selection selection = app.Selection;
						if (selection == null || selection.Start != selection.End)
						{
							InfoBox.ShowWarning("请先取消文本选区，再在需要的位置插入公章。");
							return;
						}

						bool undoRecordStarted = false;
						bool previousScreenUpdating = true;
						try
						{
							try { previousScreenUpdating = app.ScreenUpdating; } catch { }
							undoRecordStarted = TryStartCustomRecord(app, "嵌入公章");
							try { app.ScreenUpdating = false; } catch { }

							Microsoft.Office.Interop.Word.Range selectionRange = selection.Range.Duplicate;
                            try
							{
								if (selectionRange.Start != selectionRange.End)
								{
									throw new InvalidOperationException("请先取消文本选区，再在需要的位置插入公章。");
								}
								selectionRange.Collapse(WdCollapseDirection.wdCollapseEnd);
								Microsoft.Office.Interop.Word.InlineShapes inlineShapes = selectionRange.InlineShapes;
                                try
								{
									// LinkToFile false with SaveWithDocument true copies the image
									// data into the document instead of linking to the file.
									object linkToFile = false;
									object saveWithDocument = true;
									object anchor = selectionRange;
									Microsoft.Office.Interop.Word.InlineShape insertedSeal = inlineShapes.AddPicture(sealPath, ref linkToFile, ref saveWithDocument, ref anchor);
                                    try
									{
										Microsoft.Office.Interop.Word.Shape sealShape = insertedSeal.ConvertToShape();
                                        try
										{
											sealShape.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoBringInFrontOfText);
										}
										finally
										{
											ReleaseOwnedComObject(sealShape);
										}
									}
									finally
									{
										ReleaseOwnedComObject(insertedSeal);
									}
								}
								finally
								{
									ReleaseOwnedComObject(inlineShapes);
								}
							}
							finally
							{
								ReleaseOwnedComObject(selectionRange);
							}

							LogHelper.WriteLog("成功嵌入公章（浮动）：" + sealPath);
							InfoBox.ShowInfo("已成功嵌入公章图片（浮动在文字上方）。\n该图片已保存到文档中，不依赖源文件。");
						}
						catch (Exception ex)
						{
							LogHelper.WriteLog("嵌入公章失败：" + ex.Message);
							InfoBox.ShowError("插入公章失败：" + ex.Message);
						}
						finally
						{
							try { app.ScreenUpdating = previousScreenUpdating; } catch { }
							if (undoRecordStarted) { EndCustomRecord(app); }
						}

               
            });
    }

		/// <summary>
		/// 宏录制/屏幕刷新的 COM 代码只在 Word 实例 STA 线程中执行。
		/// </summary>
		private static bool TryStartCustomRecord(Microsoft.Office.Interop.Word.Application app, string recordName)
		{
			// Reports whether the record was started so the caller ends it only in that case; any
			// exception from StartCustomRecord yields false instead of aborting the insertion.
			try
			{
				app.UndoRecord.StartCustomRecord(recordName);
				return true;
			}
			catch
			{
				return false;
			}
		}

		private static void EndCustomRecord(Microsoft.Office.Interop.Word.Application app)
		{
			try
			{
				// Failures while ending the record are swallowed, because this runs inside a
				// finally block and must not replace the insertion's own outcome.
				app.UndoRecord.EndCustomRecord();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Word COM 宿主对象必须显式释放。
		/// 异常对象可能已经断连，释放失败不改变业务结果，也不能继续向上层冒泡。
		/// </summary>
		private static void ReleaseOwnedComObject(object comObject)
		{
			// Null is ignored; Marshal.ReleaseComObject decrements the runtime callable wrapper's
			// reference count, and any exception it throws is discarded.
			if (comObject == null) { return; }
			try
			{
				System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
			}
			catch
			{
			}
		}



	}
}
