// OfficeHost: the stand-in for Microsoft Office and the VSTO runtime, which are Windows-only host
// programs. It starts an Office add-in the way Office does and shows it with plain WinForms:
//   OfficeHost <add-in.dll>                 window: ribbon, sheet grid, task panes
//   OfficeHost <add-in.dll> --script FILE   the same host driven by a file of commands, printing
//                                           what happens (started under xvfb-run when there is no
//                                           display)
// As under VSTO, the add-in runs in an AppDomain based at its own folder, so that
// AppDomain.CurrentDomain.BaseDirectory is the add-in's folder and it finds its pages and data.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OfficeHost.AddIns;
using OfficeHost.Documents;
using OfficeHost.Host;
using OfficeHost.Ribbon;
using OfficeHost.Script;

namespace OfficeHost
{
    /// <summary>
    /// Main checks its arguments and exits with 64 on bad usage, 66 when a file is missing and 69
    /// when there is no display. For a script with no DISPLAY, it restarts itself under xvfb-run.
    /// If it is not yet running at the add-in's folder, it runs itself again in a new AppDomain
    /// based there, passing its own folder as data so ResolveFromHostFolder can find the host
    /// assemblies. Run then loads the add-in and builds the matching document, ribbon and
    /// HostWindow, and optionally a ScriptRunner. It ends the process with 1 when the script
    /// counted failures and 0 otherwise.
    /// </summary>
    internal static class Program
    {
        private const string HostDirKey = "OfficeHost.HostDir";
        private const string XvfbMarker = "OFFICEHOST_UNDER_XVFB";

        [STAThread]
        private static int Main(string[] args)
        {
            string addIn = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
            int scriptAt = Array.IndexOf(args, "--script");
            string script = scriptAt >= 0 && scriptAt + 1 < args.Length ? args[scriptAt + 1] : null;
            if (addIn == null || (scriptAt >= 0 && script == null) || addIn == script)
            {
                Console.Error.WriteLine("用法: OfficeHost <加载项.dll> [--script 命令文件]");
                return 64;
            }
            addIn = Path.GetFullPath(addIn);
            if (!File.Exists(addIn))
            {
                Console.Error.WriteLine("找不到加载项: " + addIn);
                return 66;
            }
            if (script != null && !File.Exists(script))
            {
                Console.Error.WriteLine("找不到命令文件: " + script);
                return 66;
            }
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                if (script != null && Environment.GetEnvironmentVariable(XvfbMarker) == null)
                {
                    return RestartUnderXvfb(args);
                }
                Console.Error.WriteLine("没有显示器 (DISPLAY): 请用 xvfb-run -a mono OfficeHost.exe … 启动");
                return 69;
            }

            string addInFolder = Path.GetDirectoryName(addIn);
            if (!SameFolder(AppDomain.CurrentDomain.BaseDirectory, addInFolder))
            {
                var setup = new AppDomainSetup
                {
                    // VSTO's BaseDirectory ends with a separator; add-ins append "Resources\…", "AppConfig.ini" to it.
                    ApplicationBase = addInFolder + Path.DirectorySeparatorChar,
                    ApplicationName = Path.GetFileNameWithoutExtension(addIn)
                };
                if (File.Exists(addIn + ".config"))
                {
                    setup.ConfigurationFile = addIn + ".config";
                }
                AppDomain domain = AppDomain.CreateDomain("OfficeHost: " + Path.GetFileName(addIn), null, setup);
                domain.SetData(HostDirKey, AppDomain.CurrentDomain.BaseDirectory);
                return domain.ExecuteAssembly(Assembly.GetExecutingAssembly().Location, args);
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromHostFolder;
            return Run(addIn, script == null ? null : Path.GetFullPath(script));
        }

