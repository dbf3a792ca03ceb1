/*
 * Decides from configured process lists whether a window gets a do-nothing overlay, and keeps
 * those lists loaded and editable. The static constructor loads a built-in XML file beside the
 * application and a per-user file, then appends the user include entries to the built-in include
 * list. CreateOverlay checks user exclusions first, then built-in exclusions, where a matching
 * user include entry can override. Outside corporate installs, AddProcessToNullOverlayList only
 * rewrites the per-user file, and the new entry reaches the in-memory lists when Reinitialize runs
 * again.
 */
using System.Collections.Generic;
using SMARTInkBase;
using System;
using System.Xml;
using System.IO;
using System.Text;
using UTAPI;
using System.Windows;

namespace ObtaDor
{
  public class NullOverlay : IOverlay
  {
    private const string identifier = "NullOverlay";
    private const double version = 1.0;
    /// <summary>
    /// These exact strings frame the written file. On reading, only a root version attribute of
    /// exactly 1.1 selects the sectioned layout.
    /// </summary>
    public const string xmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
    public const string rootHeader = "<SMARTInkOverlays>";
    public const string rootFooter = "</SMARTInkOverlays>";
    public const string rootHeader_1_1 = "<SMARTInkOverlays version=\"1.1\">";
    public const string excludeHeader_1_1 = "<ExcludedWindows>";
    public const string excludeFooter_1_1 = "</ExcludedWindows>";
    public const string includeHeader_1_1 = "<IncludedWindows>";
    public const string includeFooter_1_1 = "</IncludedWindows>";
    private const string SMART_INK_KEY = @"Software\SMART Technologies\SMART Ink";
    /// <summary>
    /// Name of the setting that stores a hash of the per-user file's last write time.
    /// </summary>
    private const string NULL_OVERLAY_CONFIG = @"NullOverlayOptionsModifiedTimestamp";

    /// <summary>
    /// The user lists hold only the per-user file's entries. The built-in include list also
    /// receives every user include entry, but user exclusions stay apart.
    /// </summary>
    static private List<ProcessInfo> _userBlacklistedProcess = new List<ProcessInfo>();
    static private List<ProcessInfo> _userWhitelistedProcess = new List<ProcessInfo>();
    static private List<ProcessInfo> _blacklistedProcesses = new List<ProcessInfo>();
    static private List<ProcessInfo> _whitelistedProcesses = new List<ProcessInfo>();
	static public List<ProcessInfo> WhitelistedProcessInfo 
    {
        get
        {
            return _whitelistedProcesses;
        }
    }

    static NullOverlay()
    {
      Reinitialize();
    }

    static public string GetPersonalConfigPath()
    {
       return Path.Combine(Config.GetUserConfigDirectory(), "NullOverlayConfig.xml");
    }

    /// <summary>
    /// Clearing comes first because ReadCurrentConfig only appends. A missing file, or one that
    /// fails to load, adds nothing.
    /// </summary>
    static public void Reinitialize()
    {
      _blacklistedProcesses.Clear();
      _whitelistedProcesses.Clear();
      _userBlacklistedProcess.Clear();
      _userWhitelistedProcess.Clear();

      ReadCurrentConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NullOverlayConfig.xml"),
                        ref _blacklistedProcesses,
                        ref _whitelistedProcesses);
      ReadCurrentConfig(GetPersonalConfigPath(), ref _userBlacklistedProcess, ref _userWhitelistedProcess);

      // The merge makes user include entries visible through WhitelistedProcessInfo. CreateOverlay
      // still checks _userWhitelistedProcess on its own.
      if (_userWhitelistedProcess.Count > 0)
      {
          foreach (var userWhitelist in _userWhitelistedProcess)
          {
              _whitelistedProcesses.Add(userWhitelist);
          }
      }
    }
    
