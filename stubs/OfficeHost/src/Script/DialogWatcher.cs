// Part of OfficeHost, the stand-in for Microsoft Office (a Windows-only host program): in a script
// there is no user to answer a message box or a small modal dialog, so this prints each one (title,
// text, buttons) and presses the button the script named with `answer` (a file dialog: the path typed in,
// then Open/Save), else the default one.
// Modal windows holding a page (WebView2) stay open: the script drives them with post.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using OfficeHost.Host;
using WinFormsWebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

namespace OfficeHost.Script
{
    internal sealed class DialogWatcher
    {
        private readonly TextWriter _out;
        private readonly Queue<string> _answers = new Queue<string>();
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private readonly System.Threading.Timer _otherThreads;

        public DialogWatcher(TextWriter output)
        {
            _out = output;
            // A dialog shown on an add-in's own UI thread (PowerPoint's and Word's STA handler threads) is
            // answered on that thread, also while the host's thread waits for it.
            _otherThreads = new System.Threading.Timer(s => AnswerOnOtherThreads(), null, 200, 200);
        }

        private void AnswerOnOtherThreads()
        {
            try
            {
                foreach (Form form in Others().Where(f => f.InvokeRequired && f.IsHandleCreated))
                {
                    form.BeginInvoke(new Action(() => AnswerOne(form)));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
            {
                // The list of open forms changed meanwhile: the next tick looks again.
            }
        }

        public void QueueAnswer(string button)
        {
            lock (_answered) _answers.Enqueue(button);
        }

        private static IEnumerable<Form> Others()
        {
            return Application.OpenForms.Cast<Form>().Where(f => !(f is HostWindow) && !f.IsDisposed).ToList();
        }

        public bool ModalPageOpen
        {
            get { return Others().Any(f => f.Modal && f.Visible && HasPage(f)); }
        }

        public void AnswerOpenDialogs()
        {
            foreach (Form form in Others().Where(f => !f.InvokeRequired))
            {
                AnswerOne(form);
            }
            lock (_answered) _answered.RemoveWhere(f => f.IsDisposed || !f.Visible);
        }

        private void AnswerOne(Form form)
        {
            lock (_answered)
            {
                if (form.IsDisposed || !form.Modal || !form.Visible || HasPage(form) || _answered.Contains(form))
                {
                    return;
                }
                _answered.Add(form);
                List<Button> buttons = Buttons(form);
                Button press = Choose(form, buttons);
                _out.WriteLine("  [对话框] " + form.Text + ": " + DialogText(form).Replace("\n", " ").Replace("\r", "")
                    + "  按钮: " + string.Join("/", buttons.Select(b => b.Text)) + " → " + (press?.Text ?? "关闭"));
                if (press != null)
                {
                    press.PerformClick();
                }
                if (!form.IsDisposed && form.Visible)
                {
                    if (form.DialogResult == DialogResult.None) form.DialogResult = press?.DialogResult ?? DialogResult.Cancel;
                    if (form.DialogResult == DialogResult.None) form.DialogResult = DialogResult.OK;
                }
            }
        }

        /// <summary>At the end of a script: every window the add-in left open is closed.</summary>
        public void CloseAll()
        {
            foreach (Form form in Others())
            {
                try
                {
                    if (form.Modal) form.DialogResult = DialogResult.Cancel;
                    else form.Close();
                }
                catch (Exception ex)
                {
                    _out.WriteLine("  ! 关闭 " + form.Text + " 失败: " + ex.Message);
                }
            }
        }

        private Button Choose(Form form, List<Button> buttons)
        {
            if (_answers.Count > 0)
            {
                string wanted = _answers.Dequeue();
                // A file dialog: an answer with a path is typed into its file-name box, then Open/Save is pressed.
                ComboBox fileName = wanted.IndexOf('/') >= 0
                    ? All(form).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown)
                    : null;
                if (fileName != null)
                {
                    fileName.Text = wanted;
                    return form.AcceptButton as Button ?? buttons.FirstOrDefault();
                }
                Button named = buttons.FirstOrDefault(b => string.Equals(b.Text.Replace("&", ""), wanted, StringComparison.OrdinalIgnoreCase))
                    ?? buttons.FirstOrDefault(b => string.Equals(b.DialogResult.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
                    ?? buttons.FirstOrDefault(b => b.Text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
                if (named != null) return named;
                _out.WriteLine("  ! 对话框没有按钮 " + wanted);
            }
            FieldInfo defaultField = form.GetType().GetField("msgbox_default", BindingFlags.Instance | BindingFlags.NonPublic);
            if (defaultField != null && buttons.Count > 0)
            {
                int index = Convert.ToInt32(defaultField.GetValue(form)) / 256;
                return buttons[Math.Min(index, buttons.Count - 1)];
            }
            return form.AcceptButton as Button ?? buttons.FirstOrDefault(b => b.DialogResult == DialogResult.OK || b.DialogResult == DialogResult.Yes);
        }

        private static List<Button> Buttons(Form form)
        {
            FieldInfo field = form.GetType().GetField("buttons", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field?.GetValue(form) is Button[] own)
            {
                return own.Where(b => b != null).ToList();
            }
            return All(form).OfType<Button>().Where(b => b.Visible).ToList();
        }

        /// <summary>A message box's text (Mono draws it from a field), else the labels and text boxes of the form.</summary>
        private static string DialogText(Form form)
        {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (text != null)
            {
                return text.GetValue(form) as string ?? "";
            }
            return string.Join(" | ", All(form).Where(c => (c is Label || c is TextBox || c is RichTextBox) && !string.IsNullOrWhiteSpace(c.Text)).Select(c => c.Text.Trim()));
        }

        private static bool HasPage(Control root)
        {
            return All(root).Any(c => c is WinFormsWebView2);
        }

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }
    }
}
