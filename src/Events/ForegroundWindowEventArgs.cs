/*
 * Carries the details of a foreground-window change. The internal constructor fixes four values:
 * the display id, the window handle, whether it is an ink window, and its evaluation class. Three
 * further flags stay settable after construction.
 */
using System;
using SMARTInkBase;

namespace ObtaDor.Events
{
    public class ForegroundWindowEventArgs : EventArgs
    {
        private bool _isInkWindow;
        private IntPtr _hwnd = IntPtr.Zero;
        private string _displayId = "";
        private WindowEvaluationClass _evaluationClass;

        internal ForegroundWindowEventArgs(string displayId, IntPtr hwndForeground, bool isInkWindow, WindowEvaluationClass evaluationClass)
        {
            _displayId = displayId;
            _hwnd = hwndForeground;
            _isInkWindow = isInkWindow;
            _evaluationClass = evaluationClass;
        }

        public string DisplayId
        {
            get { return _displayId; }
        }

        public IntPtr ForegroundWindow
        {
            get { return _hwnd; }
        }

        public bool IsSMARTInkWindow
        {
            get { return _isInkWindow; }
        }

        public WindowEvaluationClass EvaluationClass
        {
            get { return _evaluationClass; }
        }

        /// <summary>
        /// These three auto-properties start as false. Unlike the constructor-set values, any
        /// holder of the instance can assign them.
        /// </summary>
        public bool IsPPTPresentationModeWindow { set; get; }

        public bool IsFullScreenToolWindow { set; get; }

        public bool ShouldResetFingerToSelection { set; get; }
    }
}