	/// <summary>
	/// Modern apps get an entry built from the process and the window name. Every other process
	/// gets one built from the process name alone.
	/// </summary>
	static public bool UserAddProcessToNullOverlayList(IProcessInfo pi, bool isAddedToWhiteList = false)
    {
        ProcessInfo proInfo = new ProcessInfo(pi.ProcessName);
        if (ProcessInfo.IsModernApp(pi))
        {
            proInfo = new ProcessInfo(pi.ProcessName, pi.WindowName);
        }
        return AddProcessToNullOverlayList(proInfo, isAddedToWhiteList);
    }

    
    static public bool AddProcessToNullOverlayList(ProcessInfo pi, bool isAddedToWhiteList = false)
    {
      // Corporate installs never write the user file. The entry goes into the in-memory built-in
      // exclusion list even when isAddedToWhiteList is true, and false is returned.
      if (SettingsHelper.IsCorporateInstall())
      {
        _blacklistedProcesses.Add(pi);
        return false;
      }

      string configFile = GetPersonalConfigPath();
      // The user lists are reloaded from disk so the rewrite starts from the file's current
      // contents.
      _userBlacklistedProcess.Clear();
      _userWhitelistedProcess.Clear();
      ReadCurrentConfig(configFile, ref _userBlacklistedProcess, ref _userWhitelistedProcess);

      if (!File.Exists(configFile) && !Directory.Exists(Path.GetDirectoryName(configFile)))
      {
          Directory.CreateDirectory(Path.GetDirectoryName(configFile));
      }
      
      // We are now storing all user-defined NullOverlays.
      using (StreamWriter sw = new StreamWriter(File.Create(configFile), System.Text.Encoding.UTF8))
      {
        // These flags record whether an entry equal to pi by process and window name was already
        // written, so that pi is not written twice.
        bool added = false;
        bool addedWhite = false;


        // File.Create has already truncated the file, so every existing user entry must be written
        // back below or it is lost.
        sw.WriteLine(xmlHeader);
        sw.WriteLine(rootHeader_1_1);
        sw.WriteLine(excludeHeader_1_1);

        // Example: with process A already excluded, a call with isAddedToWhiteList true skips A
        // here and writes it in the include section, so A is moved across in one rewrite.
        foreach (var userBlackList in _userBlacklistedProcess)
        {
            if (userBlackList.ProcessName == pi.ProcessName && userBlackList.WindowName == pi.WindowName)
            {
                if (isAddedToWhiteList == false)
                {
                    sw.WriteLine(ProcessInfo.ToXmlString(userBlackList));
                    added = true;
                }
            }
            else
            {
                sw.WriteLine(ProcessInfo.ToXmlString(userBlackList));
            }
        }
        if (added == false && isAddedToWhiteList == false)
        {
            sw.WriteLine(ProcessInfo.ToXmlString(pi));
        }
        sw.WriteLine(excludeFooter_1_1);

        sw.WriteLine(includeHeader_1_1);

        // This section mirrors the exclusion one. A matching entry is kept only when adding to the
        // include list, and dropped otherwise.
        foreach (var userWhiteList in _userWhitelistedProcess)
        {
            if (userWhiteList.ProcessName == pi.ProcessName && userWhiteList.WindowName == pi.WindowName)
            {
                if (isAddedToWhiteList == true)
                {
                    addedWhite = true;
                    sw.WriteLine(ProcessInfo.ToXmlString(userWhiteList));
                }
            }
            else
            {
                sw.WriteLine(ProcessInfo.ToXmlString(userWhiteList));
            }
        }
        if (addedWhite == false && isAddedToWhiteList == true)
        {
            sw.WriteLine(ProcessInfo.ToXmlString(pi));
        }
        sw.WriteLine(includeFooter_1_1);
        sw.Write(rootFooter);
      }
      // True means the user file was rewritten. CreateOverlay sees the change only after
      // Reinitialize reloads the lists.
      return true;
    }

    static private void ReadCurrentConfig(string configFile,
                                          ref List<ProcessInfo> blacklistedProcess,
                                          ref List<ProcessInfo> whitelistedProcess)
    {
        XmlDocument doc = new XmlDocument();
        // A null resolver stops XmlDocument from fetching external DTDs or entities named in the
        // file.
        doc.XmlResolver = null;
        if (File.Exists(configFile))
        {
            // Any load or parse failure is swallowed, leaving the lists with whatever had been
            // appended before it.
            try
            {
                // Only the user's own file is watched for changes: the built-in one would log an
                // event on every read, as the two files take turns in the one setting.
                if (configFile == GetPersonalConfigPath())
                {
                    LogFileHasChanged(configFile);
                }
                doc.Load(configFile);
                // grab the root node - if the node has a version number besides null then
                // we know the format of the file to use - basically, just hacking in version numbering
                // incase the file formatting needs to change, we want it to still be backwards compatable
                // with previous versions.

                XmlNode rootNode = doc.DocumentElement;
                // A root with no version attribute, or with any value other than 1.1, is read by
                // the version 1.0 rules.
                string s = rootNode.Attributes["version"] != null ? rootNode.Attributes["version"].Value : null;
                if (s != null && s == "1.1")
                {
                    ReadVersion1_1Config(doc, ref blacklistedProcess, ref whitelistedProcess);
                }
                else
                {
                    // The 1.0 layout has no include section, so every ProcessInfo element at any
                    // depth goes to the exclusion list.
                    ReadVersion1_0Config(doc, ref blacklistedProcess);
                }
            }
            catch (Exception)
            {}
        }
    }