        /// <summary>The host's own assemblies (Office, WebView2 and HotkeyListener stand-ins) when the add-in's folder lacks them.</summary>
        private static Assembly ResolveFromHostFolder(object sender, ResolveEventArgs e)
        {
            string hostDir = AppDomain.CurrentDomain.GetData(HostDirKey) as string;
            if (hostDir == null)
            {
                return null;
            }
            string name = new AssemblyName(e.Name).Name;
            foreach (string candidate in new[] { name + ".dll", name + ".exe" })
            {
                string path = Path.Combine(hostDir, candidate);
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            return null;
        }

        private static int RestartUnderXvfb(string[] args)
        {
            string mono = Process.GetCurrentProcess().MainModule.FileName;
            var start = new ProcessStartInfo("xvfb-run", "-a " + Quote(mono) + " " + Quote(Assembly.GetExecutingAssembly().Location) + " " + string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false
            };
            start.EnvironmentVariables[XvfbMarker] = "1";
            try
            {
                using (Process p = Process.Start(start))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("没有显示器 (DISPLAY)，且无法启动 xvfb-run: " + ex.Message);
                return 69;
            }
        }

        private static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static bool SameFolder(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal);
        }

        /// <summary>Runs in the add-in's AppDomain: Office's start of the add-in, then the window (or the script).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string addInPath, string scriptPath)
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(output);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Report(output, "未处理异常", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Report(output, "未处理异常 (线程)", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Report(output, "未观察的任务异常", e.Exception);
                e.SetObserved();
            };
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            Assembly assembly = Assembly.LoadFrom(addInPath);
            bool excelDna = ExcelDnaAddIn.IsExcelDna(assembly);
            Type addInType = excelDna ? null : VstoAddIn.FindAddInType(assembly);
            if (addInType == null && !excelDna)
            {
                output.WriteLine("! " + addInPath + " 中没有 VSTO 加载项类 (派生自 Microsoft.Office.Tools.AddInBase 或名为 ThisAddIn)");
                return 65;
            }
            IHostDocument document = excelDna ? ExcelDnaAddIn.Start(assembly, addInPath, output) : null;
            string ribbonId = null;
            if (!excelDna && !CreateDocument(addInType, out document, out ribbonId, output))
            {
                return 65;
            }

            VstoAddIn addIn = null;
            RibbonHost ribbon = null;
            try
            {
                if (!excelDna)
                {
                    addIn = VstoAddIn.Create(addInType, document.Application);
                    ribbon = LoadRibbon(addIn, ribbonId, document, output);
                    addIn.RunStartup();
                    output.WriteLine("# 加载项已启动: " + addInType.FullName + (ribbon == null ? " (无功能区)" : ""));
                }
            }
            catch (Exception ex)
            {
                Report(output, "加载项启动失败", ex);
            }

            var window = new HostWindow("OfficeHost — " + Path.GetFileName(addInPath), document, ribbon, () => addIn?.CustomTaskPanes);
            if (ribbon != null)
            {
                // Office calls onLoad once the ribbon is first shown.
                window.Load += (s, e) => ribbon.Load();
                ribbon.Callbacks.ErrorSink = (name, ex) =>
                {
                    Report(output, "功能区回调 " + name, ex);
                    window.SetStatus("回调 " + name + " 出错: " + ex.Message);
                };
            }
            HookDocumentEvents(document, window);
            ScriptRunner runner = null;
            if (scriptPath != null)
            {
                runner = new ScriptRunner(scriptPath, document, ribbon, window, Path.GetDirectoryName(addInPath), output);
                window.Shown += (s, e) => runner.Start();
            }
            Application.Run(window);
            try
            {
                addIn?.Shutdown();
            }
            catch (Exception ex)
            {
                Report(output, "加载项关闭失败", ex);
            }
            int code = runner != null && runner.Failures > 0 ? 1 : 0;
            // Office ends its process when it closes, whatever threads an add-in left running
            // (Word add-ins keep an STA thread of their own).
            Environment.Exit(code);
            return code;
        }

