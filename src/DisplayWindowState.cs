/*
 * Keeps window handles for one display, identified by the id given at construction.
 * GetForegroundWindow returns the temporary foreground handle while one is set, and the stored one
 * otherwise. The other handles are plain properties that callers read and write.
 */
using System;
using SMARTInkBase;

namespace ObtaDor
{
  class DisplayWindowState
  {
    internal DisplayWindowState(string displayId)
    {
      _displayId = displayId;
    }

    public IntPtr? TemporaryForegroundWindow
    {
      set { _tempForegroundWindow = value; }
    }

    public IntPtr GetForegroundWindow()
    {
        // Setting TemporaryForegroundWindow back to null restores the stored handle, which is
        // IntPtr.Zero until something is assigned.
        return _tempForegroundWindow == null ? _foregroundWindow : _tempForegroundWindow.GetValueOrDefault();
    }

    internal IntPtr ForegroundWindow
    {
      get { return _foregroundWindow; }
      set { _foregroundWindow = value; }
    }

    public IntPtr NonInkForegroundWindow
    {
      get { return _nonInkForegroundWindow; }
      set { _nonInkForegroundWindow = value; }
    }

    public IntPtr? FullScreenToolWindow
    {
      get { return _fullScreenToolWindow; }
      set { _fullScreenToolWindow = value; }
    }

    #region Overrides

    public override bool Equals(object obj)
    {
      // A string compares by display id. Any other object, even another instance with the same id,
      // falls back to reference equality, while GetHashCode always hashes the id.
      if (obj != null && obj is string)
      {
          return _displayId.Equals(obj as string);
      }
      return base.Equals(obj);
    }

    public override int GetHashCode()
    {
      return _displayId.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format("DisplayWindowState for display {0}", _displayId);
    }
    #endregion

    #region Private members
    private string _displayId = "";
    private IntPtr? _tempForegroundWindow = null;
    private IntPtr _foregroundWindow = System.IntPtr.Zero;
    private IntPtr _nonInkForegroundWindow = System.IntPtr.Zero;
    private IntPtr? _fullScreenToolWindow = null;
    #endregion
  }
}
