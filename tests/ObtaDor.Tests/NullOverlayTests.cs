/*
 * Tests which processes NullOverlay.CreateOverlay answers with a NullOverlay and which with null,
 * and how additions are written to the user's XML file. They also cover how the corporate-install
 * setting and the file's version change that behaviour. NullOverlay keeps its lists in static
 * state, so the constructor removes the user file and the settings and then calls Reinitialize;
 * Dispose restores them. Most tests add entries, call Reinitialize to reload from what was
 * written, and then check Create.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using SMARTInkBase;
using Xunit;

namespace ObtaDor.Tests
{
    /// <summary>
    /// Each test starts with no user file and none of the settings NullOverlay reads, and puts
    /// back what the user had.
    /// </summary>
    public class NullOverlayTests : IDisposable
    {
        /// <summary>
        /// Each of these values is saved and deleted before a test and put back afterwards.
        /// </summary>
        private static readonly string[] SettingNames = { "NullOverlayOptionsModifiedTimestamp", "CorporateInstall" };

        private readonly string _userFile = Path.Combine(Config.GetUserConfigDirectory(), "NullOverlayConfig.xml");
        /// <summary>
        /// Captured before the test runs, so Dispose removes the folder only if the test created
        /// it.
        /// </summary>
        private readonly bool _hadFolder = Directory.Exists(Config.GetUserConfigDirectory());
        private readonly byte[] _userFileBackup;
        private readonly bool _hadKey;
        private readonly object[] _settingsBackup;

        public NullOverlayTests()
        {
            _userFileBackup = File.Exists(_userFile) ? File.ReadAllBytes(_userFile) : null;
            File.Delete(_userFile);
            using (var key = Registry.CurrentUser.OpenSubKey(Settings.SettingsKey, true))
            {
                _hadKey = key != null;
                // When the key is missing, every backup is null and nothing is deleted; the Where
                // filter tests only the key, not the name.
                _settingsBackup = SettingNames.Select(name => key != null ? key.GetValue(name) : null).ToArray();
                foreach (var name in SettingNames.Where(name => key != null))
                {
                    key.DeleteValue(name, false);
                }
            }
            // Reloads the static lists with the file and settings gone, so no entries carry over
            // from an earlier test.
            NullOverlay.Reinitialize();
        }

        public void Dispose()
        {
            File.Delete(_userFile);
            if (_userFileBackup != null)
            {
                File.WriteAllBytes(_userFile, _userFileBackup);
            }
            else if (!_hadFolder && Directory.Exists(Config.GetUserConfigDirectory()))
            {
                // The non-recursive delete expects an empty folder, which it is once the file the
                // test wrote has been removed.
                Directory.Delete(Config.GetUserConfigDirectory());
            }

            NullOverlay.Reinitialize();
            if (!_hadKey)
            {
                // A key the user did not have is removed whole, together with anything the test
                // created under it.
                Registry.CurrentUser.DeleteSubKeyTree(Settings.SettingsKey, false);
                return;
            }
            using (var key = Registry.CurrentUser.OpenSubKey(Settings.SettingsKey, true))
            {
                for (var i = 0; i < SettingNames.Length; i++)
                {
                    // A value the user did not have stays deleted; one they had is written back as
                    // the saved object.
                    key.DeleteValue(SettingNames[i], false);
                    if (_settingsBackup[i] != null)
                    {
                        key.SetValue(SettingNames[i], _settingsBackup[i]);
                    }
                }
            }
        }

        private static IOverlay Create(string processName, string windowName = "Untitled")
        {
            // Passes null for the other two arguments. The tests expect a NullOverlay for an
            // excluded process and null otherwise.
            return new NullOverlay().CreateOverlay(null, new ProcessInfo(processName, windowName), null);
        }

        private XmlNodeList UserEntries(string list)
        {
            var doc = new XmlDocument();
            doc.Load(_userFile);
            // Every file NullOverlay writes carries version 1.1 on its root element; each list's
            // ProcessInfo entries sit under the root's child of that list's name.
            Assert.Equal("1.1", doc.DocumentElement.GetAttribute("version"));
            return doc.SelectNodes("/SMARTInkOverlays/" + list + "/ProcessInfo");
        }

        [Fact]
        public void ProcessOnTheUserExclusionListGetsANullOverlay()
        {
            Assert.True(NullOverlay.AddProcessToNullOverlayList(new ProcessInfo("paint")));
            NullOverlay.Reinitialize();

            // Matching ignores case, so the entry for paint also applies to Paint.
            Assert.IsType<NullOverlay>(Create("Paint"));
            Assert.Null(Create("notepad"));
        }

        [Fact]
        public void BuiltInExclusionsYieldToTheUserInclusionList()
        {
            // The built-in entry matches any case; the TeacherTools title rule takes the exact name.
            Assert.IsType<NullOverlay>(Create("teachertools"));
            Assert.Null(Create("TeacherTools", "Timer"));

            // After a reload the inclusion entry overrides the built-in exclusion and is listed in
            // WhitelistedProcessInfo.
            NullOverlay.AddProcessToNullOverlayList(new ProcessInfo("teachertools"), true);
            NullOverlay.Reinitialize();
            Assert.Null(Create("teachertools"));
            Assert.Contains(NullOverlay.WhitelistedProcessInfo, p => p.ProcessName == "teachertools");
        }

        [Fact]
        public void CorporateInstallKeepsExclusionsInMemoryOnly()
        {
            NullOverlay.AddProcessToNullOverlayList(new ProcessInfo("paint"));
            var written = File.ReadAllText(_userFile);

            // With CorporateInstall set to 1, adding returns false and leaves the file untouched,
            // yet the entry takes effect at once, without Reinitialize.
            Settings.SetSetting(null, "CorporateInstall", 1, false, null);
            Assert.False(NullOverlay.AddProcessToNullOverlayList(new ProcessInfo("draw")));
            Assert.Equal(written, File.ReadAllText(_userFile));
            Assert.IsType<NullOverlay>(Create("draw"));
        }

        [Fact]
        public void AddingWritesTheUserFileAndMovesEntriesBetweenLists()
        {
            NullOverlay.AddProcessToNullOverlayList(new ProcessInfo("paint"));
            Assert.Equal("paint", UserEntries("ExcludedWindows").Cast<XmlElement>().Single().GetAttribute("ProcessName"));

            NullOverlay.AddProcessToNullOverlayList(new ProcessInfo("paint"), true);
            // Adding to one list removes the entry from the other, and adding the same entry twice
            // keeps only one copy.
            NullOverlay.AddProcessToNullOverlayList(new ProcessInfo("paint"), true);
            Assert.Empty(UserEntries("ExcludedWindows"));
            Assert.Equal(1, UserEntries("IncludedWindows").Count);

            NullOverlay.Reinitialize();
            Assert.Null(Create("paint"));
        }

        [Fact]
        public void UserAddKeysStoreAppsByWindowName()
        {
            // For a store-app host the window name stays part of the entry, so only that app is
            // excluded. For any other process the window name is dropped, so every window of that
            // process is excluded.
            NullOverlay.UserAddProcessToNullOverlayList(new ProcessInfo("ApplicationFrameHost", "Calculator"));
            NullOverlay.UserAddProcessToNullOverlayList(new ProcessInfo("notepad", "notes.txt"));
            NullOverlay.Reinitialize();

            Assert.IsType<NullOverlay>(Create("ApplicationFrameHost", "Calculator"));
            Assert.Null(Create("ApplicationFrameHost", "Photos"));
            Assert.IsType<NullOverlay>(Create("notepad", "other.txt"));
        }

        [Fact]
        public void FileWithoutVersionIsReadAsExclusionsOnly()
        {
            Directory.CreateDirectory(Config.GetUserConfigDirectory());
            File.WriteAllText(_userFile,
                "<SMARTInkOverlays><IncludedWindows><ProcessInfo ProcessName=\"paint\" /></IncludedWindows></SMARTInkOverlays>");
            NullOverlay.Reinitialize();

            Assert.IsType<NullOverlay>(Create("paint"));
            Assert.Empty(NullOverlay.WhitelistedProcessInfo);
        }

        [Fact]
        public void ChangedUserFileIsLoggedOnce()
        {
            NullOverlay.AddProcessToNullOverlayList(new ProcessInfo("paint"));
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                NullOverlay.Reinitialize();
                // Across the three reloads, with the write time moved back between the first and
                // second, the usage event line must appear exactly once.
                File.SetLastWriteTime(_userFile, DateTime.Now.AddMinutes(-5));
                NullOverlay.Reinitialize();
                NullOverlay.Reinitialize();
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Single(output.ToString().Split('\n'), line => line.Contains("SMART_INK_PERSONAL_NULL_OVERLAY"));
        }

        [Fact]
        public void OverlayInfoTellsVersionsApart()
        {
            var info = new NullOverlay().GetOverlayInfo();
            // Equality takes both name and version, and IsNewerThan needs the same name plus a
            // higher version. Default-constructed infos share an identifier only with each other,
            // never with a named info or null.
            Assert.Equal(new OverlayInfo("NullOverlay", 1.0), info);
            Assert.NotEqual(new OverlayInfo("NullOverlay", 2.0), info);
            Assert.True(new OverlayInfo("NullOverlay", 2.0).IsNewerThan(info));
            Assert.False(info.IsNewerThan(new OverlayInfo("NullOverlay", 2.0)));
            Assert.False(new OverlayInfo("Other", 2.0).IsNewerThan(info));

            Assert.True(new OverlayInfo().HasSameIdentifier(new OverlayInfo()));
            Assert.False(new OverlayInfo().HasSameIdentifier(info));
            Assert.False(info.HasSameIdentifier(new OverlayInfo()));
            Assert.False(info.HasSameIdentifier(null));
        }
    }
}
