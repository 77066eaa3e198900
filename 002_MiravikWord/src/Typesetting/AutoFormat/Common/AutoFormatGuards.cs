/*
 * Two disposable guards wrap a bulk Word edit. PerformanceScope turns off background pagination,
 * spelling and grammar checking as you type, and alerts. WordUndoScope turns off screen updating
 * and opens a named custom undo record. Both do their work in the constructor and reverse it in
 * Dispose, so they belong in using blocks around the formatting pass. Each interop call sits in
 * its own try, and its failures are caught rather than passed on. Dispose restores only the values
 * that were actually read beforehand.
 */
using System;
using Miravik.Common;
using WordApp = Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Common
{
    public sealed class PerformanceScope : IDisposable
    {
        private readonly WordApp.Application _app;
        private bool _originalPagination;
        /// <summary>
        /// Each original value has a matching Captured flag that becomes true only when the read
        /// succeeds. Dispose restores a setting only under that flag, so a failed read never writes
        /// a default value back into Word.
        /// </summary>
        private bool _paginationCaptured;
        private bool _originalCheckSpelling;
        private bool _checkSpellingCaptured;
        private bool _originalCheckGrammar;
        private bool _checkGrammarCaptured;
        private WordApp.WdAlertLevel _originalDisplayAlerts;
        private bool _displayAlertsCaptured;
        private bool _disposed;

        /// <summary>
        /// The three disable steps run at once, in this order. Each catches its own interop errors,
        /// so a non-null app always yields an object whose Dispose undoes whatever succeeded.
        /// </summary>
        public PerformanceScope(WordApp.Application app)
        {
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            _app = app;
            DisableBackgroundPagination();
            DisableInlineSpellAndGrammarCheck();
            SuppressDisplayAlerts();
        }

        public void DisableBackgroundPagination()
        {
            try
            {
                _originalPagination = _app.Options.Pagination;
                _paginationCaptured = true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("PerformanceScope 读取后台分页原值失败:" + ex.Message, ex);
            }

            // The write is attempted even when reading the old value failed. In that case the
            // option stays off after Dispose, because there is nothing to restore.
            try
            {
                _app.Options.Pagination = false;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("PerformanceScope 关闭后台分页失败:" + ex.Message, ex);
            }
        }

        public void DisableInlineSpellAndGrammarCheck()
        {
            // Unlike the pagination read, a failed read here is swallowed without a log entry;
            // only a failed write is reported.
            try
            {
                _originalCheckSpelling = _app.Options.CheckSpellingAsYouType;
                _checkSpellingCaptured = true;
            }
            catch
            {
            }

            try
            {
                _app.Options.CheckSpellingAsYouType = false;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("PerformanceScope 关闭实时拼写检查失败:" + ex.Message, ex);
            }

            try
            {
                _originalCheckGrammar = _app.Options.CheckGrammarAsYouType;
                _checkGrammarCaptured = true;
            }
            catch
            {
            }

            try
            {
                _app.Options.CheckGrammarAsYouType = false;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("PerformanceScope 关闭实时语法检查失败:" + ex.Message, ex);
            }
        }

        public void SuppressDisplayAlerts()
        {
            try
            {
                _originalDisplayAlerts = _app.DisplayAlerts;
                _displayAlertsCaptured = true;
            }
            catch
            {
            }

            try
            {
                _app.DisplayAlerts = WordApp.WdAlertLevel.wdAlertsNone;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("PerformanceScope 关闭 DisplayAlerts 失败:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Settings are restored in the order they were disabled, each in its own try, so one
        /// failing option does not stop the others.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set before any restore, so a second Dispose call returns at once instead
            // of writing the options again, even if a restore failed the first time.
            _disposed = true;

            if (_paginationCaptured)
            {
                try
                {
                    _app.Options.Pagination = _originalPagination;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("PerformanceScope 恢复后台分页失败:" + ex.Message, ex);
                }
            }

            if (_checkSpellingCaptured)
            {
                try
                {
                    _app.Options.CheckSpellingAsYouType = _originalCheckSpelling;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("PerformanceScope 恢复实时拼写检查失败:" + ex.Message, ex);
                }
            }

            if (_checkGrammarCaptured)
            {
                try
                {
                    _app.Options.CheckGrammarAsYouType = _originalCheckGrammar;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("PerformanceScope 恢复实时语法检查失败:" + ex.Message, ex);
                }
            }

            if (_displayAlertsCaptured)
            {
                try
                {
                    _app.DisplayAlerts = _originalDisplayAlerts;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("PerformanceScope 恢复 DisplayAlerts 失败:" + ex.Message, ex);
                }
            }
        }
    }

    /// <summary>
    /// Groups the changes made while the scope is alive into one custom undo record and turns off
    /// screen updating until Dispose.
    /// </summary>
    public sealed class WordUndoScope : IDisposable
    {
        private readonly WordApp.Application _app;
        private readonly bool _originalScreenUpdating;
        private bool _undoStarted;
        private bool _disposed;

        public WordUndoScope(WordApp.Application app, string recordName)
        {
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            _app = app;
            try
            {
                _originalScreenUpdating = app.ScreenUpdating;
            }
            catch
            {
                // This fallback makes Dispose turn screen updating back on rather than leave it
                // off when the original value could not be read.
                _originalScreenUpdating = true;
            }

            try
            {
                app.ScreenUpdating = false;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("WordUndoScope 关闭屏闪失败：" + ex.Message, ex);
            }

            try
            {
                // A null, empty or whitespace-only recordName falls back to the default record
                // name. If the call fails, the scope still runs, but Dispose skips
                // EndCustomRecord.
                _app.UndoRecord.StartCustomRecord(string.IsNullOrWhiteSpace(recordName) ? "一键排版" : recordName);
                _undoStarted = true;
            }
            catch (Exception ex)
            {
                _undoStarted = false;
                LogHelper.Warning("WordUndoScope 启动撤销记录失败（可能 Word 版本过旧）：" + ex.Message, ex);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // EndCustomRecord is called only if StartCustomRecord succeeded, and it runs before
            // screen updating is restored.
            if (_undoStarted)
            {
                try
                {
                    _app.UndoRecord.EndCustomRecord();
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("WordUndoScope 结束撤销记录失败：" + ex.Message, ex);
                }
            }

            // Unlike in PerformanceScope, ScreenUpdating is always written back here, using either
            // the captured value or the true fallback.
            try
            {
                _app.ScreenUpdating = _originalScreenUpdating;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("WordUndoScope 恢复屏闪失败：" + ex.Message, ex);
            }
        }
    }
}
