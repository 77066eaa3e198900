/*
 * A Windows Forms user control for browsing and searching a quota library on a remote service.
 * Every request goes through CloundUrlMethod.SetClound, and every JSON reply is parsed with
 * Newtonsoft.Json. On load it fills uiComboBox1 with the library list. Choosing a library stores
 * its id in uiComboBoxFILEID and rebuilds the chapter tree. Clicking a tree node fills
 * uiDataGridView1 and the description box, and clicking a grid row fills uiDataGridView2; the
 * condition search tab feeds the same upper grid through SelectDEListAsync. uiComboBoxFILEID and
 * DEName are shared state that later requests read, and uiButton1 hands the selected code, that id
 * and DEName to the host through ShowSearchUI.
 */
namespace Miravik.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Threading.Tasks;
    using System.Web;
    using System.Windows.Forms;
    using Miravik.Common;
    using Miravik.License;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Sunny.UI;

    public class RoadDEGLJQueryHelp : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        private UIComboBox uiComboBox1;
        private UITreeView uiTreeView1;
        /// <summary>
        /// Upper grid of chapter or search results, bound only through UpdateDataGridViewAsync.
        /// </summary>
        private UIDataGridView uiDataGridView1;
        private TabPage tabPage2;
        private TabPage tabPage1;
        /// <summary>
        /// Lower consumption grid, bound only by DataGridViewTwoSelect.
        /// </summary>
        private UIDataGridView uiDataGridView2;
        private UITabControl uiTabControl1;
        private UITextBox uiTextBox1;
        private UITabControl uiTabControl2;
        private TabPage tabPage3;
        private TabPage tabPage4;
        private UILabel uiLabel1;
        private UIButton uiButton3;
        private UIButton uiButton2;
        private UILabel uiLabel2;
        private UITextBox DENametext;
        private UITextBox DEcodetext;
        private UIButton uiButton1;
        private SplitContainer splitContainer1;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel2;
        private Panel panel1;
        private Panel panel2;
        private TableLayoutPanel tableLayoutPanel3;
        private Panel panel3;
        private Panel panel4;
        private Panel panel5;
        private DataGridViewTextBoxColumn ColumnSN;
        private DataGridViewTextBoxColumn ColumnDEZMCode;
        private DataGridViewTextBoxColumn ColumnTransformedCode;
        private DataGridViewTextBoxColumn ColumnDEZMName;
        private DataGridViewTextBoxColumn ColumnUnitName;
        private DataGridViewTextBoxColumn ColumnDEBasePrice;
        private DataGridViewTextBoxColumn IncrementalId;
        private DataGridViewTextBoxColumn GLJID;
        private DataGridViewTextBoxColumn GLJName;
        private DataGridViewTextBoxColumn UnitName;
        private DataGridViewTextBoxColumn DEBasePrice;
        private DataGridViewTextBoxColumn Consumption;

        /// <summary>
        /// Host callback invoked directly by uiButton1_Click with the selected row's
        /// TransformedCode, uiComboBoxFILEID and DEName, so it must be set before that button is
        /// used with a row selected.
        /// </summary>
        public Action<string, int, string> ShowSearchUI { get; set; }
        /// <summary>
        /// Name for an initial search; when empty, RoadDEGLJQueryHelp_Load skips that search.
        /// </summary>
        string FirstName = string.Empty; 
        /// <summary>
        /// Chapter name sent to ShowSearchUI; it keeps this fixed label until a tree node is
        /// clicked, then holds that node's text.
        /// </summary>
        string DEName = "18版部颁预算定额";
        /// <summary>
        /// Library id sent with every query; the default 6 matches the value Load selects in
        /// uiComboBox1.
        /// </summary>
        int uiComboBoxFILEID = 6;

        /// <summary>
        /// Builds the control with no initial search. KeyDown handlers are attached here because
        /// InitializeComponent does not wire them, and AdjustScreen must follow InitializeComponent
        /// since it resizes controls created there.
        /// </summary>
        public RoadDEGLJQueryHelp(Action<string, int, string> showSearchUI)
        {
            InitializeComponent();
            FirstName = string.Empty;
            ShowSearchUI = showSearchUI;
            DEcodetext.KeyDown += Form1_KeyDown;
            DENametext.KeyDown += Form1_KeyDown;
            // Only the six designer columns appear in the consumption grid; other fields in its
            // reply get no column.
            this.uiDataGridView2.AutoGenerateColumns = false;
            AdjustScreen();
        }




        /// <summary>
        /// Same setup as the other constructor, except strSearch becomes FirstName, which Load
        /// sends as the DEZMName condition of an initial search.
        /// </summary>
        public RoadDEGLJQueryHelp(string strSearch, Action<string, int, string> showSearchUI)
        {
            InitializeComponent();
            FirstName = strSearch;
            ShowSearchUI = showSearchUI;
            DEcodetext.KeyDown += Form1_KeyDown;
            DENametext.KeyDown += Form1_KeyDown;
            this.uiDataGridView2.AutoGenerateColumns = false;
            AdjustScreen();
        }


        /// <summary>
        /// Passes the combo, tab, tree and grid sizes through Local.AdapterScreenValue. Column
        /// widths change only when Local.ScreenFactor exceeds 1.1; at or below that the designer
        /// widths stay, e.g. ColumnSN keeps 40.
        /// </summary>
        private void AdjustScreen()
        {
            this.uiComboBox1.ItemHeight = Local.AdapterScreenValue(25);

            this.uiTabControl2.ItemSize = new System.Drawing.Size(Local.AdapterScreenValue(90), Local.AdapterScreenValue(30));
            this.uiTreeView1.ItemHeight = Local.AdapterScreenValue(28);


            this.uiDataGridView1.ColumnHeadersHeight = Local.AdapterScreenValue(32);
            this.uiDataGridView1.RowTemplate.Height = Local.AdapterScreenValue(30);
            if (Local.ScreenFactor > 1.1M)
            {
                ColumnSN.MinimumWidth = Local.AdapterScreenValue(50);
                ColumnSN.Width = Local.AdapterScreenValue(50);
                ColumnTransformedCode.MinimumWidth = Local.AdapterScreenValue(60);
                ColumnTransformedCode.Width = Local.AdapterScreenValue(70);
                ColumnUnitName.MinimumWidth = Local.AdapterScreenValue(50);
                ColumnUnitName.Width = Local.AdapterScreenValue(70);
                ColumnDEBasePrice.MinimumWidth = Local.AdapterScreenValue(70);
                ColumnDEBasePrice.Width = Local.AdapterScreenValue(80);
            }
            this.uiTabControl1.ItemSize = new System.Drawing.Size(Local.AdapterScreenValue(90), Local.AdapterScreenValue(30));
            this.uiDataGridView2.ColumnHeadersHeight = Local.AdapterScreenValue(32);
            this.uiDataGridView2.RowTemplate.Height = Local.AdapterScreenValue(30);
            if (Local.ScreenFactor > 1.1M)
            {
                IncrementalId.MinimumWidth = Local.AdapterScreenValue(50);
                IncrementalId.Width = Local.AdapterScreenValue(50);
                GLJID.MinimumWidth = Local.AdapterScreenValue(60);
                GLJID.Width = Local.AdapterScreenValue(70);
                UnitName.MinimumWidth = Local.AdapterScreenValue(50);
                UnitName.Width = Local.AdapterScreenValue(70);
                DEBasePrice.MinimumWidth = Local.AdapterScreenValue(60);
                DEBasePrice.Width = Local.AdapterScreenValue(80);
                Consumption.MinimumWidth = Local.AdapterScreenValue(60);
                Consumption.Width = Local.AdapterScreenValue(80);
            }
        }


        /// <summary>
        /// Shared by both text boxes, so Enter in either runs exactly the search of uiButton2,
        /// including its placeholder handling.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            //最简单的实现:判断用户是否按下了“Enter”键  
            if (e.KeyCode == Keys.Enter)
            {
                uiButton2.PerformClick();
            }
        }

        private async void RoadDEGLJQueryHelp_Load(object sender, EventArgs e)
        {
            DEcodetext.ForeColor = SystemColors.GrayText;
            DENametext.ForeColor = SystemColors.GrayText;
            string strUrlLevel3 = "/serve/FunctionAPI.ashx?action=QuotaQueryEre_FileList";
            // A null, blank or "0" reply counts as failure and leaves the combo unbound, so no
            // tree gets loaded.
            string responseContent = CloundUrlMethod.SetClound(strUrlLevel3, "");  // 加载数据库版本选择
            if (!string.IsNullOrWhiteSpace(responseContent) && responseContent != "0")
            {
                JObject jsonObj = JObject.Parse(responseContent);
                if (jsonObj["StatusCode"].ToString() == "200")
                {
                    var jsonData = jsonObj["data"] as JArray;
                    DataTable dt = JsonConvert.DeserializeObject<DataTable>(jsonData.ToString());
                    uiComboBox1.DataSource = dt;
                    // The reply's first column is the value and its second the display text, so
                    // field order matters: with columns (id, name) the combo shows names and
                    // SelectedValue yields ids.
                    this.uiComboBox1.DisplayMember = dt.Columns[1].ColumnName;
                    this.uiComboBox1.ValueMember = dt.Columns[0].ColumnName;
                    // Selecting value 6 picks that library; the resulting selection change runs
                    // uiComboBox1_SelectedIndexChanged, which stores the id and builds the tree.
                    uiComboBox1.SelectedValue = 6;
                }
            }
            // The initial search sends FirstName as DEZMName with an empty code. Clearing
            // CurrentCell afterwards leaves no row current in the freshly bound grid.
            if (!string.IsNullOrEmpty(FirstName))
            {
                await SelectDEListAsync("",uiComboBoxFILEID, FirstName);
                uiDataGridView1.CurrentCell = null;
            }
        }




        /// <summary>
        /// 根据代号和名称进行搜索数据
        /// </summary>
        /// <param name="strSearch">代号</param>
        /// <param name="strFileID">定额库</param>
        /// <param name="DEZMName">名称</param>
        public async Task SelectDEListAsync(string strSearch,int strFileID ,string DEZMName)
        {
            // Builds a body such as FILEID=6&strSearch=K1&DEZMName=bridge, URL-encoding each
            // condition and adding it only when non-empty. With both conditions empty no request
            // is sent and the grid keeps its rows.
            string formData = $"FILEID={strFileID}";
            if (!string.IsNullOrEmpty(strSearch))
            {
                formData += "&" + $"strSearch={HttpUtility.UrlEncode(strSearch)}";
            }
            if (!string.IsNullOrEmpty(DEZMName))
            {
                formData += "&" + $"DEZMName={HttpUtility.UrlEncode(DEZMName)}";
            }
            if (!string.IsNullOrEmpty(strSearch) || !string.IsNullOrEmpty(DEZMName))
            {
                string strUrlLevel10 = "/serve/FunctionAPI.ashx?action=QuotaQuery";
                // On StatusCode 200 the rows go through UpdateDataGridViewAsync for price
                // formatting and numbering before binding.
                string responseContent = CloundUrlMethod.SetClound(strUrlLevel10, formData);
                if (!string.IsNullOrWhiteSpace(responseContent) && responseContent != "0")
                {
                    JObject jsonObj = JObject.Parse(responseContent);
                    if (jsonObj["StatusCode"].ToString() == "200")
                    {
                        var jsonData = jsonObj["data"] as JArray;
                        DataTable dataTable = JsonConvert.DeserializeObject<DataTable>(jsonData.ToString());
                        await UpdateDataGridViewAsync(dataTable);
                    }
                }
            }
           
        }


        /// <summary>
        /// While the DataSource is bound before ValueMember is set, SelectedValue can be the
        /// DataRowView itself, whose ToString is its type name. That case is skipped, so int.Parse
        /// only sees ids, which must be integers.
        /// </summary>
        private async void uiComboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            var fileid = uiComboBox1.SelectedValue.ToString();
            if (fileid != "System.Data.DataRowView")
            {
                uiComboBoxFILEID = int.Parse(fileid);
                await DEListTreeViewAsync(fileid);
            }
        }



        /// <summary>
        /// 查询获取的是基础数据
        /// </summary>
        /// <param name="FileID_State"></param>
        /// <param name="DEXMCode"></param>
        public void DataGridViewTwoSelect(int FileID_State, string DEXMCode)
        {
            // Runs the request synchronously on the calling thread and binds the reply's data
            // array.
            string strUrlLevel = "/serve/FunctionAPI.ashx?action=DEConsume_ListV2";
            string formData = $"DEXMCode={DEXMCode}";
            formData += "&" + $"FILEID={FileID_State}";
            string responseContent = CloundUrlMethod.SetClound(strUrlLevel, formData);
            if (!string.IsNullOrWhiteSpace(responseContent) && responseContent != "0")
            {
                JObject jsonObj = JObject.Parse(responseContent);
                var jsonData = jsonObj["data"] as JArray;
                DataTable dataTable = JsonConvert.DeserializeObject<DataTable>(jsonData.ToString()); //消耗量

                //格式化DEBasePrice列的值为三位小数
                if (dataTable.Columns.Contains("DEBasePrice"))
              {
                    foreach (DataRow row in dataTable.Rows)
                    {
                        if (row["DEBasePrice"] != null && !string.IsNullOrEmpty(row["DEBasePrice"].ToString()))
                        {
                            double value = Convert.ToDouble(row["DEBasePrice"]);
                            // Each non-empty price is rewritten via ToString("0.000"), e.g. 1.5
                            // gives "1.500".
                            row["DEBasePrice"] = value.ToString("0.000");
                        }
                    }
                }
                this.uiDataGridView2.DataSource = dataTable;  //展示该数据
            }
        }


        /// <summary>
        /// 查询获取的是基础数据
        /// </summary>
        /// <param name="FileID_State"></param>
        /// <param name="DEXMCode"></param>
        public async Task DEDataGridViewAsync(int FileID_State, string DEXMCode)
        {
            // Loads one chapter's items; the network call runs on a thread-pool task so the UI
            // thread stays free during the request.
            string strUrlLevel2 = "/serve/FunctionAPI.ashx?action=DESubitem_List";

            string formData = $"DEXMCode={DEXMCode}";
            formData += "&" + $"FILEID={FileID_State}";

            string responseContent = await Task.Run(() => CloundUrlMethod.SetClound(strUrlLevel2, formData));
            if (!string.IsNullOrWhiteSpace(responseContent) && responseContent != "0")
            {
                JObject jsonResponse = JObject.Parse(responseContent);
                var jsonData = jsonResponse["data"] as JArray;
                // A reply without a data array shows a message and leaves the grid and the
                // description as they were.
                if (jsonData == null)
                {
                    MessageBox.Show("当前条件下没有数据！");
                    return;
                }
                var DEXMContent = jsonResponse["DEXMContent"].ToString();
                // Invoke puts the description write on the UI thread whichever thread this code
                // resumes on.
                uiTabControl1.Invoke(new MethodInvoker(() =>
                {
                    this.uiTextBox1.Text = DEXMContent;
                }));

                DataTable dataTable = JsonConvert.DeserializeObject<DataTable>(jsonData.ToString());
                // Tree results take the same formatting and binding path as condition searches.
                await UpdateDataGridViewAsync(dataTable);
            }
        }


        /// <summary>
        /// 展示出的函数
        /// </summary>
        public async Task UpdateDataGridViewAsync(DataTable dt)
        {
            // Formatting runs on a thread-pool thread while the table is still unbound; no control
            // is touched until the Invoke below.
            await Task.Run(() =>
            {
                if (dt.Columns.Contains("DEBasePrice"))
                {
                    //格式化DEBasePrice列的值为两位小数
                    DataColumn priceColumn = dt.Columns["DEBasePrice"];
                    foreach (DataRow row in dt.Rows)
                    {
                        if (row[priceColumn] != DBNull.Value && !string.IsNullOrEmpty(row[priceColumn].ToString()))
                        {
                            double value = Convert.ToDouble(row[priceColumn]);
                            // Prices become two-decimal strings, e.g. 3.14159 gives "3.14" and
                            // 12.5 gives "12.50"; DBNull and empty values are left alone.
                            row[priceColumn] = string.Format("{0:0.00}", value);
                        }
                    }

                    // The 序号 column that ColumnSN binds to is created and filled only inside this
                    // branch, so a table without DEBasePrice gets no row numbers.
                    if (!dt.Columns.Contains("序号"))
                    {
                        dt.Columns.Add(new DataColumn("序号", typeof(string)));
                    }
                    if (dt.Columns.Contains("序号"))
                    {
                        // Numbers follow row order from 1, e.g. three rows get "1", "2", "3"; they
                        // are rebuilt on every bind.
                        int sequenceNumber = 0;
                        foreach (DataRow row in dt.Rows)
                        {
                            sequenceNumber++; // 递增序列号
                            row["序号"] = sequenceNumber.ToString();
                        }
                    }
                }
            });
            // Only uiDataGridView2 turns AutoGenerateColumns off, so this grid may append columns
            // for fields the designer lacks. The six designer columns are therefore pinned to
            // positions 0 to 5 on every bind, which also undoes any reordering the user made.
            uiDataGridView1.Invoke(new MethodInvoker(() => {
                    this.uiDataGridView1.DataSource = dt;
                    this.uiDataGridView1.Columns["ColumnSN"].DisplayIndex = 0;
                    this.uiDataGridView1.Columns["ColumnDEZMCode"].DisplayIndex = 1;
                    this.uiDataGridView1.Columns["ColumnTransformedCode"].DisplayIndex = 2;
                    this.uiDataGridView1.Columns["ColumnDEZMName"].DisplayIndex = 3;
                    this.uiDataGridView1.Columns["ColumnUnitName"].DisplayIndex = 4;
                    this.uiDataGridView1.Columns["ColumnDEBasePrice"].DisplayIndex = 5;

                }
            ));
        }


        /// <summary>
        /// Clearing first keeps a library switch from appending to the old tree. This reply is a
        /// bare JSON array of root nodes rather than the StatusCode/data envelope.
        /// </summary>
        public async Task DEListTreeViewAsync(string FileID_State)
        {
            this.uiTreeView1.Nodes.Clear();
            string strUrlLevel5 = "/serve/FunctionAPI.ashx?action=SelectListQuotaLibraries";
            string formData = "FileID_State=" + FileID_State;

            string responseContent = CloundUrlMethod.SetClound(strUrlLevel5, formData);
            if (!string.IsNullOrWhiteSpace(responseContent) && responseContent != "0")
            {
                JArray jsonArray = JArray.Parse(responseContent);
                foreach (JObject jsonNode in jsonArray)
                {
                    await PopulateUITreeViewAsync(uiTreeView1, jsonNode);
                }
            }
        }

        /// <summary>
        /// Recursive, depth-first build: the text is DEXMName and the Name is DEXMCode, which a
        /// node click later sends as the chapter code. Without parentNodes the node becomes a root,
        /// so a three-level JSON gives a three-level tree.
        /// </summary>
        private async Task PopulateUITreeViewAsync(UITreeView uiTreeView, JToken jsonNode, TreeNodeCollection parentNodes = null)
        {
            TreeNode node = new TreeNode(jsonNode["DEXMName"].ToString());
            node.Name = jsonNode["DEXMCode"].ToString();
            if (parentNodes != null)
            {
                parentNodes.Add(node);
            }
            else
            {
                uiTreeView.Nodes.Add(node);
            }

            if (jsonNode["children"] != null)
            {
                foreach (JToken child in jsonNode["children"])
                {
                    await PopulateUITreeViewAsync(uiTreeView, child, node.Nodes);
                }
            }
        }

        /// <summary>
        /// Ignores clicks on the approximate expand/collapse glyph so expanding does not reload the
        /// grid. With Level 1 and an Indent of 20, clicks with X from 21 to 39 are ignored.
        /// </summary>
        private async void uiTreeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            Rectangle nodeBounds = e.Node.Bounds;
            int indentation = e.Node.Level * uiTreeView1.Indent;      // Calculate the expand/collapse button's rectangle (this is an approximation)
            int expandButtonWidth = 20;// Approximation, this depends on your specific TreeView implementation
            if (e.X < indentation + expandButtonWidth && e.X > indentation)     // Check if the click is within the expand/collapse button
            {
                return;                // The click was on the expand/collapse button, so we return
            }
            DEName = e.Node.Text;
            await DEDataGridViewAsync(uiComboBoxFILEID, e.Node.Name);
        } // END METHOD


        /// <summary>
        /// Header clicks have RowIndex -1 and are skipped. A row click switches to the consumption
        /// tab and loads that row's consumption by its DEZMCode value in the current library.
        /// </summary>
        private void uiDataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex > -1)
            {
                var name = uiDataGridView1.Rows[e.RowIndex].Cells["ColumnDEZMCode"].Value.ToString();
                var code = uiDataGridView1.Rows[e.RowIndex].Cells["ColumnDEZMCode"].Value.ToString();
                uiTabControl1.SelectedIndex = 0;
                DataGridViewTwoSelect(uiComboBoxFILEID, name.ToString());
            }
        }

        /// <summary>
        /// 查找需要的内容
        /// </summary>
        private void uiButton1_Click(object sender, EventArgs e)
        {
            // The grid is FullRowSelect, so clicking any cell selects its row; the host receives
            // that row's TransformedCode.
            if (uiDataGridView1.SelectedRows.Count > 0)
            {
                var strCode = uiDataGridView1.SelectedRows[0].Cells["ColumnTransformedCode"].Value.ToString();
                ShowSearchUI(strCode, uiComboBoxFILEID, DEName);
            }
            else
            {
                MessageBox.Show("请先选择行");
            }
        }



        /// <summary>
        /// 按照代号进行查询
        /// </summary>
        private async void uiButton2_Click(object sender, EventArgs e)
        {
            // If both boxes hold text, any box still showing the placeholder is blanked: code "K1"
            // with the name placeholder searches K1 only, and two placeholders send nothing. If
            // both boxes are empty, a prompt is shown.
            var code = DEcodetext.Text.Trim();
            var name = DENametext.Text.Trim();
            if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(name))
            {
                if (code == "多条件查询用(&)分隔") { code = ""; }
                if (name == "多条件查询用(&)分隔") { name = ""; }
                await SelectDEListAsync(code, uiComboBoxFILEID, name);
            }
            else
            if (!string.IsNullOrEmpty(code))
            {
                await SelectDEListAsync(code, uiComboBoxFILEID, "");
            }
            else if (!string.IsNullOrEmpty(name))
            {
                await SelectDEListAsync(name, uiComboBoxFILEID, "");
            }
            else
            {
                MessageBox.Show("请输入查询条件！", MiravikInfo.ProductName);
            }

        }

        /// <summary>
        /// Leaves both boxes empty; the Leave handlers restore the placeholder when focus moves
        /// away.
        /// </summary>
        private void uiButton3_Click(object sender, EventArgs e)
        {
            //清除条件
            DEcodetext.Text = "";
            DENametext.Text = "";
        }



        /// <summary>
        /// Together with the Click handlers, emulates a grey placeholder. The search compares
        /// against this exact text, so every copy of it must stay identical.
        /// </summary>
        private void DEcodetext_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(DEcodetext.Text))
            {
                DEcodetext.Text = "多条件查询用(&)分隔";
                DEcodetext.ForeColor = SystemColors.GrayText; // 将字体颜色更改为灰色
            }
        }
        private void DENametext_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(DENametext.Text))
            {
                DENametext.Text = "多条件查询用(&)分隔";
                DENametext.ForeColor = SystemColors.GrayText; // 将字体颜色更改为灰色
            }
        }

        /// <summary>
        /// Only a mouse click clears the placeholder, and only on an exact match, so any other text
        /// stays.
        /// </summary>
        private void DEcodetext_Click(object sender, EventArgs e)
        {
            if (DEcodetext.Text == "多条件查询用(&)分隔")
            {
                DEcodetext.Text = "";
                DEcodetext.ForeColor = SystemColors.WindowText; // 将字体颜色设置回默认颜色
            }
        }
        private void DENametext_Click(object sender, EventArgs e)
        {
            if (DENametext.Text == "多条件查询用(&)分隔")
            {
                DENametext.Text = "";
                DENametext.ForeColor = SystemColors.WindowText; // 将字体颜色设置回默认颜色
            }
        }

        /// <summary>
        /// The components container is released only when disposing is true; base.Dispose disposes
        /// the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Split layout: the left side has the library combo and the chapter-tree and
        /// condition-search tabs. The right side has the item grid, the detail button, and tabs for
        /// consumption and the read-only description. It also sets the placeholder as initial text
        /// and wires every handler except KeyDown.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle5 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle6 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle7 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle8 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle9 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle10 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle11 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle12 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle13 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle14 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle15 = new DataGridViewCellStyle();
            this.uiComboBox1 = new UIComboBox();
            this.uiTreeView1 = new UITreeView();
            this.uiDataGridView1 = new UIDataGridView();
            this.ColumnSN = new DataGridViewTextBoxColumn();
            this.ColumnDEZMCode = new DataGridViewTextBoxColumn();
            this.ColumnTransformedCode = new DataGridViewTextBoxColumn();
            this.ColumnDEZMName = new DataGridViewTextBoxColumn();
            this.ColumnUnitName = new DataGridViewTextBoxColumn();
            this.ColumnDEBasePrice = new DataGridViewTextBoxColumn();
            this.tabPage2 = new TabPage();
            this.uiTextBox1 = new UITextBox();
            this.tabPage1 = new TabPage();
            this.uiDataGridView2 = new UIDataGridView();
            this.uiTabControl1 = new UITabControl();
            this.uiTabControl2 = new UITabControl();
            this.tabPage3 = new TabPage();
            this.tabPage4 = new TabPage();
            this.panel2 = new Panel();
            this.tableLayoutPanel3 = new TableLayoutPanel();
            this.uiLabel1 = new UILabel();
            this.uiLabel2 = new UILabel();
            this.panel3 = new Panel();
            this.uiButton2 = new UIButton();
            this.uiButton3 = new UIButton();
            this.panel4 = new Panel();
            this.DEcodetext = new UITextBox();
            this.panel5 = new Panel();
            this.DENametext = new UITextBox();
            this.uiButton1 = new UIButton();
            this.splitContainer1 = new SplitContainer();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.panel1 = new Panel();
            this.IncrementalId = new DataGridViewTextBoxColumn();
            this.GLJID = new DataGridViewTextBoxColumn();
            this.GLJName = new DataGridViewTextBoxColumn();
            this.UnitName = new DataGridViewTextBoxColumn();
            this.DEBasePrice = new DataGridViewTextBoxColumn();
            this.Consumption = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)(this.uiDataGridView1)).BeginInit();
            this.tabPage2.SuspendLayout();
            this.tabPage1.SuspendLayout();
            ((ISupportInitialize)(this.uiDataGridView2)).BeginInit();
            this.uiTabControl1.SuspendLayout();
            this.uiTabControl2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.panel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel5.SuspendLayout();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // uiComboBox1
            // 
            this.uiComboBox1.DataSource = null;
            this.uiComboBox1.Dock = DockStyle.Fill;
            this.uiComboBox1.DropDownStyle = UIDropDownStyle.DropDownList;
            this.uiComboBox1.FillColor = Color.White;
            this.uiComboBox1.FillColor2 = Color.FromArgb(238, 248, 248);
            this.uiComboBox1.Font = new Font("微软雅黑", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.uiComboBox1.ItemHoverColor = Color.FromArgb(204, 234, 232);
            this.uiComboBox1.ItemRectColor = Color.FromArgb(0, 150, 136);
            this.uiComboBox1.ItemSelectBackColor = Color.FromArgb(0, 150, 136);
            this.uiComboBox1.ItemSelectForeColor = Color.FromArgb(238, 248, 248);
            this.uiComboBox1.Location = new Point(4, 5);
            this.uiComboBox1.Margin = new Padding(4, 5, 4, 5);
            this.uiComboBox1.MinimumSize = new Size(63, 0);
            this.uiComboBox1.Name = "uiComboBox1";
            this.uiComboBox1.Padding = new Padding(0, 0, 30, 2);
            this.uiComboBox1.RectColor = Color.FromArgb(0, 150, 136);
            this.uiComboBox1.Size = new Size(242, 30);
            this.uiComboBox1.Style = UIStyle.LayuiGreen;
            this.uiComboBox1.TabIndex = 4;
            this.uiComboBox1.TextAlignment = ContentAlignment.MiddleLeft;
            this.uiComboBox1.Watermark = "";
            this.uiComboBox1.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            this.uiComboBox1.SelectedIndexChanged += new EventHandler(this.uiComboBox1_SelectedIndexChanged);
            // 
            // uiTreeView1
            // 
            this.uiTreeView1.Dock = DockStyle.Fill;
            this.uiTreeView1.FillColor = SystemColors.Window;
            this.uiTreeView1.FillColor2 = Color.FromArgb(245, 251, 241);
            this.uiTreeView1.Font = new Font("宋体", 9F);
            this.uiTreeView1.LineColor = Color.FromArgb(48, 48, 48);
            this.uiTreeView1.Location = new Point(0, 0);
            this.uiTreeView1.Margin = new Padding(4, 5, 4, 5);
            this.uiTreeView1.MinimumSize = new Size(1, 1);
            this.uiTreeView1.Name = "uiTreeView1";
            this.uiTreeView1.RectColor = SystemColors.Window;
            this.uiTreeView1.ShowText = false;
            this.uiTreeView1.Size = new Size(244, 786);
            this.uiTreeView1.Style = UIStyle.Custom;
            this.uiTreeView1.TabIndex = 5;
            this.uiTreeView1.Text = "uiTreeView1";
            this.uiTreeView1.TextAlignment = ContentAlignment.MiddleCenter;
            this.uiTreeView1.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            this.uiTreeView1.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.uiTreeView1_NodeMouseClick);
            // 
            // uiDataGridView1
            // 
            this.uiDataGridView1.AllowUserToAddRows = false;
            this.uiDataGridView1.AllowUserToDeleteRows = false;
            this.uiDataGridView1.AllowUserToOrderColumns = true;
            this.uiDataGridView1.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = Color.White;
            this.uiDataGridView1.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.uiDataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.uiDataGridView1.BackgroundColor = Color.White;
            this.uiDataGridView1.CellBorderStyle = DataGridViewCellBorderStyle.Raised;
            this.uiDataGridView1.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle2.BackColor = Color.FromArgb(0, 190, 172);
            dataGridViewCellStyle2.Font = new Font("宋体", 9F);
            dataGridViewCellStyle2.ForeColor = Color.White;
            dataGridViewCellStyle2.SelectionBackColor = Color.FromArgb(0, 190, 172);
            dataGridViewCellStyle2.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.True;
            this.uiDataGridView1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.uiDataGridView1.ColumnHeadersHeight = 32;
            this.uiDataGridView1.Columns.AddRange(new DataGridViewColumn[] {
            this.ColumnSN,
            this.ColumnDEZMCode,
            this.ColumnTransformedCode,
            this.ColumnDEZMName,
            this.ColumnUnitName,
            this.ColumnDEBasePrice});
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = Color.White;
            dataGridViewCellStyle3.Font = new Font("宋体", 9F);
            dataGridViewCellStyle3.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle3.SelectionBackColor = Color.FromArgb(204, 242, 238);
            dataGridViewCellStyle3.SelectionForeColor = Color.FromArgb(48, 48, 48);
            dataGridViewCellStyle3.WrapMode = DataGridViewTriState.False;
            this.uiDataGridView1.DefaultCellStyle = dataGridViewCellStyle3;
            this.uiDataGridView1.Dock = DockStyle.Fill;
            this.uiDataGridView1.EnableHeadersVisualStyles = false;
            this.uiDataGridView1.Font = new Font("宋体", 9F);
            this.uiDataGridView1.GridColor = Color.FromArgb(34, 199, 183);
            this.uiDataGridView1.Location = new Point(3, 3);
            this.uiDataGridView1.Name = "uiDataGridView1";
            this.uiDataGridView1.ReadOnly = true;
            this.uiDataGridView1.RectColor = Color.FromArgb(0, 190, 172);
            dataGridViewCellStyle4.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = Color.FromArgb(238, 251, 250);
            dataGridViewCellStyle4.Font = new Font("宋体", 9F);
            dataGridViewCellStyle4.ForeColor = Color.FromArgb(48, 48, 48);
            dataGridViewCellStyle4.SelectionBackColor = Color.FromArgb(0, 190, 172);
            dataGridViewCellStyle4.SelectionForeColor = Color.FromArgb(48, 48, 48);
            dataGridViewCellStyle4.WrapMode = DataGridViewTriState.True;
            this.uiDataGridView1.RowHeadersDefaultCellStyle = dataGridViewCellStyle4;
            this.uiDataGridView1.RowHeadersVisible = false;
            this.uiDataGridView1.RowHeadersWidth = 51;
            dataGridViewCellStyle5.BackColor = Color.White;
            dataGridViewCellStyle5.Font = new Font("宋体", 9F);
            dataGridViewCellStyle5.ForeColor = Color.FromArgb(48, 48, 48);
            dataGridViewCellStyle5.SelectionBackColor = Color.FromArgb(54, 191, 116);
            dataGridViewCellStyle5.SelectionForeColor = Color.FromArgb(48, 48, 48);
            this.uiDataGridView1.RowsDefaultCellStyle = dataGridViewCellStyle5;
            this.uiDataGridView1.RowTemplate.Height = 30;
            this.uiDataGridView1.ScrollBarBackColor = Color.FromArgb(238, 251, 250);
            this.uiDataGridView1.ScrollBarColor = Color.FromArgb(0, 190, 172);
            this.uiDataGridView1.ScrollBarRectColor = Color.White;
            this.uiDataGridView1.SelectedIndex = -1;
            this.uiDataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.uiDataGridView1.Size = new Size(605, 410);
            this.uiDataGridView1.StripeOddColor = Color.White;
            this.uiDataGridView1.Style = UIStyle.Custom;
            this.uiDataGridView1.StyleCustomMode = true;
            this.uiDataGridView1.TabIndex = 6;
            this.uiDataGridView1.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            this.uiDataGridView1.CellClick += new DataGridViewCellEventHandler(this.uiDataGridView1_CellClick);
            // 
            // ColumnSN
            // 
            this.ColumnSN.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.ColumnSN.DataPropertyName = "序号";
            dataGridViewCellStyle6.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.ColumnSN.DefaultCellStyle = dataGridViewCellStyle6;
            this.ColumnSN.HeaderText = "序号";
            this.ColumnSN.MinimumWidth = 40;
            this.ColumnSN.Name = "ColumnSN";
            this.ColumnSN.ReadOnly = true;
            this.ColumnSN.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.ColumnSN.Width = 40;
            // 
            // ColumnDEZMCode
            // 
            this.ColumnDEZMCode.DataPropertyName = "DEZMCode";
            this.ColumnDEZMCode.HeaderText = "代号";
            this.ColumnDEZMCode.MinimumWidth = 60;
            this.ColumnDEZMCode.Name = "ColumnDEZMCode";
            this.ColumnDEZMCode.ReadOnly = true;
            this.ColumnDEZMCode.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.ColumnDEZMCode.Visible = false;
            // 
            // ColumnTransformedCode
            // 
            this.ColumnTransformedCode.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.ColumnTransformedCode.DataPropertyName = "TransformedCode";
            this.ColumnTransformedCode.HeaderText = "编号";
            this.ColumnTransformedCode.MinimumWidth = 40;
            this.ColumnTransformedCode.Name = "ColumnTransformedCode";
            this.ColumnTransformedCode.ReadOnly = true;
            this.ColumnTransformedCode.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.ColumnTransformedCode.Width = 60;
            // 
            // ColumnDEZMName
            // 
            this.ColumnDEZMName.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.ColumnDEZMName.DataPropertyName = "DEZMName";
            this.ColumnDEZMName.HeaderText = "名称";
            this.ColumnDEZMName.MinimumWidth = 40;
            this.ColumnDEZMName.Name = "ColumnDEZMName";
            this.ColumnDEZMName.ReadOnly = true;
            this.ColumnDEZMName.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // ColumnUnitName
            // 
            this.ColumnUnitName.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.ColumnUnitName.DataPropertyName = "UnitName";
            this.ColumnUnitName.HeaderText = "单位";
            this.ColumnUnitName.MinimumWidth = 40;
            this.ColumnUnitName.Name = "ColumnUnitName";
            this.ColumnUnitName.ReadOnly = true;
            this.ColumnUnitName.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.ColumnUnitName.Width = 40;
            // 
            // ColumnDEBasePrice
            // 
            this.ColumnDEBasePrice.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.ColumnDEBasePrice.DataPropertyName = "DEBasePrice";
            dataGridViewCellStyle7.Alignment = DataGridViewContentAlignment.MiddleRight;
            this.ColumnDEBasePrice.DefaultCellStyle = dataGridViewCellStyle7;
            this.ColumnDEBasePrice.HeaderText = "定额基价";
            this.ColumnDEBasePrice.MinimumWidth = 60;
            this.ColumnDEBasePrice.Name = "ColumnDEBasePrice";
            this.ColumnDEBasePrice.ReadOnly = true;
            this.ColumnDEBasePrice.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.ColumnDEBasePrice.Width = 80;
            // 
            // tabPage2
            // 
            this.tabPage2.BackColor = Color.FromArgb(243, 249, 255);
            this.tabPage2.Controls.Add(this.uiTextBox1);
            this.tabPage2.ForeColor = SystemColors.Window;
            this.tabPage2.Location = new Point(0, 30);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new Size(605, 381);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "说明";
            // 
            // uiTextBox1
            // 
            this.uiTextBox1.Cursor = Cursors.IBeam;
            this.uiTextBox1.Dock = DockStyle.Fill;
            this.uiTextBox1.Font = new Font("宋体", 9F);
            this.uiTextBox1.Location = new Point(0, 0);
            this.uiTextBox1.Margin = new Padding(4, 5, 4, 5);
            this.uiTextBox1.MinimumSize = new Size(1, 16);
            this.uiTextBox1.Multiline = true;
            this.uiTextBox1.Name = "uiTextBox1";
            this.uiTextBox1.ReadOnly = true;
            this.uiTextBox1.ShowScrollBar = true;
            this.uiTextBox1.ShowText = false;
            this.uiTextBox1.Size = new Size(605, 381);
            this.uiTextBox1.TabIndex = 15;
            this.uiTextBox1.TextAlignment = ContentAlignment.MiddleLeft;
            this.uiTextBox1.Watermark = "";
            this.uiTextBox1.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            // 
            // tabPage1
            // 
            this.tabPage1.BackColor = Color.FromArgb(243, 249, 255);
            this.tabPage1.Controls.Add(this.uiDataGridView2);
            this.tabPage1.ForeColor = SystemColors.Window;
            this.tabPage1.Location = new Point(0, 30);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new Size(605, 381);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "定额消耗";
            // 
            // uiDataGridView2
            // 
            this.uiDataGridView2.AllowUserToAddRows = false;
            this.uiDataGridView2.AllowUserToDeleteRows = false;
            this.uiDataGridView2.AllowUserToOrderColumns = true;
            this.uiDataGridView2.AllowUserToResizeRows = false;
            dataGridViewCellStyle8.BackColor = Color.White;
            this.uiDataGridView2.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle8;
            this.uiDataGridView2.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.uiDataGridView2.BackgroundColor = Color.FromArgb(238, 251, 250);
            this.uiDataGridView2.CellBorderStyle = DataGridViewCellBorderStyle.Raised;
            this.uiDataGridView2.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle9.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle9.BackColor = Color.FromArgb(0, 190, 172);
            dataGridViewCellStyle9.Font = new Font("宋体", 9F);
            dataGridViewCellStyle9.ForeColor = Color.White;
            dataGridViewCellStyle9.SelectionBackColor = Color.FromArgb(0, 190, 172);
            dataGridViewCellStyle9.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle9.WrapMode = DataGridViewTriState.True;
            this.uiDataGridView2.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle9;
            this.uiDataGridView2.ColumnHeadersHeight = 32;
            this.uiDataGridView2.Columns.AddRange(new DataGridViewColumn[] {
            this.IncrementalId,
            this.GLJID,
            this.GLJName,
            this.UnitName,
            this.DEBasePrice,
            this.Consumption});
            dataGridViewCellStyle10.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle10.BackColor = Color.White;
            dataGridViewCellStyle10.Font = new Font("宋体", 9F);
            dataGridViewCellStyle10.ForeColor = SystemColors.Window;
            dataGridViewCellStyle10.SelectionBackColor = Color.FromArgb(204, 242, 238);
            dataGridViewCellStyle10.SelectionForeColor = Color.FromArgb(48, 48, 48);
            dataGridViewCellStyle10.WrapMode = DataGridViewTriState.False;
            this.uiDataGridView2.DefaultCellStyle = dataGridViewCellStyle10;
            this.uiDataGridView2.Dock = DockStyle.Fill;
            this.uiDataGridView2.EnableHeadersVisualStyles = false;
            this.uiDataGridView2.Font = new Font("宋体", 9F);
            this.uiDataGridView2.GridColor = Color.FromArgb(34, 199, 183);
            this.uiDataGridView2.Location = new Point(0, 0);
            this.uiDataGridView2.Name = "uiDataGridView2";
            this.uiDataGridView2.ReadOnly = true;
            this.uiDataGridView2.RectColor = Color.FromArgb(0, 190, 172);
            dataGridViewCellStyle11.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle11.BackColor = Color.FromArgb(238, 251, 250);
            dataGridViewCellStyle11.Font = new Font("宋体", 9F);
            dataGridViewCellStyle11.ForeColor = Color.FromArgb(48, 48, 48);
            dataGridViewCellStyle11.SelectionBackColor = Color.FromArgb(0, 190, 172);
            dataGridViewCellStyle11.SelectionForeColor = Color.FromArgb(48, 48, 48);
            dataGridViewCellStyle11.WrapMode = DataGridViewTriState.True;
            this.uiDataGridView2.RowHeadersDefaultCellStyle = dataGridViewCellStyle11;
            this.uiDataGridView2.RowHeadersVisible = false;
            this.uiDataGridView2.RowHeadersWidth = 51;
            dataGridViewCellStyle12.BackColor = Color.White;
            dataGridViewCellStyle12.Font = new Font("宋体", 9F);
            dataGridViewCellStyle12.ForeColor = Color.FromArgb(48, 48, 48);
            dataGridViewCellStyle12.SelectionBackColor = Color.White;
            dataGridViewCellStyle12.SelectionForeColor = Color.FromArgb(48, 48, 48);
            this.uiDataGridView2.RowsDefaultCellStyle = dataGridViewCellStyle12;
            this.uiDataGridView2.RowTemplate.Height = 30;
            this.uiDataGridView2.ScrollBarBackColor = Color.FromArgb(238, 251, 250);
            this.uiDataGridView2.ScrollBarColor = Color.FromArgb(0, 190, 172);
            this.uiDataGridView2.ScrollBarRectColor = Color.White;
            this.uiDataGridView2.SelectedIndex = -1;
            this.uiDataGridView2.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.uiDataGridView2.Size = new Size(605, 381);
            this.uiDataGridView2.StripeOddColor = Color.White;
            this.uiDataGridView2.Style = UIStyle.Custom;
            this.uiDataGridView2.StyleCustomMode = true;
            this.uiDataGridView2.TabIndex = 7;
            this.uiDataGridView2.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            // 
            // uiTabControl1
            // 
            this.uiTabControl1.Controls.Add(this.tabPage1);
            this.uiTabControl1.Controls.Add(this.tabPage2);
            this.uiTabControl1.Dock = DockStyle.Fill;
            this.uiTabControl1.DrawMode = TabDrawMode.OwnerDrawFixed;
            this.uiTabControl1.Font = new Font("宋体", 9F);
            this.uiTabControl1.Frame = null;
            this.uiTabControl1.ImeMode = ImeMode.NoControl;
            this.uiTabControl1.ItemSize = new Size(90, 30);
            this.uiTabControl1.Location = new Point(3, 448);
            this.uiTabControl1.MainPage = "";
            this.uiTabControl1.MenuStyle = UIMenuStyle.Custom;
            this.uiTabControl1.Name = "uiTabControl1";
            this.uiTabControl1.SelectedIndex = 0;
            this.uiTabControl1.Size = new Size(605, 411);
            this.uiTabControl1.SizeMode = TabSizeMode.Fixed;
            this.uiTabControl1.Style = UIStyle.Custom;
            this.uiTabControl1.TabBackColor = SystemColors.Window;
            this.uiTabControl1.TabIndex = 8;
            this.uiTabControl1.TabSelectedColor = Color.FromArgb(224, 224, 224);
            this.uiTabControl1.TabSelectedForeColor = Color.FromArgb(0, 190, 172);
            this.uiTabControl1.TabSelectedHighColor = Color.FromArgb(224, 224, 224);
            this.uiTabControl1.TabUnSelectedForeColor = Color.Black;
            this.uiTabControl1.TipsFont = new Font("宋体", 9F);
            this.uiTabControl1.TipsForeColor = Color.Transparent;
            this.uiTabControl1.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            // 
            // uiTabControl2
            // 
            this.uiTabControl2.Controls.Add(this.tabPage3);
            this.uiTabControl2.Controls.Add(this.tabPage4);
            this.uiTabControl2.Dock = DockStyle.Fill;
            this.uiTabControl2.DrawMode = TabDrawMode.OwnerDrawFixed;
            this.uiTabControl2.Font = new Font("宋体", 9F);
            this.uiTabControl2.Frame = null;
            this.uiTabControl2.ItemSize = new Size(90, 30);
            this.uiTabControl2.Location = new Point(3, 43);
            this.uiTabControl2.MainPage = "";
            this.uiTabControl2.MenuStyle = UIMenuStyle.Custom;
            this.uiTabControl2.Name = "uiTabControl2";
            this.uiTabControl2.SelectedIndex = 0;
            this.uiTabControl2.Size = new Size(244, 816);
            this.uiTabControl2.SizeMode = TabSizeMode.Fixed;
            this.uiTabControl2.Style = UIStyle.Custom;
            this.uiTabControl2.TabBackColor = Color.FromArgb(240, 240, 240);
            this.uiTabControl2.TabIndex = 10;
            this.uiTabControl2.TabSelectedColor = Color.FromArgb(250, 250, 250);
            this.uiTabControl2.TabSelectedForeColor = Color.FromArgb(0, 190, 172);
            this.uiTabControl2.TabSelectedHighColor = Color.FromArgb(224, 224, 224);
            this.uiTabControl2.TabUnSelectedForeColor = Color.FromArgb(48, 48, 48);
            this.uiTabControl2.TipsFont = new Font("宋体", 9F);
            this.uiTabControl2.TipsForeColor = Color.Transparent;
            this.uiTabControl2.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            // 
            // tabPage3
            // 
            this.tabPage3.BackColor = Color.FromArgb(243, 249, 255);
            this.tabPage3.Controls.Add(this.uiTreeView1);
            this.tabPage3.ForeColor = SystemColors.Window;
            this.tabPage3.Location = new Point(0, 30);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new Size(244, 786);
            this.tabPage3.TabIndex = 0;
            this.tabPage3.Text = "章节搜索";
            // 
            // tabPage4
            // 
            this.tabPage4.BackColor = Color.FromArgb(243, 249, 255);
            this.tabPage4.Controls.Add(this.panel2);
            this.tabPage4.ForeColor = SystemColors.Window;
            this.tabPage4.Location = new Point(0, 30);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Size = new Size(244, 786);
            this.tabPage4.TabIndex = 1;
            this.tabPage4.Text = "条件搜索";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.tableLayoutPanel3);
            this.panel2.Dock = DockStyle.Fill;
            this.panel2.Location = new Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(244, 786);
            this.panel2.TabIndex = 8;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 2;
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50F));
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel3.Controls.Add(this.uiLabel1, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.uiLabel2, 0, 1);
            this.tableLayoutPanel3.Controls.Add(this.panel3, 1, 2);
            this.tableLayoutPanel3.Controls.Add(this.panel4, 1, 0);
            this.tableLayoutPanel3.Controls.Add(this.panel5, 1, 1);
            this.tableLayoutPanel3.Dock = DockStyle.Fill;
            this.tableLayoutPanel3.Location = new Point(0, 0);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 4;
            this.tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            this.tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            this.tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            this.tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel3.Size = new Size(244, 786);
            this.tableLayoutPanel3.TabIndex = 0;
            // 
            // uiLabel1
            // 
            this.uiLabel1.Dock = DockStyle.Top;
            this.uiLabel1.Font = new Font("宋体", 9F);
            this.uiLabel1.Location = new Point(3, 2);
            this.uiLabel1.Margin = new Padding(3, 2, 0, 3);
            this.uiLabel1.Name = "uiLabel1";
            this.uiLabel1.Size = new Size(47, 29);
            this.uiLabel1.TabIndex = 0;
            this.uiLabel1.Text = "编号：";
            this.uiLabel1.TextAlign = ContentAlignment.MiddleRight;
            this.uiLabel1.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            // 
            // uiLabel2
            // 
            this.uiLabel2.Dock = DockStyle.Top;
            this.uiLabel2.Font = new Font("宋体", 9F);
            this.uiLabel2.Location = new Point(3, 37);
            this.uiLabel2.Margin = new Padding(3, 2, 0, 3);
            this.uiLabel2.Name = "uiLabel2";
            this.uiLabel2.Size = new Size(47, 29);
            this.uiLabel2.TabIndex = 2;
            this.uiLabel2.Text = "名称：";
            this.uiLabel2.TextAlign = ContentAlignment.MiddleRight;
            this.uiLabel2.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.uiButton2);
            this.panel3.Controls.Add(this.uiButton3);
            this.panel3.Dock = DockStyle.Fill;
            this.panel3.Location = new Point(53, 73);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(188, 29);
            this.panel3.TabIndex = 8;
            // 
            // uiButton2
            // 
            this.uiButton2.Cursor = Cursors.Hand;
            this.uiButton2.FillColor = Color.FromArgb(230, 80, 80);
            this.uiButton2.FillColor2 = Color.FromArgb(230, 80, 80);
            this.uiButton2.FillHoverColor = Color.FromArgb(235, 115, 115);
            this.uiButton2.FillPressColor = Color.FromArgb(184, 64, 64);
            this.uiButton2.FillSelectedColor = Color.FromArgb(184, 64, 64);
            this.uiButton2.Font = new Font("宋体", 9F);
            this.uiButton2.Location = new Point(3, 3);
            this.uiButton2.MinimumSize = new Size(1, 1);
            this.uiButton2.Name = "uiButton2";
            this.uiButton2.RectColor = Color.FromArgb(230, 80, 80);
            this.uiButton2.RectHoverColor = Color.FromArgb(235, 115, 115);
            this.uiButton2.RectPressColor = Color.FromArgb(184, 64, 64);
            this.uiButton2.RectSelectedColor = Color.FromArgb(184, 64, 64);
            this.uiButton2.Size = new Size(56, 23);
            this.uiButton2.Style = UIStyle.Red;
            this.uiButton2.TabIndex = 4;
            this.uiButton2.Text = "查询";
            this.uiButton2.TipsFont = new Font("宋体", 9F);
            this.uiButton2.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            this.uiButton2.Click += new EventHandler(this.uiButton2_Click);
            // 
            // uiButton3
            // 
            this.uiButton3.Cursor = Cursors.Hand;
            this.uiButton3.FillColor = Color.FromArgb(230, 80, 80);
            this.uiButton3.FillColor2 = Color.FromArgb(230, 80, 80);
            this.uiButton3.FillHoverColor = Color.FromArgb(235, 115, 115);
            this.uiButton3.FillPressColor = Color.FromArgb(184, 64, 64);
            this.uiButton3.FillSelectedColor = Color.FromArgb(184, 64, 64);
            this.uiButton3.Font = new Font("宋体", 9F);
            this.uiButton3.Location = new Point(63, 3);
            this.uiButton3.MinimumSize = new Size(1, 1);
            this.uiButton3.Name = "uiButton3";
            this.uiButton3.RectColor = Color.FromArgb(230, 80, 80);
            this.uiButton3.RectHoverColor = Color.FromArgb(235, 115, 115);
            this.uiButton3.RectPressColor = Color.FromArgb(184, 64, 64);
            this.uiButton3.RectSelectedColor = Color.FromArgb(184, 64, 64);
            this.uiButton3.Size = new Size(77, 23);
            this.uiButton3.Style = UIStyle.Red;
            this.uiButton3.TabIndex = 5;
            this.uiButton3.Text = "清除条件";
            this.uiButton3.TipsFont = new Font("宋体", 9F);
            this.uiButton3.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            this.uiButton3.Click += new EventHandler(this.uiButton3_Click);
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.DEcodetext);
            this.panel4.Dock = DockStyle.Fill;
            this.panel4.Location = new Point(53, 3);
            this.panel4.Name = "panel4";
            this.panel4.Size = new Size(188, 29);
            this.panel4.TabIndex = 9;
            // 
            // DEcodetext
            // 
            this.DEcodetext.ButtonFillColor = Color.FromArgb(0, 150, 136);
            this.DEcodetext.ButtonFillHoverColor = Color.FromArgb(51, 171, 160);
            this.DEcodetext.ButtonFillPressColor = Color.FromArgb(0, 120, 109);
            this.DEcodetext.ButtonRectColor = Color.FromArgb(0, 150, 136);
            this.DEcodetext.ButtonRectHoverColor = Color.FromArgb(51, 171, 160);
            this.DEcodetext.ButtonRectPressColor = Color.FromArgb(0, 120, 109);
            this.DEcodetext.Cursor = Cursors.IBeam;
            this.DEcodetext.Dock = DockStyle.Top;
            this.DEcodetext.FillColor2 = Color.FromArgb(238, 248, 248);
            this.DEcodetext.Font = new Font("宋体", 9F);
            this.DEcodetext.Location = new Point(0, 0);
            this.DEcodetext.Margin = new Padding(4, 5, 4, 5);
            this.DEcodetext.MinimumSize = new Size(1, 16);
            this.DEcodetext.Name = "DEcodetext";
            this.DEcodetext.RectColor = Color.FromArgb(0, 150, 136);
            this.DEcodetext.ScrollBarColor = Color.FromArgb(0, 150, 136);
            this.DEcodetext.ShowText = false;
            this.DEcodetext.Size = new Size(188, 29);
            this.DEcodetext.Style = UIStyle.LayuiGreen;
            this.DEcodetext.TabIndex = 6;
            this.DEcodetext.Text = "多条件查询用(&)分隔";
            this.DEcodetext.TextAlignment = ContentAlignment.MiddleLeft;
            this.DEcodetext.Watermark = "";
            this.DEcodetext.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            this.DEcodetext.Click += new EventHandler(this.DEcodetext_Click);
            this.DEcodetext.Leave += new EventHandler(this.DEcodetext_Leave);
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.DENametext);
            this.panel5.Dock = DockStyle.Fill;
            this.panel5.Location = new Point(53, 38);
            this.panel5.Name = "panel5";
            this.panel5.Size = new Size(188, 29);
            this.panel5.TabIndex = 10;
            // 
            // DENametext
            // 
            this.DENametext.ButtonFillColor = Color.FromArgb(0, 150, 136);
            this.DENametext.ButtonFillHoverColor = Color.FromArgb(51, 171, 160);
            this.DENametext.ButtonFillPressColor = Color.FromArgb(0, 120, 109);
            this.DENametext.ButtonRectColor = Color.FromArgb(0, 150, 136);
            this.DENametext.ButtonRectHoverColor = Color.FromArgb(51, 171, 160);
            this.DENametext.ButtonRectPressColor = Color.FromArgb(0, 120, 109);
            this.DENametext.Cursor = Cursors.IBeam;
            this.DENametext.Dock = DockStyle.Top;
            this.DENametext.FillColor2 = Color.FromArgb(238, 248, 248);
            this.DENametext.Font = new Font("宋体", 9F);
            this.DENametext.Location = new Point(0, 0);
            this.DENametext.Margin = new Padding(4, 5, 4, 5);
            this.DENametext.MinimumSize = new Size(1, 16);
            this.DENametext.Name = "DENametext";
            this.DENametext.RectColor = Color.FromArgb(0, 150, 136);
            this.DENametext.ScrollBarColor = Color.FromArgb(0, 150, 136);
            this.DENametext.ShowText = false;
            this.DENametext.Size = new Size(188, 29);
            this.DENametext.Style = UIStyle.LayuiGreen;
            this.DENametext.TabIndex = 7;
            this.DENametext.Text = "多条件查询用(&)分隔";
            this.DENametext.TextAlignment = ContentAlignment.MiddleLeft;
            this.DENametext.Watermark = "";
            this.DENametext.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            this.DENametext.Click += new EventHandler(this.DENametext_Click);
            this.DENametext.Leave += new EventHandler(this.DENametext_Leave);
            // 
            // uiButton1
            // 
            this.uiButton1.Cursor = Cursors.Hand;
            this.uiButton1.Dock = DockStyle.Left;
            this.uiButton1.FillColor = Color.FromArgb(230, 80, 80);
            this.uiButton1.FillColor2 = Color.FromArgb(230, 80, 80);
            this.uiButton1.FillHoverColor = Color.FromArgb(235, 115, 115);
            this.uiButton1.FillPressColor = Color.FromArgb(184, 64, 64);
            this.uiButton1.FillSelectedColor = Color.FromArgb(184, 64, 64);
            this.uiButton1.Font = new Font("宋体", 9F);
            this.uiButton1.Location = new Point(3, 419);
            this.uiButton1.MinimumSize = new Size(1, 1);
            this.uiButton1.Name = "uiButton1";
            this.uiButton1.RectColor = Color.FromArgb(230, 80, 80);
            this.uiButton1.RectHoverColor = Color.FromArgb(235, 115, 115);
            this.uiButton1.RectPressColor = Color.FromArgb(184, 64, 64);
            this.uiButton1.RectSelectedColor = Color.FromArgb(184, 64, 64);
            this.uiButton1.Size = new Size(118, 23);
            this.uiButton1.Style = UIStyle.Red;
            this.uiButton1.TabIndex = 11;
            this.uiButton1.Text = "查看定额详情";
            this.uiButton1.TipsFont = new Font("宋体", 9F);
            this.uiButton1.ZoomScaleRect = new Rectangle(0, 0, 0, 0);
            this.uiButton1.Click += new EventHandler(this.uiButton1_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new Point(6, 10);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.tableLayoutPanel1);
            this.splitContainer1.Panel2.Controls.Add(this.tableLayoutPanel2);
            this.splitContainer1.Size = new Size(865, 862);
            this.splitContainer1.SplitterDistance = 250;
            this.splitContainer1.TabIndex = 12;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.uiComboBox1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.uiTabControl2, 0, 1);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new Size(250, 862);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.uiButton1, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.uiTabControl1, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.uiDataGridView1, 0, 0);
            this.tableLayoutPanel2.Dock = DockStyle.Fill;
            this.tableLayoutPanel2.Location = new Point(0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 3;
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, 29F));
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel2.Size = new Size(611, 862);
            this.tableLayoutPanel2.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.splitContainer1);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new Padding(6, 10, 6, 6);
            this.panel1.Size = new Size(877, 878);
            this.panel1.TabIndex = 13;
            // 
            // IncrementalId
            // 
            this.IncrementalId.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.IncrementalId.DataPropertyName = "IncrementalId";
            dataGridViewCellStyle13.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.IncrementalId.DefaultCellStyle = dataGridViewCellStyle13;
            this.IncrementalId.HeaderText = "序号";
            this.IncrementalId.MinimumWidth = 40;
            this.IncrementalId.Name = "IncrementalId";
            this.IncrementalId.ReadOnly = true;
            this.IncrementalId.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.IncrementalId.Width = 40;
            // 
            // GLJID
            // 
            this.GLJID.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.GLJID.DataPropertyName = "GLJID";
            this.GLJID.HeaderText = "编号";
            this.GLJID.MinimumWidth = 60;
            this.GLJID.Name = "GLJID";
            this.GLJID.ReadOnly = true;
            this.GLJID.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // GLJName
            // 
            this.GLJName.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.GLJName.DataPropertyName = "GLJName";
            this.GLJName.HeaderText = "名称";
            this.GLJName.MinimumWidth = 40;
            this.GLJName.Name = "GLJName";
            this.GLJName.ReadOnly = true;
            this.GLJName.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // UnitName
            // 
            this.UnitName.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.UnitName.DataPropertyName = "UnitName";
            this.UnitName.HeaderText = "单位";
            this.UnitName.MinimumWidth = 40;
            this.UnitName.Name = "UnitName";
            this.UnitName.ReadOnly = true;
            this.UnitName.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.UnitName.Width = 40;
            // 
            // DEBasePrice
            // 
            this.DEBasePrice.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.DEBasePrice.DataPropertyName = "DEBasePrice";
            dataGridViewCellStyle14.Alignment = DataGridViewContentAlignment.MiddleRight;
            this.DEBasePrice.DefaultCellStyle = dataGridViewCellStyle14;
            this.DEBasePrice.HeaderText = "定额价";
            this.DEBasePrice.MinimumWidth = 60;
            this.DEBasePrice.Name = "DEBasePrice";
            this.DEBasePrice.ReadOnly = true;
            this.DEBasePrice.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.DEBasePrice.Width = 80;
            // 
            // Consumption
            // 
            this.Consumption.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            this.Consumption.DataPropertyName = "Consumption";
            dataGridViewCellStyle15.Alignment = DataGridViewContentAlignment.MiddleRight;
            this.Consumption.DefaultCellStyle = dataGridViewCellStyle15;
            this.Consumption.HeaderText = "消耗量";
            this.Consumption.MinimumWidth = 60;
            this.Consumption.Name = "Consumption";
            this.Consumption.ReadOnly = true;
            this.Consumption.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.Consumption.Width = 80;
            // 
            // RoadDEGLJQueryHelp
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.BackColor = Color.FromArgb(230, 230, 230);
            this.Controls.Add(this.panel1);
            this.Name = "RoadDEGLJQueryHelp";
            this.Size = new Size(877, 878);
            this.Load += new EventHandler(this.RoadDEGLJQueryHelp_Load);
            ((ISupportInitialize)(this.uiDataGridView1)).EndInit();
            this.tabPage2.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            ((ISupportInitialize)(this.uiDataGridView2)).EndInit();
            this.uiTabControl1.ResumeLayout(false);
            this.uiTabControl2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage4.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
