/*
 * Hosts the given WebViewUserControl so it fills the whole area, and releases speech resources by
 * calling TextReader.CleanupSpeechResources. The call happens at the first of three points: the
 * wrapper becomes hidden, it is removed from its parent, or it is disposed. All three paths share
 * the _resourcesCleaned flag, so whichever comes first does the cleanup and the others skip it.
 * Each path logs its errors through LogHelper instead of throwing, so event handlers and disposal
 * do not raise.
 */
using System;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;

namespace Miravik.Word.Component
{
    /// <summary>
    /// ReadTextsControl 的生命周期包装器
    /// 职责：当控件被隐藏或从父容器移除时，自动释放 SpeechSynthesizer 资源
    /// </summary>
    internal class ReadTextsControlWrapper : UserControl
    {
        private readonly WebViewUserControl _innerControl;
        /// <summary>
        /// Shared guard for all three cleanup paths; once true, it never goes back to false.
        /// </summary>
        private bool _resourcesCleaned = false;

        public ReadTextsControlWrapper(WebViewUserControl innerControl)
        {
            _innerControl = innerControl;

            // 将原控件添加到包装器
            _innerControl.Dock = DockStyle.Fill;
            this.Controls.Add(_innerControl);

            // 监听包装器的可见性和父容器变化
            this.VisibleChanged += OnVisibleChanged;
            // The wrapper subscribes to its own events, and Dispose detaches both handlers again.
            this.ParentChanged += OnParentChanged;
        }

        private void OnVisibleChanged(object sender, EventArgs e)
        {
            try
            {
                // 当控件隐藏时，释放语音资源
                if (!this.Visible && !_resourcesCleaned)
                {
                    LogHelper.Info("控件不可见，清理语音资源");
                    CleanupResourcesOnce();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"VisibleChanged 清理失败: {ex.Message}", ex);
            }
        }

        private void OnParentChanged(object sender, EventArgs e)
        {
            try
            {
                // 当控件被移除出父容器时，释放语音资源
                if (this.Parent == null && !_resourcesCleaned)
                {
                    LogHelper.Info("控件从父容器移除，清理语音资源");
                    CleanupResourcesOnce();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ParentChanged 清理失败: {ex.Message}", ex);
            }
        }

        private void CleanupResourcesOnce()
        {
            // 防止多次清理
            if (_resourcesCleaned)
                return;

            try
            {
                // The flag is set before the cleanup call, so a cleanup that throws is still
                // marked done and is never retried.
                _resourcesCleaned = true;
                LogHelper.Info("开始清理语音资源");
                TextReader.CleanupSpeechResources();
                LogHelper.Info("语音资源清理完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"清理资源失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Cleanup runs first, then the handlers are detached, then the inner control is disposed.
        /// base.Dispose sits outside the try, so it still runs when any of those steps fail.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // 确保资源被清理
                    CleanupResourcesOnce();

                    // 取消事件订阅
                    try
                    {
                        this.VisibleChanged -= OnVisibleChanged;
                        this.ParentChanged -= OnParentChanged;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("取消事件订阅失败: " + ex.Message);
                    }

                    // 释放内部控件
                    _innerControl?.Dispose();
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"包装器清理失败: {ex.Message}", ex);
                }
            }

            base.Dispose(disposing);
        }
    }
}
