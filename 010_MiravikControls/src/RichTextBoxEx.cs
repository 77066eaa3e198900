/*
 * Tracks whether an input method editor (IME) is composing text in this rich text box by watching
 * window messages before the base control handles them. A start-composition message sets the flag
 * and an end-composition message clears it. A composition message whose lParam carries the
 * result-string bit also clears the flag and raises ImeCompositionEnded. Every message still
 * reaches base.WndProc afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Miravik.Controls
{
    public class RichTextBoxEx : RichTextBox
    {
        private const int WM_IME_STARTCOMPOSITION = 0x010D;
        private const int WM_IME_ENDCOMPOSITION = 0x010E;
        private const int WM_IME_COMPOSITION = 0x010F;
        private const int GCS_RESULTSTR = 0x0800; // IME 结果字符串

        private bool imeComposing;
        public event EventHandler ImeCompositionEnded;

        /// <summary>
        /// Reads true between a start-composition message and either the end message or the first
        /// composition message that carries a result string.
        /// </summary>
        public bool IsImeComposing => imeComposing;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_IME_STARTCOMPOSITION)
            {
                imeComposing = true;
            }
            else if (m.Msg == WM_IME_ENDCOMPOSITION)
            {
                imeComposing = false;
            }
            else if (m.Msg == WM_IME_COMPOSITION)
            {
                // 这里判断是否已经把候选字写入（而不是仅仅开始组合阶段）
                if ((m.LParam.ToInt32() & GCS_RESULTSTR) != 0)
                {
                    // The flag is cleared before the event fires, so handlers that read
                    // IsImeComposing already see false.
                    imeComposing = false;
                    ImeCompositionEnded?.Invoke(this, EventArgs.Empty);
                }
            }

            // Runs for every message, tracked or not, so the control keeps its normal text entry
            // and IME behaviour.
            base.WndProc(ref m);
        }

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);
        [DllImport("imm32.dll")]
        private static extern int ImmGetCompositionString(IntPtr hIMC, int dwIndex, byte[] lpBuf, int dwBufLen);
        [DllImport("imm32.dll")]
        private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);
    }
}
