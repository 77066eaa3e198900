using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Common;

namespace Miravik.Tests.BraneRen
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>
    /// Set-up the PowerPoint test classes share: PptStaHandler's work runs on the test's thread (no loop thread of its own that
    /// another test's exit could end while it is waited on), and what another test left is put back afterwards. A UiInvoker made
    /// by an add-in another test started belongs to a thread that no longer pumps: InfoBox would wait on it for ever, so the boxes
    /// are shown on this test's thread.
    /// </summary>
    public abstract class PptOnThisThreadTests : IDisposable
    {
        private static readonly FieldInfo StaThread = typeof(PptStaHandler).GetField("staThread", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo StaInstance = typeof(PptStaHandler).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly object _staThread = StaThread.GetValue(null), _staInstance = StaInstance.GetValue(null);
        private readonly Control _uiInvoker = WindowTask.UiInvoker;

        protected PptOnThisThreadTests() => WindowTask.UiInvoker = null;

        public void Dispose()
        {
            StaThread.SetValue(null, _staThread);
            StaInstance.SetValue(null, _staInstance);
            WindowTask.UiInvoker = _uiInvoker;
        }

        /// <summary>A new active presentation of the process's PowerPoint (the one PptHandler holds) with one blank slide.</summary>
        protected static PowerPoint.Slide NewSlide()
        {
            PowerPoint.Application app = PptHandler.Initialize(new PowerPoint.Application()).pptApp;
            var handler = (PptStaHandler)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PptStaHandler));
            handler.pptApp = app;
            StaInstance.SetValue(null, handler);
            StaThread.SetValue(null, Thread.CurrentThread);
            PowerPoint.Slide slide = app.Presentations.Add().Slides.Add(1, PowerPoint.PpSlideLayout.ppLayoutBlank);
            app.ActiveWindow.View.GotoSlide(1);
            return slide;
        }
    }
}
