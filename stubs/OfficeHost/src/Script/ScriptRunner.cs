// Part of OfficeHost, the stand-in for Microsoft Office and the VSTO runtime (Windows-only host
// programs): runs the host from a file of commands instead of a user, printing what happens, so a
// job can be run and read without looking at the screen. Commands run one by one from the window's
// message loop; a command whose callback opens a modal window (a dialog page) lets the following
// commands run inside that window's loop, as a user would go on working in the dialog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using OfficeHost.Documents;
using OfficeHost.Host;
using OfficeHost.Panes;
using OfficeHost.Ribbon;

namespace OfficeHost.Script
{
    internal sealed class ScriptRunner
    {
        private const int SettleMilliseconds = 60;
        private const int TaskTimeoutMilliseconds = 120000;

        private readonly Queue<KeyValuePair<int, string>> _lines;
        private readonly IHostDocument _document;
        private readonly RibbonHost _ribbon;
        private readonly HostWindow _window;
        private readonly PageTargets _pages;
        private readonly DialogWatcher _dialogs;
        private readonly string _addInFolder;
        private readonly TextWriter _out;
        private Timer _timer;
        private DateTime _waitUntil = DateTime.MinValue;
        private Task _pendingTask;
        private string _pendingLabel;
        private DateTime _pendingSince;
        private int _depth;
        private bool _finishing;
        // What the last `call` returned (a task's result once it ended): the argument @last.
        private object _last;

        public ScriptRunner(string scriptPath, IHostDocument document, RibbonHost ribbon, HostWindow window, string addInFolder, TextWriter output)
        {
            _lines = new Queue<KeyValuePair<int, string>>(File.ReadAllLines(scriptPath).Select((l, i) => new KeyValuePair<int, string>(i + 1, l)));
            _document = document;
            _ribbon = ribbon;
            _window = window;
            _addInFolder = addInFolder;
            _out = output;
            _pages = new PageTargets(window.TaskPanes, window);
            _dialogs = new DialogWatcher(output);
            _timer = NewTimer();
        }

        /// <summary>Commands that failed (exit code of the host).</summary>
        public int Failures { get; private set; }

        public void Start()
        {
            _timer.Start();
        }

        private Timer NewTimer()
        {
            var timer = new Timer { Interval = 20 };
            timer.Tick += (s, e) => Step();
            return timer;
        }

        private void Step()
        {
            _dialogs.AnswerOpenDialogs();
            if (DateTime.UtcNow < _waitUntil)
            {
                return;
            }
            if (_pendingTask != null && !FinishPendingTask())
            {
                return;
            }
            // A command still running (depth > 0) is either waiting inside a modal page window,
            // where the next commands go on, or running a message loop of its own: then wait.
            if (_depth > 0 && !_dialogs.ModalPageOpen)
            {
                return;
            }
            if (_lines.Count == 0)
            {
                Finish();
                return;
            }
            KeyValuePair<int, string> next = _lines.Dequeue();
            string line = next.Value.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("//", StringComparison.Ordinal))
            {
                return;
            }
            _out.WriteLine("> " + line);
            // WinForms does not fire a timer again while its Tick runs; a fresh timer lets the next
            // commands run should this one open a modal window.
            Timer current = _timer;
            _timer = NewTimer();
            _timer.Start();
            current.Stop();
            current.Dispose();
            _depth++;
            try
            {
                Run(line);
            }
            catch (Exception ex)
            {
                Failures++;
                Report("第 " + next.Key + " 行失败", ex);
            }
            finally
            {
                _depth--;
            }
            _window.AfterAction();
            if (_waitUntil < DateTime.UtcNow.AddMilliseconds(SettleMilliseconds))
            {
                _waitUntil = DateTime.UtcNow.AddMilliseconds(SettleMilliseconds);
            }
        }

