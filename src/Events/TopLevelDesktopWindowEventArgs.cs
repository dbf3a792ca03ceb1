/*
 * Event data saying whether a top-level desktop window is present; the value is fixed at
 * construction and only read afterwards.
 */
using System;

namespace ObtaDor.Events
{
    public class TopLevelDesktopWindowEventArgs : EventArgs
    {
        private bool _hasTopLevelDesktopWindow;

        #region Constructors

        public TopLevelDesktopWindowEventArgs(bool hasTopLevelDesktopWindow)
        {
            _hasTopLevelDesktopWindow = hasTopLevelDesktopWindow;
        }

        #endregion

        #region Properties

        public bool HasTopLevelDesktopWindow
        {
            get { return _hasTopLevelDesktopWindow; }
        }

        #endregion
    }
}
