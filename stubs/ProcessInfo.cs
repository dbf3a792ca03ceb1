// Stand-in for the base library's description of a process and one of its windows, with the XML
// form that the exclusion lists keep it in.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SMARTInkBase
{
    public interface IProcessInfo
    {
        string ProcessName { get; }
        string WindowName { get; }
    }

    public class ProcessInfo : IProcessInfo
    {
        /// <summary> The processes that host store apps, whose windows tell the apps apart. </summary>
        private static readonly string[] ModernAppHosts = { "ApplicationFrameHost", "WWAHost" };

        public ProcessInfo(string processName)
            : this(processName, null)
        {
        }

        public ProcessInfo(string processName, string windowName)
        {
            ProcessName = processName;
            WindowName = windowName;
        }

        public string ProcessName { get; private set; }

        public string WindowName { get; private set; }

        /// <summary> Same process name, ignoring case, and this entry's window name where it has one. </summary>
        public bool Matches(IProcessInfo processInfo)
        {
            return processInfo != null &&
                   string.Equals(ProcessName, processInfo.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                   (WindowName == null || WindowName == processInfo.WindowName);
        }

        public static bool IsModernApp(IProcessInfo processInfo)
        {
            return ModernAppHosts.Any(host => string.Equals(host, processInfo.ProcessName, StringComparison.OrdinalIgnoreCase));
        }

        public static string ToXmlString(ProcessInfo processInfo)
        {
            var element = new XElement("ProcessInfo", new XAttribute("ProcessName", processInfo.ProcessName));
            if (processInfo.WindowName != null)
            {
                element.Add(new XAttribute("WindowName", processInfo.WindowName));
            }
            return element.ToString();
        }

        /// <summary> Reads the element ToXmlString writes; null without a process name. </summary>
        public static ProcessInfo FromXML(XmlNode node)
        {
            var processName = node != null && node.Attributes != null ? node.Attributes["ProcessName"] : null;
            if (processName == null || string.IsNullOrEmpty(processName.Value))
            {
                return null;
            }

            var windowName = node.Attributes["WindowName"];
            return new ProcessInfo(processName.Value, windowName != null ? windowName.Value : null);
        }
    }
}
