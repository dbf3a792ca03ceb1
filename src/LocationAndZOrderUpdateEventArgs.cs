/*
 * Read-only event payloads filled through their constructors. One carries an attached window's
 * rectangle, its minimized and maximized flags, and whether the caller reported a location change.
 * The other carries a single WPF mouse point.
 */
using System;  
using System.Windows;  
  
namespace ObtaDor  
{  
    public class LocationAndZOrderUpdateEventArgs : EventArgs  
    {  
        private Rect _rect;
        private bool _isIconic;
        private bool _isMaximized;
        /// <summary>
        /// Copied from the caller's flag. The rectangle and both state flags are sent either way,
        /// so this is the only field that tells handlers whether the update was reported as a
        /// location change.
        /// </summary>
        private bool _locationChange;

        public LocationAndZOrderUpdateEventArgs(Rect rect,
                                                bool isIconic,
                                                bool isMaximized,
                                                bool locationChange)
        {
            _rect = rect;
            _isIconic = isIconic;
            _isMaximized = isMaximized;
            _locationChange = locationChange;
        }
        
        public Rect WindowRect
        {
            get { return _rect; }
        }
        
        public bool IsIconic
        {
            get { return _isIconic; }
        }

        public bool IsMaximized
        {
            get { return _isMaximized; }
        }

        public bool LocationChange
        {
            get { return _locationChange; }
        }
    }  

    public class GlobalMouseEventArgs : EventArgs
    {
        private System.Windows.Point _mousePoint;

        public GlobalMouseEventArgs(System.Windows.Point mousePoint)
        {
            _mousePoint = mousePoint;
        }

        public System.Windows.Point MousePoint
        {
            get { return _mousePoint; }
        }
    }
}  
