/*
 * Ribbon callbacks for an Excel add-in: each handler maps the pressed control's Id or Tag to a
 * local resource, web page, form or rules window and opens it, most of them wrapped in
 * HandleButtonClick. Local resources resolve under a "Resources" folder beside the add-in; if a
 * file is absent or empty, File_web downloads it synchronously before it is opened. GetContent and
 * the GetMetrologicalRulesContent methods build dynamic-menu XML whose buttons call back into the
 * click handlers here. The shared `ribbon` field is invalidated after pins or recently used rules
 * change, so Office re-queries the affected menus.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvvoTec.Properties;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Model;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using static Miravik.Common.MiravikInfo;
using System.IO;
using System.Threading;
using Miravik.Controls.Menu;
using Miravik.License;
using Miravik.Controls.CalcQuantity;
using Ribbon = Newtonsoft.Json.Linq.JObject;
using MelraTec.Component;
using MelraTec.Controls;

namespace EvvoTec {
   public partial class RibbonUI : Office.IRibbonExtensibility {

     /// <summary>
     /// Resolves the control Id to a file path, makes sure the file is present (downloading it if
     /// needed), then opens it: templates as workbooks and other files through the shell.
     /// </summary>
     public void btnOpenExe_Click(Office.IRibbonControl control) {//打开软件
       HandleButtonClick(control, () => {
         try {
           // Strips "bin\Debug\" from the add-in path so a development build resolves to the same
           // Resources folder as a deployed one. For example, "X\bin\Debug\" becomes
           // "X\Resources\".
           string docPath = string.Format(@"{0}Resources\", Miravik.Common.MiravikInfo.CurrentPath.Replace("bin\\Debug\\", ""));

           switch (control.Id) {
             case "btnWuHardwareTools": docPath += @"实用五金手册\MetalsBook.exe"; break;
             case "btnHardwareManual": docPath += @"实用五金手册\五金手册.xltx"; break;
             case "btnConcreteMixRatio": docPath += @"other\混凝土配合比计算.exe"; break;
             case "btnInstallationEngineering": docPath += @"other\安装工程材料手册p.exe"; break;

             case "btnAtlas16G101-1": docPath += @"specification\国家建筑标准设计图集16G101-1.pdf"; break;
             case "btnAtlas16G101-2": docPath += @"specification\国家建筑标准设计图集16G101-2.pdf"; break;
             case "btnAtlas16G101-3": docPath += @"specification\国家建筑标准设计图集16G101-3.pdf"; break;

             case "btnMetrologySpecificationsJJGF": docPath += @"specification\GB50500-2013建设工程工程量清单计价规范.pdf"; break;
             case "btnMetrologySpecificationsFWJZandZSGC": docPath += @"specification\GB50854-2013房屋建筑与装饰工程工程计量规范.pdf"; break;
             case "btnMetrologySpecificationsAnZhuang": docPath += @"specification\GB50856-2013通用安装工程工程量计算规范.pdf"; break;
             case "btnMetrologySpecificationsYLLH": docPath += @"specification\GB50858-2013园林绿化工程工程量计算规范.pdf"; break;
             case "btnMetrologySpecificationsFGJZ": docPath += @"specification\GB50855-2013仿古建筑工程工程量计算规范.pdf"; break;
             case "btnMetrologySpecificationsKuangShan": docPath += @"specification\GB50859-2013矿山工程工程量计算规范.pdf"; break;
             case "btnMetrologySpecificationsGouzhuwu": docPath += @"specification\GB50860-2013构筑物工程工程量计算规范.pdf"; break;
             case "btnMetrologySpecificationsBaopo": docPath += @"specification\GB50862-2013爆破工程工程量计算规范.pdf"; break;
             case "btnMetrologySpecificationsMianji": docPath += @"specification\GBT50353-2013建筑工程建筑面积计算规范.pdf"; break;

             case "btnFangJianQinDan_01": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\1.土石方工程.xltx"; break;
             case "btnFangJianQinDan_02": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\2.地基处理与边坡支护工程.xltx"; break;
             case "btnFangJianQinDan_03": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\3.桩基工程.xltx"; break;
             case "btnFangJianQinDan_04": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\4.砌筑工程.xltx"; break;
             case "btnFangJianQinDan_05": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\5.混凝土及钢筋混凝土工程.xltx"; break;
             case "btnFangJianQinDan_06": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\6.金属结构工程.xltx"; break;
             case "btnFangJianQinDan_07": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\7.木结构工程.xltx"; break;
             case "btnFangJianQinDan_08": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\8.门窗工程.xltx"; break;
             case "btnFangJianQinDan_09": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\9.屋面及防水工程.xltx"; break;
             case "btnFangJianQinDan_10": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\10.保温、隔热、防腐工程.xltx"; break;
             case "btnFangJianQinDan_11": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\11.楼地面装饰工程.xltx"; break;
             case "btnFangJianQinDan_12": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\12.墙、柱面装饰与隔断、幕墙工程.xltx"; break;
             case "btnFangJianQinDan_13": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\13.天棚工程.xltx"; break;
             case "btnFangJianQinDan_14": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\14.油漆、涂料、裱糊工程.xltx"; break;
             case "btnFangJianQinDan_15": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\15.其他装饰工程.xltx"; break;
             case "btnFangJianQinDan_16": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\16.拆除工程.xltx"; break;
             case "btnFangJianQinDan_17": docPath += @"易造价2013房屋建筑与装饰工程计量规范清单\17.措施项目.xltx"; break;

             case "btneRoadCostGYSBZBF": docPath += @"specification\JTG3830-2018 公路工程建设项目概算预算编制办法.pdf"; break;
             case "btneRoadCostGSDE": docPath += @"specification\JTG-T3831-2018公路工程概算定额.pdf"; break;
             case "btneRoadCostYSDE": docPath += @"specification\JTG-T3832-2018公路工程预算定额.pdf"; break;
             case "btneRoadCostJXTB": docPath += @"specification\JTG-T3833-2018 公路工程机械台班费用定额.pdf"; break;
             case "btneRoadCostGSBZBF": docPath += @"specification\JTG3820-2018公路工程建设项目投资估算编制办法..pdf"; break;
             case "btneRoadCostGSZB": docPath += @"specification\JTG-T3821-2018公路工程估算指标.pdf"; break;
             case "btneRoadCostNCGL": docPath += @"specification\246-JTGT 5640-2020-农村公路养护预算编制办法.pdf"; break;
             case "btneRoadCostZJGLDZ": docPath += @"specification\JTG 3810-2017 公路工程建设项目造价文件管理导则.pdf"; break;
             case "btneRoadCostYHZJDZ": docPath += @"specification\JTG 5610-2020 公路养护预算编制导则.pdf"; break;

             case "btnMetrologySpecificationsGDJT": docPath += @"specification\GB50861-2013城市轨道交通工程工程量计算规范.pdf"; break;
             case "btnMetrologySpecificationsSHIZHENG": docPath += @"specification\GB50857-2013市政工程工程量计算规范.pdf"; break;
             case "btnAtlasPaishuijianchajing": docPath += @"specification\02S515排水检查井图集.pdf"; break;
             case "btnAtlasGeishuiguandao": docPath += @"specification\07MS101-2室外给水管道附属构筑物图集.pdf"; break;
             case "btnAtlasXiaofang": docPath += @"specification\13S201室外消火栓及消防水和安装图集.pdf"; break;

             case "btnShuiLiTry2": docPath += "WaterConservancy\\GB50501-2007水利工程工程量清单计价规范.pdf"; break;
          // An Id not listed above clears the path, so the file checks below fail and the download
          // branch runs instead.
          default: docPath = string.Empty; break;
        }
               // A zero-length file counts as missing, so a partly written file is fetched again
               // rather than opened.
               if (!string.IsNullOrEmpty(docPath) && File.Exists(docPath) && new FileInfo(docPath).Length > 0) {
              // Takes the text from the last dot and lower-cases it, so ".XLTX" also matches. For
              // example, "…\1.土石方工程.xltx" gives ".xltx", and the workbook opens through the
              // undo-aware template loader instead of the shell.
              if (docPath.Substring(docPath.LastIndexOf(".")).Trim().ToLower() == ".xltx") {
                        OpenTemplateWorkbookWithUndo(docPath, "打开计量规范模板");
              }
              else {
                  // Process.Start with a bare path uses shell execution, so PDFs and executables
                  // open in their associated program.
                  Process.Start(docPath);
              }
            }
            else {
                // Opens the file only when the download leaves a non-empty file at the same path.
                // Otherwise File_web has already shown the error.
                if (File_web(docPath)) {
                  if (docPath.Substring(docPath.LastIndexOf(".")).Trim().ToLower() == ".xltx") {
                    OpenTemplateWorkbookWithUndo(docPath, "打开计量规范模板");
                  }
                  else {
                     Process.Start(docPath);
                  }
                }
            }
          }
          catch { }
        },
        deferScreenUpdating: true
      );
    }

    /// <summary>
    /// 文件不存在，下载文件
    /// </summary>
    /// <param name="filePath">文件路径</param>
    public bool File_web(string filePath) {
      // Downloads one file into the local Resources tree and reports whether it now exists with
      // content.
      try {
        // Builds the same root that btnOpenExe_Click prefixes to every path, so GetRelativePath
        // can cut that root off the full path and send only the remaining part to the download
        // service.
        string localBusinessFileRoot = System.IO.Path.Combine(
          Miravik.Common.MiravikInfo.CurrentPath.Replace("bin\\Debug\\", ""),
          "Resources");
        string relativePath = BusinessSharedFileDownload.GetRelativePath(localBusinessFileRoot, filePath);
        // Blocks the calling thread until the asynchronous download finishes. No cancellation
        // token is passed, so the wait lasts as long as the download does.
        BusinessSharedFileDownload.DownloadAsync(
          localBusinessFileRoot,
          relativePath,
          System.Threading.CancellationToken.None).GetAwaiter().GetResult();
        // Checks the file again instead of trusting the download call, so an empty result still
        // returns false.
        return System.IO.File.Exists(filePath) && new System.IO.FileInfo(filePath).Length > 0;
      }
      catch (Exception ex) {
        // Any failure in path mapping or downloading is reported to the user here and turns into
        // false, so callers never see the exception.
        System.Windows.Forms.MessageBox.Show(ex.Message);
        return false;
      }
    }

    public void btnSmartCost_Click(Office.IRibbonControl control) {//智慧组价
      HandleButtonClick(control, () => {
        // Opens the web page behind MiravikAddress.SmartCost in an extra-large template window
        // titled with the function name.
        WebPageHelper.ShowTemplate("智慧组价",MiravikAddress.SmartCost,WindowSizeType.ExtraLargerScreen);
      });
    }

    public void btnSmartQuantity_Click(Office.IRibbonControl control) {//智慧算量
      HandleButtonClick(control, () => {
        try {
          // Keeps a single window: while the previous shell form is still alive it is brought to
          // the front and no second one is built.
          if (_smartQuantityForm != null && !_smartQuantityForm.IsDisposed) {
            _smartQuantityForm.Activate();
            return;
          }
          ucCalcQuantityHtml ucQuantity = new ucCalcQuantityHtml();
          SmartQuantityHelpActions.Attach(ucQuantity);
          // Forwards the control's settings request to ShowSettings, which opens the cost settings
          // dialog on the requested page.
          ucQuantity.ShowSettingEvent += new ucCalcQuantityHtml.SettingDelegate(ShowSettings);
          var smartQuantityShell = new BaseForm(WindowSizeType.ExtraLargerScreen) {
            Text = "智慧算量",
            Icon = MiravikInfo.logo,
            StartPosition = FormStartPosition.CenterScreen
          };

          ucQuantity.Dock = DockStyle.Fill;
          smartQuantityShell.Controls.Add(ucQuantity);
          // On close, the handler is detached and the cached field is cleared, so the next click
          // builds a fresh form. Removing a new delegate instance works because delegates compare
          // equal by target and method.
          smartQuantityShell.FormClosed += (sender, args) => {
            ucQuantity.ShowSettingEvent -= new ucCalcQuantityHtml.SettingDelegate(ShowSettings);
            _smartQuantityForm = null;
          };
          // The field is set before Show so a second click that arrives while the form is open
          // finds it.
          _smartQuantityForm = smartQuantityShell;
          smartQuantityShell.Show();
        }
        catch (Exception ex) {
          ExceptionHandler.LogException(new ErrorInfo {
            ErrorCode = "ucCalcQuantityHtml",
            Message = ex.Message,
            StackTrace = ex.StackTrace.ToString(),
            Module = "智慧算量"
          });
        }
      });
    }

    public void ShowSettings(string forceShowPage) {
      // Opens the cost settings dialog, with forceShowPage choosing the page that is shown.
      AppSettingsDialog.ShowCost(ribbon, forceShowPage);
    }

    public void btnEngineeringModel_Click(Office.IRibbonControl control) {//工程建模Excel
      HandleButtonClick(control, () => {
        // Passes a getter and a setter over the stored preferences string rather than the value
        // itself, so the window reads and saves the latest settings.
        EngineeringModelWindow.Show(
          () => EvvoTec.Properties.Settings.Default.EngineeringModelPreferences,
          value => {
            // Keeps the old value so that a failed Save can undo the in-memory change. The rethrow
            // still passes the error to the caller, and memory stays equal to what is stored on
            // disk.
            string previousValue = EvvoTec.Properties.Settings.Default.EngineeringModelPreferences;
            EvvoTec.Properties.Settings.Default.EngineeringModelPreferences = value;
            try {
              EvvoTec.Properties.Settings.Default.Save();
            }
            catch {
              EvvoTec.Properties.Settings.Default.EngineeringModelPreferences = previousValue;
              throw;
            }
          }
        );
      }, deferScreenUpdating: false);
    }

    /// <summary>
    /// Builds a new formula-entry pane for the "Cost" context, with its layout JSON read from and
    /// written back to the user settings through the two lambdas.
    /// </summary>
    private EnterFormulaForm CreateCalculationFormulaPane() {
      return new EnterFormulaForm(ribbon, "Cost",
        () => EvvoTec.Properties.Settings.Default.CalculationFormulaPaneConfig,
        json => {
          EvvoTec.Properties.Settings.Default.CalculationFormulaPaneConfig = json;
          // Saves right after each change, so the pane configuration survives a restart of Excel.
          EvvoTec.Properties.Settings.Default.Save();
        });
    }

    public void btnCalculationSheet_Click(Office.IRibbonControl control) {//表格
      HandleButtonClick(control, () => {
        // Called before the sheet is created, so the context menu additions are in place for the
        // new sheet.
        AddRightMenu();
        try {
          // The control Id is handed to CreateAndBeautifySheet, so the sheet-button handlers that
          // delegate here each produce the sheet type matching their own Id.
          new MiravikSheet().CreateAndBeautifySheet(control.Id);
        }
        catch (Exception ex) {
          ExceptionHandler.LogException(new ErrorInfo {
            ErrorCode = "MiravikSheet",
            Message = ex.Message,
            StackTrace = ex.StackTrace.ToString(),
            Module = "计算表格"
          });
        }
      }, deferScreenUpdating: false);
    }

    //预算识别引擎
    public void btnCalculationSheet1_Click(Office.IRibbonControl control) {
      // Shares the handler above. Only the control Id, which is passed through unchanged, makes
      // the result differ.
      btnCalculationSheet_Click(control);
    }

    public void btnSheetRecalculate_Click(Office.IRibbonControl control) {//重新计算表
      HandleButtonClick(control, () => {
        try {
          // Recalculates through a static call, without creating a MiravikSheet. Failures are
          // logged, not shown.
          MiravikSheet.RecalculateSheetSheet();
        }
        catch (Exception ex) {
          ExceptionHandler.LogException(new ErrorInfo {
            ErrorCode = "RecalculateSheetSheet",
            Message = ex.Message,
            StackTrace = ex.StackTrace.ToString(),
            Module = "重新计算表"
          });
        }
      });
    }

    public void btnSheetBmButtonOn_Click(Office.IRibbonControl control) {//录入公式
      HandleButtonClick(control, () => {
        try {
          // Gives WindowTask a factory instead of a finished pane, so a new EnterFormulaForm is
          // built only when the factory is called.
          WindowTask.Show("录入公式", () => CreateCalculationFormulaPane());
        }
        catch (Exception ex) {
          ExceptionHandler.LogException(new ErrorInfo {
            ErrorCode = "EnterFormulaForm",
            Message = ex.Message,
            StackTrace = ex.StackTrace.ToString(),
            Module = "录入公式"
          });
        }
      }, deferScreenUpdating: false);
    }

    public void btnCalculationFingerprintSheet_Click(Office.IRibbonControl control) {
      // Same path as btnCalculationSheet_Click, with this control's Id deciding the sheet type.
      btnCalculationSheet_Click(control);
    }

    public void btnCalculationSheetSetting_Click(Office.IRibbonControl control) {
      // Sends the sheet-settings button to the general setup handler.
      btnSetup_Click(control);
    }

    /// <summary>
    /// Matches the CommandBarButton Click event signature and opens the same formula pane as the
    /// ribbon button. cancelDefault is left as it was.
    /// </summary>
    private void AddBmButtonOnClick(Microsoft.Office.Core.CommandBarButton ctrl, ref bool cancelDefault) {
      WindowTask.Show("录入公式", () => CreateCalculationFormulaPane());
    }

    #region 资料中心

    public void btnSpecification_Click(Office.IRibbonControl control) {
      // The electronic-specification button is served by the shared help handler.
      ShowHelp(control);
    }

    public string GetSpecificationContent(Office.IRibbonControl control) {
      // Returns the menu XML for the specification menu, built by the Specification singleton for
      // this control Id.
      return Miravik.Controls.Menu.Specification.Instance.GetSpecificationContent(control.Id);
    }

    /// <summary>
    /// 获取文件下载列表
    /// </summary>
    /// <param name="control"></param>
    /// <returns></returns>
    public string GetContent(Office.IRibbonControl control) {
      // Fetches the category list from the cloud API. An empty or whitespace reply, or "0", skips
      // the dynamic part, and the menu then holds only the fixed entries appended below.
      string data = Miravik.License.CloundUrlMethod.SetClound("/serve/FunctionAPI.ashx?action=Get_Electronic_Specifications", "");
      string content = @"<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>";
      int i = 0;
            
            if (!string.IsNullOrWhiteSpace(data) && data != "0")
            {
                JObject jsondata = JObject.Parse(data);
                // The entries are built only when the JSON reports StatusCode "200". Each item in
                // data becomes a separator titled by WorkCategory, followed by one button per
                // child.
                if (jsondata["StatusCode"].ToString() == "200")
                {
                  //菜单大分类
                   foreach (var item in jsondata["data"])
                    {
                      
                        // The separator number is the character offset of this item's JSON text
                        // within the whole data array's text, plus the running button count plus
                        // one. This keeps it distinct from earlier separators even though i only
                        // counts buttons.
                        content += string.Format("<menuSeparator id='separator{0}' title='{1}'/>",
                            ((jsondata["data"]).ToString().IndexOf((item).ToString()) + i + 1), item["WorkCategory"]);//菜单分类标题
                        //电子规范子菜单
                        foreach (var keyItem in item["children"])
                        {
                            // i is pre-incremented inside the call, so buttons are numbered btn1,
                            // btn2 and so on across all categories. The tag joins a fixed prefix
                            // and the document URL with "*".
                            content += string.Format(@"<button id='btn{0}' label='{1}' onAction='Specification_Click' tag='公路造价*{2}'/>",
                                i = i + 1, keyItem["ESName"], keyItem["ESURL"]);
                        }
                    }

                }
            }
            // The fixed "other" section is always appended, even when the download fails. Its
            // button Ids are the highway-cost Ids that btnOpenExe_Click maps to local PDFs.
            content +=  @"     <menuSeparator id=""separatorGFQT"" title=""其他""/>
                          <button id=""btneRoadCostGSDE"" supertip=""JTG-T3831-2018公路工程概算定额"" label=""2018公路工程概算定额"" tag=""公路造价*2018公路工程概算定额"" onAction=""BtnOpenExe_Click"" />
						  <button id=""btneRoadCostYSDE"" supertip=""JTG-T3832-2018公路工程预算定额"" label=""2018公路工程预算定额"" description=""2018公路工程预算定额""  tag=""公路造价*2018公路工程预算定额"" onAction=""BtnOpenExe_Click"" />
						  <button id=""btneRoadCostJXTB"" supertip=""JTG-T3833-2018 公路工程机械台班费用定额"" label=""2018公路工程机械台班费用定额"" tag=""公路造价*2018公路工程机械台班费用定额"" onAction=""BtnOpenExe_Click"" />
						  <menuSeparator id=""separatorRoad"" />
						  <button id=""btneRoadCostGSBZBF"" supertip=""JTG3820-2018公路工程建设项目投资估算编制办法"" label=""2018公路工程建设项目投资估算编制办法"" tag=""公路造价*2018公路工程建设项目投资估算编制办法"" onAction=""BtnOpenExe_Click"" />
						  <button id=""btneRoadCostGSZB"" supertip=""JTG-T3821-2018公路工程估算指标"" label=""2018公路工程估算指标"" tag=""公路造价*2018公路工程估算指标"" onAction=""BtnOpenExe_Click"" />
						  <button id=""btneRoadCostNCGL"" supertip=""JTG-T 5640-2020农村公路养护预算编制办法"" label=""2020农村公路养护预算编制办法"" tag=""公路造价*2020农村公路养护预算编制办法"" onAction=""BtnOpenExe_Click"" />
						  <menuSeparator id=""separatorRoadDaoze"" />
						  <button id=""btneRoadCostZJGLDZ"" supertip=""JTG 3810-2017 公路工程建设项目造价文件管理导则"" label=""公路工程建设项目造价文件管理导则"" tag=""公路造价*公路工程建设项目造价文件管理导则"" onAction=""BtnOpenExe_Click"" />
						  <button id=""btneRoadCostYHZJDZ"" supertip=""JTG 5610-2020 公路养护预算编制导则"" label=""公路养护预算编制导则"" tag=""公路造价*公路养护预算编制导则"" onAction=""BtnOpenExe_Click"" />";

            // Closes the menu element. Office requires the returned string to be one complete menu
            // document.
            return content += "</menu>";
    }

    public void OnButtonClick(Office.IRibbonControl control)
    {
      // Every specification entry first checks login, using the control's Tag.
      if (!isLogin(control.Tag))
            {
              return;
            }

            var ctrlId = control.Id;

            if (!string.IsNullOrEmpty(ctrlId))
            {
                // Menu Ids must have exactly three "_"-separated parts (for example "a_b_c"). Any
                // other shape is ignored without a message.
                string[] tempStrings = ctrlId.Split(new string[] { "_" }, StringSplitOptions.None);
                
                if (tempStrings.Length == 3)
                {
                    string name;
                    // The three parts are looked up to get the document address and, through the
                    // out parameter, its display name.
                    string address = Miravik.Controls.Menu.Specification.Instance.GetSpecificationAddress(tempStrings, out name);
                                   
                    if (string.IsNullOrEmpty(name))
                    {
                      
                      name = "电子规范";
                    }

                    // Invalidates the specification menu so Office asks GetSpecificationContent
                    // again and the next opening shows any change from this lookup.
                    ribbon.InvalidateControl("btnSpecification");

                    if (!string.IsNullOrEmpty(address))
                    {
                        // The address text chooses the viewer: "BookDatabase" opens the book
                        // handler, "MoreData" opens the engineering-materials form, and anything
                        // else opens as a web page.
                        if (address.Contains("BookDatabase"))
                        {
                          
                            btnBooks_Click(control, address);
                        }
                        else if (address.Contains("MoreData"))
                        {
                          MelraTec.Controls.EngineeringMaterials.ShowEngineeringMaterialsForm("");
                        }
                        else
                        {
                          WebPageHelper.ShowTemplate(name, address,WindowSizeType.ExtraLargerScreen);
                        }
                    }
                }
            }
        }

    /// <summary>
    /// Pins a specification entry after the login check, then invalidates the whole ribbon so every
    /// dynamic menu rebuilds with the new pin.
    /// </summary>
    public void PinButtonClick(Office.IRibbonControl control) {
      if (!isLogin(control.Tag)) {
        return;
      }

      string ctrlId = control.Id;
      Miravik.Controls.Menu.Specification.Instance.SetPin(ctrlId);
      ribbon.Invalidate();
    }

    /// <summary>
    /// Mirror of PinButtonClick: removes the pin and refreshes the whole ribbon.
    /// </summary>
    public void CancelPinButtonClick(Office.IRibbonControl control) {
      if (!isLogin(control.Tag)) {
        return;
      }

      string ctrlId = control.Id;
      Miravik.Controls.Menu.Specification.Instance.CancelPin(ctrlId);
      ribbon.Invalidate();
    }

    #endregion

    #region 计量规则

    public void btnMetrologicalRules_Click(Office.IRibbonControl control) {
      // The metrological-rules button is served by the shared help handler.
      ShowHelp(control);
    }

    /// <summary>
    /// Maps a fixed rules button to a query string and window title, then records it as recently
    /// used and opens the rules window. An Id that matches nothing leaves the title empty, and
    /// nothing happens.
    /// </summary>
    public void btnDomesticStandardList_Click(Office.IRibbonControl control) {
      string bookUrl = string.Empty;
      string title = string.Empty;

      if (control.Id == "btnDomesticListStandard300") { 
        bookUrl = "MaterialList_State=3";
        title = "GB 50500-2013 建设工程工程量清单计价规范";
      }
      else if (control.Id == "btnDomesticListStandard100")
      {
          bookUrl = "MaterialList_State=1";
          title = "公路工程计量规则（2018版本）";
      }
            if (control.Id == "btnDomesticListStandard330") { bookUrl = "330"; title = "浙江省公路标准清单"; }
      
      if (control.Id == "btnDomesticListStandard500") {//重庆市公路工程工程量清单及计量规范 2018年版
        bookUrl = "500";
        title = "重庆市公路工程工程量清单及计量规范";
      }

      else if (control.Id == "btnDomesticListStandard530") {
        bookUrl = "530";
        title = "云南省公路标准清单";
      }
      else if (control.Id == "btnDomesticListStandard3-450") {
        bookUrl = "MaterialList_State=3&Region_ID=450";
        title = "(GB 50854-50862 - 2013)建设工程工程量计算规范 广西壮族自治区实施细则";
      }
      else if (control.Id == "btnDomesticListStandard2-450") {
        bookUrl = "MaterialList_State=2&Region_ID=450";
        title = "(GB 50500-2013)市政工程工程量清单计价规范 广西壮族自治区实施细则";
      }
      
      else if (control.Id == "btnDomesticListStandard50862-2013") {
        bookUrl = "MaterialList_State=3&Region_ID=000&&Book_ID=50862-2024";
        title = "爆破工程工程量计算规范（GB/T50862-2013）";
      }
      else if (control.Id == "btnDomesticListStandardGBT50854-2024") {
        bookUrl = "MaterialList_State=3&Region_ID=000&Book_ID=50854-2024";
        title = "房屋建筑与装饰工程工程量计算标准（GB/T50854-2024）";
      }
      else if (control.Id == "btnDomesticListStandardGBT50858-2024") {
        bookUrl = "MaterialList_State=3&Region_ID=000&Book_ID=50858-2024";
        title = "园林绿化工程工程量计算标准（GB/T50858-2024）";
      }
      else if (control.Id == "btnDomesticListStandard-GBT50856-2024") {
        bookUrl = "MaterialList_State=3&Region_ID=000&Book_ID=50856-2024";
        title = "通用安装工程工程量计算标准（GB/T50856-2024）";
      }
      else if (control.Id == "btnDomesticListStandard-GBT50861-2024") {
        bookUrl = "MaterialList_State=3&Region_ID=000&Book_ID=50861-2024";
        title = "城市轨道交通工程工程量计算标准（GB/T50861-2024）";
      }
      else if (control.Id == "btnDomesticListStandard-GBT50860-2024") {
        bookUrl = "MaterialList_State=3&Region_ID=000&Book_ID=50860-2024";
        title = "构筑物工程工程量计算标准（GB/T50860-2024）";
      }
      else if (control.Id == "btnDomesticListStandard-GBT50857-2024") {
        bookUrl = "MaterialList_State=3&Region_ID=000&Book_ID=50857-2024";
        title = "市政工程工程量计算标准（GB/T50857-2024）";
      }
      else if (control.Id == "btnDomesticListStandard-GBT50855-2024") {
        bookUrl = "MaterialList_State=3&Region_ID=000&Book_ID=50855-2024";
        title = "仿古建筑工程工程量计算标准（GB/T50855-2024）";
      }
      else if (control.Id == "btnDomesticListStandard-GBT50859-2024") {
        bookUrl = "MaterialList_State=3&Region_ID=000&Book_ID=50859-2024";
        title = "矿山工程工程量计算标准（GB/T50859-2024）";
      }

      // Entries that start with "MaterialList_State=1&Region_ID=" select the provincial highway
      // rules by region code. Because button Ids are distinct, only one branch of the chains above
      // and below sets the pair.
      if (control.Id == "btnDomesticListStandardDB32_T1553-2017") { bookUrl = "MaterialList_State=1&Region_ID=320"; title = "DB32_T 1553-2017江苏省高速公路工程工程量清单计价规范"; }
      else if (control.Id == "btnDomesticListStandardDB14T") { bookUrl = "MaterialList_State=1&Region_ID=140"; title = "山西省公路工程量清单计价规则"; }
      else if (control.Id == "btnDomesticListStandardDB41T") { bookUrl = "MaterialList_State=1&Region_ID=410"; title = "河南省公路养护工程量清单计量规则"; }
      else if (control.Id == "btnDomesticListStandardDB35T") { bookUrl = "MaterialList_State=1&Region_ID=350"; title = "福建省高速公路养护工程施工招标文件"; }
      else if (control.Id == "btnDomesticListStandard430149") { bookUrl = "MaterialList_State=1&Region_ID=430"; title = "湖南省公路工程标准工程量清单及计量规则"; }
      else if (control.Id == "btnDomesticListStandard520") { bookUrl = "MaterialList_State=1&Region_ID=520"; title = "贵州省高速公路养护工程工程量清单及计量规则"; }
      else if (control.Id == "btnDomesticListStandard420") { bookUrl = "MaterialList_State=1&Region_ID=420"; title = "湖北公路工程工程量清单计量规则"; }
      else if (control.Id == "btnDomesticListStandardDB53T") { bookUrl = "MaterialList_State=1&Region_ID=530"; title = "云南省2025公路工程工程量标准清单及计量规范"; }
     
      #region 最近访问的规则

      else if (control.Id.Contains("RecentlyVisitedRules")) {
        // The text after the "RecentlyVisitedRules" prefix is an index into the recent queue. For
        // example, "RecentlyVisitedRules2" reads the third entry (index 2). The parse and the
        // lookup run outside the try below.
        int listNo = Convert.ToInt32(control.Id.Substring("RecentlyVisitedRules".Length));
        // Recent entries keep the "title@url" form that AddRule stores below, so splitting on '@'
        // gives the title and then the query.
        string[] record = (Miravik.Controls.Menu.MetrologicalRules.Instance.RecentlyRulesQueue.ElementAt(listNo)).Split('@');
       
        title = record[0];
        bookUrl = record[1];
      }

      #endregion

      if (!string.IsNullOrEmpty(title)) {
        try {
          // Records the rule before opening it and invalidates the rules menu, so the recent list
          // shows this entry the next time it opens.
          Miravik.Controls.Menu.MetrologicalRules.Instance.AddRule(title + "@" + bookUrl);
          ribbon.InvalidateControl("btnMetrologicalRules");
          // The rules form is created here, outside WindowTask, and the lambda returns that same
          // instance.
          var _ucRules = NewMetrologicalRules.ShowMetrologicalRulesForm(bookUrl, false);
          WindowTask.Show(title, () => _ucRules);
        }
        catch (Exception ex) {
          ExceptionHandler.LogException(new ErrorInfo {
            ErrorCode = "DomesticStandardListHelp",
            Message = ex.Message,
            StackTrace = ex.StackTrace.ToString(),
            Module = "计量规则"
          });
        }
      }
    }

    /// <summary>
    /// Data-driven version of btnDomesticStandardList_Click: it keeps the recent-rules handling but
    /// looks up fixed buttons in a JSON table instead of hard-coded branches.
    /// </summary>
    public void BtnDomesticStandardList_ClickV2(Office.IRibbonControl control) {
      string bookUrl = string.Empty;
      string title = string.Empty;
      //最近访问的规则
      if (control.Id.Contains("RecentlyVisitedRules")) {
        int listNo = Convert.ToInt32(control.Id.Substring("RecentlyVisitedRules".Length));
        string[] record = (Miravik.Controls.Menu.MetrologicalRules.Instance.RecentlyRulesQueue.ElementAt(listNo)).Split('@');

        title = record[0];
        bookUrl = record[1];
      }
      //标准计量规则 
      else {
        // The rules table loads once, the first time it is needed, and later clicks reuse
        // MetrologicalRulesLinks.
        if (MetrologicalRulesService.MetrologicalRulesLinks == null) {
          MetrologicalRulesService.LoadJson();
        }
        var metrologicalRulesJson = MetrologicalRulesService.GetRuleByBtnId(control.Id);
        // A button Id missing from the table returns quietly, without a message or a recent-list
        // entry.
        if (metrologicalRulesJson == null) return;
        bookUrl = metrologicalRulesJson.RegionTxt;
        title = metrologicalRulesJson.WindowTaskName;
      }

      if (!string.IsNullOrEmpty(title)) {
        try {
          Miravik.Controls.Menu.MetrologicalRules.Instance.AddRule(title + "@" + bookUrl);
          ribbon.InvalidateControl("btnMetrologicalRules");
          // Whether this control should show the management home decides how the rules form opens.
          // The V1 handler always passes false here.
          var isopenManage = ManageHome_Visible(control);
          var _ucRules = NewMetrologicalRules.ShowMetrologicalRulesForm(bookUrl, isopenManage);
          WindowTask.Show(title, () => _ucRules);
        }
        catch (Exception ex) {
          ExceptionHandler.LogException(new ErrorInfo {
            ErrorCode = "DomesticStandardListHelp",
            Message = ex.Message,
            StackTrace = ex.StackTrace.ToString(),
            Module = "计量规则"
          });
        }
      }
    }

    public string GetMetrologicalRulesContent(Office.IRibbonControl control) {
      // Returns the rules menu XML, including the recent entries that the handlers above add to.
      return Miravik.Controls.Menu.MetrologicalRules.Instance.GetMetrologicalRulesContent(control.Id);
    }

    public string GetMetrologicalRulesContentV2(Office.IRibbonControl control) {
      // Builds the menu for the V2 handler from the rules table, keyed by this control's Id.
      return Miravik.Controls.Menu.MetrologicalRulesService.GetMetrologicalRulesContentByTypeV3(control.Id);
    }


    #endregion


  }
}