        /// <summary>The document of the Office application the add-in is written for (its Application member's type).</summary>
        private static bool CreateDocument(Type addInType, out IHostDocument document, out string ribbonId, TextWriter output)
        {
            Type appType = VstoAddIn.ApplicationTypeOf(addInType);
            // When neither the Application member nor the factory names an interop namespace, this
            // host assumes Excel.
            string ns = appType?.Namespace ?? VstoAddIn.InteropNamespaceOfFactory(addInType) ?? "Microsoft.Office.Interop.Excel";
            document = null;
            ribbonId = null;
            // Only Excel, PowerPoint and Word documents exist here, so an add-in for any other
            // Office application stops with exit code 65. VSTO itself also hosts add-ins for other
            // applications, such as Outlook.
            if (ns == "Microsoft.Office.Interop.Excel")
            {
                document = new ExcelDocument(new Microsoft.Office.Interop.Excel.Application());
                ribbonId = "Microsoft.Excel.Workbook";
                return true;
            }
            if (ns == "Microsoft.Office.Interop.PowerPoint")
            {
                document = new PowerPointDocument(new Microsoft.Office.Interop.PowerPoint.Application());
                ribbonId = "Microsoft.PowerPoint.Presentation";
                return true;
            }
            if (ns == "Microsoft.Office.Interop.Word")
            {
                document = new WordDocument(new Microsoft.Office.Interop.Word.Application());
                ribbonId = "Microsoft.Word.Document";
                return true;
            }
            output.WriteLine("! " + ns + " 的宿主尚未实现 (目前只有 Excel、Word、PowerPoint)");
            return false;
        }

        private static RibbonHost LoadRibbon(VstoAddIn addIn, string ribbonId, IHostDocument document, TextWriter output)
        {
            Microsoft.Office.Core.IRibbonExtensibility extensibility = addIn.CreateRibbonExtensibility();
            if (extensibility == null)
            {
                return null;
            }
            string xml = extensibility.GetCustomUI(ribbonId);
            if (string.IsNullOrWhiteSpace(xml))
            {
                output.WriteLine("! GetCustomUI(\"" + ribbonId + "\") 没有返回功能区 XML");
                return null;
            }
            var ribbon = new RibbonHost(extensibility, xml);
            ribbon.Callbacks.ContextProvider = () => document.ActiveWindow;
            ribbon.Callbacks.ErrorSink = (name, ex) => Report(output, "功能区回调 " + name, ex);
            return ribbon;
        }

        /// <summary>Changes the add-in makes to the workbook are redrawn on the next tick.</summary>
        private static void HookDocumentEvents(IHostDocument document, HostWindow window)
        {
            if (document.Application is Microsoft.Office.Interop.Excel.Application excel)
            {
                excel.SheetChange += (sh, target) => window.MarkDocumentDirty();
                excel.SheetActivate += sh => window.MarkDocumentDirty();
                excel.WorkbookActivate += wb => window.MarkDocumentDirty();
                excel.NewWorkbook += wb => window.MarkDocumentDirty();
            }
            if (document.Application is Microsoft.Office.Interop.PowerPoint.Application powerPoint)
            {
                powerPoint.WindowSelectionChange += sel => window.MarkDocumentDirty();
                // PowerPoint's window comes to the front (Application.Activate): it has the keyboard again, as after a dialog closed.
                powerPoint.WindowActivate += (p, w) =>
                {
                    if (window.InvokeRequired) window.BeginInvoke((Action)(() => InputFocus.Take(window)));
                    else InputFocus.Take(window);
                };
            }
        }

        internal static void Report(TextWriter output, string what, Exception ex)
        {
            if (ex == null)
            {
                output.WriteLine("! " + what);
                return;
            }
            if (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            output.WriteLine("! " + what + ": " + ex.GetType().FullName + ": " + ex.Message);
            foreach (string frame in (ex.StackTrace ?? "").Split('\n').Select(f => f.Trim())
                .Where(f => f.Length > 0 && !f.Contains("System.Reflection.") && !f.StartsWith("at (wrapper", StringComparison.Ordinal)).Take(8))
            {
                output.WriteLine("    " + frame);
            }
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                output.WriteLine("    内部: " + inner.GetType().FullName + ": " + inner.Message);
            }
        }
    }
}
