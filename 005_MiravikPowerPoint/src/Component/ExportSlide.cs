/*
 * Builds a web-view panel for copying chosen slides of the active presentation into a new file,
 * and carries out that copy. ShowExportSlides loads a local HTML page and answers its requests for
 * default name and folder, folder picking and help. Once the page is ready, it pushes the list of
 * section names to it. Calls that touch PowerPoint go through PptStaHandler.Instance.InvokeOnSTA
 * to reach GetAllSections, GetExportDefaultInfo or DoExportSlidesCore. The core picks a directory
 * and file name, collects slides by selection, section or page list, pastes each one into a new
 * presentation and rebuilds its background when it does not follow the master; it then saves under
 * a name not yet on disk and opens the result. Default name and folder suggestions are kept in
 * static fields for five minutes, shared by every panel.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Every member is static, so instances carry no state; the only shared state is the suggestion
    /// cache below.
    /// </summary>
    public class ExportSlide
    {
        // 缓存系统 - 避免重复调用PowerPoint COM对象
        private static Tuple<string, string> _cachedExportInfo = null;
        /// <summary>
        /// Starts at DateTime.MinValue, and the tuple starts null, so the first call to
        /// GetExportDefaultInfo always reads from PowerPoint.
        /// </summary>
        private static DateTime _cacheTime = DateTime.MinValue;
        /// <summary>
        /// The age check in GetExportDefaultInfo is strict: a value stored at time t is reused for
        /// calls made before t plus five minutes and is recomputed from then on.
        /// </summary>
        private static readonly TimeSpan _cacheExpiry = TimeSpan.FromMinutes(5); // 5分钟缓存过期

        /// <summary>
        /// Returns the panel without showing it. The request handler and the on-ready action both
        /// capture the same form, so replies and the section list go back to the page this control
        /// hosts.
        /// </summary>
        public static UserControl ShowExportSlides()
        {
            string localPage = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "ExportSlides.html");
            var form = new WebViewUserControl(localPage);
            // Each page request arrives as an action name plus a JSON payload, and the returned
            // token is the reply. Help requests and unknown actions are answered with null.
            form.RegisterHandler(async (string action, JObject payload, string id) =>
            {
                switch (action)
                {
                    case "ExportSlides":
                        // A key missing from the payload comes back as a null token, which
                        // Convert.ToString turns into an empty string; DoExportSlidesCore reads
                        // empty file name and directory as "use the default".
                        string pageRangeType = Convert.ToString(payload["pageRangeType"]);
                        string fileName = Convert.ToString(payload["fileName"]);
                        string fileDirectory = Convert.ToString(payload["fileDirectory"]);
                        string selectedSection = Convert.ToString(payload["selectedSection"]); // 如果范围是节，则此为节名
                        string pageNumbers = Convert.ToString(payload["pageNumbers"]); // 如果范围是页码，则此为页码字符串
                        // The reply below reports success as soon as this call returns, whatever
                        // the export did. Range errors, export failures and the success notice all
                        // reach the user through InfoBox inside the core, not through this reply.
                        ExportSlide.DoExportSlides(pageRangeType, fileName, fileDirectory, selectedSection, pageNumbers);
                        return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true, message = "导出任务已启动！" });

                    case "GetDefaultExportInfo":
                        try
                        {
                            // The tuple comes back from the invoke call: Item1 is the suggested
                            // file name and Item2 the suggested directory.
                            var exportInfo = PptStaHandler.Instance.InvokeOnSTA(GetExportDefaultInfo);
                            LogHelper.WriteLog($"获取默认导出信息成功: 文件名={exportInfo.Item1}, 目录={exportInfo.Item2}");
                            
                            return Newtonsoft.Json.Linq.JToken.FromObject(new { 
                                success = true, 
                                fileName = exportInfo.Item1,
                                fileDirectory = exportInfo.Item2
                            });
                        }
                        catch (Exception ex)
                        {
                            // GetExportDefaultInfo catches its own errors, so this path covers
                            // exceptions raised around the invoke itself. The reply still carries
                            // a fallback name and an empty directory, so the page has values to
                            // fill in.
                            LogHelper.Error($"获取默认导出信息失败: {ex.Message}");
                            return Newtonsoft.Json.Linq.JToken.FromObject(new { 
                                success = false, 
                                message = ex.Message,
                                fileName = "新建演示文稿",
                                fileDirectory = ""
                            });
                        }

                    case "SelectFolder":
                        // The dialog is disposed when the case returns. A cancelled dialog and a
                        // blank selected path both produce success = false.
                        using (var folderDialog = new FolderBrowserDialog())
                        {
                            folderDialog.Description = "选择导出目录";
                            if (folderDialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                            {
                                return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true, folderPath = folderDialog.SelectedPath });
                            }
                            else
                            {
                                return Newtonsoft.Json.Linq.JToken.FromObject(new { success = false, message = "未选择文件夹" });
                            }
                        }
                    case "ShowHelp":
                        try
                        {
                            LogHelper.Info("收到ShowHelp请求");
                            
                            // Each field falls back to an empty string when the payload, the key
                            // or its value is null, so ShowCtrlHelp is always called with non-null
                            // strings.
                            string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                            string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                            string helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                            
                            LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                            
                            // The inner catch logs a failure of the help display itself, and the
                            // outer catch logs failures while reading the payload. Either way the
                            // case answers with null.
                            try
                            {
                                LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                            }

                            LogHelper.Info("ShowHelp请求处理完成，返回null");
                            return null;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                            return null;
                        }
                    default:
                        // Unknown actions are only logged, together with their payload, and
                        // answered with null.
                        LogHelper.WriteLog($"未知操作请求: {action},{payload.ToString()}");
                        return null;
                }
            });

            // 页面加载完成后发送节信息
            form.AddOnReadyActionAsync(async web =>
            {
                // 获取所有节信息
                var sections = PptStaHandler.Instance.InvokeOnSTA(GetAllSections);
                // GetAllSections runs through the invoke first, and its list goes to the page as
                // the SetSections message. The list is empty when the presentation has no sections
                // or reading them failed.
                form.SendSafeMessage("SetSections", JToken.FromObject(sections));
            });

            return form;
        }

        /// <summary>
        /// 获取PPT中的所有节名称
        /// </summary>
        /// <returns>节名称列表</returns>
        private static List<string> GetAllSections()
        {
            // Stays empty when there is no active presentation or it has no sections. If an
            // exception is thrown partway through, the names read before it are kept and returned.
            List<string> sections = new List<string>();

            try
            {
                Application pptApp = PptHandler.Instance.pptApp;
                _Presentation presentation = pptApp.ActivePresentation;

                if (presentation != null)
                {
                    SectionProperties sectionProperties = presentation.SectionProperties;
                    int sectionsCount = sectionProperties.Count;

                    // Section indexes are 1-based, so the loop runs from 1 to Count inclusive;
                    // with three sections it reads Name(1), Name(2) and Name(3) in order.
                    for (int i = 1; i <= sectionsCount; i++)
                    {
                        sections.Add(sectionProperties.Name(i));
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the on-ready action still sends
                // whatever list was built.
                LogHelper.Error($"获取PPT节信息异常：{ex.Message}");
            }

            return sections;
        }

        /// <summary>
        /// 获取导出对话框默认文件名和目录（高性能版本）
        /// </summary>
        /// <returns>元组：默认文件名，默认目录</returns>
        private static Tuple<string, string> GetExportDefaultInfo()
        {
            // Every exit writes its result to the cache, including the no-application,
            // no-presentation and exception fallbacks. A fallback answer is therefore also reused
            // until the five minutes have passed.
            try
            {
                // 检查缓存
                if (_cachedExportInfo != null && DateTime.Now - _cacheTime < _cacheExpiry)
                {
                    // A cache hit returns the stored tuple without reading PowerPoint, even if a
                    // different presentation has become active since it was stored.
                    LogHelper.WriteLog($"使用缓存的导出信息");
                    return _cachedExportInfo;
                }

                // 获取PowerPoint应用程序实例和当前演示文稿 (只调用一次)
                Application pptApp = PptHandler.Instance.pptApp;
                // Without an application object the suggestion is the generic new-presentation
                // name on the Desktop.
                if (pptApp == null)
                {
                    LogHelper.Error("PowerPoint应用程序未初始化");
                    var defaultResult = Tuple.Create("新建演示文稿", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    _cachedExportInfo = defaultResult;
                    _cacheTime = DateTime.Now;
                    return defaultResult;
                }

                // ActivePresentation is read once here and reused for FullName, Name and the
                // folder below.
                _Presentation presentation = pptApp.ActivePresentation;
                if (presentation == null)
                {
                    LogHelper.Error("没有活动的演示文稿");
                    var defaultResult = Tuple.Create("新建演示文稿", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    _cachedExportInfo = defaultResult;
                    _cacheTime = DateTime.Now;
                    return defaultResult;
                }

                // 一次性获取所有属性并复用
                string fullName = presentation.FullName;
                // An empty FullName is taken to mean the presentation has never been saved.
                bool isSaved = !string.IsNullOrEmpty(fullName);

                string defaultFileName = string.Empty;
                string defaultFolder = string.Empty;

                // 根据文件保存状态设置默认值
                if (isSaved)
                {
                    // 已保存的文件 - 复用已获取的属性
                    defaultFileName = Path.GetFileNameWithoutExtension(presentation.Name) + "-提取";
                    // For a saved Deck.pptx in C:\Work the suggestion is the name Deck-提取 in
                    // C:\Work. The extension is dropped because the page works with the bare name.
                    defaultFolder = Path.GetDirectoryName(fullName);
                    LogHelper.WriteLog($"已保存文件: {presentation.Name}, 默认文件名: {defaultFileName}, 默认目录: {defaultFolder}");
                }
                else
                {
                    // 未保存的演示文稿
                    defaultFileName = "新建演示文稿";
                    // The unsaved case suggests a fixed export subfolder on the Desktop, which is
                    // created below if it does not exist.
                    defaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "大眼夹PPT助手导出");
                    LogHelper.WriteLog($"未保存文件, 默认文件名: {defaultFileName}, 默认目录: {defaultFolder}");
                }

                // 确保默认目录存在
                if (!Directory.Exists(defaultFolder))
                {
                    try
                    {
                        // If creation fails, the suggestion falls back to the Desktop itself
                        // instead of failing the request.
                        Directory.CreateDirectory(defaultFolder);
                        LogHelper.WriteLog($"创建目录: {defaultFolder}");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"创建目录失败: {ex.Message}");
                        defaultFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    }
                }

                // Item1 is the file name without extension and Item2 the directory.
                // ShowExportSlides sends them to the page in that order.
                var result = Tuple.Create(defaultFileName, defaultFolder);
                
                // 更新缓存
                _cachedExportInfo = result;
                _cacheTime = DateTime.Now;
                
                return result;
            }
            catch (Exception ex)
            {
                // The fallback here matches the no-application case: generic name, Desktop folder,
                // and it is cached like any other result.
                LogHelper.Error($"获取默认导出信息异常: {ex.Message}");
                // 出现异常时返回默认值
                var defaultResult = Tuple.Create("新建演示文稿", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                _cachedExportInfo = defaultResult;
                _cacheTime = DateTime.Now;
                return defaultResult;
            }
        }

        /// <summary>
        /// Runs the core through InvokeOnSTA with the page's raw values. The ExportSlides request
        /// handler calls this and then replies.
        /// </summary>
        public static void DoExportSlides(string pageRangeType, string fileName, string fileDirectory, string selectedSection, string pageNumbers)
        {
            PptStaHandler.Instance.InvokeOnSTA(() => DoExportSlidesCore(pageRangeType, fileName, fileDirectory, selectedSection, pageNumbers));
        }

        /// <summary>
        /// pageRangeType must be "current", "section" or "page"; any other value ends with an
        /// InfoBox message before a new presentation is created.
        /// </summary>
        private static void DoExportSlidesCore(string pageRangeType, string fileName, string fileDirectory, string selectedSection, string pageNumbers)
        {
            Application pptApp = PptHandler.Instance.pptApp;

            _Presentation currentPresentation = pptApp.ActivePresentation;
            // Uses the same empty-FullName test as GetExportDefaultInfo, so the defaults below
            // line up with what the page was offered.
            bool isPresentationSaved = !string.IsNullOrEmpty(currentPresentation.FullName);

            // Defaults follow GetExportDefaultInfo, except the unsaved-file folder name is built
            // from MiravikInfo.ProductName here.
            if (string.IsNullOrEmpty(fileDirectory))
            {
                if (isPresentationSaved)
                {
                    fileDirectory = Path.GetDirectoryName(currentPresentation.FullName);
                }
                else
                {
                    fileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), MiravikInfo.ProductName + "导出");
                }

                // The directory is created only when it was defaulted here. A directory supplied
                // by the page is used as given and is not created.
                if (!Directory.Exists(fileDirectory))
                {
                    Directory.CreateDirectory(fileDirectory);
                }
            }

            // 如果文件名为空，则生成默认文件名
            if (string.IsNullOrEmpty(fileName))
            {
                string slideFileText = string.Empty;
                if (isPresentationSaved)
                {
                    slideFileText = Path.GetFileNameWithoutExtension(currentPresentation.Name) + "-提取";
                }
                else
                {
                    slideFileText = "新建演示文稿";
                }

                // For a saved Deck.pptx the default becomes Deck-提取_ followed by a 14-digit
                // yyyyMMddHHmmss timestamp and .pptx, so exports made in different seconds get
                // different names.
                fileName = string.Format("{0}_{1:yyyyMMddHHmmss}.pptx", slideFileText, DateTime.Now);
            }
            else if (!Path.HasExtension(fileName))
            {
                // Any existing extension is kept: report becomes report.pptx, while report.v2 is
                // left unchanged and saved under that name.
                fileName = fileName + ".pptx";
            }

            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(fileDirectory))
            {
                InfoBox.ShowInfo("文件名或目录不能为空");
                return;
            }

            // The Slide objects collected here are released as COM objects in the copy loop's
            // finally block, each one right after it has been pasted.
            List<Slide> slidesToExport = new List<Slide>(); // 用于收集要导出的Slide对象
            
            // 根据页面范围类型获取要导出的幻灯片
            if (pageRangeType == "current")
            {
                // 当前页面/选中页面
                Selection selection = pptApp.ActiveWindow.Selection;
                // Selected slides and selected shapes both expose SlideRange. The sort restores
                // deck order, so a selection made as slides 5 then 2 is exported as 2, 5.
                if (selection.Type == PpSelectionType.ppSelectionSlides || selection.Type == PpSelectionType.ppSelectionShapes)
                {
                    // 选中幻灯片或幻灯片内的形状
                    foreach (Slide slide in selection.SlideRange)
                    {
                        slidesToExport.Add(slide);
                    }
                    // 按页码排序
                    slidesToExport = slidesToExport.OrderBy(s => s.SlideIndex).ToList();
                }
                else
                {
                    // 没有选中幻灯片或形状，使用当前活动幻灯片
                    slidesToExport.Add((Slide)pptApp.ActiveWindow.View.Slide);
                }
            }
            else if (pageRangeType == "section")
            {
                // 指定节
                if (string.IsNullOrEmpty(selectedSection))
                {
                    InfoBox.ShowInfo("请输入需要导出的节");
                    return;
                }
                
                _Application _pptApp1 = pptApp;
                _Presentation _presentation1 = _pptApp1.ActivePresentation;
                SectionProperties sectionProperties = _presentation1.SectionProperties;
                int sectionCount = sectionProperties.Count;
                
                // Names are compared exactly and the first match wins, after which the loop stops.
                // With FirstSlide 4 and SlidesCount 3 the slides taken are 4, 5 and 6.
                for (int i = 1; i <= sectionCount; i++)
                {
                    if (sectionProperties.Name(i) == selectedSection)
                    {
                        int firstSlideIndex = sectionProperties.FirstSlide(i);
                        int slidesInCurSectionCount = sectionProperties.SlidesCount(i);
                        
                        for (int j = 0; j < slidesInCurSectionCount; j++)
                        {
                            slidesToExport.Add((Slide)_presentation1.Slides[firstSlideIndex + j]);
                        }
                        break;
                    }
                }
                
                // Zero slides here means either that no section has this name or that the section
                // is empty; one message covers both.
                if (slidesToExport.Count == 0)
                {
                    InfoBox.ShowInfo("未找到名为 '" + selectedSection + "' 的节，或该节不包含幻灯片。");
                    return;
                }
            }
            else if (pageRangeType == "page")
            {
                // 指定页码
                if (string.IsNullOrEmpty(pageNumbers))
                {
                    InfoBox.ShowInfo("请输入需要导出的页码");
                    return;
                }

                _Presentation _presentation = pptApp.ActivePresentation;
                int totalSlidesCount = _presentation.Slides.Count;
                List<int> pageIndexes = new List<int>();
                
                // 解析页码字符串，支持单页码(如: 1,3,5)和页码范围(如: 2-5)
                string[] pageRanges = pageNumbers.Split(',');
                // Worked example with 6 slides: "1, 3-5,3,9" yields 1, 3, 4, 5, 3, 9. After
                // Distinct and sorting this becomes 1, 3, 4, 5, 9; 9 is logged as invalid, so
                // slides 1, 3, 4 and 5 are exported.
                foreach (string range in pageRanges)
                {
                    if (range.Contains("-"))
                    {
                        // 处理页码范围 (如 2-5)
                        string[] rangeParts = range.Split('-');
                        // A range needs exactly two integer parts. A reversed range such as 5-2
                        // adds nothing, and text like -3 or 1-2-3 is skipped without a message.
                        if (rangeParts.Length == 2 && 
                            int.TryParse(rangeParts[0], out int start) && 
                            int.TryParse(rangeParts[1], out int end))
                        {
                            // 添加范围内所有页码
                            for (int i = start; i <= end; i++)
                            {
                                pageIndexes.Add(i);
                            }
                        }
                    }
                    else
                    {
                        // 处理单页码
                        if (int.TryParse(range, out int pageNumber))
                        {
                            // Entries that are not integers, including the empty entry left by a
                            // trailing comma, are skipped silently.
                            pageIndexes.Add(pageNumber);
                        }
                    }
                }
                
                // 去重并排序页码
                foreach (int pageIndex in pageIndexes.Distinct().OrderBy(p => p))
                {
                    // 验证页码范围
                    if (pageIndex >= 1 && pageIndex <= totalSlidesCount)
                    {
                        // Slides are added in ascending page order, which is also the order in
                        // which they are pasted into the new file.
                        slidesToExport.Add(_presentation.Slides[pageIndex]);
                    }
                    else
                    {
                        LogHelper.WriteLog(string.Format("无效的页码：{0}", pageIndex)); 
                    }
                }
                
                // Reached when every entry was unparsable or outside 1..slide count.
                if (slidesToExport.Count == 0)
                {
                    InfoBox.ShowInfo("未找到有效的页码进行导出。");
                    return;
                }
            }
            else
            {
                InfoBox.ShowInfo("未知的页面范围类型");
                return;
            }
            
            // 如果没有幻灯片要导出，提示用户
            if (slidesToExport.Count == 0)
            {
                // Empty section and page lists have already returned above, so this check only
                // applies to the current-selection branch.
                InfoBox.ShowInfo("没有可导出的幻灯片");
                return;
            }
            
            // 创建新的演示文稿
            try
            {
                // The new presentation is created without a window (msoFalse). Every later edit,
                // the save and the close happen on this hidden presentation.
                Presentation presentationNew = pptApp.Presentations.Add(MsoTriState.msoFalse);
                
                // 复制选中的幻灯片到新演示文稿
                foreach (Slide slide1 in slidesToExport)
                {
                    // 复制当前幻灯片
                    Slide slide = null;
                    FillFormat fillSource = null;
                    FillFormat fillCurrent = null;
                    string imageSavedPath = string.Empty;
                    try
                    {
                        // Copy and Paste go through the system clipboard, which is left holding
                        // the last copied slide. Paste returns a slide range whose first item is
                        // the slide just pasted.
                        slide1.Copy();
                        slide = presentationNew.Slides.Paste()[1];
                        // Design and ColorScheme are reassigned from the source so the pasted
                        // slide carries the source design and colour scheme into the new file.
                        slide.Design = slide1.Design;
                        slide.ColorScheme = slide1.ColorScheme;
                        // 复制背景样式
                        fillSource = slide1.Background.Fill;
                        fillCurrent = slide.Background.Fill;
                        // Master shapes are only switched on here, never switched off.
                        if (slide1.DisplayMasterShapes == MsoTriState.msoTrue)
                            slide.DisplayMasterShapes = MsoTriState.msoTrue;
                        // The background is rebuilt only for slides that do not follow the master.
                        // Slides that do follow it rely on the design copied above.
                        if (slide1.FollowMasterBackground == MsoTriState.msoFalse)
                        {
                            slide.FollowMasterBackground = MsoTriState.msoFalse;
                            #region 填充样式
                            // 填充方式-纯色填充
                            if (fillSource.Type == MsoFillType.msoFillSolid)
                            {
                                // A solid fill copies the foreground RGB and the transparency,
                                // then assigns the back colour object.
                                fillCurrent.ForeColor.RGB = fillSource.ForeColor.RGB;
                                fillCurrent.Transparency = fillSource.Transparency;
                                fillCurrent.BackColor = fillSource.BackColor;
                            }
                            // 填充方式-渐变填充
                            else if (fillSource.Type == MsoFillType.msoFillGradient)
                            {
                                // Each source gradient style maps to a one-colour gradient of the
                                // same style, with variant 1 and degree 1. The diagonal,
                                // horizontal and vertical styles also copy the angle; centre,
                                // title and corner do not; a mixed style becomes diagonal-down.
                                if (fillSource.GradientStyle == MsoGradientStyle.msoGradientDiagonalUp)
                                {
                                    fillCurrent.OneColorGradient(MsoGradientStyle.msoGradientDiagonalUp, 1, 1);
                                    fillCurrent.GradientAngle = fillSource.GradientAngle;
                                }
                                else if (fillSource.GradientStyle == MsoGradientStyle.msoGradientDiagonalDown)
                                {
                                    fillCurrent.OneColorGradient(MsoGradientStyle.msoGradientDiagonalDown, 1, 1);
                                    fillCurrent.GradientAngle = fillSource.GradientAngle;
                                }
                                else if (fillSource.GradientStyle == MsoGradientStyle.msoGradientFromCenter)
                                {
                                    fillCurrent.OneColorGradient(MsoGradientStyle.msoGradientFromCenter, 1, 1);
                                }
                                else if (fillSource.GradientStyle == MsoGradientStyle.msoGradientFromTitle)
                                {
                                    fillCurrent.OneColorGradient(MsoGradientStyle.msoGradientFromTitle, 1, 1);
                                }
                                else if (fillSource.GradientStyle == MsoGradientStyle.msoGradientHorizontal)
                                {
                                    fillCurrent.OneColorGradient(MsoGradientStyle.msoGradientHorizontal, 1, 1);
                                    fillCurrent.GradientAngle = fillSource.GradientAngle;
                                }
                                else if (fillSource.GradientStyle == MsoGradientStyle.msoGradientVertical)
                                {
                                    fillCurrent.OneColorGradient(MsoGradientStyle.msoGradientVertical, 1, 1);
                                    fillCurrent.GradientAngle = fillSource.GradientAngle;
                                }
                                else if (fillSource.GradientStyle == MsoGradientStyle.msoGradientFromCorner)
                                {
                                    fillCurrent.OneColorGradient(MsoGradientStyle.msoGradientFromCorner, 1, 1);
                                }
                                else if (fillSource.GradientStyle == MsoGradientStyle.msoGradientMixed)
                                {
                                    fillCurrent.OneColorGradient(MsoGradientStyle.msoGradientDiagonalDown, 1, 1);
                                }
                                // The stop count is read from the new fill. The copy loop then
                                // transfers colour, position, transparency and brightness for
                                // stops 1 through that count, indexing the source stops by the
                                // same number.
                                int iSourceGradietntStopsCount = fillCurrent.GradientStops.Count;
                                if (iSourceGradietntStopsCount != 2)
                                {
                                    for (int j = 1; j <= iSourceGradietntStopsCount; j++)
                                    {
                                        fillCurrent.GradientStops.Insert(0 + j - j, 0.0f, 0.0f);
                                    }
                                }
                                for (int j = 1; j <= iSourceGradietntStopsCount; j++)
                                {
                                    fillCurrent.GradientStops[j].Color.RGB = fillSource.GradientStops[j].Color.RGB;
                                    fillCurrent.GradientStops[j].Position = fillSource.GradientStops[j].Position;
                                    fillCurrent.GradientStops[j].Transparency = fillSource.GradientStops[j].Transparency;
                                    fillCurrent.GradientStops[j].Color.Brightness = fillSource.GradientStops[j].Color.Brightness;
                                }
                            }
                            else if (fillSource.Type == MsoFillType.msoFillPicture)
                            {
                                // A picture background is rebuilt by rendering the source slide to
                                // a temporary JPEG, named from the slide name plus a new GUID, at
                                // the new presentation's slide size.
                                imageSavedPath = Path.Combine(Path.GetTempPath(), string.Format("{0}_{1}.jpg", slide1.Name, Guid.NewGuid()));
                                if (slide1.Shapes.Count > 0)
                                {
                                    // Every shape is hidden during the export so the image holds
                                    // only the background, and then each is made visible again.
                                    foreach (Shape shape in slide1.Shapes)
                                    {
                                        shape.Visible = MsoTriState.msoFalse;
                                    }
                                    slide1.Export(imageSavedPath, "jpg", (int)presentationNew.PageSetup.SlideWidth, (int)presentationNew.PageSetup.SlideHeight);
                                    foreach (Shape shape in slide1.Shapes)
                                    {
                                        shape.Visible = MsoTriState.msoTrue;
                                    }
                                }
                                else
                                {
                                    slide1.Export(imageSavedPath, "jpg", (int)presentationNew.PageSetup.SlideWidth, (int)presentationNew.PageSetup.SlideHeight);
                                }
                                // The rendered image becomes the new slide's background picture,
                                // and the temporary file is deleted afterwards.
                                fillCurrent.UserPicture(imageSavedPath);

                                if (System.IO.File.Exists(imageSavedPath))
                                {
                                    System.IO.File.Delete(imageSavedPath);
                                }
                            }
                            else if (fillSource.Type == MsoFillType.msoFillPatterned)
                            {
                                // Only the pattern type is passed on.
                                fillCurrent.Patterned(fillSource.Pattern);
                            }
                            else if (fillSource.Type == MsoFillType.msoFillTextured)
                            {
                                // Preset textures are reapplied by their preset id. User-defined
                                // and mixed textures take the same render-to-JPEG route as picture
                                // fills, applied through UserTextured.
                                if (fillSource.TextureType == MsoTextureType.msoTexturePreset)
                                {
                                    fillCurrent.PresetTextured(fillSource.PresetTexture);
                                }
                                else if (fillSource.TextureType == MsoTextureType.msoTextureUserDefined || fillSource.TextureType == MsoTextureType.msoTextureTypeMixed)
                                {
                                    imageSavedPath = System.IO.Path.Combine(Path.GetTempPath(), string.Format("{0}_{1}.jpg", slide1.Name, Guid.NewGuid()));
                                    if (slide1.Shapes.Count > 0)
                                    {
                                        foreach (Shape shape in slide1.Shapes)
                                        {
                                            shape.Visible = MsoTriState.msoFalse;
                                        }
                                        slide1.Export(imageSavedPath, "jpg", (int)presentationNew.PageSetup.SlideWidth, (int)presentationNew.PageSetup.SlideHeight);
                                        foreach (Shape shape in slide1.Shapes)
                                        {
                                            shape.Visible = MsoTriState.msoTrue;
                                        }
                                    }
                                    else
                                    {
                                        slide1.Export(imageSavedPath, "jpg", (int)presentationNew.PageSetup.SlideWidth, (int)presentationNew.PageSetup.SlideHeight);
                                    }
                                    fillCurrent.UserTextured(imageSavedPath);
                                    if (System.IO.File.Exists(imageSavedPath))
                                    {
                                        System.IO.File.Delete(imageSavedPath);
                                    }
                                }

                                // Tiling, alignment, scale and offsets are copied for every
                                // textured fill, preset or not, after the texture itself is set.
                                if (fillSource.TextureTile == MsoTriState.msoTrue)
                                {
                                    fillCurrent.TextureTile = MsoTriState.msoTrue;
                                }
                                else
                                {
                                    fillCurrent.TextureTile = MsoTriState.msoFalse;
                                }
                                fillCurrent.TextureAlignment = fillSource.TextureAlignment;
                                fillCurrent.TextureHorizontalScale = fillSource.TextureHorizontalScale;
                                fillCurrent.TextureVerticalScale = fillSource.TextureVerticalScale;
                                fillCurrent.TextureOffsetX = fillSource.TextureOffsetX;
                                fillCurrent.TextureOffsetY = fillSource.TextureOffsetY;
                            }
                            #endregion
                        }
                    }
                    finally
                    {
                        // These releases run even when a step above throws, so a failure on one
                        // slide reaches the outer catch with that slide's COM references already
                        // released. Because slide1 comes from slidesToExport, it must not be used
                        // again after this point.
                        if (fillCurrent != null)
                        {
                            if (System.Runtime.InteropServices.Marshal.IsComObject(fillCurrent)) System.Runtime.InteropServices.Marshal.ReleaseComObject(fillCurrent);
                        }
                        if (fillSource != null)
                        {
                            if (System.Runtime.InteropServices.Marshal.IsComObject(fillSource)) System.Runtime.InteropServices.Marshal.ReleaseComObject(fillSource);
                        }
                        if (slide != null)
                        {
                            if (System.Runtime.InteropServices.Marshal.IsComObject(slide)) System.Runtime.InteropServices.Marshal.ReleaseComObject(slide);
                        }
                        if (slide1 != null)
                        {
                            if (System.Runtime.InteropServices.Marshal.IsComObject(slide1)) System.Runtime.InteropServices.Marshal.ReleaseComObject(slide1);
                        }
                    }
                }
                
                // Only the first slide is checked: if it has no shapes at all, it is deleted
                // before saving.
                if (presentationNew.Slides.Count > 0 && presentationNew.Slides[1].Shapes.Count == 0)
                {
                    presentationNew.Slides[1].Delete();
                }
                
                // 保存新演示文稿
                string fileNameWithoutEx = Path.GetFileNameWithoutExtension(fileName);
                string extension = Path.GetExtension(fileName);
                // Collision example: when Deck.pptx exists, the loop tries Deck(1).pptx, then
                // Deck(2).pptx, and keeps the first name not found on disk.
                string destFullPath = Path.Combine(fileDirectory, fileName);
                int index = 0;
                while (File.Exists(destFullPath))
                {
                    index++;
                    fileName = string.Format("{0}({1}){2}", fileNameWithoutEx, index, extension);
                    destFullPath = Path.Combine(fileDirectory, fileName);
                }
                
                string fileFullPath = destFullPath;
                // Saved in the default format. The hidden presentation is closed straight
                // afterwards, before the file is launched below.
                presentationNew.SaveAs(fileFullPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
                presentationNew.Close();
                
                // 显示成功消息
                InfoBox.ShowInfo("导出成功！");
                
                // 打开导出的文件
                LogHelper.Info("尝试打开文件: " + fileFullPath);
                try
                {
                    // Opens the saved file with its associated program. A missing file association
                    // surfaces as Win32Exception and gets its own message.
                    System.Diagnostics.Process.Start(fileFullPath);
                }
                catch (System.ComponentModel.Win32Exception winEx)
                {
                    InfoBox.ShowInfo("无法打开文件。请检查文件关联或确保已安装PowerPoint。错误信息: " + winEx.Message);
                    LogHelper.Error("打开PPT文件失败 (Win32Exception): " + winEx.Message + ", 文件路径: " + fileFullPath);
                }
                catch (Exception ex)
                {
                    InfoBox.ShowInfo("打开文件时发生未知错误: " + ex.Message);
                    LogHelper.Error("打开PPT文件失败 (未知错误): " + ex.Message + ", 文件路径: " + fileFullPath);
                }
            }
            catch (Exception ex)
            {
                // Any exception from creating the presentation, pasting, rebuilding a background
                // or saving ends here, with an InfoBox message and a log entry.
                InfoBox.ShowInfo("导出失败：" + ex.Message);
                LogHelper.Error("导出PPT页面异常：" + ex.Message);
            }
        }
    }
}
