using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Model;
using Miravik.SQLite;

namespace EvvoTec
{
    /// <summary>
    /// 清单数据管理：列出本地清单库（Resources\data\Miravik_Quota.db）中的各标段清单，
    /// 显示项目、标段、工程所在地、日期和子目数，可按项目或标段名称检索。
    /// </summary>
    public class QD_InventoryDataManagementList : BaseForm
    {
        private const int MaxRows = 1000;
        private readonly string databasePath = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "Miravik_Quota.db");
        private readonly TextBox txtKeyword = new TextBox { Width = 260 };
        private readonly Button btnSearch = new Button { Text = "检索", AutoSize = true };
        private readonly Label lblStatus = new Label { AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells
        };

        public QD_InventoryDataManagementList() : base(WindowSizeType.Large)
        {
            Text = "清单数据管理";
            StartPosition = FormStartPosition.CenterScreen;
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(6) };
            top.Controls.Add(new Label { Text = "项目/标段名称：", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            top.Controls.Add(txtKeyword);
            top.Controls.Add(btnSearch);
            top.Controls.Add(lblStatus);
            Controls.Add(grid);
            Controls.Add(top);
            btnSearch.Click += (s, e) => LoadList();
            txtKeyword.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) LoadList(); };
            Load += (s, e) => LoadList();
        }

        /// <summary>
        /// 按关键词读取清单列表（关键词为空时列出全部，最多 1000 条，按日期倒序）。
        /// </summary>
        private void LoadList()
        {
            try
            {
                if (!File.Exists(databasePath))
                {
                    grid.DataSource = null;
                    lblStatus.Text = "未找到清单数据库：" + databasePath;
                    return;
                }
                string keyword = txtKeyword.Text.Trim();
                string sql = "SELECT QD_BOQlist.BOQId AS 清单ID, QD_ProjectList.ProjectName AS 项目名称, QD_BOQlist.BDname AS 标段名称, " +
                    "[BasicArea].NameCn AS 工程所在地, QD_BOQlist.BOQDate AS 日期, " +
                    "(SELECT COUNT(*) FROM QD_BOQ1 WHERE QD_BOQ1.BOQID = QD_BOQlist.BOQId) AS 子目数 " +
                    "FROM QD_BOQlist INNER JOIN QD_ProjectList ON QD_BOQlist.ProjectID = QD_ProjectList.ProjectID " +
                    "LEFT JOIN [BasicArea] ON QD_ProjectList.ProvinceID = [BasicArea].CodeID " +
                    (keyword.Length > 0 ? "WHERE QD_ProjectList.ProjectName LIKE @Keyword OR QD_BOQlist.BDname LIKE @Keyword " : "") +
                    "ORDER BY QD_BOQlist.BOQDate DESC LIMIT " + MaxRows;
                var parameters = new Dictionary<string, object>();
                if (keyword.Length > 0) parameters["@Keyword"] = "%" + keyword + "%";
                DataTable table = SqliteHelper.SelectToSql(databasePath, sql, null, parameters);
                grid.DataSource = table;
                lblStatus.Text = "共 " + (table?.Rows.Count ?? 0) + " 条清单";
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取清单数据失败", ex);
                grid.DataSource = null;
                lblStatus.Text = "读取清单数据失败：" + ex.Message;
            }
        }
    }
}
