/*
 * Builds a symbol picker with a recent row above a grid of common symbols. Every button shares one
 * click handler. The handler asks the host to insert the symbol, moves it to the front of the
 * recent list, saves the list as JSON through the host, and rebuilds the recent row.
 */
using Miravik.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Miravik.Mix.Controls.MiravikSymbols
{
    /// <summary>
    /// 特殊符号面板：常用符号与最近使用，点击经宿主把符号插入当前位置，最近使用的由宿主保存（最多 20 个）。
    /// </summary>
    public static class MiravikSymbolsPane
    {
        private const string CommonSymbols = "√×±≠≈≤≥∞∑∏°℃‰％←→↑↓①②③④⑤⑥⑦⑧⑨⑩★☆●○■□▲△◆◇※§№㎡㎥";

        public static UserControl Create(IMiravikSymbolsHost host)
        {
            UserControl pane = new UserControl { Dock = DockStyle.Fill };
            FlowLayoutPanel recentPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, AutoScroll = true };
            FlowLayoutPanel allPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            Label recentLabel = new Label { Text = "最近使用", Dock = DockStyle.Top, Height = 20 };
            Label allLabel = new Label { Text = "常用符号", Dock = DockStyle.Top, Height = 20 };
            // Docked controls are laid out from the last added to the first. Adding them in this
            // order gives, from top to bottom: recent label, recent row, common label, and the
            // common grid filling the rest.
            pane.Controls.Add(allPanel);
            pane.Controls.Add(allLabel);
            pane.Controls.Add(recentPanel);
            pane.Controls.Add(recentLabel);

            List<string> recent = ReadRecentSymbols(host);
            // Declared before the handler so the handler can call it; it is assigned below, before
            // any button exists.
            Action refreshRecent = null;
            EventHandler onClick = async (s, e) =>
            {
                string symbol = ((Button)s).Text;
                // Nothing is inserted or recorded when the host is not ready; the host's reason is
                // shown as a warning.
                if (!host.IsReady(out string error))
                {
                    InfoBox.ShowWarning(error);
                    return;
                }
                // A failed insert leaves the recent list unchanged.
                if (!await host.InsertSymbolAsync(symbol)) return;
                // Move-to-front with a cap of 20. For example, recent [a, b, c] and a click on b
                // give [b, a, c]; adding a 21st distinct symbol drops the oldest.
                recent.Remove(symbol);
                recent.Insert(0, symbol);
                if (recent.Count > 20) recent.RemoveRange(20, recent.Count - 20);
                host.SaveRecentSymbolsJson(JsonConvert.SerializeObject(recent));
                refreshRecent();
            };
            refreshRecent = () =>
            {
                recentPanel.Controls.Clear();
                foreach (string symbol in recent) recentPanel.Controls.Add(NewSymbolButton(symbol, onClick));
            };
            // Each char of the string becomes one button.
            foreach (char ch in CommonSymbols) allPanel.Controls.Add(NewSymbolButton(ch.ToString(), onClick));
            refreshRecent();
            return pane;
        }

        private static Button NewSymbolButton(string symbol, EventHandler onClick)
        {
            Button button = new Button { Text = symbol, Width = 32, Height = 32 };
            button.Click += onClick;
            return button;
        }

        private static List<string> ReadRecentSymbols(IMiravikSymbolsHost host)
        {
            try
            {
                string json = host.LoadRecentSymbolsJson();
                // Blank text, a JSON null or unreadable JSON all start an empty list; read errors
                // are only logged.
                if (string.IsNullOrWhiteSpace(json)) return new List<string>();
                return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
            }
            catch (Exception ex)
            {
                LogHelper.Info("最近使用符号记录无法读取，按空记录处理: " + ex.Message);
                return new List<string>();
            }
        }
    }
}
