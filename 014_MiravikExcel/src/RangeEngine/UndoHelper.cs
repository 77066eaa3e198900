/*
 * Keeps only the most recently registered undo action in a static field; each registration
 * replaces the previous one.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace Miravik.Excel.RangeEngine
{
    public static class UndoHelper
    {
        private static Action _lastUndo;

        public static void RegisterManagedUndo(Application app, string caption, Action undoAction)
        {
            UndoHelper._lastUndo = undoAction;
        }

        /// <summary>
        /// The field is cleared before invoking, so an action runs at most once even if it throws.
        /// </summary>
        public static void RunUndo()
        {
            Action lastUndo = UndoHelper._lastUndo;
            UndoHelper._lastUndo = (Action) null;
            if (lastUndo == null)
                return;
            lastUndo();
        }
    }
}