        private void Run(string line)
        {
            int space = line.IndexOfAny(new[] { ' ', '\t' });
            string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            List<string> words = ScriptValues.Split(rest);
            switch (command)
            {
                case "click":
                    Click(words, false);
                    break;
                case "ctrlclick":
                    Click(words, true);
                    break;
                case "call":
                    Call(words);
                    break;
                case "post":
                case "poststr":
                    {
                        if (words.Count < 1) throw new ArgumentException("用法: post <窗格或窗体标题|类型> <json>");
                        string target = words[0];
                        string message = rest.Substring(rest.IndexOf(target, StringComparison.Ordinal) + target.Length).Trim();
                        if (rest.StartsWith("\"", StringComparison.Ordinal))
                        {
                            message = rest.Substring(rest.IndexOf('"', 1) + 1).Trim();
                        }
                        var core = _pages.Find(target);
                        if (command == "post") core.SimulateWebMessage(message);
                        else core.SimulateWebMessageAsString(message);
                        _out.WriteLine("  已投递到 " + core.Source);
                        break;
                    }
                case "wait":
                    _waitUntil = DateTime.UtcNow.AddMilliseconds(int.Parse(words.FirstOrDefault() ?? "500"));
                    break;
                case "print":
                    _document.Print(_out);
                    break;
                case "ribbon":
                    foreach (string id in words)
                    {
                        XElement e = _ribbon?.Find(id) ?? throw new ArgumentException("功能区中没有控件 " + id);
                        System.Drawing.Image image = _ribbon.Resolver.Image(e);
                        _out.WriteLine("  " + id + ": 标签=\"" + _ribbon.Resolver.Label(e) + "\" 可见=" + _ribbon.Resolver.Visible(e)
                            + " 图标=" + (image == null ? "无" : image.Width + "x" + image.Height) + " 提示=\"" + _ribbon.Resolver.ScreenTip(e).Replace(Environment.NewLine, " | ") + "\"");
                    }
                    break;
                case "panes":
                    _window.TaskPanes.Sync();
                    _pages.List(_out);
                    break;
                case "key":
                    {
                        int raised = WK.Libraries.HotkeyListenerNS.HotkeyListener.Press(rest);
                        _out.WriteLine("  热键 " + rest + (raised == 0 ? ": 无人注册" : ": 已通知 " + raised + " 个监听器"));
                        break;
                    }
                case "answer":
                    _dialogs.QueueAnswer(rest);
                    _out.WriteLine("  下一个对话框将按: " + rest);
                    break;
                default:
                    if (!_document.TryRun(command, rest, _out))
                    {
                        throw new ArgumentException("未知命令: " + command);
                    }
                    break;
            }
        }

        private void Click(List<string> words, bool withCtrl)
        {
            if (_ribbon == null) throw new InvalidOperationException("此加载项没有功能区");
            if (words.Count == 0) throw new ArgumentException("用法: click <控件id> [项id]");
            XElement control = _ribbon.Find(words[0]);
            if (control == null) throw new ArgumentException("功能区中没有控件 " + words[0]);
            string argument = words.Count > 1 ? words[1] : null;
            bool ran = false;
            string reason = null;
            int errorsBefore = _ribbon.Callbacks.ErrorCount;
            Action click = () => ran = _ribbon.Click(control, argument, out reason);
            if (withCtrl)
            {
                if (!HeldKeys.WithCtrl(click)) _out.WriteLine("  (无法模拟 Ctrl 键)");
            }
            else
            {
                click();
            }
            if (!ran) throw new InvalidOperationException("未执行 " + words[0] + ": " + reason);
            _out.WriteLine("  已执行 " + control.Name.LocalName + " " + words[0] + (withCtrl ? " (按住 Ctrl)" : ""));
            if (_ribbon.Callbacks.ErrorCount > errorsBefore) throw new InvalidOperationException(words[0] + " 的回调出错 (见上)");
        }

