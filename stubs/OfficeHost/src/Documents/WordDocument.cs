// Part of OfficeHost, the stand-in for Microsoft Word (a Windows-only host program): creates the
// stand-in Word Application of stubs/Office with one blank document, applies the user's edits
// (script type/selectpara/selecttext/table/style, or typing in the window) through the same object
// model an add-in uses, and prints the document's paragraphs and tables.
using System;
using System.IO;
using System.Windows.Forms;
using OfficeHost.Script;
using Word = Microsoft.Office.Interop.Word;

namespace OfficeHost.Documents
{
    internal sealed class WordDocument : IHostDocument
    {
        private WordView _view;

        public WordDocument(Word.Application application)
        {
            App = application;
            if (App.Documents.Count == 0)
            {
                App.Documents.Add();
            }
        }

        public Word.Application App { get; }

        public object Application => App;

        /// <summary>Word gives its window as IRibbonControl.Context.</summary>
        public object ActiveWindow => App.ActiveWindow;

        public Control CreateView()
        {
            _view = new WordView(this);
            return _view;
        }

        public void RefreshView()
        {
            _view?.RefreshFromDocument();
        }

        public bool TryRun(string command, string rest, TextWriter output) => WordCommands.TryRun(App, command, rest, output);

        public object Resolve(string reference)
        {
            string r = reference.TrimStart('@');
            switch (r.ToLowerInvariant())
            {
                case "app":
                case "application":
                    return App;
                case "document":
                case "doc":
                    return App.ActiveDocument;
                case "selection":
                    return App.Selection;
                case "range":
                    return App.Selection.Range;
                default:
                    throw new ArgumentException("未知的引用 @" + r + " (可用 @app、@document、@selection、@range)");
            }
        }

        public void Print(TextWriter output) => WordCommands.Print(App, output);
    }
}
