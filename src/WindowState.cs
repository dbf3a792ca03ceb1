using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using SMARTInkBase;
using ObtaDor.Events;

namespace ObtaDor
{
    /// <summary>
    /// One top-level window as WindowMonitor sees it, kept pass after pass. ResetForNewPass moves
    /// the current evaluation state to the previous one, and Evaluate reads the window again, so
    /// the two states tell arrivals and departures apart. Equality and hash use only the handle.
    /// </summary>
    internal class WindowState
    {
        /// <summary> Window kinds by class name. Any other class name is Default. </summary>
        private static readonly Dictionary<string, WindowEvaluationClass> ClassesByName =
            new Dictionary<string, WindowEvaluationClass>
            {
                { "Progman", WindowEvaluationClass.Desktop },
                { "WorkerW", WindowEvaluationClass.Desktop },
                { "Notebook", WindowEvaluationClass.Notebook },
                { "InkToolbar", WindowEvaluationClass.Toolbar },
                { "InkWhiteboard", WindowEvaluationClass.IWB },
                { "InkPDFViewer", WindowEvaluationClass.PDFViewer }
            };

        private IntPtr _hWnd;
        private IntPtr _hwndAfter = IntPtr.Zero;
        private string _className = "";
        private WindowEvaluationClass _evaluationClass = WindowEvaluationClass.Unknown;
        private Rect _windowRect = Rect.Empty;
        private bool _isVisible;
        private bool _isIconic;
        private bool _isMaximized;
        private bool _isDisabled;
        private bool _isNonTransparent;

        internal WindowState(IntPtr hWnd)
        {
            _hWnd = hWnd;
        }

        public IntPtr HWND
        {
            get { return _hWnd; }
        }

        public Rect WindowRect
        {
            get { return _windowRect; }
        }

        public WindowEvaluationState CurrentEvaluationState { get; private set; }

        public WindowEvaluationState PreviousEvaluationState { get; private set; }

        public bool PresentThisPass { get; private set; }

        public bool DisabledStateChanged { get; private set; }

        /// <summary>
        /// CurrentEvaluationState keeps its value, so a window that is gone still reads as
        /// accepted until it is evaluated again.
        /// </summary>
        public void ResetForNewPass()
        {
            PreviousEvaluationState = CurrentEvaluationState;
            PresentThisPass = false;
            DisabledStateChanged = false;
        }

        /// <summary> Reads the window and evaluates it for this pass. </summary>
        /// <param name="hwndAfter"> The window directly above this one. </param>
        /// <param name="skip"> The overlay source skips the window. </param>
        /// <param name="isDisabled"> The window's overlay is disabled. </param>
        /// <param name="isNonTransparent"> The window's overlay is not transparent. </param>
        public void Evaluate(IntPtr hwndAfter, bool skip, bool isDisabled, bool isNonTransparent)
        {
            var interop = NativeInterop.GetInstance();
            var sb = new StringBuilder(256);
            interop.GetClassName(_hWnd, sb, sb.Capacity);
            _className = sb.ToString();
            _isVisible = interop.IsWindowVisible(_hWnd);
            _isIconic = interop.IsIconic(_hWnd);
            _isMaximized = interop.IsZoomed(_hWnd);
            _windowRect = NativeInteropHelpers.GetWindowRectEx(_hWnd, interop);

            PresentThisPass = true;
            _hwndAfter = hwndAfter;
            DisabledStateChanged = isDisabled != _isDisabled;
            _isDisabled = isDisabled;
            _isNonTransparent = isNonTransparent;

            if (skip)
            {
                CurrentEvaluationState = WindowEvaluationState.Excluded | WindowEvaluationState.OverlayNullOrClosed;
            }
            else if (!_isVisible)
            {
                CurrentEvaluationState = WindowEvaluationState.Excluded | WindowEvaluationState.SystemDefault;
            }
            else
            {
                CurrentEvaluationState = WindowEvaluationState.Accepted |
                    (isDisabled ? WindowEvaluationState.OverlayDisabled : WindowEvaluationState.None);
            }

            if (!ClassesByName.TryGetValue(_className, out _evaluationClass))
            {
                _evaluationClass = WindowEvaluationClass.Default;
            }
        }