    private static void LogFileHasChanged(string configFile)
    {
        object settingValue = Settings.GetSettingValue(null, NULL_OVERLAY_CONFIG, null);
        int hash = File.GetLastWriteTime(configFile).GetHashCode();
        // The first read only records the hash. An event is logged only when a later read sees a
        // different write time, and a stored value that is not an int is left alone.
        if (settingValue == null)
        {
            Settings.SetSetting(null, NULL_OVERLAY_CONFIG, hash, false, null);
        }
        else if (settingValue is int && (int)settingValue != hash)
        {
            new UTAPI.Event(UTEnum.Events.SMART_INK_APP_INFO, UTEnum.Methods.SMART_INK_PERSONAL_NULL_OVERLAY).log();
            Settings.SetSetting(null, NULL_OVERLAY_CONFIG, hash, false, null);
        }
    }

    private static void ReadVersion1_0Config(XmlDocument doc,
                                             ref List<ProcessInfo> processInfoConfig)
    {
        var nodeList = doc.SelectNodes("//ProcessInfo");
        foreach (var node in nodeList)
        {
            var pi = ProcessInfo.FromXML(node as XmlNode);
            if (pi != null)
            {
                processInfoConfig.Add(pi);
            }
        }
    }

    private static void ReadVersion1_1Config(XmlDocument doc,
                                             ref List<ProcessInfo> blacklistedProcessInfo,
                                             ref List<ProcessInfo> whitelistedProcessInfo)
    {
      // These are absolute paths, so entries outside the two sections under the root are ignored.
      var blackListNodes = doc.SelectNodes(@"/SMARTInkOverlays/ExcludedWindows/ProcessInfo");
      foreach (var node in blackListNodes)
      {
        var pi = ProcessInfo.FromXML(node as XmlNode);
        if (pi != null)
        {
          blacklistedProcessInfo.Add(pi);
        }
      }
      var whiteListNodes = doc.SelectNodes(@"/SMARTInkOverlays/IncludedWindows/ProcessInfo");
      foreach (var node in whiteListNodes)
      {
        var pi = ProcessInfo.FromXML(node as XmlNode);
        if (pi != null)
        {
          whitelistedProcessInfo.Add(pi);
        }
      }
    }

    #region IOverlay Members

    public bool IsClosed
    {
      get { return false; }
    }

    public bool IsDisabled
    {
      get { return false; }
    }

    public bool IsNonTransparent
    {
      get { return false; }
    }

    /// <summary>
    /// The identifier and version let OverlayInfo.IsNewerThan compare this overlay type with
    /// others.
    /// </summary>
    public OverlayInfo GetOverlayInfo()
    {
      return new OverlayInfo(NullOverlay.identifier, NullOverlay.version);
    }

    /// <summary>
    /// Null means no NullOverlay for this process. A user exclusion wins outright. A built-in
    /// exclusion yields to a matching user include entry, which returns null at once.
    /// </summary>
    public IOverlay CreateOverlay(IOverlayHelper helper,
                                  SMARTInkBase.IProcessInfo processInfo,
                                  IWindowTracker tracker)
    {
      foreach (var item in _userBlacklistedProcess)
      {
        if (item.Matches(processInfo))
        {
            // For the TeacherTools process, a match counts only when the window name contains the
            // listed text. Otherwise the loop moves on to the next entry.
            if (processInfo.ProcessName != null && processInfo.ProcessName.Equals("TeacherTools") == true)
            {
                if (processInfo.WindowName.Contains("SMART Response"))
                    return new NullOverlay();
            }
            else
                    return new NullOverlay();
        }
      }

      foreach (var item in _blacklistedProcesses)
      {
        if (item.Matches(processInfo))
        {
          foreach (var whiteItem in _userWhitelistedProcess)
          {
            if (whiteItem.Matches(processInfo) == true)
            {
              return null;
            }
          }

            if (processInfo.ProcessName != null && processInfo.ProcessName.Equals("TeacherTools") == true)
            {
                if (processInfo.WindowName.Contains("SMART Response"))
                    return new NullOverlay();
            }
            else
                return new NullOverlay();
        }
      }
      return null;
    }
    /// <summary>
    /// Every remaining member is empty or returns false or IntPtr.Zero, so a NullOverlay holds no
    /// window and no ink.
    /// </summary>
    public void Close(){ ; }
    
    public void SetWndAttachedForeground(bool bIsForeground){ ; }
    public void Show() { ; }
    public void Hide() { ; }
    public void SetOverlayMode(OverlayMode mode) { ; }
    public void ClearInk() { ; }
    public bool HasVisibleInk() { return false; }
    public bool IsContextMenuShown() { return false; }
    public void OnNBTransparentModeChanged() { ; }
    public void SettingUpdated(string settingSubtype, object newValue) { ; }
    public void Configure(SMARTInkSDK.OverlayOptions opts) { ; }
    public void SetViewport(Rect viewport) { ; }
    public IntPtr GetWindowHandle() { return IntPtr.Zero; }

    #endregion
  }
}
