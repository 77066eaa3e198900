/*
 * Builds a read-aloud side pane: a text box with buttons to fetch text from the active window,
 * speak it and stop. GetReadText chooses the source by selection type, and CollectText walks
 * groups, table cells and text frames. Each piece is normalized by CleanText and joined with
 * newlines. Every speech call goes through RunSpeech into SpeechPlayer. SpeechPlayer keeps at most
 * one SpeechSynthesizer and stops the previous one before speaking again and when the pane is
 * disposed.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Speech.Synthesis;
using System.Windows.Forms;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 文字朗读：取选中文字、选中形状或当前幻灯片的文字，用系统语音朗读。
    /// </summary>
    public static class PptTextReader
    {

        public static UserControl ShowReadTexts()
        {
            var pane = new UserControl { Dock = DockStyle.Fill };
            var textBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            var btnGet = new Button { Text = "获取文本", Width = 80 };
            var btnRead = new Button { Text = "朗读", Width = 60 };
            var btnStop = new Button { Text = "停止", Width = 60 };
            buttons.Controls.AddRange(new Control[] { btnGet, btnRead, btnStop });
            // The fill text box is added before the top-docked button bar. WinForms docks in
            // reverse z-order, so the bar takes the top strip and the text box fills the rest.
            pane.Controls.Add(textBox);
            pane.Controls.Add(buttons);

            btnGet.Click += (s, e) => textBox.Text = GetReadText();
            btnRead.Click += (s, e) =>
            {
                // An empty box is filled automatically, so pressing the read button works without
                // first pressing the fetch button.
                if (string.IsNullOrWhiteSpace(textBox.Text)) textBox.Text = GetReadText();
                if (string.IsNullOrWhiteSpace(textBox.Text))
                {
                    InfoBox.ShowWarning("没有可朗读的文字");
                    return;
                }
                // The box's current content is spoken, including any edits the user made after
                // fetching.
                RunSpeech(() => SpeechPlayer.Speak(textBox.Text));
            };
            btnStop.Click += (s, e) => RunSpeech(() => SpeechPlayer.Stop());
            // Disposing the pane stops speech, so audio does not go on after the pane is gone.
            pane.Disposed += (s, e) => RunSpeech(() => SpeechPlayer.Stop());
            return pane;
        }

        /// <summary>选中文字优先，其次选中的形状，否则当前幻灯片全部形状的文字；段落之间换行。</summary>
        internal static string GetReadText()
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                var selection = app.ActiveWindow.Selection;
                // A text selection takes precedence and is returned as one cleaned string, without
                // being split by shape.
                if (selection.Type == PpSelectionType.ppSelectionText)
                {
                    return CleanText(selection.TextRange.Text);
                }
                var parts = new List<string>();
                if (selection.Type == PpSelectionType.ppSelectionShapes)
                {
                    foreach (Shape shape in selection.ShapeRange) CollectText(shape, parts);
                }
                else
                {
                    // With neither text nor shapes selected, the shapes of the slide shown in the
                    // active window's view are read.
                    Slide slide = (Slide)app.ActiveWindow.View.Slide;
                    foreach (Shape shape in slide.Shapes) CollectText(shape, parts);
                }
                // For example, a title box and a table with two non-empty cells produce three
                // lines.
                return string.Join(Environment.NewLine, parts);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("文字朗读：读取文字失败：" + ex.Message);
                InfoBox.ShowWarning("读取文字失败：" + ex.Message);
                // Returning an empty string makes the read button show its "nothing to read"
                // warning after this one.
                return string.Empty;
            }
        }

        private static void CollectText(Shape shape, List<string> parts)
        {
            if (shape.Type == MsoShapeType.msoGroup)
            {
                for (int i = 1; i <= shape.GroupItems.Count; i++) CollectText(shape.GroupItems[i], parts);
                return;
            }
            if (shape.HasTable == MsoTriState.msoTrue)
            {
                // Cells are visited row by row. Empty cells are dropped by AddText.
                for (int r = 1; r <= shape.Table.Rows.Count; r++)
                    for (int c = 1; c <= shape.Table.Columns.Count; c++)
                        AddText(shape.Table.Cell(r, c).Shape.TextFrame.TextRange.Text, parts);
                return;
            }
            if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
            {
                AddText(shape.TextFrame.TextRange.Text, parts);
            }
        }

        private static void AddText(string text, List<string> parts)
        {
            text = CleanText(text);
            // Whitespace-only pieces are dropped, so the joined result has no blank lines between
            // shapes.
            if (!string.IsNullOrWhiteSpace(text)) parts.Add(text);
        }

        /// <summary>
        /// Null becomes empty, each lone carriage return becomes the platform newline, and outer
        /// whitespace is trimmed. For example, "A\rB " becomes "A", a newline, then "B".
        /// </summary>
        private static string CleanText(string text)
        {
            // PowerPoint 用单独的回车分段
            return (text ?? string.Empty).Replace("\r", Environment.NewLine).Trim();
        }

        /// <summary>
        /// 语音调用单独放在 SpeechPlayer 里：没有系统语音组件时，加载它的异常在这里报告，不影响面板其余部分。
        /// </summary>
        private static void RunSpeech(Action action)
        {
            try
            {
                // Both Speak and Stop run inside this try, so an error from either one ends up as
                // a warning rather than an unhandled exception in the click handler.
                action();
            }
            catch (Exception ex)
            {
                LogHelper.Warn("文字朗读失败：" + ex.Message);
                InfoBox.ShowWarning("朗读失败：" + ex.Message);
            }
        }

        private static class SpeechPlayer
        {
            /// <summary>
            /// The synthesizer currently speaking, or null when nothing is playing.
            /// </summary>
            private static SpeechSynthesizer currentSpeech;

            public static void Speak(string text)
            {
                // Cancels and disposes any earlier speech first, so two reads never overlap.
                Stop();
                currentSpeech = new SpeechSynthesizer();
                currentSpeech.SetOutputToDefaultAudioDevice();
                // SpeakAsync returns at once. The instance stays referenced in the field while it
                // speaks.
                currentSpeech.SpeakAsync(text);
            }

            public static void Stop()
            {
                var speech = currentSpeech;
                // The field is cleared before cancelling, so a second Stop finds null and returns
                // immediately.
                currentSpeech = null;
                if (speech == null) return;
                speech.SpeakAsyncCancelAll();
                speech.Dispose();
            }
        }
    }
}
