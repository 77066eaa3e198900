using System;
using System.IO;
using Miravik.Common;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 启动时应用更新程序（Miravik.Update.exe）自身的待定更新：安装目录下的 Miravik.Update.exe.new /
    /// Miravik.Update.exe.config.new（更新程序运行中无法覆盖自己时留下的文件）替换同名文件。没有待定文件时什么也不做。
    /// </summary>
    public static class UpdaterSelfUpdateHelper
    {
        private static readonly string[] UpdaterFiles = { "Miravik.Update.exe", "Miravik.Update.exe.config" };

        public static void ApplyPendingUpdate(string installDir)
        {
            if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir)) return;
            foreach (string name in UpdaterFiles)
            {
                string target = Path.Combine(installDir, name);
                string pending = target + ".new";
                if (!File.Exists(pending)) continue;
                try
                {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(pending, target);
                    LogHelper.Info("已应用更新程序待定文件: " + Path.GetFileName(target));
                }
                catch (Exception ex)
                {
                    // 文件仍被占用时保留，下次启动再试
                    LogHelper.Warn("应用更新程序待定文件失败: " + Path.GetFileName(target) + " " + ex.Message);
                }
            }
        }
    }
}
