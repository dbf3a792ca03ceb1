// Stand-ins for the base library's and the SDKs' types that appear only in the signatures of
// IOverlay and IOverlayHelper: empty declarations in the namespaces the files name.
namespace SMARTInkBase
{
    public enum OverlayMode { }

    public class InkTool { }
}

namespace SMARTInkBase.SBSDK
{
    public enum InputType { }

    public enum ToolType { }
}

namespace SMARTInkBase.BrushPattern
{
    public class BrushPatternMap { }
}

namespace SMARTInkSBSDKConnector
{
    public class SBSDKConnector { }
}

namespace SMARTInkSBSDKConnector.Events
{
    public delegate void ToolChangedExHandler();

    public delegate void BoardNumberChangeHandler();

    public delegate void CalligraphicInkChangeHandler();
}

namespace SMARTInkSDK
{
    public class OverlayOptions { }
}
