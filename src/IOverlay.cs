/*
 * Defines the contracts between overlay windows, the tracker that drives them, and a host helper.
 * An IOverlay builds further overlays through CreateOverlay, which receives the helper, the target
 * process and the tracker. ICurrentOverlaySource reports the overlay type for a window, together
 * with the closed, disabled and non-transparent flags that IOverlay also exposes. IOverlayHelper
 * is the overlay's route back to the host: it answers pointer and board queries, sets tools,
 * relays add-in messages and looks up overlays by window.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using SMARTInkBase;
using SMARTInkSBSDKConnector;
using SMARTInkSBSDKConnector.Events;
using SMARTInkBase.SBSDK;
using SMARTInkBase.BrushPattern;


namespace ObtaDor
{
    /// <summary>
    /// Interface for overlay windows managed by WindowTracker
    /// </summary>
    public interface IOverlay
    {
        OverlayInfo GetOverlayInfo();
        
        IOverlay CreateOverlay(IOverlayHelper  helper,
                                IProcessInfo processInfo,
                                IWindowTracker tracker);

        void Show();
        void Hide();
        void Close();
        void SetOverlayMode(OverlayMode mode);
        void ClearInk();
        bool HasVisibleInk();
        /// <summary>
        /// IsClosed, IsDisabled and IsNonTransparent correspond to the three out flags of
        /// ICurrentOverlaySource.GetTypeForOverlay.
        /// </summary>
        bool IsClosed { get; }
        bool IsDisabled { get; }
        bool IsNonTransparent { get; }
        void OnNBTransparentModeChanged();
        void SettingUpdated(string settingSubtype, object newValue);
        void Configure(SMARTInkSDK.OverlayOptions opts);
        void SetViewport(Rect viewport);
        IntPtr GetWindowHandle();
        bool IsContextMenuShown();
    }

    public interface ICurrentOverlaySource
    {
        /// <summary>
        /// Implementations must assign all three out flags on every normal return, as C# requires,
        /// alongside the returned Type.
        /// </summary>
        Type GetTypeForOverlay(IntPtr hwnd,
                               out bool isClosed,
                               out bool isDisabled,
                               out bool isNonTransparent);
    }

    public interface IOverlayHelper
    {
        void OverlayInkStateChanged(IntPtr hWnd, bool bHasInk);
        PrivilegedAccessClient GetPrivilegedAccessClient();
        InkTool GetToolForPointerId(int pointerId);
        InkTool GetPenToolForPointerId(int pointerId);
        int GetBoardIdFromPointerId(int pointerId);
        bool SupportsTouchRecognition(int boardNum);
        bool SupportsTouchInput(int boardNum);
        bool SupportsPenId(int boardNum);

        event ToolChangedExHandler OnToolChange;
        event BoardNumberChangeHandler BoardNumberChanged;
        event CalligraphicInkChangeHandler CalligraphicInkChanged;
        /// <summary>
        /// The defaults are width 0, a default Color with all channels zero, and no highlighter.
        /// The Ex variant also takes a board id.
        /// </summary>
        void SetSBSDKTool(InputType inputType, ToolType tool, int width = 0, System.Windows.Media.Color color = new System.Windows.Media.Color(), bool isHighlighter = false);
        void SetSBSDKToolEx(int boardId, InputType inputType, ToolType tool, int width = 0, System.Windows.Media.Color color = new System.Windows.Media.Color(), bool isHighlighter = false);
        void SetSBSDKToolFromXML(int boardNum, string xmlTool);
        void SetAllOverlayModes(OverlayMode mode);
        bool GetBoardDriversCalligraphicInkSetting();

        void SendAddinMessage(IntPtr m_hWndAttached, System.Collections.Generic.Dictionary<string, string> messageData, bool hWndIsFullScreenWnd);
        void AskAddinToShowPenToolRibbon(int boardId);

        SBSDKConnector GetSBSDKConnector();
        IOverlay GetOverlayForWindow(IntPtr hWnd);
        IntPtr GetOverlayTargetWindow(IntPtr hWnd);
        /// <summary>
        /// Returns whether the tool is running and hands its handle back through hwnd, which must
        /// be set on every normal return.
        /// </summary>
        bool IsFullScreenToolRunning(string displayId, out IntPtr hwnd);
        bool IsAddinEnabledOfficeRunning();
        System.Windows.Media.Color GetPenHWColorFromPointerId(int pointerId);
        void RemoveOverlaysByRequest(IProcessInfo process);
        void RequestShutdownSMARTInk();

        BrushPatternMap GetBrushPatternMap(int pointerId);

        void HIDOrMouseContactDown(int boardId, int pointId, IntPtr hwnd, System.Windows.Point pt);
    }
}
