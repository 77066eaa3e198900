/*
 * Hosts a web page task pane whose script asks for picture blends on the selected PowerPoint
 * shapes, and carries each one out by exporting shapes to PNG, editing pixels with GDI+, and
 * inserting the result back onto the slide. ShowPictureMix routes each action name to
 * ProcessMatrixEffect, ProcessChannelEffect or ProcessLightEffect. Each of these runs its work
 * through PptStaHandler and returns an anonymous success/message object, which the handler turns
 * into JSON. Most operations use the first shape in the selection as the base and, for each
 * further shape, find the overlap in slide points and map it to pixel offsets with
 * CalculateImageOverlap. They then blend pixel by pixel, add the new picture in the shape's place
 * and delete the shape. Every operation writes fixed-name temporary PNGs into the presentation's
 * folder, so the presentation must have been saved, and the files are deleted again after use.
 */
using Miravik.Common;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Forms;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Component
{
	/// <summary>
	/// Holds only static methods and no fields, so each call reads the current application, window
	/// and selection afresh through PptHandler.Instance.
	/// </summary>
	public class PictureMerge
	{
		/// <summary>
		/// 显示图片混合任务窗格
		/// </summary>
		/// <returns>图片混合控件</returns>
		public static UserControl ShowPictureMix()
		{
			// The page is loaded from the PPTHtml folder under MiravikInfo.CurrentPath. The
			// returned control carries the registered handler, and that handler is the only way
			// the page reaches the blending methods below.
			var control = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "PictureMix.html"));
			// The handler receives an action name, a JObject payload and an id; the id is not used
			// here. Whatever it returns goes back to the page as a JToken, and null is returned
			// for ShowHelp, which has no result to report.
			control.RegisterHandler(async (action, payload, id) =>
			{
				try
				{
					// Action names are matched exactly and case-sensitively, so the page must
					// spell them as below. Any other name gives success false with an
					// unknown-operation message rather than an exception.
					switch (action)
					{
						case "processMatrixEffect":
							// Each Process method yields an anonymous object with success and
							// message fields, and JToken.FromObject serializes it into the JSON
							// the page reads.
							return JToken.FromObject(await ProcessMatrixEffect(payload));
							
						case "processChannelEffect":
							return JToken.FromObject(await ProcessChannelEffect(payload));
						case "processLightEffect":
							return JToken.FromObject(await ProcessLightEffect(payload));
							
						case "ShowHelp":
							try
							{
								// Each field is read with null-conditional access and falls back
								// to an empty string. A missing payload or a missing key therefore
								// still reaches HelpManager.ShowCtrlHelp instead of throwing.
								string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
								string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
								string helpContent = payload?["helpContent"]?.Value<string>() ?? "";
								HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
								return null;
							}
							catch (Exception ex)
							{
								// Help failures are logged and swallowed here, so the outer catch
								// never sees them and the page receives null rather than an error
								// object.
								LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
								return null;
							}
							
						default:
							return JToken.FromObject(new { success = false, message = "未知操作" });
					}
				}
				catch (Exception ex)
				{
					// Catches exceptions that escape the awaited Process calls and passes the
					// exception message back to the page as the failure message.
					LogHelper.Error($"图片混合处理失败: {ex.Message}", ex);
					return JToken.FromObject(new { success = false, message = ex.Message });
				}
			});
			return control;
		}

		#region 图片基础

		/// <summary>
		/// 处理矩阵混合
		/// </summary>
		/// <param name="data">请求数据</param>
		/// <returns>处理结果</returns>
		private static async Task<dynamic> ProcessMatrixEffect(JObject data)
		{
			// All interop work runs inside the delegate handed to
			// PptStaHandler.Instance.InvokeOnSTAAsync, and the delegate's return value becomes the
			// task result. Validation comes first and stops the call with a warning and no change
			// when the presentation is unsaved, when the selection is not a shape range or holds
			// fewer than two shapes, or when any shape is not a picture.
			return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
			{
				try
				{
					var app = PptHandler.Instance.pptApp;
					var sel = app.ActiveWindow.Selection;
					var slide = (PPT.Slide)app.ActiveWindow.View.Slide;
					// The presentation's folder is where the temporary PNGs are written. An
					// unsaved presentation has an empty Path, which is why the next check refuses
					// to continue.
					string apath = app.ActivePresentation.Path;
					if (string.IsNullOrEmpty(apath))
					{
						InfoBox.ShowWarning("请先保存演示文稿");
						return new { success = false, message = "请先保存演示文稿" };
					}
					if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes) || shapes.Count < 2)
					{
						InfoBox.ShowWarning("至少选择两张图片");
						return new { success = false, message = "至少选择两张图片" };
					}

					// Read as a string and matched later in ApplyMatrixEffect's switch. A missing
					// key gives null, which falls to that switch's default of copying the base
					// colour.
					string matrixEffect = data["matrixEffect"]?.ToString();

					int count = shapes.Count;

					// 检查所有选中的对象是否都是图片
					for (int k = 1; k <= count; k++)
					{
						var shape = shapes[k];
						// Placeholders pass this test by type alone, without a check that they
						// hold a picture. Any other shape passes only if Fill.Type reports a
						// picture fill, and a Fill that throws counts as not picture-filled.
						if (shape.Type != Microsoft.Office.Core.MsoShapeType.msoPicture &&
							shape.Type != Microsoft.Office.Core.MsoShapeType.msoLinkedPicture &&
							shape.Type != Microsoft.Office.Core.MsoShapeType.msoPlaceholder)
						{
							// 进一步检查填充类型是否为图片填充
							bool isPictureFill = false;
							try
							{
								if (shape.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillPicture)
								{
									isPictureFill = true;
								}
							}
							catch { }
							
							if (!isPictureFill)
							{
								// k is the 1-based position in the shape range and is what the
								// user is shown. The first failing shape stops the whole operation
								// before any file or shape is touched.
								InfoBox.ShowWarning($"选中的第 {k} 个对象不是图片，请只选择图片");
								return new { success = false, message = "请只选择图片对象" };
							}
						}
					}

					// 创建临时文件路径
					string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
					// Every operation in this class uses these same three names, so leftovers from
					// an earlier run are removed first. Deletion errors are ignored.
					string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
					string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

					// 先清理可能存在的旧文件
					try
					{
						if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
						if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
						if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
					}
					catch { }

					// 处理多张图片：依次与第一张混合
					Bitmap bmp0 = null; // 第一张图片
					// pic0 and bmp0 stay fixed for the whole loop: every later shape is blended
					// against this same base, and ApplyMatrixEffect only reads bmp0, never writes
					// it.
					PPT.Shape pic0 = null; // 第一张图片的Shape
					// Set once any shape is actually blended. Shapes skipped for lack of overlap
					// leave it false, and its value decides the final message.
					bool hasProcessed = false;

					try
					{
						for (int k = 1; k <= count; k++)
						{
							if (k == 1)
							{
								// 处理第一张图片
								pic0 = shapes[k];

								// 如果图片有旋转，先粘贴一份副本并按原中心定位
								var rot0 = pic0.Rotation;
								// The centre is recorded before pasting, and the copy is then
								// positioned by its own size around that centre. For example, a
								// centre x of 200 with a copy 240 wide gives Left 80. For the
								// first shape the original stays on the slide, and the copy
								// becomes the base for export and overlap.
								float c0x = 0f, c0y = 0f;
								if (rot0 != 0)
								{
									c0x = pic0.Left + pic0.Width / 2f;
									c0y = pic0.Top + pic0.Height / 2f;
									pic0.Copy();
									pic0 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
									pic0.Left = c0x - (pic0.Width / 2f);
									pic0.Top = c0y - (pic0.Height / 2f);
								}
								// The PNG's pixel size is set by the export, not by this code,
								// which is why the bitmap is resized right after it is loaded.
								pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);

								// 等待文件完全写入
								System.Threading.Thread.Sleep(100);

								// A missing file after the short wait counts as an export failure
								// and is thrown. The catch further down disposes bmp0 and rethrows
								// to the outer handler.
								if (!System.IO.File.Exists(pic0Path))
								{
									throw new Exception("图片导出失败，请确保选中的是有效的图片对象");
								}

								// 读取第一张图片（避免锁定文件）
								using (var tempBmp0 = new Bitmap(pic0Path))
								{
									// Bitmap(path) keeps the file open while that bitmap lives.
									// The pixels are therefore copied into a new Bitmap and the
									// file-backed one is disposed, which lets the File.Delete
									// below succeed.
									bmp0 = new Bitmap(tempBmp0); // 创建副本
								}
								// Resizing to the truncated point size makes one pixel roughly one
								// point; for example, a 200.6 × 150.2 pt shape becomes a 200 × 150
								// bitmap. This keeps the scale factors in CalculateImageOverlap
								// close to 1.
								bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

								try
								{
									System.IO.File.Delete(pic0Path);
								}
								catch { }
							}
							else
							{
								// 处理当前图片
								var pic1 = shapes[k];

								// 如果图片有旋转，先粘贴一份副本并按原中心定位
								var rot1 = pic1.Rotation;
								// Unlike the first shape, this centre is taken before the rotation
								// test. It is also used to place the final blended picture,
								// whether or not a copy was pasted.
								float c1x = pic1.Left + (pic1.Width / 2f);
								float c1y = pic1.Top + (pic1.Height / 2f);
								if (rot1 != 0)
								{
									pic1.Copy();
									pic1 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
									pic1.Left = c1x - (pic1.Width / 2f);
									pic1.Top = c1y - (pic1.Height / 2f);
									// The rotated original is removed once its copy exists, and
									// pic1 now refers to the copy. The later pic1.Delete() removes
									// the copy after the blended picture is inserted, so nothing
									// of the original shape remains.
									shapes[k].Delete();
								}
								pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);

								// 等待文件完全写入
								System.Threading.Thread.Sleep(100);

								if (!System.IO.File.Exists(pic1Path))
								{
									throw new Exception("图片导出失败，请确保选中的是有效的图片对象");
								}

								// 读取第二张图片
								Bitmap bmp1;
								using (var tempBmp1 = new Bitmap(pic1Path))
								{
									bmp1 = new Bitmap(tempBmp1); // 创建副本
								}
								// Sized to this shape's own points, not the base's, so bmp0 and
								// bmp1 can differ in pixel size. The overlap math scales each
								// offset by its own bitmap.
								bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic1.Width, (int)pic1.Height);

								try
								{
									System.IO.File.Delete(pic1Path);
								}
								catch { }

								// 计算重叠区域
								int[] xywh = CalculateImageOverlap(pic0, pic1, bmp0, bmp1);

								// CalculateImageOverlap signals no overlap with -1 in the width
								// slot. With exactly two shapes this is an error, and the call
								// returns after disposing both bitmaps. With three or more, the
								// shape is skipped and whatever pic1 now refers to stays on the
								// slide.
								if (xywh[0] == -1)
								{
									// 如果count < 3，说明只有两张图片且没有重合区域，需要报错
									if (count < 3)
									{
										InfoBox.ShowWarning("两张照片没有重合部分");
										bmp1.Dispose();
										if (bmp0 != null) bmp0.Dispose();
										return new { success = false, message = "两张照片没有重合部分" };
									}
									// 如果count >= 3，跳过这张没有重合的照片
									bmp1.Dispose();
									continue;
								}

								// The array is laid out as [w, h, x0, y0, x1, y1]: the overlap
								// size in bmp1 pixels, the overlap's top-left corner in bmp0, then
								// the same corner in bmp1. ApplyMatrixEffect then changes only
								// that rectangle of bmp1, so the picture saved next keeps its
								// unblended pixels outside the shared area.
								int w = xywh[0];
								int h = xywh[1];
								int x0 = xywh[2];
								int y0 = xywh[3];
								int x1 = xywh[4];
								int y1 = xywh[5];

								// 应用矩阵混合效果
								ApplyMatrixEffect(bmp0, bmp1, matrixEffect, w, h, x0, y0, x1, y1);

								// 保存混合结果
								bmp1.Save(outputPath);
								// AddPicture is given LinkToFile false and SaveWithDocument true,
								// so the picture is embedded and the PNG can be deleted straight
								// afterwards. It is placed by pic1's recorded centre and current
								// size; for an unrotated shape that equals the shape's old Left
								// and Top.
								System.Threading.Thread.Sleep(50);

								// 插入混合后的图片
								var newShape = slide.Shapes.AddPicture(outputPath,
									Microsoft.Office.Core.MsoTriState.msoFalse,
									Microsoft.Office.Core.MsoTriState.msoTrue,
									c1x - (pic1.Width / 2f), c1y - (pic1.Height / 2f),
									pic1.Width, pic1.Height);

								// 释放图片资源
								bmp1.Dispose();
								System.Threading.Thread.Sleep(50);

								// 删除临时文件
								try
								{
									if (System.IO.File.Exists(outputPath))
									{
										System.IO.File.Delete(outputPath);
									}
								}
								catch { }

								// 删除原有图片
								pic1.Delete();

								// 标记已有图片被处理
								hasProcessed = true;
							}
						}

						// Reached only when the loop finishes without an exception. The base
						// bitmap is disposed here on the normal path, and the catch below handles
						// the exception path.
						if (bmp0 != null) bmp0.Dispose();

						// With three or more shapes, none of which overlaps the base, every
						// iteration skips and this branch returns failure without showing a
						// message box.
						if (hasProcessed)
						{
							InfoBox.ShowInfo("图片混合完成");
							return new { success = true, message = "图片混合完成" };
						}
						else
						{
							return new { success = false, message = "没有图片被处理" };
						}
					}
					catch
					{
						// Disposes the base bitmap before rethrowing, so the outer catch can log
						// the error, show it and return failure.
						if (bmp0 != null) bmp0.Dispose();
						throw;
					}
				}
				catch (Exception ex)
				{
					// Every exception from validation, interop or pixel work ends up here. It is
					// logged, shown in an error box and returned as success false with the
					// exception message.
					LogHelper.Error("色彩调节处理失败: " + ex.Message, ex);
					InfoBox.ShowError("处理失败: " + ex.Message);
					return new { success = false, message = ex.Message };
				}
			});
		}

		/// <summary>
		/// 应用矩阵效果
		/// </summary>
		private static void ApplyMatrixEffect(Bitmap bmp0, Bitmap bmp1, string effect, int w, int h, int x, int y, int l, int t)
		{
			// Walks the w × h overlap column by column, reading bmp0 at (x + i, y + j) and bmp1 at
			// (l + i, t + j), and writes the blended colour back into bmp1 only. Callers must pass
			// offsets from CalculateImageOverlap so both reads stay inside their bitmaps, since
			// GetPixel throws for coordinates outside the image.
			for (int i = 0; i < w; i++)
			{
				for (int j = 0; j < h; j++)
				{
					Color color0 = bmp0.GetPixel(x + i, y + j);
					Color color1 = bmp1.GetPixel(l + i, t + j);
					// Pixels that are transparent in either image keep bmp1's original value, so
					// the transparent margins of the exported PNGs are never coloured.
					if (color1.A == 0 || color0.A == 0)
						continue;
					// The output alpha is the product of the two alphas scaled back to 0–255. For
					// example, 255 and 128 give 128, and 128 and 128 give 16384 / 255 = 64.
					int a = color1.A * color0.A / 255;
					int r, g, b;

					switch (effect)
					{
						// Takes the minimum per channel; for example, (200, 50, 90) with (100,
						// 120, 90) gives (100, 50, 90).
						case "darken":
							r = Math.Min(color0.R, color1.R);
							g = Math.Min(color0.G, color1.G);
							b = Math.Min(color0.B, color1.B);
							break;
						case "lighten":
							r = Math.Max(color0.R, color1.R);
							g = Math.Max(color0.G, color1.G);
							b = Math.Max(color0.B, color1.B);
							break;
						// Integer multiply: 200 × 100 / 255 = 78. White in either image leaves the
						// other unchanged, and black in either gives black.
						case "multiply":
							r = color0.R * color1.R / 255;
							g = color0.G * color1.G / 255;
							b = color0.B * color1.B / 255;
							break;
						// Inverse multiply: 200 and 100 give 255 − 55 × 155 / 255 = 255 − 33 =
						// 222. The result is never darker than either input.
						case "screen":
							r = 255 - (255 - color0.R) * (255 - color1.R) / 255;
							g = 255 - (255 - color0.G) * (255 - color1.G) / 255;
							b = 255 - (255 - color0.B) * (255 - color1.B) / 255;
							break;
						// bmp1's channel is the divisor here, so zero is special-cased to 0.
						// Otherwise 200 over 100 gives 255 − 55 × 255 / 100 = 255 − 140 = 115, and
						// large quotients are clamped at 0.
						case "color-burn":
							r = color1.R == 0 ? 0 : Math.Max(0, 255 - ((255 - color0.R) * 255 / color1.R));
							g = color1.G == 0 ? 0 : Math.Max(0, 255 - ((255 - color0.G) * 255 / color1.G));
							b = color1.B == 0 ? 0 : Math.Max(0, 255 - ((255 - color0.B) * 255 / color1.B));
							break;
						// The divisor is 255 minus bmp1's channel, so 255 is special-cased to 255.
						// Otherwise 100 over 155 gives 100 × 255 / 100 = 255, and anything higher
						// is clamped to 255.
						case "color-dodge":
							r = color1.R == 255 ? 255 : Math.Min(255, color0.R * 255 / (255 - color1.R));
							g = color1.G == 255 ? 255 : Math.Min(255, color0.G * 255 / (255 - color1.G));
							b = color1.B == 255 ? 255 : Math.Min(255, color0.B * 255 / (255 - color1.B));
							break;
						// Sum minus 255, clamped at 0; for example, 200 + 100 − 255 = 45. Any pair
						// that sums to 255 or less gives 0.
						case "linear-burn":
							r = Math.Max(0, color0.R + color1.R - 255);
							g = Math.Max(0, color0.G + color1.G - 255);
							b = Math.Max(0, color0.B + color1.B - 255);
							break;
						// Plain sum clamped at 255; for example, 200 + 100 gives 255 and 100 + 50
						// gives 150.
						case "linear-dodge":
							r = Math.Min(255, color0.R + color1.R);
							g = Math.Min(255, color0.G + color1.G);
							b = Math.Min(255, color0.B + color1.B);
							break;
						// An unknown or null effect name copies bmp0's colour into bmp1 with the
						// combined alpha.
						default:
							r = color0.R;
							g = color0.G;
							b = color0.B;
							break;
					}

					// Every branch above keeps each channel within 0–255, which Color.FromArgb
					// requires; a value outside that range would make it throw.
					bmp1.SetPixel(l + i, t + j, Color.FromArgb(a, r, g, b));
				}
			}
		}


		/// <summary>
		/// 计算图片重叠区域
		/// </summary>
		/// <param name="pic0">第一张图片</param>
		/// <param name="pic1">第二张图片</param>
		/// <param name="bmp0">图片对象</param>
		/// <param name="bmp1">图片对象</param>
		/// <returns>重叠区域坐标 [w, h, x0, y0, x1, y1]</returns>
		private static int[] CalculateImageOverlap(PPT.Shape pic0, PPT.Shape pic1, Bitmap bmp0, Bitmap bmp1)
		{
			// 计算图片1的边界
			float left0 = pic0.Left;
			// Works from each shape's unrotated Left, Top, Width and Height, so the two boxes are
			// axis-aligned. The overlap is their intersection: the larger of the two lefts and
			// tops, and the smaller of the two rights and bottoms.
			float top0 = pic0.Top;
			float right0 = pic0.Left + pic0.Width;
			float bottom0 = pic0.Top + pic0.Height;

			// 计算图片2的边界
			float left1 = pic1.Left;
			float top1 = pic1.Top;
			float right1 = pic1.Left + pic1.Width;
			float bottom1 = pic1.Top + pic1.Height;

			// 计算重叠区域
			float overlapLeft = Math.Max(left0, left1);
			float overlapTop = Math.Max(top0, top1);
			float overlapRight = Math.Min(right0, right1);
			float overlapBottom = Math.Min(bottom0, bottom1);

			// 检查是否有重叠
			if (overlapLeft >= overlapRight || overlapTop >= overlapBottom)
			{
				// Touching edges count as no overlap because the comparison includes equality.
				// Callers check only index 0, and the remaining zeros are filler.
				return new int[] { -1, 0, 0, 0, 0, 0 };
			}

			// 计算像素坐标（使用像素大小转换，避免因PPT导出尺寸不一致导致混合区域缺失）
			// 公式：坐标 = (相对位置 * 实际像素宽度) / 实际点数宽度
			int w = (int)((overlapRight - overlapLeft) * bmp1.Width / pic1.Width);
			// Width and height use bmp1's pixels per point, and each start offset uses its own
			// bitmap's ratio. Take pic0 at Left 100, Width 200 with a 200-pixel bmp0, and pic1 at
			// Left 250, Width 200 with a 200-pixel bmp1. The overlap spans 250–300, so w = 50, x0
			// = 150 × 200 / 200 = 150 and x1 = 0. The cast truncates, so a 49.9-point span gives
			// 49 pixels.
			int h = (int)((overlapBottom - overlapTop) * bmp1.Height / pic1.Height);
			int x0 = (int)((overlapLeft - left0) * bmp0.Width / pic0.Width);
			int y0 = (int)((overlapTop - top0) * bmp0.Height / pic0.Height);
			int x1 = (int)((overlapLeft - left1) * bmp1.Width / pic1.Width);
			int y1 = (int)((overlapTop - top1) * bmp1.Height / pic1.Height);

			// When the two bitmaps have different pixels per point, w and h are still measured in
			// bmp1 pixels and are used unchanged when walking bmp0.
			return new int[] { w, h, x0, y0, x1, y1 };
		}

		/// <summary>
		/// 处理通道混合
		/// </summary>
		/// <param name="data">请求数据</param>
		/// <returns>处理结果</returns>
		private static async Task<dynamic> ProcessChannelEffect(JObject data)
		{
			// Only dispatches. It checks that the presentation is saved and that something is
			// selected, then picks a handler from channelEffect and, for split and replace, from a
			// second key. Each handler receives the same selection, slide and folder and reads the
			// shape range itself. Unknown combinations show an error and return failure without
			// touching the slide.
			return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
			{
				try
				{
					var app = PptHandler.Instance.pptApp;
					var sel = app.ActiveWindow.Selection;
					var slide = (PPT.Slide)app.ActiveWindow.View.Slide;
					string apath = app.ActivePresentation.Path;
					if (string.IsNullOrEmpty(apath))
					{
						InfoBox.ShowWarning("请先保存演示文稿");
						return new { success = false, message = "请先保存演示文稿" };
					}
					// Only an empty selection is rejected here; any other selection type is left
					// for each handler's TryGetShapeRange check.
					if (sel.Type == PPT.PpSelectionType.ppSelectionNone)
					{
						InfoBox.ShowWarning("请先选中一张图片");
						return new { success = false, message = "请先选中一张图片" };
					}

					// Values are matched exactly. A missing key gives null and reaches the
					// not-implemented message at the end.
					string channelEffect = data["channelEffect"]?.ToString();

					// 处理图片反相
					if (channelEffect == "invert")
					{
						return ProcessImageInvert(sel, slide, apath);
					}
					// 处理三通道分离
					else if (channelEffect == "split")
					{
						// splitOption sets the direction: separate turns one picture into three
						// single-channel grey pictures, and merge combines three pictures into
						// one.
						string splitOption = data["splitOption"]?.ToString();
						if (splitOption == "separate")
						{
							return ProcessChannelSeparate(sel, slide, apath);
						}
						else if (splitOption == "merge")
						{
							return ProcessChannelMerge(sel, slide, apath);
						}
						// Reached when channelEffect is split but splitOption is neither separate
						// nor merge, including when it is missing.
						InfoBox.ShowError("该通道效果暂未实现，未修改图片");
						return new { success = false, message = "该通道效果暂未实现，未修改图片" };
					}
					// 处理通道置换
					else if (channelEffect == "replace")
					{
						// Hue, saturation and brightness each replace one HSL component, while
						// red, green and blue each replace one RGB channel. In every case the
						// first selected shape supplies the component, and each further shape
						// receives it within its overlap.
						string replaceEffect = data["replaceEffect"]?.ToString();
						if (replaceEffect == "hue")
						{
							return ProcessHueReplace(sel, slide, apath);
						}
						else if (replaceEffect == "saturation")
						{
							return ProcessSaturationReplace(sel, slide, apath);
						}
						else if (replaceEffect == "brightness")
						{
							return ProcessBrightnessReplace(sel, slide, apath);
						}
						else if (replaceEffect == "red")
						{
							return ProcessRedChannelReplace(sel, slide, apath);
						}
						else if (replaceEffect == "green")
						{
							return ProcessGreenChannelReplace(sel, slide, apath);
						}
						else if (replaceEffect == "blue")
						{
							return ProcessBlueChannelReplace(sel, slide, apath);
						}
						InfoBox.ShowError("该通道效果暂未实现，未修改图片");
						return new { success = false, message = "该通道效果暂未实现，未修改图片" };
					}

					// Reached when channelEffect matches none of invert, split or replace,
					// including when it is null.
					InfoBox.ShowError("该通道效果暂未实现，未修改图片");
					return new { success = false, message = "该通道效果暂未实现，未修改图片" };
				}
				catch (Exception ex)
				{
					LogHelper.Error("通道混合处理失败: " + ex.Message, ex);
					InfoBox.ShowError("处理失败: " + ex.Message);
					return new { success = false, message = ex.Message };
				}
			});
		}

		/// <summary>
		/// 处理图片反相
		/// </summary>
		private static dynamic ProcessImageInvert(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// Inverts each selected picture on its own. Each one is exported, every
			// non-transparent pixel has its RGB channels replaced by 255 minus their value, and
			// the result is inserted at the original's Left, Top, Width and Height before the
			// original is deleted. Non-picture shapes are skipped with a warning instead of
			// stopping the loop, and the method still reports completion if all of them were
			// skipped.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}
				int count = shapes.Count;

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }

				// 遍历所有选中的图片
				for (int n = 1; n <= count; n++)
				{
					// Rotation is not handled here: the replacement is placed using the original's
					// unrotated bounds, and the inserted picture has no rotation set.
					var pic0 = shapes[n];

					// 检查对象是否为图片
					if (pic0.Type != Microsoft.Office.Core.MsoShapeType.msoPicture &&
						pic0.Type != Microsoft.Office.Core.MsoShapeType.msoLinkedPicture &&
						pic0.Type != Microsoft.Office.Core.MsoShapeType.msoPlaceholder)
					{
						bool isPictureFill = false;
						try
						{
							if (pic0.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillPicture)
							{
								isPictureFill = true;
							}
						}
						catch { }

						if (!isPictureFill)
						{
							InfoBox.ShowWarning($"选中的第 {n} 个对象不是图片，请只选择图片");
							continue;
						}
					}

					// 获取图片位置和大小
					float left = pic0.Left;
					float top = pic0.Top;
					float width = pic0.Width;
					float height = pic0.Height;

					// 导出原图
					pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
					System.Threading.Thread.Sleep(100);

					if (!System.IO.File.Exists(pic0Path))
					{
						pic0.Delete();
						throw new Exception("图片导出失败");
					}

					// 读取图片并反相
					Bitmap bmp0;
					using (var tempBmp = new Bitmap(pic0Path))
					{
						// The pixels are copied out of the file-backed bitmap so the PNG can be
						// deleted while they are edited. No resize happens here, so the bitmap
						// keeps the export's pixel size, and AddPicture stretches it to the
						// original's width and height.
						bmp0 = new Bitmap(tempBmp);
					}

					// 删除临时PNG文件
					try
					{
						System.IO.File.Delete(pic0Path);
					}
					catch { }

					// 对每个像素进行反相
					for (int x = 0; x < bmp0.Width; x++)
					{
						for (int y = 0; y < bmp0.Height; y++)
						{
							Color color = bmp0.GetPixel(x, y);
							int a = color.A;
							// Only RGB changes and alpha is kept; for example, (A 200, R 10, G
							// 100, B 255) becomes (A 200, R 245, G 155, B 0).
							if (a == 0) continue;  // 跳过完全透明的像素
							int r = 255 - color.R;
							int g = 255 - color.G;
							int b = 255 - color.B;
							bmp0.SetPixel(x, y, Color.FromArgb(a, r, g, b));
						}
					}

					// 保存反相后的图片
					bmp0.Save(outputPath);
					// Each loop pass creates its own bitmap, so it is disposed as soon as it is
					// saved; AddPicture needs only the file.
					bmp0.Dispose();

					// 等待文件完全写入
					System.Threading.Thread.Sleep(50);

					// 插入到PPT - 使用与原图相同的位置和大小
					var newShape = slide.Shapes.AddPicture(outputPath,
						Microsoft.Office.Core.MsoTriState.msoFalse,
						Microsoft.Office.Core.MsoTriState.msoTrue,
						left, top, width, height);

					// 删除原有图片
					pic0.Delete();

					// 等待文件完全写入后再删除临时文件
					System.Threading.Thread.Sleep(50);

					// 删除临时文件
					try
					{
						if (System.IO.File.Exists(outputPath))
						{
							System.IO.File.Delete(outputPath);
						}
					}
					catch { }

					// Select with msoTrue replaces the current selection, so after several
					// pictures only the last inverted one stays selected.
					newShape.Select(Microsoft.Office.Core.MsoTriState.msoTrue);
				}

				InfoBox.ShowInfo("图片反相完成");
				return new { success = true, message = "图片反相完成" };
			}
			catch (Exception ex)
			{
				LogHelper.Error("图片反相处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}

		/// <summary>
		/// 处理三通道分离
		/// </summary>
		private static dynamic ProcessChannelSeparate(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// Splits the first selected shape into three grey pictures, each showing one RGB
			// channel as equal R, G and B values. They are stacked in a column to the right of the
			// original, which is kept on the slide.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}

				// Only the first member of the range is used; any further selected shapes are
				// ignored.
				var pic0 = shapes[1];

				// 检查对象是否为图片
				if (pic0.Type != Microsoft.Office.Core.MsoShapeType.msoPicture &&
					pic0.Type != Microsoft.Office.Core.MsoShapeType.msoLinkedPicture &&
					pic0.Type != Microsoft.Office.Core.MsoShapeType.msoPlaceholder)
				{
					bool isPictureFill = false;
					try
					{
						if (pic0.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillPicture)
						{
							isPictureFill = true;
						}
					}
					catch { }

					if (!isPictureFill)
					{
						InfoBox.ShowWarning("选中的对象不是图片，请只选择图片");
						return new { success = false, message = "请只选择图片对象" };
					}
				}

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 先清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }

				// 获取图片宽高
				float picWidth = pic0.Width;
				float picHeight = pic0.Height;

				// 导出原图
				pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
				System.Threading.Thread.Sleep(100);

				if (!System.IO.File.Exists(pic0Path))
				{
					throw new Exception("图片导出失败");
				}

				Bitmap bmp0;
				using (var tempBmp = new Bitmap(pic0Path))
				{
					// Not resized, so bmpRGB takes the export's pixel size, and AddPicture
					// stretches each result to picWidth × picHeight.
					bmp0 = new Bitmap(tempBmp);
				}

				// 删除临时PNG文件
				try
				{
					System.IO.File.Delete(pic0Path);
				}
				catch { }

				// 生成三张分离图（R、G、B通道）
				// 创建第二张Bitmap用于存储处理结果
				Bitmap bmpRGB = new Bitmap(bmp0);

				// bmpRGB starts as a copy of bmp0, but each pass writes every pixel, transparent
				// ones as (0, 0, 0, 0), so nothing from an earlier pass leaks into the next file.
				// i picks the channel: 1 is red, 2 green and 3 blue, which is the top-to-bottom
				// order of the output pictures.
				for (int i = 1; i <= 3; i++)
				{
					// 对当前位图进行处理
					for (int x = 0; x < bmp0.Width; x++)
					{
						for (int y = 0; y < bmp0.Height; y++)
						{
							Color color0 = bmp0.GetPixel(x, y);
							int a = color0.A;
							int r1 = 0, g1 = 0, b1 = 0;

							if (a != 0)
							{
								if (i == 1)
								{
									// R通道：提取R值
									r1 = color0.R;
									g1 = color0.R;
									b1 = color0.R;
								}
								else if (i == 2)
								{
									// G通道：提取G值
									r1 = color0.G;
									g1 = color0.G;
									b1 = color0.G;
								}
								else if (i == 3)
								{
									// B通道：提取B值
									r1 = color0.B;
									g1 = color0.B;
									b1 = color0.B;
								}
							}

							bmpRGB.SetPixel(x, y, Color.FromArgb(a, r1, g1, b1));
						}
					}

					// 保存当前处理结果
					bmpRGB.Save(outputPath);

					// 等待文件写入
					System.Threading.Thread.Sleep(50);

					// 插入到PPT
					float newLeft = pic0.Left + pic0.Width;
					// (2i − 3) is −1, 1 and 3 for i = 1, 2 and 3, so the tops come out at Top, Top
					// + H and Top + 2H, where H is the original's height. Left is the original's
					// right edge.
					float newTop = pic0.Top + (pic0.Height / 2) + ((2 * i - 3) * picHeight / 2);

					slide.Shapes.AddPicture(outputPath,
						Microsoft.Office.Core.MsoTriState.msoFalse,
						Microsoft.Office.Core.MsoTriState.msoTrue,
						newLeft, newTop, picWidth, picHeight);

					// 等待插入完成
					System.Threading.Thread.Sleep(50);

					// 删除临时文件
					try
					{
						// AddPicture has already embedded the picture, so the PNG is no longer
						// needed, and the next pass saves under the same name.
						System.IO.File.Delete(outputPath);
					}
					catch { }
				}

				bmp0.Dispose();
				bmpRGB.Dispose();

				InfoBox.ShowInfo("三通道分离完成");
				return new { success = true, message = "三通道分离完成" };
			}
			catch (Exception ex)
			{
				LogHelper.Error("三通道分离处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}

		/// <summary>
		/// 处理三通道合并
		/// </summary>
		private static dynamic ProcessChannelMerge(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// Rebuilds a colour picture from three selected shapes: red from the first, green from
			// the second and blue from the third, in shape-range order. The source shapes are
			// kept, and the merged picture is added beside them.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}

				// 需要选中三张图片：R通道、G通道、B通道（用ctrl多选）
				if (shapes.Count != 3)
				{
					// Any count other than exactly three is refused before any file is written.
					InfoBox.ShowWarning("请选择要合并的三张分通道图片");
					return new { success = false, message = "请选择要合并的三张分通道图片" };
				}

				var pic0 = shapes[1];
				var pic1 = shapes[2];
				var pic2 = shapes[3];

				// 检查尺寸是否一致
				var width = pic0.Width;
				var height = pic0.Height;
				// Sizes are compared as exact floats in points, so shapes that differ by even a
				// fraction of a point are refused.
				if (pic1.Width != width || pic1.Height != height ||
					pic2.Width != width || pic2.Height != height)
				{
					InfoBox.ShowWarning("所选图片尺寸不一致，不是分通道图片");
					return new { success = false, message = "所选图片不是分通道图片" };
				}

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
				string pic2Path = System.IO.Path.Combine(apath, "xshape_2.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
					if (System.IO.File.Exists(pic2Path)) System.IO.File.Delete(pic2Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }
				// 导出三张图片
				// 导出第一张图片
				pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
				System.Threading.Thread.Sleep(100);
				if (!System.IO.File.Exists(pic0Path))
				{
					throw new Exception("图片1导出失败");
				}
				// 导出第二张图片
				pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
				System.Threading.Thread.Sleep(100);
				if (!System.IO.File.Exists(pic1Path))
				{
					throw new Exception("图片2导出失败");
				}
				// 导出第三张图片
				pic2.Export(pic2Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
				System.Threading.Thread.Sleep(100);
				if (!System.IO.File.Exists(pic2Path))
				{
					throw new Exception("图片3导出失败");
				}
				// 读取三张图片
				Bitmap bmp0, bmp1, bmp2;
				using (var tempBmp = new Bitmap(pic0Path))
				{
					bmp0 = new Bitmap(tempBmp);
				}
				// All three bitmaps are resized to the first shape's size, so the loop can read
				// the same (x, y) in each; the size check above makes that every shape's size.
				bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

				using (var tempBmp1 = new Bitmap(pic1Path))
				{
					bmp1 = new Bitmap(tempBmp1);
				}
				bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic0.Width, (int)pic0.Height);

				using (var tempBmp2 = new Bitmap(pic2Path))
				{
					bmp2 = new Bitmap(tempBmp2);
				}
				bmp2 = ImageHelper.ResizeImage(bmp2, (int)pic0.Width, (int)pic0.Height);

				// 删除临时PNG文件
				try
				{
					System.IO.File.Delete(pic0Path);
					System.IO.File.Delete(pic1Path);
					System.IO.File.Delete(pic2Path);
				}
				catch { }
				// 合并三通道：R取第一张，G取第二张，B取第三张，透明度为三者相乘
				for (int x = 0; x < bmp0.Width; x++)
				{
					for (int y = 0; y < bmp0.Height; y++)
					{
						Color color0 = bmp0.GetPixel(x, y);
						Color color1 = bmp1.GetPixel(x, y);
						Color color2 = bmp2.GetPixel(x, y);

						int a0 = color0.A;
						int a1 = color1.A;
						int a2 = color2.A;

						// 只有当三张图片都有值（A>0）时才合并
						if (a0 != 0 && a1 != 0 && a2 != 0)
						{
							// Evaluated left to right in integers. For alphas 255, 255 and 128:
							// 255 × 255 / 255 = 255, then 255 × 128 / 255 = 128. Pixels
							// transparent in any of the three keep bmp0's exported colour and
							// alpha, because bmp0 also serves as the output.
							int a = a1 * a0 / 255 * a2 / 255;
							int r = color0.R;
							int g = color1.G;
							int b = color2.B;
							bmp0.SetPixel(x, y, Color.FromArgb(a, r, g, b));
						}
					}
				}

				// 保存合并后的图片
				bmp0.Save(outputPath);

				// 等待文件写入
				System.Threading.Thread.Sleep(50);

				// 插入到PPT
				slide.Shapes.AddPicture(outputPath,
					Microsoft.Office.Core.MsoTriState.msoFalse,
					Microsoft.Office.Core.MsoTriState.msoTrue,
					pic0.Left + pic0.Width / 2,
					pic0.Top, width, height);

				// 等待插入完成
				System.Threading.Thread.Sleep(50);

				// The merged picture was added half a width to the right of the first shape's
				// Left, at its Top and with the shared width and height; none of the three source
				// shapes was deleted.
				bmp0.Dispose();
				bmp1.Dispose();
				bmp2.Dispose();

				// 删除临时文件
				try
				{
					System.IO.File.Delete(outputPath);
				}
				catch { }

				InfoBox.ShowInfo("三通道合并完成");
				return new { success = true, message = "三通道合并完成" };
			}
			catch (Exception ex)
			{
				LogHelper.Error("三通道合并处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}

		/// <summary>
		/// 处理色调置换
		/// </summary>
		private static dynamic ProcessHueReplace(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// The first shape supplies the hue, which is written into each further shape where it
			// overlaps the first. Every overlapping pixel keeps its own saturation and lightness
			// but takes the base pixel's hue. Unlike the matrix blend, the shapes are not checked
			// for being pictures. A finally block disposes the base and removes any leftover
			// temporary file on every exit.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}

				int count = shapes.Count;
				if (count < 2)
				{
					InfoBox.ShowWarning("至少选择两张图片");
					return new { success = false, message = "至少选择两张图片" };
				}

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }

				// Declared outside the inner try so the finally block can dispose it whether
				// export, loading or pixel work fails.
				Bitmap bmp0 = null; // 第一张图片

				try
				{
					// 导出第一张图片
					var pic0 = shapes[1];

					// 如果图片有旋转，先粘贴一份副本并按原中心定位
					var rot0 = pic0.Rotation;
					float c0x = 0f, c0y = 0f;
					// As in the matrix blend, a rotated first shape is copied and the copy,
					// centred on the original, becomes the base, while the original stays on the
					// slide.
					if (rot0 != 0)
					{
						c0x = pic0.Left + (pic0.Width / 2f);
						c0y = pic0.Top + (pic0.Height / 2f);
						pic0.Copy();
						pic0 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
						pic0.Left = c0x - (pic0.Width / 2f);
						pic0.Top = c0y - (pic0.Height / 2f);
					}
					pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
					System.Threading.Thread.Sleep(100);

					if (!System.IO.File.Exists(pic0Path))
					{
						throw new Exception("源图片导出失败");
					}

					// 读取第一张图片并调整大小
					using (var tempBmp0 = new Bitmap(pic0Path))
					{
						bmp0 = new Bitmap(tempBmp0);
					}
					bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

					// 删除临时文件
					try
					{
						System.IO.File.Delete(pic0Path);
					}
					catch { }

					// 遍历处理剩余的图片
					for (int n = 2; n <= count; n++)
					{
						var pic1 = shapes[n];

						// 如果图片有旋转，先粘贴一份副本并按原中心定位
						var rot1 = pic1.Rotation;
						float c1x = pic1.Left + (pic1.Width / 2f);
						float c1y = pic1.Top + (pic1.Height / 2f);
						if (rot1 != 0)
						{
							pic1.Copy();
							var shapesCopy1 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
							shapesCopy1.Left = c1x - (pic1.Width / 2f);
							shapesCopy1.Top = c1y - (pic1.Height / 2f);
							// The original is deleted once its copy is positioned, so from here on
							// pic1 means the copy. The copy itself is deleted after its
							// replacement is inserted.
							shapes[n].Delete(); // 删除原始图片
							pic1 = shapesCopy1;
						}
						pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
						System.Threading.Thread.Sleep(100);

						if (!System.IO.File.Exists(pic1Path))
						{
							throw new Exception($"图片{n}导出失败");
						}

						// 读取第二张图片并调整大小
						Bitmap bmp1;
						using (var tempBmp1 = new Bitmap(pic1Path))
						{
							bmp1 = new Bitmap(tempBmp1);
						}
						bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic1.Width, (int)pic1.Height);


						// 删除临时文件
						try
						{
							System.IO.File.Delete(pic1Path);
						}
						catch { }
						// 计算重叠区域
						int[] xywh = CalculateImageOverlap(pic0, pic1, bmp0, bmp1);

						// No overlap triggers a warning only when exactly two shapes are selected.
						// The loop then moves on, and the method still ends with the completion
						// message even if no shape changed.
						if (xywh[0] == -1)
						{
							// 如果count < 3，说明只有两张图片且没有重合区域，需要提示
							if (count < 3)
							{
								InfoBox.ShowWarning("两张照片没有重合部分");
							}
							bmp1.Dispose();
							// 跳过这张没有重合的照片
							continue;
						}

						int w = xywh[0];
						int h = xywh[1];
						int x0 = xywh[2];
						int y0 = xywh[3];
						int x1 = xywh[4];
						int y1 = xywh[5];



						// 应用色调置换效果
						for (int x = 0; x < w; x++)
						{
							for (int y = 0; y < h; y++)
							{
								var color0 = bmp0.GetPixel(x0 + x, y0 + y);
								var color1 = bmp1.GetPixel(x1 + x, y1 + y);
								int a0 = color0.A;
								int r0 = color0.R;
								int g0 = color0.G;
								int b0 = color0.B;
								// r1 holds color1's alpha, not a red value; together with a0 it
								// decides below whether the pixel is written.
								int r1 = color1.A;
								int r2 = color1.R;
								int g2 = color1.G;
								int b2 = color1.B;
								// Rgb2Hsl returns three components packed into one int, unpacked
								// below as hsl % 256 (lowest byte), hsl / 256 % 256 (middle) and
								// hsl / 256 / 256 % 256 (highest). By the variable names, the
								// middle byte is saturation and the highest is lightness. Hsl2Rgb
								// receives the base pixel's lowest byte together with the current
								// pixel's middle and highest bytes.
								int hsl1 = ColorHelper.Rgb2Hsl(r0, g0, b0);
								int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);
								int l2 = hsl2 / 256 / 256 % 256;
								int s2 = hsl2 / 256 % 256;
								int rgb = ColorHelper.Hsl2Rgb(hsl1 % 256, s2, l2);
								// The returned int is unpacked the same way into its lowest (b1),
								// middle (g1) and highest (r) bytes. Color.FromArgb below then
								// receives b1 in the red position and r in the blue position.
								int b1 = rgb % 256;
								int g1 = rgb / 256 % 256;
								int r = rgb / 256 / 256 % 256;

								if (r1 != 0 && a0 != 0)
								{
									// Written only when both alphas are non-zero, using their
									// scaled product; for example, 255 and 200 give 200.
									int a1 = color1.A * color0.A / 255;
									bmp1.SetPixel(x1 + x, y1 + y, Color.FromArgb(a1, b1, g1, r));
								}
							}
						}
						// The whole current picture is saved with only its overlap recoloured. It
						// is inserted around the centre recorded before any paste, at the size of
						// the shape pic1 now names.
						bmp1.Save(outputPath);
						System.Threading.Thread.Sleep(50);

						// 先插入新图，再删除原图
						slide.Shapes.AddPicture(outputPath,
							Microsoft.Office.Core.MsoTriState.msoFalse,
							Microsoft.Office.Core.MsoTriState.msoTrue,
							c1x - (pic1.Width / 2f), c1y - (pic1.Height / 2f), pic1.Width, pic1.Height);
						System.Threading.Thread.Sleep(50);
						// AddPicture has already read pic1's Width and Height, so pic1 can be
						// deleted now without affecting where the new picture sits.
						pic1.Delete();
						bmp1.Dispose();

						try
						{
							System.IO.File.Delete(outputPath);
						}
						catch { }
					}

					InfoBox.ShowInfo("色调置换完成");
					return new { success = true, message = "色调置换完成" };
				}
				finally
				{
					// Runs on every exit from the inner try, including exceptions, which then
					// continue to the outer catch. It is the only place this method disposes bmp0.
					if (bmp0 != null)
					{
						bmp0.Dispose();
					}
					// 确保临时文件被删除
					try
					{
						if (System.IO.File.Exists(pic0Path))
						{
							System.IO.File.Delete(pic0Path);
						}
						if (System.IO.File.Exists(pic1Path))
						{
							System.IO.File.Delete(pic1Path);
						}
						if (System.IO.File.Exists(outputPath))
						{
							System.IO.File.Delete(outputPath);
						}
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				LogHelper.Error("色调置换处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}

		/// <summary>
		/// 处理饱和度置换
		/// </summary>
		private static dynamic ProcessSaturationReplace(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// Same pipeline as the hue swap; only the combined components differ. Each overlapping
			// pixel keeps its own hue and lightness and takes the base pixel's saturation, the
			// middle byte of hsl1. Shapes are not checked for being pictures, and an overlap-free
			// shape is skipped with a warning only when exactly two shapes are selected.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}

				int count = shapes.Count;
				if (count < 2)
				{
					InfoBox.ShowWarning("至少选择两张图片");
					return new { success = false, message = "至少选择两张图片" };
				}

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }

				Bitmap bmp0 = null; // 第一张图片

				try
				{
					// 导出第一张图片
					var pic0 = shapes[1];

					// 如果图片有旋转，先粘贴一份副本并按原中心定位
					var rot0 = pic0.Rotation;
					float c0x = 0f, c0y = 0f;
					if (rot0 != 0)
					{
						c0x = pic0.Left + (pic0.Width / 2f);
						c0y = pic0.Top + (pic0.Height / 2f);
						pic0.Copy();
						pic0 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
						pic0.Left = c0x - (pic0.Width / 2f);
						pic0.Top = c0y - (pic0.Height / 2f);
					}
					pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
					System.Threading.Thread.Sleep(100);

					if (!System.IO.File.Exists(pic0Path))
					{
						throw new Exception("源图片导出失败");
					}

					// 读取第一张图片并调整大小
					using (var tempBmp0 = new Bitmap(pic0Path))
					{
						bmp0 = new Bitmap(tempBmp0);
					}
					bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

					// 删除临时文件
					try
					{
						System.IO.File.Delete(pic0Path);
					}
					catch { }

					// 遍历处理剩余的图片
					for (int n = 2; n <= count; n++)
					{
						var pic1 = shapes[n];

						// 如果图片有旋转，先粘贴一份副本并按原中心定位
						var rot1 = pic1.Rotation;
						// The centre comes from the original shape before any paste, so the
						// replacement lands where that shape was centred.
						float c1x = pic1.Left + (pic1.Width / 2f);
						float c1y = pic1.Top + (pic1.Height / 2f);
						if (rot1 != 0)
						{
							pic1.Copy();
							var shapesCopy1 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
							shapesCopy1.Left = c1x - (pic1.Width / 2f);
							shapesCopy1.Top = c1y - (pic1.Height / 2f);
							shapes[n].Delete(); // 删除原始图片
							pic1 = shapesCopy1;
						}
						pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
						System.Threading.Thread.Sleep(100);

						if (!System.IO.File.Exists(pic1Path))
						{
							throw new Exception($"图片{n}导出失败");
						}

						// 读取第二张图片并调整大小
						Bitmap bmp1;
						using (var tempBmp1 = new Bitmap(pic1Path))
						{
							bmp1 = new Bitmap(tempBmp1);
						}
						bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic1.Width, (int)pic1.Height);


						// 删除临时文件
						try
						{
							System.IO.File.Delete(pic1Path);
						}
						catch { }
						// 计算重叠区域
						int[] xywh = CalculateImageOverlap(pic0, pic1, bmp0, bmp1);

						// The check reads only the width slot, so a return such as [-1, 0, 0, 0,
						// 0, 0] is the only no-overlap signal; a zero-width overlap never reaches
						// here because CalculateImageOverlap already returns -1 for touching
						// edges.
						if (xywh[0] == -1)
						{
							// 如果count < 3，说明只有两张图片且没有重合区域，需要提示
							if (count < 3)
							{
								InfoBox.ShowWarning("两张照片没有重合部分");
							}
							bmp1.Dispose();
							// 跳过这张没有重合的照片
							continue;
						}

						int w = xywh[0];
						int h = xywh[1];
						int x0 = xywh[2];
						int y0 = xywh[3];
						int x1 = xywh[4];
						int y1 = xywh[5];



						// 应用饱和度置换效果
						for (int x = 0; x < w; x++)
						{
							for (int y = 0; y < h; y++)
							{
								var color0 = bmp0.GetPixel(x0 + x, y0 + y);
								var color1 = bmp1.GetPixel(x1 + x, y1 + y);
								int a0 = color0.A;
								int r0 = color0.R;
								int g0 = color0.G;
								int b0 = color0.B;
								// r1 is color1's alpha again; a pixel is written only when it and
								// the base alpha are both non-zero.
								int r1 = color1.A;
								int r2 = color1.R;
								int g2 = color1.G;
								int b2 = color1.B;
								int hsl1 = ColorHelper.Rgb2Hsl(r0, g0, b0);
								int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);
								int l2 = hsl2 / 256 / 256 % 256;
								// As an example of the unpacking, a packed value of 0x204080 gives
								// a lowest byte of 0x80, a middle byte of 0x40 and a highest byte
								// of 0x20. Hsl2Rgb below receives the current pixel's lowest and
								// highest bytes and the base pixel's middle byte.
								int s1 = hsl1 / 256 % 256;
								int rgb = ColorHelper.Hsl2Rgb(hsl2 % 256, s1, l2);
								int b1 = rgb % 256;
								int g1 = rgb / 256 % 256;
								int r = rgb / 256 / 256 % 256;

								if (r1 != 0 && a0 != 0)
								{
									// The output alpha is the scaled product of both alphas; for
									// example, 128 and 128 give 64, so semi-transparent overlaps
									// become more transparent.
									int a1 = color1.A * color0.A / 255;
									bmp1.SetPixel(x1 + x, y1 + y, Color.FromArgb(a1, b1, g1, r));
								}
							}
						}
						bmp1.Save(outputPath);
						System.Threading.Thread.Sleep(50);

						// 先插入新图，再删除原图
						slide.Shapes.AddPicture(outputPath,
							Microsoft.Office.Core.MsoTriState.msoFalse,
							Microsoft.Office.Core.MsoTriState.msoTrue,
							c1x - (pic1.Width / 2f), c1y - (pic1.Height / 2f), pic1.Width, pic1.Height);
						System.Threading.Thread.Sleep(50);
						pic1.Delete();
						bmp1.Dispose();

						try
						{
							System.IO.File.Delete(outputPath);
						}
						catch { }
					}

					InfoBox.ShowInfo("饱和度置换完成");
					return new { success = true, message = "饱和度置换完成" };
				}
				finally
				{
					if (bmp0 != null)
					{
						bmp0.Dispose();
					}
					// 确保临时文件被删除
					try
					{
						if (System.IO.File.Exists(pic0Path))
						{
							System.IO.File.Delete(pic0Path);
						}
						if (System.IO.File.Exists(pic1Path))
						{
							System.IO.File.Delete(pic1Path);
						}
						if (System.IO.File.Exists(outputPath))
						{
							System.IO.File.Delete(outputPath);
						}
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				LogHelper.Error("饱和度置换处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}

		/// <summary>
		/// 处理亮度置换
		/// </summary>
		private static dynamic ProcessBrightnessReplace(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// Same pipeline as the hue and saturation swaps. Each overlapping pixel keeps its own
			// hue and saturation and takes the base pixel's lightness, the highest byte of hsl1.
			// The first shape is the base throughout, and each further shape is exported,
			// recoloured within its overlap and replaced.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}

				int count = shapes.Count;
				if (count < 2)
				{
					InfoBox.ShowWarning("至少选择两张图片");
					return new { success = false, message = "至少选择两张图片" };
				}

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }

				Bitmap bmp0 = null; // 第一张图片

				try
				{
					// 导出第一张图片
					var pic0 = shapes[1];

					// 如果图片有旋转，先粘贴一份副本并按原中心定位
					var rot0 = pic0.Rotation;
					float c0x = 0f, c0y = 0f;
					// A rotated base is replaced by a centred copy for export and overlap, while
					// the rotated original remains on the slide.
					if (rot0 != 0)
					{
						c0x = pic0.Left + (pic0.Width / 2f);
						c0y = pic0.Top + (pic0.Height / 2f);
						pic0.Copy();
						pic0 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
						pic0.Left = c0x - (pic0.Width / 2f);
						pic0.Top = c0y - (pic0.Height / 2f);
					}
					pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
					System.Threading.Thread.Sleep(100);

					if (!System.IO.File.Exists(pic0Path))
					{
						throw new Exception("源图片导出失败");
					}

					// 读取第一张图片并调整大小
					using (var tempBmp0 = new Bitmap(pic0Path))
					{
						bmp0 = new Bitmap(tempBmp0);
					}
					bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

					// 删除临时文件
					try
					{
						System.IO.File.Delete(pic0Path);
					}
					catch { }

					// 遍历处理剩余的图片
					for (int n = 2; n <= count; n++)
					{
						var pic1 = shapes[n];

						// 如果图片有旋转，先粘贴一份副本并按原中心定位
						var rot1 = pic1.Rotation;
						float c1x = pic1.Left + (pic1.Width / 2f);
						float c1y = pic1.Top + (pic1.Height / 2f);
						if (rot1 != 0)
						{
							pic1.Copy();
							var shapesCopy1 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
							shapesCopy1.Left = c1x - (pic1.Width / 2f);
							shapesCopy1.Top = c1y - (pic1.Height / 2f);
							shapes[n].Delete(); // 删除原始图片
							pic1 = shapesCopy1;
						}
						pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
						System.Threading.Thread.Sleep(100);

						if (!System.IO.File.Exists(pic1Path))
						{
							throw new Exception($"图片{n}导出失败");
						}

						// 读取第二张图片并调整大小
						Bitmap bmp1;
						using (var tempBmp1 = new Bitmap(pic1Path))
						{
							bmp1 = new Bitmap(tempBmp1);
						}
						bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic1.Width, (int)pic1.Height);


						// 删除临时文件
						try
						{
							System.IO.File.Delete(pic1Path);
						}
						catch { }
						// 计算重叠区域
						int[] xywh = CalculateImageOverlap(pic0, pic1, bmp0, bmp1);

						if (xywh[0] == -1)
						{
							// 如果count < 3，说明只有两张图片且没有重合区域，需要提示
							if (count < 3)
							{
								InfoBox.ShowWarning("两张照片没有重合部分");
							}
							bmp1.Dispose();
							// 跳过这张没有重合的照片
							continue;
						}

						int w = xywh[0];
						int h = xywh[1];
						int x0 = xywh[2];
						int y0 = xywh[3];
						int x1 = xywh[4];
						int y1 = xywh[5];



						// 应用亮度置换效果
						for (int x = 0; x < w; x++)
						{
							for (int y = 0; y < h; y++)
							{
								var color0 = bmp0.GetPixel(x0 + x, y0 + y);
								var color1 = bmp1.GetPixel(x1 + x, y1 + y);
								int a0 = color0.A;
								int r0 = color0.R;
								int g0 = color0.G;
								int b0 = color0.B;
								int r1 = color1.A;
								int r2 = color1.R;
								int g2 = color1.G;
								int b2 = color1.B;
								int hsl1 = ColorHelper.Rgb2Hsl(r0, g0, b0);
								int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);
								// Hsl2Rgb receives the current pixel's lowest and middle bytes and
								// the base pixel's highest byte; with packed values 0x204080
								// (base) and 0x507090 (current), the call is Hsl2Rgb(0x90, 0x70,
								// 0x20).
								int l1 = hsl1 / 256 / 256 % 256;
								int s2 = hsl2 / 256 % 256;
								int rgb = ColorHelper.Hsl2Rgb(hsl2 % 256, s2, l1);
								int b1 = rgb % 256;
								int g1 = rgb / 256 % 256;
								int r = rgb / 256 / 256 % 256;

								if (r1 != 0 && a0 != 0)
								{
									// Pixels transparent in either image keep bmp1's own colour
									// and alpha.
									int a1 = color1.A * color0.A / 255;
									bmp1.SetPixel(x1 + x, y1 + y, Color.FromArgb(a1, b1, g1, r));
								}
							}
						}
						bmp1.Save(outputPath);
						System.Threading.Thread.Sleep(50);

						// 先插入新图，再删除原图
						slide.Shapes.AddPicture(outputPath,
							Microsoft.Office.Core.MsoTriState.msoFalse,
							Microsoft.Office.Core.MsoTriState.msoTrue,
							c1x - (pic1.Width / 2f), c1y - (pic1.Height / 2f), pic1.Width, pic1.Height);
						System.Threading.Thread.Sleep(50);
						pic1.Delete();
						bmp1.Dispose();

						try
						{
							System.IO.File.Delete(outputPath);
						}
						catch { }
					}

					InfoBox.ShowInfo("亮度置换完成");
					return new { success = true, message = "亮度置换完成" };
				}
				finally
				{
					if (bmp0 != null)
					{
						bmp0.Dispose();
					}
					// 确保临时文件被删除
					try
					{
						if (System.IO.File.Exists(pic0Path))
						{
							System.IO.File.Delete(pic0Path);
						}
						if (System.IO.File.Exists(pic1Path))
						{
							System.IO.File.Delete(pic1Path);
						}
						if (System.IO.File.Exists(outputPath))
						{
							System.IO.File.Delete(outputPath);
						}
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				LogHelper.Error("亮度置换处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}

		/// <summary>
		/// 处理红通道置换
		/// </summary>
		private static dynamic ProcessRedChannelReplace(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// The simplest channel swap, with no HSL conversion: each overlapping pixel keeps its
			// own green and blue and takes the base pixel's red, with the combined alpha. Apart
			// from the pixel step, the flow matches the hue swap, including the rotated-copy
			// handling, the overlap skip and the finally cleanup.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}

				int count = shapes.Count;
				if (count < 2)
				{
					InfoBox.ShowWarning("至少选择两张图片");
					return new { success = false, message = "至少选择两张图片" };
				}

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }

				Bitmap bmp0 = null; // 第一张图片

				try
				{
					// 导出第一张图片
					var pic0 = shapes[1];

					// 如果图片有旋转，先粘贴一份副本并按原中心定位
					var rot0 = pic0.Rotation;
					float c0x = 0f, c0y = 0f;
					if (rot0 != 0)
					{
						c0x = pic0.Left + (pic0.Width / 2f);
						c0y = pic0.Top + (pic0.Height / 2f);
						pic0.Copy();
						pic0 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
						pic0.Left = c0x - (pic0.Width / 2f);
						pic0.Top = c0y - (pic0.Height / 2f);
					}
					pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
					System.Threading.Thread.Sleep(100);

					if (!System.IO.File.Exists(pic0Path))
					{
						throw new Exception("源图片导出失败");
					}

					// 读取第一张图片并调整大小
					using (var tempBmp0 = new Bitmap(pic0Path))
					{
						bmp0 = new Bitmap(tempBmp0);
					}
					bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

					// 删除临时文件
					try
					{
						System.IO.File.Delete(pic0Path);
					}
					catch { }

					// 遍历处理剩余的图片
					for (int n = 2; n <= count; n++)
					{
						var pic1 = shapes[n];

						// 如果图片有旋转，先粘贴一份副本并按原中心定位
						var rot1 = pic1.Rotation;
						float c1x = pic1.Left + (pic1.Width / 2f);
						float c1y = pic1.Top + (pic1.Height / 2f);
						if (rot1 != 0)
						{
							pic1.Copy();
							var shapesCopy1 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
							shapesCopy1.Left = c1x - (pic1.Width / 2f);
							shapesCopy1.Top = c1y - (pic1.Height / 2f);
							shapes[n].Delete(); // 删除原始图片
							pic1 = shapesCopy1;
						}
						pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
						System.Threading.Thread.Sleep(100);

						if (!System.IO.File.Exists(pic1Path))
						{
							throw new Exception($"图片{n}导出失败");
						}

						// 读取第二张图片并调整大小
						Bitmap bmp1;
						using (var tempBmp1 = new Bitmap(pic1Path))
						{
							bmp1 = new Bitmap(tempBmp1);
						}
						bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic1.Width, (int)pic1.Height);


						// 删除临时文件
						try
						{
							System.IO.File.Delete(pic1Path);
						}
						catch { }
						// 计算重叠区域
						int[] xywh = CalculateImageOverlap(pic0, pic1, bmp0, bmp1);

						if (xywh[0] == -1)
						{
							// 如果count < 3，说明只有两张图片且没有重合区域，需要提示
							if (count < 3)
							{
								InfoBox.ShowWarning("两张照片没有重合部分");
							}
							bmp1.Dispose();
							// 跳过这张没有重合的照片
							continue;
						}

						int w = xywh[0];
						int h = xywh[1];
						int x0 = xywh[2];
						int y0 = xywh[3];
						int x1 = xywh[4];
						int y1 = xywh[5];



						// 应用红通道置换效果
						for (int x = 0; x < w; x++)
						{
							for (int y = 0; y < h; y++)
							{
								var color0 = bmp0.GetPixel(x0 + x, y0 + y);
								var color1 = bmp1.GetPixel(x1 + x, y1 + y);
								int a0 = color0.A;
								// r1 is color1's alpha and gates the write below, together with
								// a0.
								int r1 = color1.A;
								int r0 = color0.R;
								int g1 = color1.G;
								int b1 = color1.B;

								// 只有当两张图片都有值（A>0）时才合并
								if (r1 != 0 && a0 != 0)
								{
									int a = color1.A * color0.A / 255;
									// For example, a base pixel with R 200 and A 255 over a
									// current pixel (A 255, 10, 20, 30) gives (A 255, 200, 20,
									// 30).
									bmp1.SetPixel(x1 + x, y1 + y, Color.FromArgb(a, r0, g1, b1));
								}
							}
						}
						bmp1.Save(outputPath);
						System.Threading.Thread.Sleep(50);

						// 先插入新图，再删除原图
						slide.Shapes.AddPicture(outputPath,
							Microsoft.Office.Core.MsoTriState.msoFalse,
							Microsoft.Office.Core.MsoTriState.msoTrue,
							c1x - (pic1.Width / 2f), c1y - (pic1.Height / 2f), pic1.Width, pic1.Height);
						System.Threading.Thread.Sleep(50);
						pic1.Delete();
						bmp1.Dispose();

						try
						{
							System.IO.File.Delete(outputPath);
						}
						catch { }
					}

					InfoBox.ShowInfo("红通道置换完成");
					return new { success = true, message = "红通道置换完成" };
				}
				finally
				{
					if (bmp0 != null)
					{
						bmp0.Dispose();
					}
					// 确保临时文件被删除
					try
					{
						if (System.IO.File.Exists(pic0Path))
						{
							System.IO.File.Delete(pic0Path);
						}
						if (System.IO.File.Exists(pic1Path))
						{
							System.IO.File.Delete(pic1Path);
						}
						if (System.IO.File.Exists(outputPath))
						{
							System.IO.File.Delete(outputPath);
						}
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				LogHelper.Error("红通道置换处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}

		/// <summary>
		/// 处理绿通道置换
		/// </summary>
		private static dynamic ProcessGreenChannelReplace(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// Same flow as the red swap, but the base supplies green: each overlapping pixel keeps
			// its own red and blue and takes the base pixel's green, with the combined alpha.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}

				int count = shapes.Count;
				if (count < 2)
				{
					InfoBox.ShowWarning("至少选择两张图片");
					return new { success = false, message = "至少选择两张图片" };
				}

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }

				Bitmap bmp0 = null; // 第一张图片

				try
				{
					// 导出第一张图片
					var pic0 = shapes[1];

					// 如果图片有旋转，先粘贴一份副本并按原中心定位
					var rot0 = pic0.Rotation;
					float c0x = 0f, c0y = 0f;
					if (rot0 != 0)
					{
						c0x = pic0.Left + (pic0.Width / 2f);
						c0y = pic0.Top + (pic0.Height / 2f);
						pic0.Copy();
						pic0 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
						pic0.Left = c0x - (pic0.Width / 2f);
						pic0.Top = c0y - (pic0.Height / 2f);
					}
					pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
					System.Threading.Thread.Sleep(100);

					if (!System.IO.File.Exists(pic0Path))
					{
						throw new Exception("源图片导出失败");
					}

					// 读取第一张图片并调整大小
					using (var tempBmp0 = new Bitmap(pic0Path))
					{
						bmp0 = new Bitmap(tempBmp0);
					}
					bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

					// 删除临时文件
					try
					{
						System.IO.File.Delete(pic0Path);
					}
					catch { }

					// 遍历处理剩余的图片
					for (int n = 2; n <= count; n++)
					{
						var pic1 = shapes[n];

						// 如果图片有旋转，先粘贴一份副本并按原中心定位
						var rot1 = pic1.Rotation;
						float c1x = pic1.Left + (pic1.Width / 2f);
						float c1y = pic1.Top + (pic1.Height / 2f);
						if (rot1 != 0)
						{
							pic1.Copy();
							var shapesCopy1 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
							shapesCopy1.Left = c1x - (pic1.Width / 2f);
							shapesCopy1.Top = c1y - (pic1.Height / 2f);
							shapes[n].Delete(); // 删除原始图片
							pic1 = shapesCopy1;
						}
						pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
						System.Threading.Thread.Sleep(100);

						if (!System.IO.File.Exists(pic1Path))
						{
							throw new Exception($"图片{n}导出失败");
						}

						// 读取第二张图片并调整大小
						Bitmap bmp1;
						using (var tempBmp1 = new Bitmap(pic1Path))
						{
							bmp1 = new Bitmap(tempBmp1);
						}
						bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic1.Width, (int)pic1.Height);


						// 删除临时文件
						try
						{
							System.IO.File.Delete(pic1Path);
						}
						catch { }
						// 计算重叠区域
						int[] xywh = CalculateImageOverlap(pic0, pic1, bmp0, bmp1);

						if (xywh[0] == -1)
						{
							// 如果count < 3，说明只有两张图片且没有重合区域，需要提示
							if (count < 3)
							{
								InfoBox.ShowWarning("两张照片没有重合部分");
							}
							bmp1.Dispose();
							// 跳过这张没有重合的照片
							continue;
						}

						int w = xywh[0];
						int h = xywh[1];
						int x0 = xywh[2];
						int y0 = xywh[3];
						int x1 = xywh[4];
						int y1 = xywh[5];



						// 应用绿通道置换效果
						for (int x = 0; x < w; x++)
						{
							for (int y = 0; y < h; y++)
							{
								var color0 = bmp0.GetPixel(x0 + x, y0 + y);
								var color1 = bmp1.GetPixel(x1 + x, y1 + y);
								int a0 = color0.A;
								int r1 = color1.A;
								// The names here differ from the red method: r0 reads the current
								// pixel's red and g1 the base pixel's green, so FromArgb gets
								// current red, base green and current blue.
								int r0 = color1.R;
								int g1 = color0.G;
								int b1 = color1.B;

								// 只有当两张图片都有值（A>0）时才合并
								if (r1 != 0 && a0 != 0)
								{
									int a = color1.A * color0.A / 255;
									// For example, a base pixel with G 40 over a current pixel (A
									// 255, 10, 20, 30) gives (A 255, 10, 40, 30) when the base
									// alpha is 255.
									bmp1.SetPixel(x1 + x, y1 + y, Color.FromArgb(a, r0, g1, b1));
								}
							}
						}
						bmp1.Save(outputPath);
						System.Threading.Thread.Sleep(50);

						// 先插入新图，再删除原图
						slide.Shapes.AddPicture(outputPath,
							Microsoft.Office.Core.MsoTriState.msoFalse,
							Microsoft.Office.Core.MsoTriState.msoTrue,
							c1x - (pic1.Width / 2f), c1y - (pic1.Height / 2f), pic1.Width, pic1.Height);
						System.Threading.Thread.Sleep(50);
						pic1.Delete();
						bmp1.Dispose();

						try
						{
							System.IO.File.Delete(outputPath);
						}
						catch { }
					}

					InfoBox.ShowInfo("绿通道置换完成");
					return new { success = true, message = "绿通道置换完成" };
				}
				finally
				{
					if (bmp0 != null)
					{
						bmp0.Dispose();
					}
					// 确保临时文件被删除
					try
					{
						if (System.IO.File.Exists(pic0Path))
						{
							System.IO.File.Delete(pic0Path);
						}
						if (System.IO.File.Exists(pic1Path))
						{
							System.IO.File.Delete(pic1Path);
						}
						if (System.IO.File.Exists(outputPath))
						{
							System.IO.File.Delete(outputPath);
						}
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				LogHelper.Error("绿通道置换处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}

		/// <summary>
		/// 处理蓝通道置换
		/// </summary>
		private static dynamic ProcessBlueChannelReplace(PPT.Selection sel, PPT.Slide slide, string apath)
		{
			// Same flow as the red and green swaps, but the base supplies blue: each overlapping
			// pixel keeps its own red and green and takes the base pixel's blue, with the combined
			// alpha.
			try
			{
				if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes))
				{
					return new { success = false, message = "无法读取当前图形选区，请重新选择图片后再试" };
				}

				int count = shapes.Count;
				if (count < 2)
				{
					InfoBox.ShowWarning("至少选择两张图片");
					return new { success = false, message = "至少选择两张图片" };
				}

				// 创建临时文件路径
				string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
				string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
				string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

				// 清理可能存在的旧文件
				try
				{
					if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
					if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
					if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
				}
				catch { }

				Bitmap bmp0 = null; // 第一张图片

				try
				{
					// 导出第一张图片
					var pic0 = shapes[1];

					// 如果图片有旋转，先粘贴一份副本并按原中心定位
					var rot0 = pic0.Rotation;
					float c0x = 0f, c0y = 0f;
					if (rot0 != 0)
					{
						c0x = pic0.Left + (pic0.Width / 2f);
						c0y = pic0.Top + (pic0.Height / 2f);
						pic0.Copy();
						pic0 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
						pic0.Left = c0x - (pic0.Width / 2f);
						pic0.Top = c0y - (pic0.Height / 2f);
					}
					pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
					System.Threading.Thread.Sleep(100);

					if (!System.IO.File.Exists(pic0Path))
					{
						throw new Exception("源图片导出失败");
					}

					// 读取第一张图片并调整大小
					using (var tempBmp0 = new Bitmap(pic0Path))
					{
						bmp0 = new Bitmap(tempBmp0);
					}
					bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

					// 删除临时文件
					try
					{
						System.IO.File.Delete(pic0Path);
					}
					catch { }

					// 遍历处理剩余的图片
					for (int n = 2; n <= count; n++)
					{
						var pic1 = shapes[n];

						// 如果图片有旋转，先粘贴一份副本并按原中心定位
						var rot1 = pic1.Rotation;
						float c1x = pic1.Left + (pic1.Width / 2f);
						float c1y = pic1.Top + (pic1.Height / 2f);
						if (rot1 != 0)
						{
							pic1.Copy();
							var shapesCopy1 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
							shapesCopy1.Left = c1x - (pic1.Width / 2f);
							shapesCopy1.Top = c1y - (pic1.Height / 2f);
							shapes[n].Delete(); // 删除原始图片
							pic1 = shapesCopy1;
						}
						pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);
						System.Threading.Thread.Sleep(100);

						if (!System.IO.File.Exists(pic1Path))
						{
							throw new Exception($"图片{n}导出失败");
						}

						// 读取第二张图片并调整大小
						Bitmap bmp1;
						using (var tempBmp1 = new Bitmap(pic1Path))
						{
							bmp1 = new Bitmap(tempBmp1);
						}
						bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic1.Width, (int)pic1.Height);


						// 删除临时文件
						try
						{
							System.IO.File.Delete(pic1Path);
						}
						catch { }
						// 计算重叠区域
						int[] xywh = CalculateImageOverlap(pic0, pic1, bmp0, bmp1);

						if (xywh[0] == -1)
						{
							// 如果count < 3，说明只有两张图片且没有重合区域，需要提示
							if (count < 3)
							{
								InfoBox.ShowWarning("两张照片没有重合部分");
							}
							bmp1.Dispose();
							// 跳过这张没有重合的照片
							continue;
						}

						int w = xywh[0];
						int h = xywh[1];
						int x0 = xywh[2];
						int y0 = xywh[3];
						int x1 = xywh[4];
						int y1 = xywh[5];



						// 应用蓝通道置换效果
						for (int x = 0; x < w; x++)
						{
							for (int y = 0; y < h; y++)
							{
								var color0 = bmp0.GetPixel(x0 + x, y0 + y);
								var color1 = bmp1.GetPixel(x1 + x, y1 + y);
								int a0 = color0.A;
								int r1 = color1.A;
								int r0 = color1.R;
								int g1 = color1.G;
								// Only b1 comes from the base picture; red and green stay the
								// current picture's.
								int b1 = color0.B;

								// 只有当两张图片都有值（A>0）时才合并
								if (r1 != 0 && a0 != 0)
								{
									int a = color1.A * color0.A / 255;
									// With a base alpha of 128 and a current alpha of 255, the
									// written alpha is 128, so the recoloured overlap is more
									// transparent than the rest of the picture.
									bmp1.SetPixel(x1 + x, y1 + y, Color.FromArgb(a, r0, g1, b1));
								}
							}
						}
						bmp1.Save(outputPath);
						System.Threading.Thread.Sleep(50);

						// 先插入新图，再删除原图
						slide.Shapes.AddPicture(outputPath,
							Microsoft.Office.Core.MsoTriState.msoFalse,
							Microsoft.Office.Core.MsoTriState.msoTrue,
							c1x - (pic1.Width / 2f), c1y - (pic1.Height / 2f), pic1.Width, pic1.Height);
						System.Threading.Thread.Sleep(50);
						pic1.Delete();
						bmp1.Dispose();

						try
						{
							System.IO.File.Delete(outputPath);
						}
						catch { }
					}

					InfoBox.ShowInfo("蓝通道置换完成");
					return new { success = true, message = "蓝通道置换完成" };
				}
				finally
				{
					if (bmp0 != null)
					{
						bmp0.Dispose();
					}
					// 确保临时文件被删除
					try
					{
						if (System.IO.File.Exists(pic0Path))
						{
							System.IO.File.Delete(pic0Path);
						}
						if (System.IO.File.Exists(pic1Path))
						{
							System.IO.File.Delete(pic1Path);
						}
						if (System.IO.File.Exists(outputPath))
						{
							System.IO.File.Delete(outputPath);
						}
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				LogHelper.Error("蓝通道置换处理失败: " + ex.Message, ex);
				InfoBox.ShowError("处理失败: " + ex.Message);
				return new { success = false, message = ex.Message };
			}
		}
		#endregion

		#region 光效叠加

		/// <summary>
		/// 处理光效叠加
		/// </summary>
		/// <param name="data">请求数据</param>
		/// <returns>处理结果</returns>
		private static async Task<dynamic> ProcessLightEffect(JObject data)
		{
			// Same flow as ProcessMatrixEffect: validation, a base taken from the first shape,
			// blending into each overlapping further shape, replacement, and failure when exactly
			// two shapes do not overlap. The pixels go through ApplyLightEffect instead, and a
			// finally block also deletes any remaining temporary files on every exit.
			return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
			{
				try
				{
					var app = PptHandler.Instance.pptApp;
					var sel = app.ActiveWindow.Selection;
					var slide = (PPT.Slide)app.ActiveWindow.View.Slide;
					string apath = app.ActivePresentation.Path;

					if (string.IsNullOrEmpty(apath))
					{
						InfoBox.ShowWarning("请先保存演示文稿");
						return new { success = false, message = "请先保存演示文稿" };
					}

					if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PPT.ShapeRange shapes) || shapes.Count < 2)
					{
						InfoBox.ShowWarning("至少选择两张图片");
						return new { success = false, message = "至少选择两张图片" };
					}

					// A missing lightEffect gives null, which ApplyLightEffect's default handles
					// by keeping the current picture's colour and changing only its alpha.
					string lightEffect = data["lightEffect"]?.ToString();

					int count = shapes.Count;

					// 检查所有选中的对象是否都是图片
					for (int k = 1; k <= count; k++)
					{
						var shape = shapes[k];
						// The same picture test as the matrix blend: a picture, linked picture or
						// placeholder type, or else a picture fill. An exception from Fill counts
						// as no fill.
						bool isPicture = shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture ||
										 shape.Type == Microsoft.Office.Core.MsoShapeType.msoLinkedPicture ||
										 shape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder;
						if (!isPicture)
						{
							bool isPictureFill = false;
							try
							{
								if (shape.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillPicture)
								{
									isPictureFill = true;
								}
							}
							catch { }

							if (!isPictureFill)
							{
								InfoBox.ShowWarning($"选中的第 {k} 个对象不是图片，请只选择图片");
								return new { success = false, message = "请只选择图片对象" };
							}
						}
					}

					// 创建临时文件路径
					string pic0Path = System.IO.Path.Combine(apath, "xshape.png");
					string pic1Path = System.IO.Path.Combine(apath, "xshape_1.png");
					string outputPath = System.IO.Path.Combine(apath, "xshape2.png");

					// 清理之前的临时文件
					try
					{
						if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
						if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
						if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
					}
					catch { }

					// 处理多张图片：依次与第一张混合
					Bitmap bmp0 = null;
					PPT.Shape pic0 = null;
					bool hasProcessed = false;

					try
					{
						// k = 1 only prepares the base, and each k of 2 or more is blended and
						// replaced, so with n shapes up to n − 1 new pictures appear.
						for (int k = 1; k <= count; k++)
						{
							if (k == 1)
							{
								// 处理第一张图片
								pic0 = shapes[k];

								// 如果图片有旋转，先粘贴一份副本并按原中心定位
								var rot0 = pic0.Rotation;
								float c0x = 0f, c0y = 0f;
								if (rot0 != 0)
								{
									c0x = pic0.Left + (pic0.Width / 2f);
									c0y = pic0.Top + (pic0.Height / 2f);
									pic0.Copy();
									pic0 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
									pic0.Left = c0x - (pic0.Width / 2f);
									pic0.Top = c0y - (pic0.Height / 2f);
								}
								pic0.Export(pic0Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);

								// 等待文件完全写入
								System.Threading.Thread.Sleep(100);

								if (!System.IO.File.Exists(pic0Path))
								{
									throw new Exception("第一张图片导出失败");
								}

								// 读取第一张图片（避免锁定文件）
								using (var tempBmp0 = new Bitmap(pic0Path))
								{
									bmp0 = new Bitmap(tempBmp0); // 创建副本
								}
								bmp0 = ImageHelper.ResizeImage(bmp0, (int)pic0.Width, (int)pic0.Height);

								try
								{
									System.IO.File.Delete(pic0Path);
								}
								catch { }
							}
							else
							{
								// 处理当前图片
								var pic1 = shapes[k];

								// 如果图片有旋转，先粘贴一份副本并按原中心定位
								var rot1 = pic1.Rotation;
								float c1x = pic1.Left + (pic1.Width / 2f);
								float c1y = pic1.Top + (pic1.Height / 2f);
								if (rot1 != 0)
								{
									pic1.Copy();
									pic1 = slide.Shapes.PasteSpecial(PPT.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse)[1];
									pic1.Left = c1x - (pic1.Width / 2f);
									pic1.Top = c1y - (pic1.Height / 2f);
									// The rotated original is removed once its centred copy
									// exists, and the copy is deleted later, after the blended
									// replacement is added.
									shapes[k].Delete();
								}
								pic1.Export(pic1Path, PPT.PpShapeFormat.ppShapeFormatPNG, 0, 0, PPT.PpExportMode.ppClipRelativeToSlide);

								// 等待文件完全写入
								System.Threading.Thread.Sleep(100);

								if (!System.IO.File.Exists(pic1Path))
								{
									throw new Exception("第" + k + "张图片导出失败");
								}

								// 读取图片
								Bitmap bmp1;
								using (var tempBmp1 = new Bitmap(pic1Path))
								{
									bmp1 = new Bitmap(tempBmp1);
								}
								bmp1 = ImageHelper.ResizeImage(bmp1, (int)pic1.Width, (int)pic1.Height);

								try
								{
									System.IO.File.Delete(pic1Path);
								}
								catch { }

								// 计算重叠区域
								int[] xywh = CalculateImageOverlap(pic0, pic1, bmp0, bmp1);

								// As in the matrix blend, a missing overlap fails the call when
								// exactly two shapes are selected and skips the shape otherwise.
								if (xywh[0] == -1)
								{
									// 如果count < 3，说明只有两张图片且没有重合区域，需要报错
									if (count < 3)
									{
										InfoBox.ShowWarning("两张照片没有重合部分");
										bmp1.Dispose();
										if (bmp0 != null) bmp0.Dispose();
										// This return also passes through the finally below, so
										// the temporary files are cleaned up on this path too.
										return new { success = false, message = "两张照片没有重合部分" };
									}
									// 如果count >= 3，跳过这张没有重合的照片
									bmp1.Dispose();
									continue;
								}

								int w = xywh[0];
								int h = xywh[1];
								int x0 = xywh[2];
								int y0 = xywh[3];
								int x1 = xywh[4];
								int y1 = xywh[5];

								// 应用光效叠加效果
								ApplyLightEffect(bmp0, bmp1, lightEffect, w, h, x0, y0, x1, y1);

								// 保存混合结果
								bmp1.Save(outputPath);

								// 等待文件完全写入
								System.Threading.Thread.Sleep(50);

								// 插入混合后的图片
								var newShape = slide.Shapes.AddPicture(outputPath,
									Microsoft.Office.Core.MsoTriState.msoFalse,
									Microsoft.Office.Core.MsoTriState.msoTrue,
									c1x - (pic1.Width / 2f), c1y - (pic1.Height / 2f),
									pic1.Width, pic1.Height);

								// 释放图片资源
								bmp1.Dispose();
								System.Threading.Thread.Sleep(50);

								// 删除临时文件
								try
								{
									System.IO.File.Delete(outputPath);
								}
								catch { }

								// 删除原有图片
								pic1.Delete();

								// 标记已有图片被处理
								hasProcessed = true;
							}
						}

						// 释放第一张图片
						if (bmp0 != null) bmp0.Dispose();

						if (hasProcessed)
						{
							InfoBox.ShowInfo("光效叠加完成");
							return new { success = true, message = "光效叠加完成" };
						}
						else
						{
							return new { success = false, message = "没有图片被处理" };
						}
					}
					catch
					{
						// bmp0 is disposed here before the rethrow, and the finally still runs
						// afterwards to remove any files.
						if (bmp0 != null) bmp0.Dispose();
						throw;
					}
					finally
					{
						// 确保临时文件被删除
						try
						{
							if (System.IO.File.Exists(pic0Path)) System.IO.File.Delete(pic0Path);
							if (System.IO.File.Exists(pic1Path)) System.IO.File.Delete(pic1Path);
							if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath);
						}
						catch { }
					}
				}
				catch (Exception ex)
				{
					LogHelper.Error("光效叠加处理失败: " + ex.Message, ex);
					InfoBox.ShowError("处理失败: " + ex.Message);
					return new { success = false, message = ex.Message };
				}
			});
		}


		/// <summary>
		/// 应用光效叠加
		/// </summary>
		private static void ApplyLightEffect(Bitmap bmp0, Bitmap bmp1, string effect, int w, int h, int x, int y, int l, int t)
		{
			// Same traversal and alpha rule as ApplyMatrixEffect: only pixels non-transparent in
			// both images are written into bmp1, with alpha a1 × a0 / 255, and bmp0 is only read.
			for (int i = 0; i < w; i++)
			{
				for (int j = 0; j < h; j++)
				{
					Color color0 = bmp0.GetPixel(x + i, y + j);
					Color color1 = bmp1.GetPixel(l + i, t + j);
					int a0 = color0.A;
					int a1 = color1.A;
					if (a0 != 0 && a1 != 0)
					{
						int r = 0, g = 0, b = 0, a = color1.A * color0.A / 255;

						switch (effect)
						{
							// Branches on the base channel. Base 100 with 200 gives 100 × 200 /
							// 128 = 156, and base 200 with 200 gives 255 − 55 × 55 / 128 = 255 −
							// 23 = 232. Both branches stay within 0–255, so no clamp is applied.
							case "overlay":  // 叠加
								r = color0.R <= 128 ? (color0.R * color1.R) / 128 : 255 - ((255 - color0.R) * (255 - color1.R)) / 128;
								g = color0.G <= 128 ? (color0.G * color1.G) / 128 : 255 - ((255 - color0.G) * (255 - color1.G)) / 128;
								b = color0.B <= 128 ? (color0.B * color1.B) / 128 : 255 - ((255 - color0.B) * (255 - color1.B)) / 128;
								break;
							case "soft-light":  // 柔光
								// For bmp1 channels up to 128 the maths is integer: base 100 with
								// 64 gives 100 + (−127 × (100 − 39)) / 255 = 100 − 30 = 70. Above
								// 128 it uses doubles: base 100 with 200 gives 100 + 145 × (0.626
								// − 0.392) ≈ 133.9, truncated to 133. The results are then
								// clamped.
								r = color1.R <= 128 ? color0.R + ((2 * color1.R - 255) * (color0.R - (color0.R * color0.R / 255))) / 255 : (int)(color0.R + (2 * color1.R - 255) * (Math.Sqrt(color0.R * (1 / 255.0)) - color0.R / 255.0));
								g = color1.G <= 128 ? color0.G + ((2 * color1.G - 255) * (color0.G - (color0.G * color0.G / 255))) / 255 : (int)(color0.G + (2 * color1.G - 255) * (Math.Sqrt(color0.G * (1 / 255.0)) - color0.G / 255.0));
								b = color1.B <= 128 ? color0.B + ((2 * color1.B - 255) * (color0.B - (color0.B * color0.B / 255))) / 255 : (int)(color0.B + (2 * color1.B - 255) * (Math.Sqrt(color0.B * (1 / 255.0)) - color0.B / 255.0));
								r = Math.Max(0, Math.Min(255, r));
								g = Math.Max(0, Math.Min(255, g));
								b = Math.Max(0, Math.Min(255, b));
								break;
							case "hard-light":  // 强光
								// The same formulas as overlay, but the branch tests bmp1's
								// channel: base 200 with 100 gives 200 × 100 / 128 = 156.
								r = color1.R <= 128 ? (color0.R * color1.R) / 128 : 255 - ((255 - color0.R) * (255 - color1.R)) / 128;
								g = color1.G <= 128 ? (color0.G * color1.G) / 128 : 255 - ((255 - color0.G) * (255 - color1.G)) / 128;
								b = color1.B <= 128 ? (color0.B * color1.B) / 128 : 255 - ((255 - color0.B) * (255 - color1.B)) / 128;
								break;
							case "vivid-light":  // 鲜光
								// A bmp1 channel of 0 yields 0 and 255 yields 255 directly, so
								// neither divisor can be zero. Otherwise base 100 with 64 gives
								// 100 − 155 × 127 / 128 = 100 − 153 = −53, clamped to 0, and base
								// 100 with 192 gives 100 + 12900 / 126 = 202.
								r = color1.R <= 128 ? (color1.R == 0 ? color1.R : color0.R - ((255 - color0.R) * (255 - 2 * color1.R)) / (2 * color1.R)) :
									(color1.R == 255 ? color1.R : color0.R + ((color0.R * (2 * color1.R - 255)) / (2 * (255 - color1.R))));
								g = color1.G <= 128 ? (color1.G == 0 ? color1.G : color0.G - ((255 - color0.G) * (255 - 2 * color1.G)) / (2 * color1.G)) :
									(color1.G == 255 ? color1.G : color0.G + ((color0.G * (2 * color1.G - 255)) / (2 * (255 - color1.G))));
								b = color1.B <= 128 ? (color1.B == 0 ? color1.B : color0.B - ((255 - color0.B) * (255 - 2 * color1.B)) / (2 * color1.B)) :
									(color1.B == 255 ? color1.B : color0.B + ((color0.B * (2 * color1.B - 255)) / (2 * (255 - color1.B))));
								r = Math.Max(0, Math.Min(255, r));
								g = Math.Max(0, Math.Min(255, g));
								b = Math.Max(0, Math.Min(255, b));
								break;
							default:
								// Unknown names keep bmp1's colour and change only its alpha to
								// the combined value.
								r = color1.R;
								g = color1.G;
								b = color1.B;
								break;
						}

						// The overlay and hard-light results are already in range, and the
						// soft-light and vivid-light results were clamped, so Color.FromArgb
						// always receives valid channels here.
						bmp1.SetPixel(l + i, t + j, Color.FromArgb(a, r, g, b));
					}
				}
			}
		}
		#endregion
	}

}