        /// <summary> Excluded for a window that is not accepted, else its kind. </summary>
        public WindowEvaluationClass GetEvaluationClass()
        {
            return (CurrentEvaluationState & WindowEvaluationState.Accepted) == 0 ?
                WindowEvaluationClass.Excluded : _evaluationClass;
        }

        public bool IsNotebook
        {
            get { return _evaluationClass == WindowEvaluationClass.Notebook; }
        }

        public bool IsNBTransparent
        {
            get { return IsNotebook && !_isNonTransparent; }
        }

        /// <summary> The notebook, toolbar, IWB and PDF viewer. </summary>
        public bool IsInkWindow
        {
            get
            {
                return _evaluationClass == WindowEvaluationClass.Notebook ||
                       _evaluationClass == WindowEvaluationClass.Toolbar ||
                       _evaluationClass == WindowEvaluationClass.IWB ||
                       _evaluationClass == WindowEvaluationClass.PDFViewer;
            }
        }

        /// <summary> A shown slide-show window. </summary>
        public bool IsPPTFullScreenWindow
        {
            get { return _className == "screenClass" && _isVisible && !_isIconic; }
        }

        /// <summary> A shown toolbar that covers a whole display. </summary>
        public bool IsFullScreenToolWindow
        {
            get
            {
                return _evaluationClass == WindowEvaluationClass.Toolbar && _isVisible &&
                       DisplayMapper.Displays.Any(id => _windowRect.Contains(DisplayMapper.GetScreenBoundsForDisplay(id)));
            }
        }

        public bool IsDesktopType
        {
            get { return _evaluationClass == WindowEvaluationClass.Desktop; }
        }

        /// <summary>
        /// A shown WorkerW is the layer Windows raises over the other windows for Win+D, as
        /// opposed to Progman, the desktop itself.
        /// </summary>
        public bool CheckFakeDesktopWindow()
        {
            return _className == "WorkerW" && _isVisible;
        }

        /// <summary> Excluded windows can be foreground too: their class tells that they are excluded. </summary>
        public bool CanBeForegroundWindow
        {
            get { return _isVisible && !_isIconic && !_windowRect.IsEmpty; }
        }

        /// <summary> The centre of the window lies in the display. </summary>
        public bool OnDisplay(Rect rcDisplay)
        {
            return !_windowRect.IsEmpty && rcDisplay.Contains(new Point(
                _windowRect.X + _windowRect.Width / 2, _windowRect.Y + _windowRect.Height / 2));
        }

        public WindowArrivedEventArgs CreateWindowArrivedEventArgs()
        {
            return new WindowArrivedEventArgs(_hWnd);
        }

        public WindowDisabledStateChangedEventArgs CreateWindowDisabledStateChangedEventArgs()
        {
            return new WindowDisabledStateChangedEventArgs(_hWnd, _isDisabled);
        }

        public WindowPositionEventArgs CreatePositionEventArgs(bool locationChange)
        {
            return new WindowPositionEventArgs(_hWnd, _hwndAfter, _windowRect, locationChange, _isIconic, _isMaximized);
        }

        public ForegroundWindowEventArgs CreateForegroundWindowEventArgs(string displayId)
        {
            return new ForegroundWindowEventArgs(displayId, _hWnd, IsInkWindow, GetEvaluationClass())
            {
                IsPPTPresentationModeWindow = IsPPTFullScreenWindow,
                IsFullScreenToolWindow = IsFullScreenToolWindow
            };
        }

        /// <summary> For a display with no foreground window. </summary>
        public static ForegroundWindowEventArgs CreateDefaultForegroundWindowEventArgs(string displayId)
        {
            return new ForegroundWindowEventArgs(displayId, IntPtr.Zero, false, WindowEvaluationClass.Unknown);
        }

        public void DumpToConsole()
        {
            Console.WriteLine("{0} at {1}", this, _windowRect);
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj is WindowState && _hWnd == (obj as WindowState)._hWnd;
        }

        public override int GetHashCode()
        {
            return _hWnd.GetHashCode();
        }

        public override string ToString()
        {
            return "WindowState for " + _hWnd + " (" + _className + ") - " + CurrentEvaluationState;
        }
    }
}