        private void Call(List<string> words)
        {
            if (words.Count == 0) throw new ArgumentException("用法: call Namespace.Type.Method [参数...]");
            string qualified = words[0];
            int dot = qualified.LastIndexOf('.');
            if (dot <= 0) throw new ArgumentException("需要 类型全名.方法名: " + qualified);
            Type type = MethodFinder.FindType(qualified.Substring(0, dot), _addInFolder);
            string name = qualified.Substring(dot + 1);
            List<string> args = words.Skip(1).ToList();
            MethodInfo method;
            object[] values = MethodFinder.Bind(type, name, args,
                w => string.Equals(w, "@last", StringComparison.OrdinalIgnoreCase) ? _last : _document.Resolve(w), out method);
            object result;
            try
            {
                // An instance method of the add-in's ribbon class (an inline worker) runs on the ribbon object the host loaded.
                object target = method.IsStatic ? null : type.IsInstanceOfType(_ribbon?.Callbacks.Target) ? _ribbon.Callbacks.Target
                    : MethodFinder.NewInstance(type, _document.Resolve("@app"));
                result = method.Invoke(target, values);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            if (result is Task task)
            {
                _pendingTask = task;
                _pendingLabel = qualified;
                _pendingSince = DateTime.UtcNow;
                return;
            }
            _last = result;
            // A pane the method returned is docked as the ribbon's own WindowTask.Show would, titled by the type's name.
            if (result is UserControl pane && !pane.IsDisposed && _window.TaskPanes.Add(pane, type.Name))
            {
                _out.WriteLine("  = 窗格 \"" + type.Name + "\" (" + pane.GetType().FullName + ")");
                return;
            }
            _out.WriteLine("  = " + (method.ReturnType == typeof(void) ? "(void)" : ScriptValues.Show(result)));
        }

        /// <summary>True once the task a call returned has ended (its result or error printed) or timed out.</summary>
        private bool FinishPendingTask()
        {
            Task task = _pendingTask;
            if (!task.IsCompleted)
            {
                if ((DateTime.UtcNow - _pendingSince).TotalMilliseconds < TaskTimeoutMilliseconds) return false;
                _out.WriteLine("  ! " + _pendingLabel + " 超时未完成");
                Failures++;
            }
            else if (task.IsFaulted)
            {
                Failures++;
                Report(_pendingLabel + " 失败", task.Exception.InnerExceptions.Count == 1 ? task.Exception.InnerException : task.Exception);
            }
            else if (task.IsCanceled)
            {
                _out.WriteLine("  = (已取消)");
            }
            else
            {
                PropertyInfo resultProperty = task.GetType().GetProperty("Result");
                bool hasResult = resultProperty != null && task.GetType().IsGenericType && task.GetType().GetGenericArguments()[0].Name != "VoidTaskResult";
                _last = hasResult ? resultProperty.GetValue(task) : null;
                _out.WriteLine("  = " + (hasResult ? ScriptValues.Show(_last) : "(完成)"));
            }
            _pendingTask = null;
            return true;
        }

        private void Finish()
        {
            if (_finishing)
            {
                return;
            }
            if (_depth > 0)
            {
                // A command is still inside a modal window: close the windows so it can return.
                _dialogs.CloseAll();
                return;
            }
            _finishing = true;
            _timer.Stop();
            _dialogs.CloseAll();
            _out.WriteLine("# 脚本结束" + (Failures > 0 ? "，失败 " + Failures + " 条" : ""));
            _window.Close();
        }

        private void Report(string what, Exception ex)
        {
            _out.WriteLine("  ! " + what + ": " + ex.GetType().FullName + ": " + ex.Message);
            // The host's own refusals (unknown command, disabled control…) need no stack.
            bool own = ex.TargetSite?.DeclaringType?.Namespace?.StartsWith("OfficeHost", StringComparison.Ordinal) == true;
            foreach (string frame in (own ? "" : ex.StackTrace ?? "").Split('\n').Where(f => f.Trim().Length > 0).Take(6))
            {
                _out.WriteLine("    " + frame.Trim());
            }
            if (ex.InnerException != null)
            {
                _out.WriteLine("    内部: " + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message);
            }
        }
    }
}
