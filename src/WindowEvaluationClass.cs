namespace ObtaDor
{
    /// <summary>
    /// The kind of a window, which decides the toolset used on it. Excluded is given to any
    /// window that is not accepted, whatever its kind.
    /// </summary>
    public enum WindowEvaluationClass
    {
        Unknown,
        Excluded,
        Default,
        Desktop,
        Notebook,
        Toolbar,
        IWB,
        PDFViewer
    }
}
