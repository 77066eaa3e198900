using Miravik.Common;
using Miravik.Controls;
using Miravik.Controls.Menu;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Model;
using Microsoft.Office.Core;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace EvvoTec
{
    public partial class RibbonUI
    {
        private static readonly System.Threading.SynchronizationContext uiContext = new WindowsFormsSynchronizationContext();

        public async void Ribbon_Load(Microsoft.Office.Core.IRibbonUI ribbonUI)
        {
            try
            {
                this.ribbon = ribbonUI;
                MiravikInfo.ProductName = "易造价";
                Miravik.License.License.productKey = StorageKey.Cost;
                MiravikInfo.MiravikInfoHost = new MelraTec.ExcelMiravikInfoHost();

                MiravikInfo.Slogan = "易造价在手 下班就能走";
                MiravikInfo.MiravikInfoHost = new MelraTec.ExcelMiravikInfoHost();

                System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                MiravikInfo.Version = myAssembly.GetName().Version.ToString();

                Miravik.Mix.WebPageHelper.HelpSiteLoginReload = new Action(reload);

                Miravik.Mix.Common.ResourceImages.Instance.Initialize(myAssembly, RibbonImageResourcePrefix);

                Miravik.Mix.Common.ResourceImages.Instance.PrewarmFromRibbonXml(GetResourceText("EvvoTec.UI.xml"));
                Miravik.Mix.Common.HistoryRecordHandler.PrewarmHistoryImages(RibbonImageResourcePrefix);

#if DEBUG
                UseWebPage = false;
#else
                UseWebPage = false;
#endif

                MiravikInfo.CurrentPath = AppDomain.CurrentDomain.BaseDirectory;          // Excel.exe所在目录 
                Miravik.Mix.Common.StaleXlaRegistryCleanupHelper.Cleanup();
                Miravik.Mix.Common.UpdaterSelfUpdateHelper.ApplyPendingUpdate(MiravikInfo.CurrentPath);
                // 获取配置文件
                IniFunction.FileName = MiravikInfo.CurrentPath + "\\AppConfig.ini";
                IniFunction.recoverFileName = MiravikInfo.CurrentPath + "\\AppConfig.default.ini";

                ReadConfigFile();       //读取配置文件

                if (!_refreshMenuSubscribed)
                {
                    ExcelInterface.GetInstance().RefreshMenuEvent += RefreshMenu;
                    _refreshMenuSubscribed = true;
                }

                // 自动刷新Ribbon菜单
                if (!_specificationMenuSubscribed)
                {
                    Specification.Instance.MenuDataChanged += OnSpecificationMenuDataChanged;
                    _specificationMenuSubscribed = true;
                }

                Specification.Instance.PreloadSpecificationData();

                RibbonUI.Mac = UUIDHelper.GetUUID();

                ExcelHandler.Initialize(Globals.ThisAddIn.Application);
                UnDoManager.PrepareNativeUndoBridge(Globals.ThisAddIn.Application);
                ExcelStaHandler.Initialize(Globals.ThisAddIn.Application);
                tabFomOldComponent = new Component.CostTableFomatterComponent(Globals.ThisAddIn.Application);
                RibbonUI.startTime = DateTime.Now;

                userInfo = UserSession.CurrentUser;
                Interlocked.Exchange(ref _specificationUserId, userInfo?.Id ?? 0);

                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool loginSucceeded = await Miravik.License.License.LoginSilentAsync(MiravikInfo.Version, StorageKey.Cost);
                        RefreshSpecificationUserIfChanged();
                        if (UserSession.IsLoggedIn)
                        {
                            if (!loginSucceeded)
                            {
                                await Miravik.License.License.TryEnsureLocalAuthorityAsync(StorageKey.Cost, "RibbonLoad");
                            }
                            userInfo = UserSession.CurrentUser;
                            PostInvalidateRibbonForPerf("RibbonLoadAuthorityReady");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        LogHelper.Info("Ribbon_Load 静默登录后台异常：" + ex.Message);
                    }
                });

                LoadDataAsync();
                _tokenSyncSubscription = Miravik.License.TokenChangedNotifier.Start(
                    Miravik.License.StorageKey.Cost,
                    () =>
                    {
                        Miravik.License.License.productKey = Miravik.License.StorageKey.Cost;
                        UserSession.ReLoad();
                        userInfo = UserSession.CurrentUser;
                        RefreshSpecificationUserIfChanged();
                        if (!UserSession.IsLoggedIn)
                        {
                            PostInvalidateRibbonForPerf("TokenChangedLogout");
                            return;
                        }
                        Task.Run(async () =>
                        {
                            try
                            {
                                Miravik.License.License.productKey = Miravik.License.StorageKey.Cost;
                                var ensured = await Miravik.License.License.TryEnsureLocalAuthorityAsync(
                                    Miravik.License.StorageKey.Cost, "TokenChanged").ConfigureAwait(false);
                                Miravik.License.License.productKey = Miravik.License.StorageKey.Cost;
                                if (ensured)
                                {
                                    if (Miravik.Common.AiDiagnostics.IsTestMode())
                                    {
                                        Miravik.Common.LogHelper.Info(
                                            "[UserAuthDiag][Cost] point=TokenChangedEnsure outcome=Ready " +
                                            Miravik.License.UserSession.GetPermissionDiagnostics());
                                    }
                                }
                                else
                                {
                                    Miravik.Common.LogHelper.Warn(
                                        "[UserAuth][Cost] TokenChanged 权限补齐失败");
                                }
                                userInfo = UserSession.CurrentUser;
                                PostInvalidateRibbonForPerf("TokenChangedAuthorityReady");
                            }
                            catch (Exception tokenChangedEx)
                            {
                                Miravik.Common.LogHelper.Warn(
                                    "[UserAuthDiag][Cost] point=TokenChangedEnsure outcome=Exception error=" +
                                    tokenChangedEx.Message);
                                userInfo = UserSession.CurrentUser;
                                PostInvalidateRibbonForPerf("TokenChangedAuthorityException");
                            }
                        });
                    });

                _ = Task.Run(() =>
                {
                    try
                    {
                        if (LocaleConfigurationFile.Plugin("1") == null)
                        {
                            return;
                        }

                        if (string.IsNullOrEmpty(this.CheckUpdateDate) || (this.CheckUpdateDate != DateTime.Now.ToString("yyyy-MM-dd")))
                        {
                            IniFunction.writeString("Settings", "CostCheckUpdateDate", DateTime.Now.ToString("yyyy-MM-dd"), IniFunction.FileName);
                            uiContext.Post(_ =>
                            {
                                try { this.OnSheetActivate(); }
                                catch (System.Exception ex) { LogHelper.Info("OnSheetActivate 异常：" + ex.Message); }
                            }, null);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        LogHelper.Info("Ribbon_Load 检查更新后台异常：" + ex.Message);
                    }
                });
            }
            catch (System.Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new Miravik.Controls.ErrorInfo
                {
                    ErrorCode = "Ribbon_Load",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace.ToString(),
                    Module = "易造价 加载",
                });
            }
        }

        #region Helpers

        public void btnLiveHelp_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            WindowTask.Show(
                "易造价客服",
                () => new Miravik.Mix.WebViewUserControl(MiravikInfo.GetLocalUrl(@"PublishHtml\LiveHelp.html")),
                Miravik.Model.TaskPaneSizeType.固定右侧,
                Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight);
        }


        public void btnStyleDemo_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WebPageHelper.ShowTemplate(
                    "易造价参考样式",
                    MiravikAddress.WebStyleDemo,
                    WindowSizeType.最大化);
            });
        }
        public void btnWebViewDemo_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WebPageHelper.ShowDemo2();
            });
        }
        private void ShowHelp(string controlId)
        {
            if (helpLinks == null)
            {
                HelpManager.LoadHelpLinksConfig();

                if (helpLinks == null)
                {
                    LogHelper.Info("Help links config not loaded.");
                    return;
                }
            }

            string featureKey = controlId
                .Replace("HelpVideo", "")
                .Replace("HelpText", "");

            string type = controlId.EndsWith("Video") ? "video" : "text";

            string url = helpLinks[featureKey]?[type]?.ToString();

            if (!string.IsNullOrEmpty(url))
            {
                if (controlId.EndsWith("HelpText"))
                {
                    WebPageHelper.ShowHelpPage("帮助文档", url);
                }
                else if (controlId.EndsWith("HelpVideo"))
                {
                    WebPageHelper.ShowHelpPage("帮助视频", url);
                }
                else
                {
                    LogHelper.Info($"错误的帮助功能ID：{controlId}");
                }
            }
        }

        public void btnHelpDocument_Click(Microsoft.Office.Core.IRibbonControl control)
        {
            PublicHelperLink.ShowPublicHelperLinkForm();
        }

        public bool GetSpecificationVisible(IRibbonControl control)
        {
            try
            {
                return Miravik.Controls.Menu.Specification.Instance.GetSpecificationVisible(control.Id);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"显示隐藏 异常：电子规范 {ex.Message}");
                return false;
            }
        }

        public bool Excel_Visible(IRibbonControl control)
        {
            return Local.IsRunningInExcel();
        }


        #endregion
        #region 用户登录信息

        private int _specificationUserId = int.MinValue;

        /// <summary>
        /// 登录状态-是/否（与协作端一致：有 Token 且加载到用户即视为已登录）
        /// </summary>
        public bool LoginVisible()
        {
            try
            {
                if (UserSession.IsLoggedIn)
                {
                    return true;
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        public bool Login_Visible(IRibbonControl control)
        {
            return LoginVisible();
        }

        public bool NotLogin_Visible(IRibbonControl control)
        {
            return !LoginVisible();
        }

        public bool ManageHome_Visible(IRibbonControl control)
        {
            try
            {
                if (UserSession.IsLoggedIn)
                {
                    // 管理员显示菜单
                    if (UserSession.CurrentUser?.HasRole(UserRole.Administrator) == true)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        public bool Discount_Visible(IRibbonControl control)
        {
            return LoginVisible();
        }

        #endregion

        #region 新增-其他功能


        public void LogUserOperationAsync(string tagName)
        {
            FileUploadLog.AddCurrentUserOperation(tagName);
        }

        public void UpdateUserInfo()
        {
            userInfo = UserSession.CurrentUser;
        }

        public void btnUploadIndicatorData_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                {
                    BusinessCalculatorTaskPane.ShowDataPage(
                        "易造价指标数据管理",
                        BusinessDataPage.Indicator,
                        TaskPaneSizeType.右侧);
                    return;
                }
                var url = $"{MiravikInfo.Domain}/admin/EvvoTecWeb/UploadMetrics.aspx?username={userInfo.Account}&password={userInfo.Password}";

                WindowTask.Show(
                    "易造价指标数据管理",
                    () => new Miravik.Mix.WebViewUserControl(url),
                    TaskPaneSizeType.右侧,
                    Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight);
            }, true);
        }



        /// <summary>
        /// 清单数据管理
        /// </summary>
        /// <param name="control"></param>
        public void btnInventoryDataManagement_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                var window = new QD_InventoryDataManagementList(); window.ShowDialog();
            }, true);
        }

        public void btnUploadShuyu_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                {
                    BusinessCalculatorTaskPane.ShowDataPage(
                        "易造价名词数据管理",
                        BusinessDataPage.Noun,
                        TaskPaneSizeType.固定右侧);
                    return;
                }
                var url = $"{MiravikInfo.Domain}/admin/EvvoTecWeb/UploadNoun.aspx?userid={userInfo.Id.ToString()}";

                WindowTask.Show(
                    "易造价名词数据管理",
                    () => new Miravik.Mix.WebViewUserControl(url),
                    TaskPaneSizeType.固定右侧,
                    Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight);
            }, true);
        }

        public void btnUploadPrice_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                {
                    BusinessCalculatorTaskPane.ShowDataPage(
                        "易造价生产资料价格数据管理",
                        BusinessDataPage.Material,
                        TaskPaneSizeType.固定右侧);
                    return;
                }
                var url = $"{MiravikInfo.Domain}/admin/EvvoTecWeb/UploadPrice.aspx?userid={userInfo.Id.ToString()}";
                WindowTask.Show(
                    "易造价生产资料价格数据管理",
                    () => new Miravik.Mix.WebViewUserControl(url),
                    TaskPaneSizeType.固定右侧,
                    Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight);
            }, true);
        }


        /// <summary>
        /// 获取 Range 的单元格数量（兼容 WPS 和 Excel）
        /// </summary>
        /// <param name="range">Excel Range 对象</param>
        /// <returns>单元格数量</returns>
        private static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range, string rangeName, long fallback = 0)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"{rangeName} CountLarge失败，尝试WPS兼容Count: {ex.Message}");
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                // 最后的备用方案
                LogHelper.Info($"{rangeName} Count失败，按 {fallback} 处理: {ex.Message}");
                return fallback;
            }
        }

        /// <summary>
        /// 获取行或列数量（避免重复写rangeName）
        /// </summary>
        private static long GetRangeDimensionCount(Microsoft.Office.Interop.Excel.Range range, bool isRow, string rangeName, long fallback = 0)
        {
            return GetRangeCellCount(
                isRow ? range?.Rows : range?.Columns,
                rangeName,
                fallback
            );
        }

        /// <summary>
        /// 安全释放 COM 对象引用，减少 Excel 实例残留导致插件加载卡顿
        /// </summary>
        /// <param name="comObject">需要释放的 COM 对象</param>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }
        #endregion

    }
}
