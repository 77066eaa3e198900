using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Miravik.Common;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.Controls
{
    /// <summary>
    /// 010's workers run against the one stand-in Excel application of the process
    /// (ExcelHandler keeps the first one) and show WinForms dialogs; these tests run alone.
    /// </summary>
    [CollectionDefinition("MiravikControls", DisableParallelization = true)]
    public class MiravikControlsCollection
    {
    }

    /// <summary>
    /// Answers the modal windows a worker opens, as a user would: each message box is recorded and
    /// confirmed; a form for which an answer is queued gets that answer; any other form is closed.
    /// Needs a display (xvfb-run).
    /// </summary>
    public sealed class ControlsUi : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        private readonly Queue<Action<Form>> _answers = new Queue<Action<Form>>();

        public ControlsUi()
        {
            Application.Idle += OnIdle;
            // Under Mono a modal box opened inside Application.DoEvents gets no Idle; the timer answers it.
            _timer.Tick += OnIdle;
            _timer.Start();
        }

        private readonly Timer _timer = new Timer { Interval = 100 };

        private static Excel.Application _app;

        /// <summary>The process's Excel application (the first one given to ExcelHandler).</summary>
        public static Excel.Application App => _app ?? (_app = ExcelHandler.Initialize(new Excel.Application()).xlApp);

        /// <summary>A new workbook, active, with its first sheet filled row by row from <paramref name="rows"/>.</summary>
        public static Excel.Worksheet NewSheet(params object[][] rows)
        {
            Excel.Workbook wb = App.Workbooks.Add();
            Excel.Worksheet ws = (Excel.Worksheet)wb.Worksheets[1];
            Fill(ws, 1, 1, rows);
            ws.Activate();
            return ws;
        }

        public static void Fill(Excel.Worksheet ws, int row, int column, params object[][] rows)
        {
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != null) ((Excel.Range)ws.Cells[row + r, column + c]).Value2 = rows[r][c];
        }

        public static object V(Excel.Worksheet ws, string address) => ws.Range[address].Value2;

        /// <summary>Queues the answer for the next form that is not a message box.</summary>
        public void Answer(Action<Form> answer) => _answers.Enqueue(answer);

        /// <summary>Answers the stand-in Excel InputBox with <paramref name="text"/> (null: cancel).</summary>
        public void AnswerInputBox(string text) => Answer(form =>
        {
            if (text == null) { form.DialogResult = DialogResult.Cancel; return; }
            form.Controls.OfType<TextBox>().First().Text = text;
            form.DialogResult = DialogResult.OK;
        });

        /// <summary>Answers the next folder browser with <paramref name="path"/>.</summary>
        public void AnswerFolder(string path) => Answer(form =>
        {
            Field<FolderBrowserDialog>(form, "owner").SelectedPath = path;
            form.DialogResult = DialogResult.OK;
        });

        /// <summary>Answers the next open-file dialog with <paramref name="paths"/>, as typed into its file name box.</summary>
        public void AnswerFiles(params string[] paths) => Answer(form =>
        {
            var dialog = Field<FileDialog>(form, "owner");
            var fields = typeof(FileDialog);
            // The dialog checks its current folder (the desktop, which a fresh machine may lack).
            object view = fields.GetField("mwfFileView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
            view.GetType().GetMethod("ChangeDirectory", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(object), typeof(string) }, null)
                .Invoke(view, new object[] { null, System.IO.Path.GetDirectoryName(paths[0]) });
            ((Control)fields.GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).Text =
                string.Join(" ", paths.Select(p => "\"" + p + "\""));
            ((Button)fields.GetField("openSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).PerformClick();
        });

        /// <summary>Sets a form's child control (designer field) text.</summary>
        public static void SetText(Form form, string field, string text) => Field<Control>(form, field).Text = text;

        public static T Field<T>(object owner, string field) where T : class =>
            (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);

        private void OnIdle(object sender, EventArgs e)
        {
            var forms = Application.OpenForms.Cast<Form>().Where(f => f.Visible && !f.IsDisposed).ToList();
            var boxes = forms.Where(f => f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None).ToList();
            foreach (Form box in boxes)
            {
                Messages.Add(Field<string>(box, "msgbox_text"));
                var buttons = (MessageBoxButtons)box.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.DialogResult = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.OK;
            }
            // A message box may belong to the dialog underneath (the file dialog reports a missing
            // folder while it opens): the dialog is answered once no message box is open.
            if (boxes.Count > 0) return;
            foreach (Form form in forms)
            {
                if (_answers.Count > 0)
                {
                    _answers.Dequeue()(form);
                }
                else
                {
                    form.Close();
                }
            }
        }

        public void Dispose()
        {
            Application.Idle -= OnIdle;
            _timer.Dispose();
        }
    }
}
