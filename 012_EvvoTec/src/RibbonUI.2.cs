/*
 * Serves the callbacks behind a set of Excel ribbon controls for cost-estimation templates and
 * measurement-rule reference books. Menu-content callbacks return ribbon XML fragments whose
 * button ids and tags are read back by the click handlers. btnOpenTemplate_Click maps a button id
 * to a template file under the add-in's Resources folder. OpenTemplateWorkbookWithUndo then opens
 * that file as a new workbook inside an undo transaction. The rule-book handlers look a book up by
 * the bookId stored in a button's tag and open it in a window. Their display settings are
 * persisted to application settings, and an in-memory value is restored if saving fails.
 */
using MelraTec.Common;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Controls.Menu;
using MelraTec;
using Miravik.License;
using Miravik.Model;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.SQLite;
using Miravik.SQLite.MetrologicalRule;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace EvvoTec
{
    public partial class RibbonUI : IRibbonExtensibility
    {
        /// <summary>
        /// Supplies the content of a dynamic ribbon menu with seven template buttons, chapters 100
        /// through 700. Every button's onAction points at btnOpenTemplate_Click, and each id,
        /// btnGenerate100 to btnGenerate700, must match a case in that method's switch, or the
        /// click opens nothing.
        /// </summary>
        public string GetDomesticListStandard2009(IRibbonControl control)
        {
            string generateStuff =

                "<button id='btnGenerate100' label='生成09版国内招标文件工程量清单100章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单100章' " +
                    "supertip='生成09版国内招标文件工程量清单100章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />\r\n" +

                "<button id='btnGenerate200' label='生成09版国内招标文件工程量清单200章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单200章' " +
                    "supertip='生成09版国内招标文件工程量清单200章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />\r\n" +

                "<button id='btnGenerate300' label='生成09版国内招标文件工程量清单300章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单300章' " +
                    "supertip='生成09版国内招标文件工程量清单300章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />\r\n" +

                "<button id='btnGenerate400' label='生成09版国内招标文件工程量清单400章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单400章' " +
                    "supertip='生成09版国内招标文件工程量清单400章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />\r\n" +

                "<button id='btnGenerate500' label='生成09版国内招标文件工程量清单500章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单500章' " +
                    "supertip='生成09版国内招标文件工程量清单500章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />\r\n" +

                "<button id='btnGenerate600' label='生成09版国内招标文件工程量清单600章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单600章' " +
                    "supertip='生成09版国内招标文件工程量清单600章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />\r\n" +

                "<button id='btnGenerate700' label='生成09版国内招标文件工程量清单700章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单700章' " +
                    "supertip='生成09版国内招标文件工程量清单700章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />";



            // Wraps the buttons in a menu element with the 2009/07 customUI namespace, which a
            // dynamic menu's returned XML must declare to be accepted.
            return string.Format("<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>{0}</menu>", generateStuff);
        }




        /// <summary>
        /// Resolves the clicked button's id to a template path, then opens it as a new workbook.
        /// The path is the add-in's current path, plus Resources, plus a per-id relative file. If
        /// no file with content exists locally, File_web is asked about the same path, and the
        /// template is opened only if it returns true. Any exception from either step is shown to
        /// the user as its message.
        /// </summary>
        public void btnOpenTemplate_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                try
                {
                    string currentPath = MiravikInfo.CurrentPath;
                    string filePath = currentPath + "Resources\\";

                    // Removes a bin\Debug\ segment so that a run from the build output folder
                    // looks in the project's Resources folder instead. Replace acts on every
                    // occurrence anywhere in the path.
                    filePath = filePath.Replace("bin\\Debug\\", "");

                    // Each case appends a path relative to Resources; some templates sit in
                    // subfolders such as Model or CQ_BOQ. The 09-edition chapter files end in
                    // .xlt, the summary sheet in .xlsx, and most others in .xltx.
                    switch (control.Id)
                    {
                        case "btnLoanCalculation":
                            filePath += "建设期贷款利息计算.xltx";
                            break;

                        case "btnFeeCalculation":
                            filePath += "费率计算.xltx";
                            break;

                        case "btnSelfGeneratingPriceCalculation":
                            filePath += "自发电单价计算.xltx";
                            break;

                        case "btnRecyclingAmountCalculation":
                            filePath += "回收金额计算.xltx";
                            break;

                        //水利工程
                        case "btnWaterConservancyLaborBudgetPriceStandard":
                            filePath += @"Model\水利工程人工预算单价标准.xltx";
                            break;
                        case "btnWaterConservancyMaterialBasePriceTable":
                            filePath += @"Model\水利工程材料基价表.xltx";
                            break;

                        case "btnGenerate100":
                            filePath += @"09版国内招标文件工程量清单100章.xlt";
                            break;

                        case "btnGenerate200":
                            filePath += @"09版国内招标文件工程量清单200章.xlt";
                            break;

                        case "btnGenerate300":
                            filePath += @"09版国内招标文件工程量清单300章.xlt";
                            break;

                        case "btnGenerate400":
                            filePath += @"09版国内招标文件工程量清单400章.xlt";
                            break;

                        case "btnGenerate500":
                            filePath += @"09版国内招标文件工程量清单500章.xlt";
                            break;

                        case "btnGenerate600":
                            filePath += @"09版国内招标文件工程量清单600章.xlt";
                            break;

                        case "btnGenerate700":
                            filePath += @"09版国内招标文件工程量清单700章.xlt";
                            break;

                        case "btnZJX2013Charges":
                            filePath += @"Model\中价协(2013)35号《收费标准》.xltx";
                            break;

                        case "btnGenerate100_2018":
                            filePath += @"2018公路工程清单计量规范表\2018公路工程第100章清单计量规范表.xltx";
                            break;
                        case "btnGenerate200_2018":
                            filePath += @"2018公路工程清单计量规范表\2018公路工程第200章清单计量规范表.xltx";
                            break;
                        case "btnGenerate300_2018":
                            filePath += @"2018公路工程清单计量规范表\2018公路工程第300章清单计量规范表.xltx";
                            break;
                        case "btnGenerate400_2018":
                            filePath += @"2018公路工程清单计量规范表\2018公路工程第400章清单计量规范表.xltx";
                            break;
                        case "btnGenerate500_2018":
                            filePath += @"2018公路工程清单计量规范表\2018公路工程第500章清单计量规范表.xltx";
                            break;
                        case "btnGenerate600_2018":
                            filePath += @"2018公路工程清单计量规范表\2018公路工程第600章清单计量规范表.xltx";
                            break;
                        case "btnGenerate700_2018":
                            filePath += @"2018公路工程清单计量规范表\2018公路工程第700章清单计量规范表.xltx";
                            break;
                        case "btnGenerate000_2018":
                            filePath += @"2018公路工程清单计量规范表\2018公路工程清单计量规范表汇总.xlsx";
                            break;

                        case "btnGenerate100_Chongqing":
                            filePath += @"CQ_BOQ\重庆公路工程第100章工程量清单计量规范表.xltx";
                            break;
                        case "btnGenerate200_Chongqing":
                            filePath += @"CQ_BOQ\重庆公路工程第200章工程量清单计量规范表.xltx";
                            break;
                        case "btnGenerate300_Chongqing":
                            filePath += @"CQ_BOQ\重庆公路工程第300章工程量清单计量规范表.xltx";
                            break;
                        case "btnGenerate400_Chongqing":
                            filePath += @"CQ_BOQ\重庆公路工程第400章工程量清单计量规范表.xltx";
                            break;
                        case "btnGenerate500_Chongqing":
                            filePath += @"CQ_BOQ\重庆公路工程第500章工程量清单计量规范表.xltx";
                            break;
                        case "btnGenerate600_Chongqing":
                            filePath += @"CQ_BOQ\重庆公路工程第600章工程量清单计量规范表.xltx";
                            break;
                        case "btnGenerate700_Chongqing":
                            filePath += @"CQ_BOQ\重庆公路工程第700章工程量清单计量规范表.xltx";
                            break;
                        case "btnGenerate900_Chongqing":
                            filePath += @"CQ_BOQ\重庆公路工程第900章工程量清单计量规范表.xltx";
                            break;

                        //长龙
                        case "btnChangLong_qiaodun":
                            filePath += @"长龙项目表格规范\桥墩立柱及桩基数量统计.xlsx";
                            break;
                        case "btnChangLong_ZhuangJi":
                            filePath += @"长龙项目表格规范\桩基统计表.xlsx";
                            break;
                        case "btnChangLong_GangJiao":
                            filePath += @"长龙项目表格规范\钢绞线统计表.xlsx";
                            break;
                        case "btnChangLong_SuiDao":
                            filePath += @"长龙项目表格规范\台帐基础数据库.xlsx";
                            break;

                        //基础工程表
                        case "btnEngineering_table":
                            filePath += @"长龙项目表格规范\基础工程表.xlsx";
                            break;

                        case "btnKeRui_table":
                            filePath += @"长龙项目表格规范\易造价计算表模板.xlsx";
                            break;

                        //工资表
                        case "btnRiChang_wages":
                            filePath += @"日常通用表格\工资表.xlsx";
                            break;

                        case "btnChargesXingJiang":
                            filePath += @"Model\2002年新疆省造价咨询收费标准.xltx";
                            break;

                        case "btnChargesHeBeiTangShan":
                            filePath += @"Model\2006年河北（唐山）省造价咨询收费标准.xltx";
                            break;

                        //湖南省
                        case "btnChargesHuNanTaiZhang":
                            filePath += @"Model\湖南省交通行业台帐编制审查收费标准 湘交规划〔2012〕84号.xltx";
                            break;

                        case "btnChargesHuNanBiangeng":
                            filePath += @"Model\湖南省交通行业设计变更审查收费标准 湘交规划〔2012〕84号.xltx";
                            break;

                        //清单工程量统计
                        case "btnEngineering_Inventory":
                            filePath += @"Model\公路工程清单编制工程量统计模板.xltx";
                            break;

                        //台账
                        case "btnHighwaySubgradeZeroLedger":
                            filePath += @"Model\公路台账模板_路基工程零号台账.xltx";
                            break;

                        case "btnHighwayPavementZeroLedger":
                            filePath += @"Model\公路台账模板_路面工程零号台账.xltx";
                            break;

                        case "btnHighwayBridgeZeroLedger":
                            filePath += @"Model\公路台账模板_桥梁工程零号台账.xltx";
                            break;

                        case "btnHighwayTunnelZeroLedger":
                            filePath += @"Model\公路台账模板_隧道工程零号台账.xltx";
                            break;

                        case "btnHighwayBoqQuantityStatistics":
                            filePath += @"Model\公路工程工程量清单统计.xltx";
                            break;

                        // An unrecognised id leaves the path empty. The local check below then
                        // fails, and the empty string is what File_web receives.
                        default:
                            filePath = string.Empty;
                            break;
                    }

                    // The length check treats an existing but zero-byte file as missing, so it
                    // takes the File_web branch rather than being opened.
                    if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath) && new FileInfo(filePath).Length > 0)
                    {
                        OpenTemplateWorkbookWithUndo(filePath, "打开工程模板");
                    }
                    else
                    {
                        if (File_web(filePath))
                        {
                            OpenTemplateWorkbookWithUndo(filePath, "打开工程模板");
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }, true, null);
        }

        /// <summary>
        /// Opens a template as a new workbook and registers the creation as one undo step named by
        /// operationName; it returns the new workbook. The workbook that was active beforehand is
        /// captured first, so the transaction can relate it to the new one and a failure can
        /// restore it. On any failure, cleanup runs and the original exception is rethrown.
        /// </summary>
        private static Excel.Workbook OpenTemplateWorkbookWithUndo(string filePath, string operationName)
        {
            Excel.Application app = Globals.ThisAddIn.Application;
            Excel.Workbook original = app.ActiveWorkbook;
            Excel.Workbook created = null;
            ExcelUndoTransaction transaction = null;

            try
            {
                created = ExcelUndoTransaction.OpenWorkbookFromTemplate(app, filePath);
                transaction = ExcelUndoTransaction.BeginCreatedWorkbook(original, created, operationName);
                // Clearing the reference after Commit ensures the catch block never aborts a
                // transaction that has already been committed. Abort is therefore reached only
                // when Commit itself throws; if BeginCreatedWorkbook throws, the reference is
                // still null.
                transaction.Commit();
                transaction = null;
                return created;
            }
            catch
            {
                // Each cleanup step swallows its own exceptions. This way a failing Close or
                // Activate cannot replace the exception rethrown at the end.
                try
                {
                    if (created != null)
                    {
                        // Closes without saving, so a half-set-up workbook is discarded rather
                        // than prompting the user.
                        created.Close(false);
                    }
                }
                catch
                {
                }

                try
                {
                    if (original != null)
                    {
                        original.Activate();
                    }
                }
                catch
                {
                }

                if (transaction != null)
                {
                    transaction.Abort();
                }

                throw;
            }
        }

        /// <summary>
        /// Capitalised alias for btnOpenTemplate_Click, declared with the fully qualified control
        /// type, so ribbon XML can name either spelling as its onAction.
        /// </summary>
        public void BtnOpenTemplate_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            btnOpenTemplate_Click(control);
        }

        /// <summary>
        /// Builds the same kind of template menu as GetDomesticListStandard2009, but with only
        /// three buttons: chapters 100, 200 and 700. The ids are shared with that menu, so both
        /// route to the same cases in btnOpenTemplate_Click.
        /// </summary>
        public string GetContentTemplate(IRibbonControl control)
        {
            string generateStuff =

                "<button id='btnGenerate100' label='生成09版国内招标文件工程量清单100章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单100章' " +
                    "supertip='生成09版国内招标文件工程量清单100章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />\r\n" +

                "<button id='btnGenerate200' label='生成09版国内招标文件工程量清单200章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单200章' " +
                    "supertip='生成09版国内招标文件工程量清单200章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />\r\n" +



                "<button id='btnGenerate700' label='生成09版国内招标文件工程量清单700章' " +
                    "tag='公路造价*生成09版国内招标文件工程量清单700章' " +
                    "supertip='生成09版国内招标文件工程量清单700章'  " +
                    "getImage='GetImage' " +
                    "onAction='btnOpenTemplate_Click' />"

                ;



            return string.Format("<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>{0}</menu>", generateStuff);
        }







        /// <summary>
        /// 市政工程工程量计算标准
        /// </summary>
        /// <param name="control"></param>
        public void btnMunicipalQuantityStandard_Click(IRibbonControl control)
        {
            // Opens a knowledge-reader page for the book identified by the literal key. It gets a
            // getter and a setter for its saved configuration, which is read from and written to
            // application settings. Unlike the rule-book handlers below, the setter here saves
            // without restoring the previous value on failure.
            HandleButtonClick(control, () =>
            {
                try
                {
                    WindowTask.Show("市政工程工程量计算标准",
                        () => Miravik.Mix.Knowledge.KnowledgeReaderPage.Create(
                            "gbt50857-2024",
                            "市政工程工程量计算标准",
                            "btnMunicipalQuantityStandard",
                            "Cost",
                            () => EvvoTec.Properties.Settings.Default.KnowledgeReaderConfig,
                            json =>
                            {
                                EvvoTec.Properties.Settings.Default.KnowledgeReaderConfig = json;
                                EvvoTec.Properties.Settings.Default.Save();
                            }));
                }
                catch (Exception ex)
                {
                    // Failures are both logged and shown, so the user sees the message while the
                    // log keeps the full exception.
                    LogHelper.Error("打开市政工程工程量计算标准失败", ex);
                    InfoBox.ShowError("打开知识库失败：" + ex.Message);
                }
            }, true, "计量规则");
        }

        /// <summary>
        /// 计量规则
        /// </summary>
        /// <param name="control"></param>
        public void btnMetrologicalRules1_Click(IRibbonControl control)
        {
            // Delegates to ShowHelp with the clicked control.
            ShowHelp(control);
        }



        /// <summary>
        /// 计量规则
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public string GetMetrologicalRules(IRibbonControl control)
        {
            // Builds this menu's content from the rule service, keyed by the control's id, with
            // the flag false; GetMetrologicalRulesRecord makes the same call with true.
            return MetrologicalRulesService.GetMetrologicalRules(control.Id, false);
        }

        /// <summary>
        /// Builds ribbon XML for one button per local rule book, grouped under titled separators by
        /// category. The result is a fragment without a menu wrapper, so a caller must embed it. A
        /// null book list is treated as empty. Any exception produces a single disabled button
        /// instead of an error, so the menu still renders.
        /// </summary>
        private string BuildMeasurementRuleBookVersionButtons()
        {
            try
            {
                JArray menuBooks = MelraTec.Component.MeasurementRuleBookWindow.ListMenuBooks();
                StringBuilder builder = new StringBuilder();
                int buttonCount = 0;
                string lastCategory = null;
                // Fixed display order for known categories. Any category not in this list is
                // sorted after all of them.
                string[] categoryOrder = new string[] { "公路", "房建", "市政", "铁路", "水利", "水运" };

                // Groups books by category, with a missing category counting as 其他, and orders the
                // groups by their index in categoryOrder; an unknown key gets
                // categoryOrder.Length. OrderBy is stable, so unknown categories keep their
                // first-seen order, and books keep their list order within a group. For example,
                // groups 水利, X, 公路 come out as 公路, 水利, X.
                IEnumerable<JObject> orderedBooks = (menuBooks ?? new JArray())
                    .OfType<JObject>()
                    .GroupBy(x => x.Value<string>("category") ?? "其他")
                    .OrderBy(g =>
                    {
                        int position = Array.IndexOf(categoryOrder, g.Key);
                        return position < 0 ? categoryOrder.Length : position;
                    })
                    .SelectMany(g => g);

                foreach (JObject book in orderedBooks)
                {
                    string bookId = book.Value<string>("bookId");
                    string title = book.Value<string>("title");
                    // Books without an id or title are skipped entirely, so they neither get a
                    // button nor start a separator.
                    if (string.IsNullOrWhiteSpace(bookId) || string.IsNullOrWhiteSpace(title))
                    {
                        continue;
                    }

                    string category = book.Value<string>("category") ?? "其他";
                    // A separator is emitted only when the category changes, and only just before
                    // an accepted book's button. The id suffix, buttonCount, therefore increases
                    // between separators, and each separator id is unique.
                    if (category != lastCategory)
                    {
                        // Adds 工程 to the caption unless the category is 其他 or already ends in 工程.
                        // For example, 公路 becomes 公路工程, while 水利工程 is left unchanged.
                        string caption = category == "其他" || category.EndsWith("工程") ? category : category + "工程";
                        builder.Append("<menuSeparator id=\"measurementRuleCategory_").Append(buttonCount)
                            .Append("\" title=\"").Append(SecurityElement.Escape(caption)).Append("\" />");
                        lastCategory = category;
                    }

                    string edition = book.Value<string>("edition");
                    // Appends the edition in full-width brackets unless it is blank or already
                    // contained in the title. For example, title A with edition B gives A（B）,
                    // while title A B with edition B stays A B. OpenMeasurementRuleBook builds the
                    // window title by the same rule.
                    string label = string.IsNullOrWhiteSpace(edition) || title.Contains(edition) ? title : title + "（" + edition + "）";
                    // Button ids are the running index, btnMeasurementRuleBook_0, _1 and so on, so
                    // they are unique within the menu. The bookId itself travels in the tag, which
                    // btnMeasurementRuleBook_Click reads back. Every attribute value is passed
                    // through SecurityElement.Escape so that quotes, ampersands and angle brackets
                    // in the data keep the XML well-formed.
                    string buttonId = "btnMeasurementRuleBook_" + (buttonCount++).ToString();
                    builder.Append("<button id=\"").Append(buttonId)
                        .Append("\" label=\"").Append(SecurityElement.Escape(label))
                        .Append("\" onAction=\"btnMeasurementRuleBook_Click\" tag=\"").Append(SecurityElement.Escape(bookId))
                        .Append("\" supertip=\"阅读文字、图片和表格，按目录或关键词检索；每次只将选中的 1 至 20 项插入 Excel。\" />");
                }

                // When no book survives the filter, the menu shows one disabled placeholder
                // instead of being empty.
                if (buttonCount == 0)
                {
                    builder.Append("<button id=\"btnMeasurementRuleBookUnavailable\" label=\"暂无可用规范\" enabled=\"false\" />");
                }

                return builder.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.Warning("加载本地计量规则版本菜单失败：" + ex.Message);
                return "<button id=\"btnMeasurementRuleBookUnavailable\" label=\"版本读取失败\" enabled=\"false\" />";
            }
        }
        /// <summary>
        /// Login is checked before anything opens; if the check fails, the handler returns without
        /// a message from this method.
        /// </summary>
        public void btnMeasurementRuleBookCatalog_Click(IRibbonControl control)
        {
            if (!isLogin("计量规则"))
            {
                return;
            }

            try
            {
                OpenMeasurementRuleBookCatalog();
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开计量规则规范目录失败", ex);
                InfoBox.ShowError("打开计量规则目录失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Opens the rule-book catalog window, which is backed by a deployed HTML page. The page's
        /// absence is reported as a FileNotFoundException that names the expected path.
        /// OpenMeasurementRuleBook is handed in as the callback for opening a book from the
        /// catalog, and that method in turn passes this one back, so each window can open the
        /// other.
        /// </summary>
        private void OpenMeasurementRuleBookCatalog()
        {
            string catalogPath = System.IO.Path.Combine(MiravikInfo.CurrentPath, "CostHtml", "MeasurementRuleBookCatalog.html");
            if (!System.IO.File.Exists(catalogPath))
            {
                throw new System.IO.FileNotFoundException("计量规则目录网页未部署到：" + catalogPath, catalogPath);
            }

            WindowTask.Show("计量规则规范目录",
                () => MelraTec.Component.MeasurementRuleBookCatalogWindow.Show(
                    OpenMeasurementRuleBook,
                    () => EvvoTec.Properties.Settings.Default.MeasurementRuleBookCatalogConfig,
                    value =>
                    {
                        // Saves the new configuration. If Save throws, the in-memory setting is
                        // reset to its previous value before rethrowing, so memory and disk do not
                        // disagree.
                        string previousConfig = EvvoTec.Properties.Settings.Default.MeasurementRuleBookCatalogConfig;
                        EvvoTec.Properties.Settings.Default.MeasurementRuleBookCatalogConfig = value;
                        try
                        {
                            EvvoTec.Properties.Settings.Default.Save();
                        }
                        catch
                        {
                            EvvoTec.Properties.Settings.Default.MeasurementRuleBookCatalogConfig = previousConfig;
                            throw;
                        }
                    }));
        }
        /// <summary>
        /// Opens the book whose bookId is stored in the button's tag by
        /// BuildMeasurementRuleBookVersionButtons. A null control yields a null id, which then
        /// fails the lookup and is reported as an error.
        /// </summary>
        public void btnMeasurementRuleBook_Click(IRibbonControl control)
        {
            if (!isLogin("计量规则"))
            {
                return;
            }

            try
            {
                OpenMeasurementRuleBook(control != null ? control.Tag : null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开计量规则失败", ex);
                InfoBox.ShowError("打开计量规则失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Looks the bookId up again in a fresh book list rather than trusting the menu. A book
        /// removed since the menu was built raises InvalidOperationException, which asks the user
        /// to reopen the menu. The lookup runs before the HTML page check, so a stale id is
        /// reported first. BuildMeasurementRuleBookVersionButtons tolerates a null list, but here
        /// the result is enumerated directly.
        /// </summary>
        private void OpenMeasurementRuleBook(string bookId)
        { 
            JObject menuBook = MelraTec.Component.MeasurementRuleBookWindow.ListMenuBooks()
                .OfType<JObject>()
                .FirstOrDefault(x => x.Value<string>("bookId") == bookId);
            if (menuBook == null)
            {
                throw new InvalidOperationException("所选规范版本已不存在，请重新打开计量规则菜单。");
            }

            // A book with no title falls back to 计量规则; the edition is then added by the same rule
            // as the menu label.
            string title = menuBook.Value<string>("title") ?? "计量规则";
            string edition = menuBook.Value<string>("edition");
            if (!string.IsNullOrWhiteSpace(edition) && !title.Contains(edition))
            {
                title = title + "（" + edition + "）";
            }

            string bookPath = System.IO.Path.Combine(MiravikInfo.CurrentPath, "CostHtml", "MeasurementRuleBook.html");
            if (!System.IO.File.Exists(bookPath))
            {
                throw new System.IO.FileNotFoundException("计量规则书页未部署到：" + bookPath, bookPath);
            }

            WindowTask.Show(title,
                () => MelraTec.Component.MeasurementRuleBookWindow.Show(
                    bookId,
                    () => EvvoTec.Properties.Settings.Default.MeasurementRuleBookConfig,
                    value =>
                    {
                        // Same save-or-restore pattern as the catalog configuration, applied to
                        // the book window's own setting.
                        string previousConfig = EvvoTec.Properties.Settings.Default.MeasurementRuleBookConfig;
                        EvvoTec.Properties.Settings.Default.MeasurementRuleBookConfig = value;
                        try
                        {
                            EvvoTec.Properties.Settings.Default.Save();
                        }
                        catch
                        {
                            EvvoTec.Properties.Settings.Default.MeasurementRuleBookConfig = previousConfig;
                            throw;
                        }
                    },
                    OpenMeasurementRuleBookCatalog));
        }

        /// <summary>
        /// 计量规则
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public string GetMetrologicalRulesRecord(IRibbonControl control)
        {
            return MetrologicalRulesService.GetMetrologicalRules(control.Id, true);
        }

        /// <summary>
        /// Opens the detail form for the rule encoded in the control id. The id is expected to look
        /// like prefix_number, and the part after the first underscore is parsed; for example,
        /// rule_42 gives 42. An id with no underscore or a non-numeric part throws from this line,
        /// outside any try block here.
        /// </summary>
        public void btnMetrologicalRuleDetail(IRibbonControl control)
        {
            if (!isLogin("计量规则"))
            {
                return;
            }

            string ruleIdString = string.Empty;
            string ruleName = string.Empty;
            int ruleId = Convert.ToInt32(control.Id.Split('_')[1]);

            // Searches the service's in-memory rule list. A missing rule means the list is still
            // loading or has changed since the menu was built, so the user is asked to reopen
            // rather than shown an error.
            Miravik.SQLite.MetrologicalRule.MetrologicalRules rule = MetrologicalRulesService.MetrologicalRules.FirstOrDefault(p => p.RuleId == ruleId);
            if (rule == null)
            {
                InfoBox.ShowWarning("计量规则目录正在加载或所选规则已更新，请稍后重新打开菜单。");
                return;
            }

            // Recent access is recorded before the form is created, so it is logged even if
            // opening the form fails below.
            MetrologicalRulesService.RecordRecentAccess(ruleId);
            ruleIdString = rule.RuleId.ToString();
            ruleName = rule.Name;

            // A rule with an empty name is recorded as accessed but opens no window.
            if (!string.IsNullOrEmpty(ruleName))
            {
                try
                {
                    bool manage = ManageHome_Visible(control);
                    var Ucontrol = MelraTec.Controls.NewMetrologicalRules.ShowMetrologicalRulesForm(ruleIdString, manage, rule.FileName, rule.FilePwd);
                    // Invalidating the menu makes the ribbon call its content callback again on
                    // next display, so the menu is rebuilt after this access.
                    ribbon.InvalidateControl("btnMetrologicalRules");
                    WindowTask.Show(ruleName, () => Ucontrol);
                }
                catch (Exception ex)
                {
                    // Failures here are only logged, under a fixed error code, and are not shown
                    // to the user.
                    ExceptionHandler.LogException(new Miravik.Controls.ErrorInfo
                    {
                        ErrorCode = "DomesticStandardListHelp",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "计量规则"
                    });
                }
            }
        }

        /// <summary>
        /// 同步计量规则数据
        /// </summary>
        public void btnSyncMetrologicalRulesData_Click(IRibbonControl control)
        {
            // The order matters: rules are synced first, then the cached data is force-refreshed
            // from the result, and only then is the menu invalidated so it rebuilds from the
            // refreshed data. The null-conditional call skips invalidation when the ribbon
            // reference is not set.
            HandleButtonClick(control, () =>
            {
                try
                {
                    MetrologicalRulesService.SyncRulesJson();
                    MetrologicalRulesService.ForceRefreshData();
                    ribbon?.InvalidateControl("btnMetrologicalRules");
                    System.Windows.Forms.MessageBox.Show(
                        "计量规则数据同步已完成（已强制刷新主表并刷新菜单）。",
                        "提示",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("同步计量规则数据失败: " + ex.Message, ex);
                    System.Windows.Forms.MessageBox.Show(
                        "同步计量规则数据失败：" + ex.Message,
                        "错误",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Hand);
                }
            }, true, null);
        }

        /// <summary>
        /// 打开计量规则数据上传页面
        /// </summary>
        public void btnMetrologicalRulesDataUpload_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                try
                {
                    // When an account center is configured, the upload page opens in a large task
                    // pane, and the URL path below is not used.
                    if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                    {
                        BusinessCalculatorTaskPane.ShowDataPage("计量规则数据上传", BusinessDataPage.File, TaskPaneSizeType.Large);
                        return;
                    }

                    const string path = "/admin/MetrologicalRules/metrological-rules-edit.aspx";
                    // Trims whitespace and any trailing slashes from the domain before the rooted
                    // path is appended. A domain ending in a slash therefore does not produce a
                    // double slash, and a null domain becomes empty and is reported below.
                    string baseUrl = (MiravikInfo.Domain ?? "").Trim().TrimEnd('/');
                    if (string.IsNullOrEmpty(baseUrl))
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "未配置云端域名（MiravikInfo.Domain）。",
                            "错误",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Hand);
                        return;
                    }

                    int? uid = UserSession.CurrentUser?.Id;
                    string url = baseUrl + path;
                    if (uid.HasValue)
                    {
                        // The user id is added as a query parameter only when a user is signed in,
                        // and it is URL-escaped.
                        url += "?userId=" + Uri.EscapeDataString(uid.Value.ToString());
                    }

                    var page = new WebViewUserControl(url)
                    {
                        Text = "计量规则数据上传"
                    };
                    WindowTask.Show("计量规则数据上传", () => page);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("打开计量规则数据上传页面失败: " + ex.Message, ex);
                    System.Windows.Forms.MessageBox.Show(
                        "打开计量规则数据上传页面失败：" + ex.Message,
                        "错误",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Hand);
                }
            }, true, null);
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="control"></param>
        public void btnSearch_Click(IRibbonControl control)
        {
            // Dispatches on the control's id to one query window. An empty or null id shows a
            // prompt, and any other unlisted id does nothing.
            HandleButtonClick(control, () =>
            {
                switch (control.Id)
                {
                    case "":
                    case null:
                        MessageBox.Show("请选择查询类型！");
                        return;
                    case "btnSearchDE":
                        MelraTec.Component.QuotaCatalogWindow.Show(
                            () => EvvoTec.Properties.Settings.Default.QuotaCatalogConfig,
                            json =>
                            {
                                // Same save-or-restore pattern as the rule-book settings: the
                                // previous catalog configuration is put back if Save throws.
                                var previousConfig = EvvoTec.Properties.Settings.Default.QuotaCatalogConfig;
                                EvvoTec.Properties.Settings.Default.QuotaCatalogConfig = json;
                                try
                                {
                                    EvvoTec.Properties.Settings.Default.Save();
                                }
                                catch
                                {
                                    EvvoTec.Properties.Settings.Default.QuotaCatalogConfig = previousConfig;
                                    throw;
                                }
                            });
                        return;
                    case "btnSearchCL":
                        MaterialQueryHelp materialQueryHelp = new MaterialQueryHelp();
                        // ShowDialog is modal, so this handler does not return until the material
                        // query window closes; the name query below behaves the same way.
                        materialQueryHelp.ShowDialog();
                        return;
                    case "btnSearchMC":
                        NounQueryHelp nounQueryHelp = new NounQueryHelp();
                        nounQueryHelp.ShowDialog();
                        return;
                    case "btnSearchZB":
                        MelraTec.Component.IndicatorPriceQueryV2.Show();
                        return;
                    default:
                        return;
                }
            }, true, null);
        }



        /// <summary>
        /// 公路定额工程量计算规则
        /// </summary>
        public void ShowSearchUI(string DEZMCode, int FileID, String DEName)
        {
            // Creates a search UI object and hands it the code, file id and name; each call
            // creates its own instance.
            SearchModel.SearchUI SearchUI = new SearchModel.SearchUI();
            SearchUI.EJRoadDEGLJ(DEZMCode, FileID, DEName);
        }
    }
}
