/*
 * Tells whether the add-in is hosted by Excel or WPS by matching the current process name, which
 * is upper-cased once and cached in processName for both checks. It also scales design-time sizes
 * to the primary screen. InitalScreenFactor sets ScreenFactor from a 1920x1080 design baseline,
 * and AdapterScreenValue, AdapterDialogSize and GetMiravikSize multiply by it and round up.
 * ScreenFactor stays 1 until InitalScreenFactor is called.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Model;

namespace Miravik.Controls
{
    public class Local : MiravikInfo
    {
        private static string processName = null;

        public static Microsoft.Office.Tools.CustomTaskPane wintask;

        public static bool regOK;

        /// <summary>
        /// 设计1920*1080
        /// </summary>
        public static readonly decimal DesignScreenWidth = 1920.00M;
        public static readonly decimal DesignScreenHeight = 1080.00M;


        /// <summary>
        /// 镜像软件设计大小
        /// </summary>
        public static readonly decimal DesignDialogWidth = 1382.00M;
        public static readonly decimal DesignDialogHeight = 864.00M;
        
        //屏幕比例
        public static decimal ScreenFactor = 1;
        
        public static int StandardWidth = 332;
        
        /// <summary>
        /// 判断当前是否在Excel中启动
        /// </summary>
        /// <returns>
        /// True表示当前在Excel中启动，False表示当前在WPS或其他软件中启动
        /// </returns>
        public static bool IsRunningInExcel()
        {
            if (string.IsNullOrEmpty(processName))
            {
                processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToUpperInvariant();
            }

            // Substring match on the upper-cased name, so any process whose name contains EXCEL
            // counts.
            return processName.Contains("EXCEL");
        }

        public static bool IsOfficeExcel()
        {
            return Local.IsRunningInExcel();
        }
        
        /// <summary>
        /// 判断当前是否在WPS中启动
        /// </summary>
        /// <returns>
        /// True表示当前在WPS中启动，False表示当前不在WPS中启动
        /// </returns>
        public static bool IsRunningInWPS()
        {
            if (string.IsNullOrEmpty(processName))
            {
                processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToUpperInvariant();
            }

            // Any of three substrings counts, so a process name merely containing "ET" also
            // returns true.
            return processName.Contains("ET") || processName.Contains("WPP") || processName.Contains("WPS");
        }


        public static void InitalScreenFactor() 
        {
            decimal localWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            decimal localHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

            decimal widthRatio = localWidth / DesignScreenWidth;
            decimal heightRatio = localHeight / DesignScreenHeight;

            // The larger ratio is used, so on 1366x768 the factor is max(0.71146, 0.71111) =
            // 0.71146.
            ScreenFactor = Math.Max(widthRatio, heightRatio);
        }
        
        /// <summary>
        /// 屏幕比例转换 向上取整
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int AdapterScreenValue(decimal value)
        {
            var temp = value * ScreenFactor;
            var t = (int)temp;
            // Any fractional part rounds up: 1382 × 0.71146 ≈ 983.24 becomes 984.
            if (temp - Math.Floor(temp) > 0M)
                return t + 1;
            return t;
        }


        /// <summary>
        /// 适应屏幕软件大小
        /// </summary>
        /// <returns></returns>
        public static Size AdapterDialogSize()
        {
            var result = new Size()
            {
                Width = AdapterScreenValue(DesignDialogWidth),
                Height = AdapterScreenValue(DesignDialogHeight)
            };

            return result;
        }

        /// <summary>
        /// 获取窗体大小
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Size GetMiravikSize(FormEnum type)
        {
            // Default for every form type, including SettingForm, is 1008x600 scaled by
            // ScreenFactor.
            Size size= new Size(AdapterScreenValue(1008), AdapterScreenValue(600));;
            switch (type)
            {
                case FormEnum.SettingForm:
                    break;
                case FormEnum.ErrorForm:
                    int screenWidth = Screen.PrimaryScreen.Bounds.Width;
                    int screenHeight = Screen.PrimaryScreen.Bounds.Height;
                    // ErrorForm ignores ScreenFactor and takes 85% by 75% of the primary screen,
                    // so 1920x1080 gives 1632x810.
                    size.Width = (int)(screenWidth * 0.85);
                    size.Height = (int)(screenHeight * 0.75);
                    break;
                default:
                    break;
            }
                
            return size;
        }
    }
}
