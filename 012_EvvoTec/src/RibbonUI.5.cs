/*
 * Ribbon callbacks for the add-in's buttons, images and labels, most of which pass their work to
 * HandleButtonClick as a lambda that opens a task pane, a window or a calculator. The worksheet
 * commands wrap their edits in an ExcelUndoTransaction. On success it gets Commit; when an
 * exception escapes it gets CommitIncomplete and the exception is rethrown. Login state flows from
 * UserSession into the userInfo field and a cached avatar bitmap, which is downloaded on a pool
 * thread with an atomic flag so only one download runs at a time. reload re-reads that state and
 * invalidates the login-related controls, so Excel calls GetUserImage, users_Label and
 * personal_Center again. Feature access goes through isLogin, which splits the control tag and
 * passes its first part to IsLicence for the membership, expiry and free-trial checks.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelraTec.Common;
using MelraTec.Component;
using MelraTec.Controls;
using Miravik.Excel;
using Miravik.License;
using Miravik.Controls;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Mix.Components;
using static Miravik.Mix.WebPageHelper;

namespace EvvoTec
{
    public partial class RibbonUI : IRibbonExtensibility
    {
        #region 同望数据整理按钮事件
        //同望数据整理按钮事件
        public void btnTooneData_Click(IRibbonControl control)
        {
            // Opens an undo transaction over the active worksheet before TooneSJD changes it. The
            // transaction ends with Commit on success, or with CommitIncomplete when an exception
            // escapes.
            HandleButtonClick(control, () =>
            {
                ExcelUndoTransaction undoTransaction = null;
                Worksheet undoSheet = null;
                try
                {
                    undoSheet = Globals.ThisAddIn.Application.ActiveSheet as Worksheet;
                    // With a chart sheet or no sheet active, the cast yields null and the click
                    // ends before any transaction is opened or any data is touched.
                    if (undoSheet == null) return;
                    undoTransaction = ExcelUndoTransaction.BeginWorksheetState(undoSheet, "同望数据整理");
                    Component.TooneData toonedata = new Component.TooneData();
                    toonedata.TooneSJD();
                    undoTransaction.Commit();
                    // Clearing the reference after Commit means the catch block only ever sees a
                    // transaction that is still open.
                    undoTransaction = null;

                }
                catch
                {
                    // The null-conditional call covers an exception thrown by BeginWorksheetState
                    // itself, before any transaction exists; the rethrow hands the error on to
                    // HandleButtonClick.
                    undoTransaction?.CommitIncomplete();
                    throw;
                }
            });
        }
        #endregion

        #region 按钮事件

        #region 同望格式

        // 生成稳定英文编码：26 -> z, 27 -> aa
        private static string ToBoqSubItemCode(int index)
        {
            // Turns a zero-based index into lowercase letters in bijective base 26, like
            // spreadsheet column names. Traced: 0 gives "a", 25 gives "z", 26 gives "aa" and 701
            // gives "zz"; a negative index leaves the loop unentered and returns an empty string.
            string result = string.Empty;
            index++; // 把 0 起始转换成 1 起始，方便做进制转换
            while (index > 0)
            {
                // Decrementing before each digit makes the digits run 1 to 26 instead of 0 to 25,
                // which is why "aa" follows "z" with no zero digit. For 26: index 27 becomes 26,
                // giving 'a' and 26/26 = 1, then 1 becomes 0, giving 'a'.
                index--;
                result = "abcdefghijklmnopqrstuvwxyz"[index % 26] + result;
                index /= 26;
            }
            return result;
        }

        // 同望格式按钮事件
        public void btnHighwayTooneBoqFormat_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The pane is built before WindowTask.Show and the factory lambda only returns it;
                // a null from CreateTaskPane means nothing is shown.
                var taskPane = HighwayTooneBoqFormatter.CreateTaskPane();
                if (taskPane != null)
                    WindowTask.Show(
                        "同望清单格式",
                        () => taskPane,
                        Miravik.Model.TaskPaneSizeType.原生下
                    );
            });
        }

        /// <summary>
        /// Writes "-a", "-b", … into every cell of each area of a possibly multi-area range. It
        /// fills row by row within an area and continues the letter sequence across areas in the
        /// order Excel lists them. For a 2x2 area followed by a 1x3 area, the first gets -a -b / -c
        /// -d and the second gets -e -f -g.
        /// </summary>
        private static void FillBoqSubItems(Range range)
        {
            Areas areas = null;
            Range area = null;
            int globalIndex = 0;
            areas = range.Areas;
            for (int a = 1; a <= areas.Count; a++)
            {
                area = areas[a];
                if (area != null)
                {
                    // GetRangeDimensionCount's result is converted to int because the values array
                    // needs int bounds.
                    int rowCount = System.Convert.ToInt32(GetRangeDimensionCount(area, true, "插入清单子目区域行数"));
                    int columnCount = System.Convert.ToInt32(GetRangeDimensionCount(area, false, "插入清单子目区域列数"));
                    object[,] values = new object[rowCount, columnCount];

                    for (int m = 0; m < rowCount; m++)
                    {
                        for (int n = 0; n < columnCount; n++)
                        {
                            values[m, n] = "-" + ToBoqSubItemCode(globalIndex);
                            globalIndex++;
                        }
                    }
                    // Assigning one 2-D array writes the whole area in a single COM call instead
                    // of one call per cell. The array is sized to the area, so each cell gets
                    // exactly one code.
                    area.Value2 = values;

                    area = null;
                }
            }
        }
        #endregion

        // 方形表格
        public void btnCreateSquareTable_Click(IRibbonControl control)
        {
            // Every used row and column gets a fixed size derived from 3 cm. Row height is in
            // points: 3 × 28.35 = 85.05 pt. Column width uses its own factor: 3 × 3.78 = 11.34.
            double heightForCm = 3d; //默认3cm
            double currentRowHeight = heightForCm * 28.35;
            Worksheet sheet = null;
            Range usedRange = null;
            ExcelUndoTransaction undoTransaction = null;
            try
            {
                sheet = Globals.ThisAddIn.Application.ActiveSheet as Worksheet;
                if (sheet == null) return;
                // Only the UsedRange is resized, so cells Excel does not report as used keep their
                // sizes.
                usedRange = ((_Worksheet)sheet).UsedRange;
                long usedCellCount = GetRangeCellCount(usedRange, "生成正方形表格已用区域");
                // Above MaxLegacyReportFormatterCells cells the user must confirm. Declining ends
                // the command before any undo transaction is opened.
                if (usedCellCount > MaxLegacyReportFormatterCells &&
                    !ConfirmLargeWorksheetOperation("生成正方形表格", usedCellCount, GetRangeDimensionCount(usedRange, true, "正方形表格行数"), GetRangeDimensionCount(usedRange, false, "正方形表格列数")))
                {
                    return;
                }
                // The transaction is begun over the same range before the widths and heights
                // change.
                undoTransaction = ExcelUndoTransaction.BeginRange(usedRange, "生成正方形表格");
                usedRange.Columns.ColumnWidth = heightForCm * 3.78;
                usedRange.Rows.RowHeight = currentRowHeight;
                undoTransaction.Commit();
                undoTransaction = null;
            }
            catch
            {
                // This handler is not wrapped in HandleButtonClick, so the rethrown exception
                // leaves the ribbon callback directly.
                undoTransaction?.CommitIncomplete();
                throw;
            }
            finally
            {
                // The finally block runs on every path, including the early returns, so the
                // used-range COM reference is released whenever it was obtained.
                if (usedRange != null && Marshal.IsComObject(usedRange))
                    ReleaseComObjectSafely(usedRange);
            }
        }

        //建筑指标速算
        public void btnBuildingQuantityCalc_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The task pane gets a getter and a setter for its JSON configuration. Each save
                // stores the value in user settings and persists it at once with Save.
                WindowTask.Show(
                    "建筑指标速算",
                    () => BuildingQuantityCalc.CreateTaskPane(
                        () => Properties.Settings.Default.BuildingQuantityCalcConfig,
                        json =>
                        {
                            Properties.Settings.Default.BuildingQuantityCalcConfig = json;
                            Properties.Settings.Default.Save();
                        }),
                    Miravik.Model.TaskPaneSizeType.标准2
                );
            });
        }

        public void btnConstructionLoanInterest_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same pattern as the highway BOQ format pane: build first, and show only when a
                // pane was created.
                var taskPane = ConstructionLoanInterest.CreateTaskPane();
                if (taskPane != null)
                    WindowTask.Show(
                        "建设期贷款利息",
                        () => taskPane,
                        Miravik.Model.TaskPaneSizeType.原生下
                    );
            });
        }

        public void btnCostVision_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                CostVisionWindow.Show();
            }, false);
        }

        public void btnSpiralRebarLengthCalculation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same build-then-show pattern; a null pane shows nothing.
                var taskPane = SpiralRebarLengthCalculation.CreateTaskPane();
                if (taskPane != null)
                    WindowTask.Show(
                        "螺旋筋长度计算",
                        () => taskPane,
                        Miravik.Model.TaskPaneSizeType.原生下
                    );
            });
        }

        public void btnBidPricing_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                BidPricingWindow.Show();
            });
        }

        public void btnConstructionCalculator_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Errors from opening the calculator pane are logged here with a per-calculator
                // ErrorCode and Module and are not rethrown, so HandleButtonClick sees the click
                // as finished normally.
                try
                {
                    BusinessCalculatorTaskPane.Show("土方计算", BusinessCalculatorId.Construction);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo()
                    {
                        ErrorCode = "ConstructionCalculator",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "土方计算"
                    });
                }
            });
        }

        public void btnGeometricCalculation_Click(IRibbonControl control) //几何计算
        {
            HandleButtonClick(control, () =>
            {
                // Same log-and-continue handling as btnConstructionCalculator_Click; only the pane
                // title, calculator id and error labels differ.
                try
                {
                    BusinessCalculatorTaskPane.Show("几何计算", BusinessCalculatorId.Geometric);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo()
                    {
                        ErrorCode = "GeometricCalculation_Click",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "几何计算"
                    });
                }
            });
        }

        public void btnReinforcement_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same log-and-continue handling; an error here never reaches HandleButtonClick.
                try
                {
                    BusinessCalculatorTaskPane.Show("钢筋计算", BusinessCalculatorId.Reinforcement);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo()
                    {
                        ErrorCode = "Reinforcement_Click",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "钢筋计算"
                    });
                }
            });
        }

        public void btnPipes_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same log-and-continue handling as the other calculator buttons.
                try
                {
                    BusinessCalculatorTaskPane.Show("各类管材", BusinessCalculatorId.Pipes);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo()
                    {
                        ErrorCode = "Pipes_Click",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "各类管材"
                    });
                }
            });
        }

        public void btnMasonry_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same log-and-continue handling as the other calculator buttons.
                try
                {
                    BusinessCalculatorTaskPane.Show("砌筑装饰", BusinessCalculatorId.Masonry);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo()
                    {
                        ErrorCode = "Masonry_Click",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "砌筑装饰"
                    });
                }
            });
        }

        public void btnSteel_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same log-and-continue handling as the other calculator buttons.
                try
                {
                    BusinessCalculatorTaskPane.Show("常用型钢", BusinessCalculatorId.Steel);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo()
                    {
                        ErrorCode = "Steel_Click",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "常用型钢"
                    });
                }
            });
        }

        public void btnHVAC_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same log-and-continue handling as the other calculator buttons.
                try
                {
                    BusinessCalculatorTaskPane.Show("暖通工程", BusinessCalculatorId.HVAC);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo()
                    {
                        ErrorCode = "HVAC_Click",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "暖通工程"
                    });
                }
            });
        }

        //智慧算价检验(省略)
        public void btnFeeCALC_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Only a warning is shown for this button; no calculation runs.
                InfoBox.ShowWarning("智慧算价示例功能未提供，请从“公路造价”或“收费标准”菜单使用已提供的费用计算功能。");
            });
        }

        public void btnLibrary_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The library window receives a callback that opens the login window when invoked.
                Miravik.Mix.Library.Show(() =>  ShowLoginRigster());
            });
        }
        public void btnBooks_Click(IRibbonControl control, string url)
        {
            HandleButtonClick(control, () =>
            {
                // The url argument is a book database key, passed straight to Books.ShowBooksForm
                // together with the current session user.
                Books.ShowBooksForm(url, UserSession.CurrentUser);
            });
        }
        public void btnCLSC_Click(IRibbonControl control)
        {
            // Shares btnBooks_Click and differs only in the fixed book database key.
            btnBooks_Click(control, "BookDatabase-GL_CLJG_BOOK");
        }
        public void btnTBFY_Click(IRibbonControl control)
        {
            btnBooks_Click(control, "BookDatabase-JX_DBFYDGYY_BOOK");
        }

        #endregion

        #region 功能区图片事件

        /// <summary>
        /// 获取用户图像
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public System.Drawing.Bitmap GetUserImage(IRibbonControl control)
        {
            // Returns the cached avatar only when one is loaded for the same URL, compared
            // case-insensitively. Otherwise it starts a background load and returns the control's
            // resource image for now. When the load finishes the control is invalidated, Excel
            // calls this method again, and the cached bitmap is returned.
            bool isLogin = Miravik.License.UserSession.IsLoggedIn;

            if (isLogin)
            {
                // Falls back to the previously cached userInfo when the session is logged in but
                // has no current user, and stores the result back for users_Label and
                // personal_Center.
                var user = Miravik.License.UserSession.CurrentUser ?? userInfo;
                userInfo = user;

                string imageUrl = user?.Wx_headimgurl;
                // An empty or missing avatar URL skips loading and falls through to the resource
                // image.
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    if (Wx_headimg != null
                        && string.Equals(_userImageUrl, imageUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        return Wx_headimg;
                    }

                    // Not awaited: the call returns at once, and the fall-through below supplies
                    // the placeholder image.
                    BeginLoadUserImage(imageUrl, control.Id);
                }
            }

            // Reached when logged out, when the user has no avatar URL, or while the avatar is
            // still loading.
            return Miravik.Mix.Common.ResourceImages.Instance.GetImageForPrefix(control.Id, RibbonImageResourcePrefix, ".png");
        }

        private void BeginLoadUserImage(string imageUrl, string controlId)
        {
            // _userImageLoading goes from 0 to 1 atomically, so only one download runs at a time.
            // A call that finds it already at 1 returns and relies on the running load's
            // invalidation to trigger the next request.
            if (System.Threading.Interlocked.CompareExchange(ref _userImageLoading, 1, 0) != 0)
            {
                return;
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    System.Drawing.Bitmap loaded = Miravik.Common.ImageHelper.LoadImageFromUrl(imageUrl);
                    // A null image leaves the cached bitmap and URL unchanged; the finally block
                    // still clears the flag, so a later callback can retry.
                    if (loaded == null)
                    {
                        return;
                    }

                    // The new bitmap and its URL are stored before the old bitmap is disposed, so
                    // the field never points at the disposed one.
                    System.Drawing.Bitmap previous = Wx_headimg;
                    Wx_headimg = loaded;
                    _userImageUrl = imageUrl;

                    try
                    {
                        previous?.Dispose();
                    }
                    catch
                    {
                        // 旧位图可能仍被控件绘制中，交给进程收集，避免释放争用。
                    }

                    // 只 Invalidate 头像 control，不刷新整个 Ribbon XML.
                    uiContext.Post(_ =>
                    {
                        // Invalidation is posted to uiContext because this code runs on a pool
                        // thread. Both the requesting control and userSplit are invalidated, so
                        // each asks for the new image.
                        try
                        {
                            InvalidateControlForPerf(controlId, "UserImageLoaded");
                            InvalidateControlForPerf("userSplit", "UserImageLoaded");
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Warn("[Ribbon] UserImageLoaded Invalidate 异常：" + ex.Message);
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Warn("[Ribbon] 用户头像后台加载失败：" + ex.Message);
                }
                finally
                {
                    // The flag is reset on every exit path, including the early return for a null
                    // image and any exception, so a failed load never blocks later ones.
                    System.Threading.Interlocked.Exchange(ref _userImageLoading, 0);
                }
            });
        }

        //用户名
        public string users_Label(IRibbonControl control)
        {
            // Returns an empty label when logged out or when no user is available. Otherwise it
            // fills userInfo from the session on first use and shows the account name.
            string ret = "";
            bool isLogin = Miravik.License.UserSession.IsLoggedIn;
            if (isLogin)
            {
                if (userInfo == null)
                {
                    userInfo = Miravik.License.UserSession.CurrentUser;
                }

                if (userInfo != null)
                {
                    ret = "用户名：" + userInfo.Account;
                }
            }
            return ret;
        }

        //注册 用户中心界面调用    登录等界面时在调用
        public void btnRegister_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Opens the login window directly on its register screen, without the account
                // picker.
                ShowLoginRigster(false, "register");
            }, false);
        }
        //登录 用户中心界面调用    功能区显示
        public void btnLogin_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                bool isLogin = Miravik.License.UserSession.IsLoggedIn;
                if (isLogin)
                {
                    // If the background load never produced an avatar, it is loaded here
                    // synchronously on the UI thread from userInfo's URL.
                    if (Wx_headimg == null)
                    { //如果头像获取出错  则重新报价下
                        Wx_headimg = ImageHelper.LoadImageFromUrl(userInfo.Wx_headimgurl);
                    }
                    // 点头像只打开账号概览，不再强制跳转个人中心。
                    Miravik.Mix.WebPageHelper.ShowMember(() =>
                    {
                        UpdateUserInfo();
                    });
                }
                else
                {
                    //未登录显示登录界面进行用户登录  注册界面
                    ShowLoginRigster();
                    // ShowLoginRigster's own callback also calls reload; this call refreshes the
                    // ribbon right after the login window is requested.
                    reload();
                }

                if (userInfo != null)
                {
                    // Runs on both branches, so later error logs carry the user's id whenever user
                    // info is known.
                    ExceptionHandler.UserId = userInfo.Id.ToString();
                }
            }, false);
        }
        //功能区：面头像边标签显示登录，登陆后显示用户名
        public string personal_Center(IRibbonControl control)
        {
            string ret = "";
            bool isLogin = Miravik.License.UserSession.IsLoggedIn;
            if (isLogin)
            {
                // Relies on userInfo being set whenever the session is logged in; reload and
                // GetUserImage keep it in step with UserSession.
                ret = userInfo.Account;
            }
            else
            {
                ret = "登录";
            }
            return ret;
        }
        //个人中心 显示用户头像等 点击个人中心显示的界面 用户头像与个人中心  获取用个人信息
        public void UserInfoMsg_Click(IRibbonControl control)
        {
            // With a shared account the user centre opens as a web page, and the HandleButtonClick
            // path below is skipped entirely.
            if (DesktopAccountBridge.UseSharedAccount)
            {
                Miravik.Mix.WebPageHelper.ShowBusinessWebAsync("user/index.html");
                return;
            }
            HandleButtonClick(control, () =>
            {
                if (Wx_headimg == null)
                { //如果头像获取出错  则重新报价下
                    Wx_headimg = ImageHelper.LoadImageFromUrl(userInfo.Wx_headimgurl);
                }

                UserInfoMsg ccResult = new UserInfoMsg(Wx_headimg);
                // Modal: the click handler stays blocked until the dialog closes.
                ccResult.ShowDialog();
            });
        }
        //修改登陆密码
        public void btnChangePwd_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // reload is passed as the callback, so the ribbon refreshes when the password
                // reset flow calls it back.
                UserAuthService.ShowPasswordResetAsync(Mac, () => reload(), MiravikInfo.Version);
            });
        }
        //切换登陆 
        public void btnSwitchAccount_Click(IRibbonControl control)
        {
            HandleButtonClick(control, async () =>
            {
                // The prompt text depends first on whether the shared account is in use, then on
                // whether the session is native. Any answer but Yes leaves the session untouched.
                if (System.Windows.Forms.MessageBox.Show(DesktopAccountBridge.UseSharedAccount ? "切换账号将同步退出本机易造价、大眼夹、计时器和启动器。普通浏览器保持独立登录。是否继续？" : UserSession.IsNativeSession ? "您确定要退出本机插件并切换账户吗？插件内网页也会退出。" : "您确定要退出并切换账户吗？", MiravikInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    // Order: stop token refresh, log the device out, refresh the ribbon even when
                    // logout is unconfirmed, then open the account picker.
                    Miravik.License.License.StopTokenRefreshMonitor();
                    if (!await UserSession.LogoutDeviceAsync())
                    {
                        System.Windows.Forms.MessageBox.Show("退出尚未完全确认，请检查本机账号组件和网络后重试。", MiravikInfo.ProductName);
                    }
                    reload();
                    //延迟切换账户，避免UI冲突
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        // The 200 ms wait runs on a pool thread, and the login window is then
                        // posted back to uiContext. The window therefore opens on the UI thread
                        // after a short pause, not inside this handler.
                        await System.Threading.Tasks.Task.Delay(200);
                        uiContext.Post(_ =>
                        {
                            ShowLoginRigster(true);
                        }, null);
                    });
                }
            }, false);
        }
        //显示登录界面
        private void ShowLoginRigster(bool selectAccount = false, string accountScreen = null)
        {
            long windowHandle = Globals.ThisAddIn.Application.Hwnd;
            // Login is shown asynchronously with the standard storage key, and reload is its
            // callback. selectAccount and accountScreen pass through unchanged.
            UserAuthService.ShowLoginAsync(Mac, () =>
            {
                reload();
            }, MiravikInfo.Version, selectAccount, accountScreen, Miravik.License.StorageKey.Standard);
        }
        #endregion

        #region 右键菜单
        #region 功能区限制
        /// <summary>
        /// Gate for tagged commands. It returns true under the debug bypass and for the setup tags
        /// "0" to "7". Any other tag needs a logged-in user, plus a licence check on the first
        /// '*'-separated part of the tag. An empty tag is free for any logged-in user.
        /// </summary>
        public bool isLogin(string TagName)
        {
            if (IsDebugPermissionBypass())
            {
                return true;
            }

            // 设置功能(Setup)不需要会员权限，允许所有用户访问
            if (TagName == "0" || TagName == "1" || TagName == "2" || TagName == "3" || TagName == "4" || TagName == "5" || TagName == "6" || TagName == "7")
            {
                return true;
            }

            bool flag = false;
            try
            {
                bool isLogin = Miravik.License.UserSession.IsLoggedIn;
                if (isLogin)
                {
                    //验证license  
                    if (!string.IsNullOrEmpty(TagName))
                    {
                        // For a tag "X*Y", strModel is "X" and only that part reaches IsLicence; a
                        // tag without '*' is used whole.
                        string[] Tags = TagName.Split('*'); //处理标签 第一个为功能名，可进行扩张功能
                        string strModel = Tags[0];
                        string moduleName = "";
                        if (Tags.Length > 1)
                        {
                            moduleName = Tags[1];  //第二位是功能名显示名 按钮名字
                        }
                        flag = IsLicence(strModel);
                    }
                    else
                    {
                        //无验证功能的功能，赠送功能
                        flag = true;
                    }
                }
                else
                {
                    //未登录
                    flag = false;

                    // The login window is opened but this call still returns false, so the command
                    // must be clicked again after logging in.
                    MessageBox.Show("登录后即可畅享此功能", MiravikInfo.ProductName);
                    ShowLoginRigster();

                }
            }
            catch (Exception ex)
            {
                // Any exception during the check is logged, and flag stays false, so access is
                // denied.
                ExceptionHandler.LogException(new ErrorInfo()
                {
                    ErrorCode = "isLogin",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace.ToString(),
                    Module = "判断用户是否登录"
                });
            }
            //未登录   不允许打开
            return flag;
        }
        /// <summary>
        /// Checks only that the user is logged in. A logged-in user gets true whatever the tag
        /// says; a logged-out user gets the prompt and the login window, and the call returns
        /// false.
        /// </summary>
        public bool isLoginOnly(string TagName)
        {
            bool flag = false;
            bool isLogin = Miravik.License.UserSession.IsLoggedIn;

            if (isLogin)
            {
                //验证license  
                if (!string.IsNullOrEmpty(TagName))
                {
                    string[] Tags = TagName.Split('*'); //处理标签 第一个为功能名，可进行扩张功能
                    string strModel = Tags[0];
                    string moduleName = "";
                    if (Tags.Length > 1)
                    {
                        moduleName = Tags[1];  //第二位是功能名显示名 按钮名字
                    }
                    flag = true;
                }
                else
                {
                    //无验证功能的功能，赠送功能
                    flag = true;
                }
            }
            else
            {
                //未登录
                flag = false;

                MessageBox.Show("登录后即可畅享此功能", MiravikInfo.ProductName);
                ShowLoginRigster();

            }

            //未登录   不允许打开
            return flag;
        }
        /// <summary>
        /// 验证用户的是否能用该功能  主要是因为所接收的参数 HTML结构
        /// </summary>
        /// <param name="strModel">指定功能</param>
        public bool IsLicence(string strModel)
        {
            //版本
            Miravik.License.License.productKey = StorageKey.Standard;
            bool flag = false;

            MessageBoxButtons buttons = MessageBoxButtons.OKCancel;
            string sRet = string.Empty;

            bool experienceFlag = false;
            // Checks run in a fixed order, and the first decisive one returns. The order is:
            // authority readiness and cache, experience account, lifetime permission, then either
            // the membership expiry path or the free-trial and upgrade path.
            AuthorityPrepareResult authorityResult = Miravik.License.License.PrepareAuthorityForPermissionCheck("IsLicence");
            if (authorityResult != AuthorityPrepareResult.Ready)
            {
                // While authority data is not ready, a cached grant for strModel allows the
                // feature. Failing that, a retry message may end the check with false; otherwise
                // the checks below run on whatever authority is loaded.
                if (Miravik.License.License.TryUseCachedPermissionWhenAuthorityUnavailable(strModel, "Cost/PrepareAuthority"))
                {
                    return true;
                }

                if (Miravik.License.License.TryShowAuthoritySyncRetryMessage(authorityResult, "IsLicence"))
                {
                    return false;
                }
            }

            //增加一个体验账户的功能，登录进去，HTML判断，必须是体验账号才进行下列流程。 对于支持体验账号的功能来说。
            if (UserSession.IsExperience(out experienceFlag, out sRet))
            {
                // When IsExperience returns true, experienceFlag is the final answer, and a
                // refusal shows its reason text sRet.
                if (!experienceFlag)
                {
                    LogHelper.Info(sRet);
                    MessageBox.Show(sRet, "温馨提示", MessageBoxButtons.OK);
                }
                return experienceFlag;
            }
            // A lifetime grant for this feature skips every expiry check.
            if (UserSession.HasLifetimePermission(strModel))
            {
                return true;
            }

            if (UserSession.HasPermission(strModel))
            {
                //vip时识别功能是否过期，基础白银会员则不考虑过期问题 有专门弹框。
                if (UserSession.CurrentAuthority != null && !string.IsNullOrEmpty(UserSession.CurrentAuthority.GroupCode))
                {
                    // Only these three group codes get the expiry check; any other non-empty group
                    // that has the permission passes. Having the permission with a null authority
                    // or an empty group code leaves flag false.
                    if (UserSession.CurrentAuthority.GroupCode == "FFYH" || UserSession.CurrentAuthority.GroupCode == "ZYYH" || UserSession.CurrentAuthority.GroupCode == "TYYH")
                    {
                        //首先进行本地时间判断
                        if (UserSession.CurrentAuthority.ExpireTime < DateTime.Now) //如果已过期
                        {
                            // When the local clock says the membership has expired, the authority
                            // is refreshed first. If the refresh fails, a cached grant decides, or
                            // the user is told to retry. If it succeeds, the lifetime and expiry
                            // checks are repeated on the fresh data.
                            if (!Miravik.License.License.RefreshAuthorityIfLocalExpireTimePast("ExpireCheck"))
                            {
                                if (Miravik.License.License.TryUseCachedPermissionWhenAuthorityUnavailable(strModel, "Cost/ExpireRefresh"))
                                {
                                    flag = true;
                                }
                                else
                                {
                                    MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                                    return false;
                                }
                            }
                            else if (!UserSession.HasLifetimePermission(strModel) && UserSession.CurrentAuthority.ExpireTime < DateTime.Now) //又没有权限  会员等级
                            {
                                // Still expired after refresh: renewal is offered, and the payment
                                // page callback runs UpdateUserInfo. Access is denied for this
                                // call either way.
                                if (MessageBox.Show("会员权限已过期，是否续费？", "", buttons) == DialogResult.OK)
                                {
                                    WebPageHelper.ShowMemberPayment(() =>
                                    {
                                        UpdateUserInfo();
                                    });
                                }
                                flag = false;
                            }
                            else
                            {
                                flag = true;
                            }
                        }
                        else
                        {
                            flag = true;
                        }
                    }
                    else
                    {
                        flag = true;
                    }


                }
            }
            else
            {
                //vip时识别功能是否过期，基础白银会员则不考虑过期问题 有专门弹框。
                if (UserSession.CurrentAuthority != null && !string.IsNullOrEmpty(UserSession.CurrentAuthority.GroupCode))
                {
                    // Free-trial path: group FFYH, not yet expired, and UsedTimes below FreeTimes.
                    // With FreeTimes 5 and UsedTimes 2, the count becomes 3, is saved through
                    // Users.UpdateFreeUseTimes, and the message reports 3 used and 2 left.
                    if (UserSession.CurrentAuthority.GroupCode == "FFYH" && UserSession.CurrentAuthority.ExpireTime > DateTime.Now && UserSession.CurrentUser.UsedTimes < UserSession.CurrentUser.FreeTimes)//赠送的高级会员
                    {
                        flag = true;
                        //累加赠送的高级会员的次数
                        UserSession.CurrentUser.UsedTimes = UserSession.CurrentUser.UsedTimes + 1;

                        Users.UpdateFreeUseTimes(userInfo.Id, userInfo.UsedTimes);
                        sRet = string.Format("目前用赠送的高级会员次数查看该功能，已用{0}次，还剩{1}次。", UserSession.CurrentUser.UsedTimes, UserSession.CurrentUser.FreeTimes - UserSession.CurrentUser.UsedTimes);
                        LogHelper.Info("赠送的高级会员使用记录：" + strModel);
                        LogHelper.Info(sRet);
                        MessageBox.Show(sRet, "温馨提示", MessageBoxButtons.OK);
                    }
                    else
                    {
                        flag = false;
                        // No permission and no trial: one forced refresh is tried first. A fresh
                        // grant returns true, and a refresh already in progress ends with a retry
                        // message.
                        MissingPermissionRefreshResult missingPermissionRefresh = Miravik.License.License.TryRefreshMissingPermissionOnce(strModel, "Cost/NoPermission");
                        if (missingPermissionRefresh == MissingPermissionRefreshResult.RefreshedHasPermission)
                        {
                            return true;
                        }
                        if (missingPermissionRefresh == MissingPermissionRefreshResult.PreviousRefreshInProgress)
                        {
                            MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                            return false;
                        }

                        // If the refresh before the no-permission dialog cannot complete, the user
                        // is asked to retry and the dialog is not shown.
                        if (!Miravik.License.License.TryRefreshBeforeNoPermissionDialog("NoPermission"))
                        {
                            MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                            return false;
                        }

                        AuthorityDiagnostics.LogNoPermissionDialog("Cost", strModel);
                        // The upgrade offer names the current group; whichever button is pressed,
                        // flag stays false for this call.
                        if (MessageBox.Show(
                            string.Concat(
                                "当前账户等级为：【",
                                UserSession.CurrentAuthority.GroupName,
                                "】,该级别账户无此功能权限！",
                                "是否开通权限？"), "", buttons) == DialogResult.OK)
                        {
                            WebPageHelper.ShowMemberPayment(() =>
                            {
                                UpdateUserInfo();
                            });
                        }
                    }
                }


            }
            // A user without permission whose authority is null or whose group code is empty
            // reaches here with false and sees no dialog.
            return flag;
        }
        #endregion
        #region 帐户管理
        /// <summary>
        /// 退出账户
        /// </summary>
        public async void ExitAccount()
        {
            // Only native sessions ask for confirmation; other sessions log out at once. reload
            // runs after LogoutDeviceAsync whether or not the logout was confirmed.
            if (UserSession.IsNativeSession)
            {
                if (System.Windows.Forms.MessageBox.Show(DesktopAccountBridge.UseSharedAccount ? "退出本机易造价、大眼夹、计时器和启动器？普通浏览器和其他设备保持登录。" : "退出本机插件？插件内网页也会退出，其他设备保持登录。", MiravikInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                {
                    return;
                }
            }
            if (!await UserSession.LogoutDeviceAsync())
            {
                System.Windows.Forms.MessageBox.Show("退出尚未完全确认，请检查本机账号组件和网络后重试。", MiravikInfo.ProductName);
            }
            reload();
        }
        //功能区多起刷新
        public void reload()
        {
            // 在 UI 线程同步执行
            if (Miravik.License.UserSession.IsLoggedIn)
            {
                // Re-reads the cached user from the session, so later label and image callbacks
                // see the current account, or null after logout.
                _userInfo = Miravik.License.UserSession.CurrentUser;
            }
            else
            {
                _userInfo = null;
            }

            RefreshSpecificationUserIfChanged();

            // 只 Invalidate 触及登录态显示的控件，避免 ribbon.Invalidate() 全局刷新。
            InvalidateControlForPerf("btnUser", "LoginReload");
            InvalidateControlForPerf("btnLogin", "LoginReload");
            InvalidateControlForPerf("btnRegister", "LoginReload");
            InvalidateControlForPerf("btnMember", "LoginReload");
            InvalidateControlForPerf("btnChangePwd", "LoginReload");
            InvalidateControlForPerf("btnSwitchAccount", "LoginReload");
            InvalidateControlForPerf("TabCustom2", "LoginReload");
            InvalidateControlForPerf("userSplit", "LoginReload");

            if (Miravik.Common.MiravikInfo.IsWps())
            {
                // WPS 上短延迟再补一次, 只针对少数按钮。
                var timer = new System.Windows.Forms.Timer();
                // A Windows Forms timer ticks through the message loop of the thread that created
                // it. The handler stops and disposes the timer on its first tick, making this a
                // single retry after 200 ms whose errors are ignored.
                timer.Interval = 200;
                timer.Tick += (s, ev) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    try
                    {
                        InvalidateControlForPerf("btnUser", "LoginReloadWpsDelay");
                        InvalidateControlForPerf("userSplit", "LoginReloadWpsDelay");
                    }
                    catch { }
                };
                timer.Start();
            }
        }
        public void btnMember_Click(IRibbonControl control)
        {
            // Not wrapped in HandleButtonClick. isLoginOnly gates the member page and opens the
            // login window for logged-out users.
            if (isLoginOnly(control.Tag))
            {
                WebPageHelper.ShowMember(() =>
                {
                    UpdateUserInfo();
                });
            }
        }
        public bool SoftwareUpdate_Visible(IRibbonControl control)
        {
            // Visibility callback: the update button appears only when software updates are
            // enabled.
            return MiravikInfo.SoftwareUpdatesEnabled;
        }
        //更新
        public void btnUpdate_Click(IRibbonControl control)
        {
            WebPageHelper.UpdateSoft();
        }
        public void btnAboutAuthor_Click(IRibbonControl control)
        {
            WebPageHelper.AboutAuthor();
        }
        public void btnWeb_Click(IRibbonControl control)
        {
            WebPageHelper.ShowMiravikWeb();
        }
        public void btnFeedback_Click(IRibbonControl control)
        {
            // Non-modal: Show returns at once, and the form stays open independently of this
            // handler.
            FeedbackForm ff = new FeedbackForm();
            ff.Show();
        }
        public void btnUpgradeMember_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (isLoginOnly(control.Tag)) //用户登录
                {
                    WebPageHelper.ShowMemberPayment(() =>
                    {
                        UpdateUserInfo();
                    });
                    // reload runs as soon as ShowMemberPayment returns; UpdateUserInfo runs later
                    // through the page's callback.
                    reload(); //刷新状态
                }
            }, false);
        }
        public void btnDiscountEvents_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (isLoginOnly(control.Tag))
                {
                    DiscountEvents de = new DiscountEvents(Mac);
                    // ShowDialog blocks until the dialog closes, so reload runs after any change
                    // made there.
                    de.ShowDialog();
                    reload();
                }
            }, false);
        }

        public void btnCostSchool_Click(IRibbonControl control)
        {
            WebPageHelper.ShowCostSchool();
        }
        #endregion
        #region 设置相关
        public void btnSetup_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Picks the settings page. A tag containing the VBA path text selects Node6, and
                // the calculation sheet setting button selects Node4; the id check runs second, so
                // it wins when both match. Otherwise an empty string is passed.
                string Tagflag = "";
                string Tag = control.Tag;
                if (!string.IsNullOrEmpty(Tag))
                {
                    if (Tag.Contains("VBA路径设置"))
                    {
                        Tagflag = "Node6";
                    }
                }
                if (control.Id == "btnCalculationSheetSetting")
                {
                    Tagflag = "Node4";
                }
                AppSettingsDialog.ShowCost(ribbon, Tagflag);
            });
        }

        #endregion
        #endregion
    }
}
