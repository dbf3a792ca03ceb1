namespace ObtaDor
{
    public delegate void TitleBarClickedHandler(object sender, System.EventArgs e);

    /// <summary>
    /// Interface for tracking windows and determining zorder
    /// </summary>
    public interface IWindowTracker
    {
        /// <summary>
        /// Raised from the capture-end hook, inside the per-window lock.
        /// </summary>
        event TitleBarClickedHandler TitleBarClicked;
        event CheckSBConnectionHandler CheckSBConnection;
        
        /// <summary>
        /// Attaching the same handle again replaces the previous data.
        /// </summary>
        void AttachWindow(IWindowData wndData);
        void DetachWindow(IWindowData wndData);
    }
}
