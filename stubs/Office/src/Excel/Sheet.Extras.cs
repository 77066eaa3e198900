// Stands in for Microsoft Excel's interop page setup, page breaks, hyperlinks, data validation,
// protection and printing (Office is a Windows host program that is not available here). Settings are
// kept in memory; "printing" is recorded in Application.PrintLog, since there is no printer or layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public partial class PageSetup
    {
        internal PageSetup(Worksheet ws) { Parent = ws; }
        public dynamic Parent { get; }
        public dynamic PrintArea { get; set; } = "";
        public dynamic PrintTitleRows { get; set; } = "";
        public dynamic PrintTitleColumns { get; set; } = "";
        public XlPageOrientation Orientation { get; set; } = XlPageOrientation.xlPortrait;
        public XlPaperSize PaperSize { get; set; } = XlPaperSize.xlPaperA4;
        public dynamic Zoom { get; set; } = 100;
        public dynamic FitToPagesWide { get; set; } = 1;
        public dynamic FitToPagesTall { get; set; } = 1;
        public double LeftMargin { get; set; } = 51.02;
        public double RightMargin { get; set; } = 51.02;
        public double TopMargin { get; set; } = 53.86;
        public double BottomMargin { get; set; } = 53.86;
        public double HeaderMargin { get; set; } = 22.68;
        public double FooterMargin { get; set; } = 22.68;
        public bool CenterHorizontally { get; set; }
        public bool CenterVertically { get; set; }
        public bool BlackAndWhite { get; set; }
        public bool PrintGridlines { get; set; }
        public bool PrintHeadings { get; set; }
        public XlOrder Order { get; set; } = XlOrder.xlDownThenOver;
        public dynamic FirstPageNumber { get; set; } = -4105;
        public string LeftHeader { get; set; } = "";
        public string CenterHeader { get; set; } = "";
        public string RightHeader { get; set; } = "";
        public string LeftFooter { get; set; } = "";
        public string CenterFooter { get; set; } = "";
        public string RightFooter { get; set; } = "";
    }

    public partial class HPageBreak
    {
        internal HPageBreak(HPageBreaks owner, int row) { _owner = owner; Row = row; }
        private readonly HPageBreaks _owner;
        internal int Row;
        public Range Location { get => _owner.Sheet.RangeOf(new XlRect(Row, 1, Row, 1)); set => Row = value.Row; }
        public XlPageBreak Type => XlPageBreak.xlPageBreakManual;
        public void Delete() => _owner.List.Remove(this);
    }

    public partial class VPageBreak
    {
        internal VPageBreak(VPageBreaks owner, int column) { _owner = owner; Column = column; }
        private readonly VPageBreaks _owner;
        internal int Column;
        public Range Location { get => _owner.Sheet.RangeOf(new XlRect(1, Column, 1, Column)); set => Column = value.Column; }
        public XlPageBreak Type => XlPageBreak.xlPageBreakManual;
        public void Delete() => _owner.List.Remove(this);
    }

    /// <summary>Manual horizontal page breaks (automatic ones need a layout engine, which the stand-in has not).</summary>
    public partial class HPageBreaks : IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal readonly List<HPageBreak> List = new List<HPageBreak>();
        internal HPageBreaks(Worksheet ws) { Sheet = ws; }
        public int Count => List.Count;
        [IndexerName("_Default")]
        public HPageBreak this[int Index] => List.OrderBy(b => b.Row).ElementAt(Index - 1);
        public HPageBreak Add(object Before)
        {
            int row = ((Range)Before).Row;
            HPageBreak b = List.FirstOrDefault(x => x.Row == row);
            if (b == null) { b = new HPageBreak(this, row); List.Add(b); }
            return b;
        }
        public IEnumerator GetEnumerator() => List.OrderBy(b => b.Row).ToList().GetEnumerator();
    }

    public partial class VPageBreaks : IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal readonly List<VPageBreak> List = new List<VPageBreak>();
        internal VPageBreaks(Worksheet ws) { Sheet = ws; }
        public int Count => List.Count;
        [IndexerName("_Default")]
        public VPageBreak this[int Index] => List.OrderBy(b => b.Column).ElementAt(Index - 1);
        public VPageBreak Add(object Before)
        {
            int col = ((Range)Before).Column;
            VPageBreak b = List.FirstOrDefault(x => x.Column == col);
            if (b == null) { b = new VPageBreak(this, col); List.Add(b); }
            return b;
        }
        public IEnumerator GetEnumerator() => List.OrderBy(b => b.Column).ToList().GetEnumerator();
    }

    public partial class Hyperlink
    {
        internal Hyperlink(Worksheet ws, XlRect at) { _ws = ws; _at = at; }
        private readonly Worksheet _ws;
        private XlRect _at;
        public string Address { get; set; } = "";
        public string SubAddress { get; set; } = "";
        public string ScreenTip { get; set; } = "";
        public string TextToDisplay { get; set; } = "";
        public string Name => string.IsNullOrEmpty(Address) ? SubAddress : Address;
        public Range Range => _ws.RangeOf(_at);
        /// <summary>
        /// Empty body: nothing is opened or navigated to, unlike Excel, which follows the link.
        /// </summary>
        public void Follow(object NewWindow = null, object AddHistory = null, object ExtraInfo = null, object Method = null, object HeaderInfo = null) { }
        public void Delete()
        {
            for (int r = _at.R1; r <= _at.R2; r++)
                for (int c = _at.C1; c <= _at.C2; c++)
                    _ws.TryGetCell(r, c)?.Props.Remove("Hyperlink");
        }
    }

    /// <summary>Hyperlinks of a sheet or a range; each is stored on its cells.</summary>
    public partial class Hyperlinks : IEnumerable
    {
        private readonly Worksheet _ws;
        private readonly List<XlRect> _scope;
        internal Hyperlinks(Worksheet ws, List<XlRect> scope) { _ws = ws; _scope = scope; }

        private List<Hyperlink> All() =>
            _ws._cells.Where(kv => kv.Value.Props.ContainsKey("Hyperlink") &&
                    (_scope == null || _scope.Any(a => a.Contains(Worksheet.KeyRow(kv.Key), Worksheet.KeyCol(kv.Key)))))
                .OrderBy(kv => Worksheet.KeyRow(kv.Key)).ThenBy(kv => Worksheet.KeyCol(kv.Key))
                .Select(kv => (Hyperlink)kv.Value.Props["Hyperlink"]).Distinct().ToList();

        public int Count => All().Count;
        [IndexerName("_Default")]
        public Hyperlink this[object Index] => All()[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        /// <summary>Adds a link on the anchor range; TextToDisplay becomes the cell text.</summary>
        public dynamic Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null)
        {
            // Anchor is cast to Range, so passing a shape fails with an InvalidCastException,
            // unlike Excel, which also accepts a Shape as the anchor.
            Range anchor = (Range)Anchor;
            var link = new Hyperlink(_ws, anchor.First)
            {
                Address = Address ?? "",
                SubAddress = A1.IsMissing(SubAddress) ? "" : Convert.ToString(SubAddress, CultureInfo.InvariantCulture),
                ScreenTip = A1.IsMissing(ScreenTip) ? "" : Convert.ToString(ScreenTip, CultureInfo.InvariantCulture),
            };
            string text = A1.IsMissing(TextToDisplay) ? null : Convert.ToString(TextToDisplay, CultureInfo.InvariantCulture);
            XlRect f = anchor.First;
            StubCell first = _ws.GetOrCreateCell(f.R1, f.C1);
            if (text != null) first.Value = text;
            else if (!first.HasContent) first.Value = string.IsNullOrEmpty(Address) ? link.SubAddress : Address;
            link.TextToDisplay = Convert.ToString(first.Value, CultureInfo.CurrentCulture);
            for (int r = f.R1; r <= f.R2; r++)
                for (int c = f.C1; c <= f.C2; c++)
                    _ws.GetOrCreateCell(r, c).Props["Hyperlink"] = link;
            if (_ws.Workbook != null) _ws.Workbook.Saved = false;
            return link;
        }

        public void Delete()
        {
            foreach (Hyperlink h in All()) h.Delete();
        }

        public IEnumerator GetEnumerator() => All().GetEnumerator();
    }

    /// <summary>Data validation of a range, stored on each of its cells.</summary>
    public partial class Validation
    {
        private readonly Range _r;
        internal Validation(Range r) { _r = r; }

        private ValidationData Data
        {
            get
            {
                XlRect f = _r.First;
                return _r.Worksheet.TryGetCell(f.R1, f.C1)?.Props.TryGetValue("Validation", out object v) == true ? (ValidationData)v : null;
            }
        }

        private ValidationData Need => Data ?? throw new COMException("区域没有数据验证。");

        public void Add(XlDVType Type, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            if (Data != null) throw new COMException("区域已有数据验证，请先删除。");
            var d = new ValidationData
            {
                Type = Type,
                AlertStyle = A1.IsMissing(AlertStyle) ? XlDVAlertStyle.xlValidAlertStop : (XlDVAlertStyle)Convert.ToInt32(AlertStyle, CultureInfo.InvariantCulture),
                Operator = A1.IsMissing(Operator) ? XlFormatConditionOperator.xlBetween : (XlFormatConditionOperator)Convert.ToInt32(Operator, CultureInfo.InvariantCulture),
                Formula1 = A1.IsMissing(Formula1) ? "" : Convert.ToString(Formula1, CultureInfo.InvariantCulture),
                Formula2 = A1.IsMissing(Formula2) ? "" : Convert.ToString(Formula2, CultureInfo.InvariantCulture),
            };
            foreach (XlRect a in _r.WritableAreas())
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        _r.Worksheet.GetOrCreateCell(r, c).Props["Validation"] = d;
            _r.MarkDirty();
        }

        public void Modify(object Type = null, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            // Works as Delete then Add, so any argument left out falls back to Add's default: Type
            // becomes input-only, Operator becomes between and formulas become empty. Titles,
            // messages and the ignore-blank, dropdown and show flags reset too. Excel's Modify
            // instead keeps the current values for arguments that are not passed.
            Delete();
            Add(A1.IsMissing(Type) ? XlDVType.xlValidateInputOnly : (XlDVType)Convert.ToInt32(Type, CultureInfo.InvariantCulture), AlertStyle, Operator, Formula1, Formula2);
        }

        public void Delete()
        {
            foreach (XlRect a in _r._areas)
                foreach (var kv in _r.Worksheet.StoredCellsIn(a).ToList()) kv.Value.Props.Remove("Validation");
            _r.MarkDirty();
        }

        public int Type => (int)Need.Type;
        public int AlertStyle => (int)Need.AlertStyle;
        public int Operator => (int)Need.Operator;
        public string Formula1 => Need.Formula1;
        public string Formula2 => Need.Formula2;
        public bool IgnoreBlank { get => Need.IgnoreBlank; set => Need.IgnoreBlank = value; }
        public bool InCellDropdown { get => Need.InCellDropdown; set => Need.InCellDropdown = value; }
        public string InputTitle { get => Need.InputTitle; set => Need.InputTitle = value; }
        public string ErrorTitle { get => Need.ErrorTitle; set => Need.ErrorTitle = value; }
        public string InputMessage { get => Need.InputMessage; set => Need.InputMessage = value; }
        public string ErrorMessage { get => Need.ErrorMessage; set => Need.ErrorMessage = value; }
        public bool ShowInput { get => Need.ShowInput; set => Need.ShowInput = value; }
        public bool ShowError { get => Need.ShowError; set => Need.ShowError = value; }
    }

    public partial class ValidationData
    {
        public XlDVType Type;
        public XlDVAlertStyle AlertStyle;
        public XlFormatConditionOperator Operator;
        public string Formula1 = "", Formula2 = "";
        public bool IgnoreBlank = true, InCellDropdown = true, ShowInput = true, ShowError = true;
        public string InputTitle = "", ErrorTitle = "", InputMessage = "", ErrorMessage = "";
    }

    public partial class Range
    {
        public Validation Validation => new Validation(this);
        public Hyperlinks Hyperlinks => new Hyperlinks(_ws, _areas);
    }

    public partial class Worksheet
    {
        private PageSetup _pageSetup;
        private HPageBreaks _hBreaks;
        private VPageBreaks _vBreaks;
        internal string _password;

        public PageSetup PageSetup => _pageSetup ?? (_pageSetup = new PageSetup(this));
        public HPageBreaks HPageBreaks => _hBreaks ?? (_hBreaks = new HPageBreaks(this));
        public VPageBreaks VPageBreaks => _vBreaks ?? (_vBreaks = new VPageBreaks(this));
        public Hyperlinks Hyperlinks => new Hyperlinks(this, null);
        public bool DisplayPageBreaks { get; set; }
        public bool ProtectContents { get; private set; }
        public bool ProtectDrawingObjects { get; private set; }
        public bool ProtectScenarios { get; private set; }
        public XlEnableSelection EnableSelection { get; set; } = XlEnableSelection.xlNoRestrictions;

        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
            object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
            object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            // Only the password and three protection flags are kept. UserInterfaceOnly and every
            // Allow argument are ignored, unlike Excel, which records them in the sheet's
            // protection settings.
            _password = A1.IsMissing(Password) ? "" : Convert.ToString(Password, CultureInfo.InvariantCulture);
            ProtectContents = A1.IsMissing(Contents) || Convert.ToBoolean(Contents, CultureInfo.InvariantCulture);
            ProtectDrawingObjects = A1.IsMissing(DrawingObjects) || Convert.ToBoolean(DrawingObjects, CultureInfo.InvariantCulture);
            ProtectScenarios = A1.IsMissing(Scenarios) || Convert.ToBoolean(Scenarios, CultureInfo.InvariantCulture);
        }

        public void Unprotect(object Password = null)
        {
            string given = A1.IsMissing(Password) ? "" : Convert.ToString(Password, CultureInfo.InvariantCulture);
            // A missing password on a password-protected sheet counts as an empty one and throws,
            // unlike Excel, which asks the user for the password.
            if (ProtectContents && !string.IsNullOrEmpty(_password) && given != _password)
                throw new COMException("密码不正确。");
            ProtectContents = ProtectDrawingObjects = ProtectScenarios = false;
            _password = null;
        }

        /// <summary>Records a print job (sheet, used range, page range, copies) in Application.PrintLog.</summary>
        public dynamic PrintOut(object From = null, object To = null, object Copies = null, object Preview = null, object ActivePrinter = null,
            object PrintToFile = null, object Collate = null, object PrToFileName = null, object IgnorePrintAreas = null)
        {
            // Preview, ActivePrinter, PrintToFile, Collate, PrToFileName and IgnorePrintAreas are
            // ignored, so no preview is shown and no file is written, whatever the arguments.
            string area = Convert.ToString((object)PageSetup.PrintArea, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(area)) area = UsedRange.get_Address(false, false);
            Application?.PrintLog.Add(string.Format(CultureInfo.InvariantCulture, "{0}!{1} 页 {2}-{3} 份数 {4}", Name, area,
                A1.IsMissing(From) ? "1" : From.ToString(), A1.IsMissing(To) ? "末" : To.ToString(), A1.IsMissing(Copies) ? 1 : Copies));
            return true;
        }
    }

    public partial class Sheets
    {
        public dynamic PrintOut(object From = null, object To = null, object Copies = null, object Preview = null, object ActivePrinter = null,
            object PrintToFile = null, object Collate = null, object PrToFileName = null, object IgnorePrintAreas = null)
        {
            foreach (Worksheet ws in SelectedOrAll()) ws.PrintOut(From, To, Copies, Preview, ActivePrinter, PrintToFile, Collate, PrToFileName);
            return true;
        }

        internal List<Worksheet> _selected;
        private IEnumerable<Worksheet> SelectedOrAll() => _selected ?? _wb.SheetList;
    }

    public partial class Window
    {
        /// <summary>The selected sheets (the stand-in selects only the active sheet).</summary>
        public Sheets SelectedSheets
        {
            get
            {
                var s = new Sheets(Workbook);
                s._selected = Workbook._activeSheet == null ? new List<Worksheet>() : new List<Worksheet> { Workbook._activeSheet };
                return s;
            }
        }
    }

    public partial class Workbook
    {
        public bool PrecisionAsDisplayed { get; set; }
    }
}
