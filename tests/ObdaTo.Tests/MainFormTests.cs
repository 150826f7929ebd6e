/*
 * Drives the main window through whole jobs inside a Scratch scope. Each test opens a form, acts
 * through its internal members, and checks the rows, the plugin states and the saved settings.
 * Several tests open a second form in the same scope to show that what the first one saved is
 * restored at start. The "ui" collection keeps these tests from running in parallel, which matters
 * because the GitHub token and the default web proxy are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using ModernUi;
using Xunit;
using static ObdaTo.Tests.Scratch;

namespace ObdaTo.Tests
{
    // The jobs as the main window runs them, against the Commander, site and 7-Zip stand-ins.
    [Collection("ui")]
    public sealed class MainFormTests
    {
        /// <summary>
        /// The expected grouped listing: groups in type order, each shown as a bracketed type and
        /// count and followed by its plugins in name order.
        /// </summary>
        static readonly string[] AllRows = { "[wlx 3]", "ImageViewer", "MarkdownView", "TextPreview", "[wdx 2]", "ExifInfo", "FileDate",
            "[wcx 2]", "SevenZipPack", "ZstdPack", "[wfx 2]", "FtpLink", "Registry" };

        /// <summary>
        /// Maps each name through P, so menu actions can be called with plugin lists.
        /// </summary>
        static List<PluginInfo> Of(MainForm f, params string[] names) { return names.Select(n => P(f, n)).ToList(); }

        [Fact]
        public void StartListsGroupsFoldsThemAndRemembersFoldAndWindow()
        {
            using (new Scratch())
            {
                var place = new Rectangle(40, 30, 1010, 430);
                using (var f = Form())
                {
                    // ExifInfo has no local version, and FtpLink is the only plugin that is not
                    // registered.
                    Assert.Equal(AllRows, Rows(f));
                    Assert.Equal("2.1", P(f, "ImageViewer").LocalVersion);
                    Assert.Null(P(f, "ExifInfo").LocalVersion);
                    Assert.Equal(new[] { "FtpLink" }, f.plugins.Where(p => !p.Registered).Select(p => p.Name));

                    GroupKey(f, "wlx", Keys.Space);
                    // Take(1) keeps the "[wlx 3]" row and Skip(4) drops its three plugins, so the
                    // folded group shows only its header.
                    Assert.Equal(AllRows.Take(1).Concat(AllRows.Skip(4)), Rows(f));
                    Assert.True(Saved().GetBool("Collapsed.wlx", false));

                    f.Show();
                    // At a scale of one this size sits just above the minimum of 1000 by 420, so
                    // the form keeps it as set.
                    f.Bounds = place;
                    f.Close();
                }
                Assert.Equal(new[] { "40", "30", "1010", "430" }, new[] { "WinX", "WinY", "WinW", "WinH" }.Select(k => Saved().GetString(k, "")));
                using (var f = Form())
                {
                    Assert.Equal(AllRows.Take(1).Concat(AllRows.Skip(4)), Rows(f));
                    // The second form restores both the fold and the saved bounds.
                    Assert.Equal(place, f.Bounds);
                    GroupKey(f, "wlx", Keys.Right);
                    Assert.Equal(AllRows, Rows(f));
                }
            }
        }

        [Fact]
        public void FilterNarrowsTheListAndOpensFoldedGroups()
        {
            using (new Scratch())
            {
                // Preset before the form opens, so LoadPlugins reads the fold.
                Preset("Collapsed.wcx", "1");
                using (var f = Form())
                {
                    Assert.DoesNotContain("ZstdPack", Rows(f));
                    // Typing repaints the box, so its clear glyph shows.
                    f.Show();
                    bool repainted = false;
                    f.search.Invalidated += delegate { repainted = true; };
                    f.search.Box.Text = "zstd";
                    Assert.True(repainted);
                    // The filter opens the folded group, and its count drops to the single match.
                    Assert.Equal(new[] { "[wcx 1]", "ZstdPack" }, Rows(f));
                    f.search.Box.Text = "";
                    // Clearing the filter folds wcx again: the first seven rows, then the wcx
                    // header with no members, then wfx.
                    Assert.Equal(AllRows.Take(7).Concat(new[] { "[wcx 2]", "[wfx 2]", "FtpLink", "Registry" }), Rows(f));
                }
            }
        }

        [Fact]
        public void FlatViewIsSavedAndRestored()
        {
            using (new Scratch())
            {
                using (var f = Form())
                {
                    f.viewSwitch.SelectedIndex = 1;
                    // The flat view has no group rows; for these names, the ordinal order equals
                    // the culture order used by BuildRows.
                    Assert.Equal(AllRows.Where(r => r[0] != '[').OrderBy(r => r), Rows(f));
                }
                Assert.Equal("flat", Saved().GetString("ListView", ""));
                using (var f = Form())
                {
                    Assert.Equal(1, f.viewSwitch.SelectedIndex);
                    // Nine plugin rows, the flat view restored from the saved "flat" value.
                    Assert.Equal(9, Rows(f).Length);
                }
            }
        }

        [Fact]
        public void CheckFindsEachStateSavesSourcesAndReportsAnUnreachableSite()
        {
            using (new Scratch())
            using (var f = Form())
            {
                // A proxy on a closed local port makes every request fail, so each plugin ends in
                // Error with a message.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
                Pump(f.CheckAsync(f.plugins));
                Assert.All(f.plugins, p => { Assert.Equal(PluginState.Error, p.State); Assert.NotEqual("", p.Message); });
                // A failed request records no miss, so the plugin is looked up again on the next
                // check.
                Assert.Null(Saved().GetString("Miss.registry", null));

                Web();
                Pump(f.CheckAsync(f.plugins));
                var want = new Dictionary<string, string> {
                    { "ImageViewer", "Update 2.3 tcnet:imageviewer" }, { "MarkdownView", "Update 1.2 ghisler:MarkdownView" },
                    { "TextPreview", "Current 1.0 tcnet:textpreview" }, { "ExifInfo", "Unknown 2.0 tcnet:exifinfo" },
                    { "FileDate", "Update 3.1 ghisler:FileDate" }, { "SevenZipPack", "Update 1.6 tcnet:sevenzippack" },
                    { "ZstdPack", "Update 0.5 tcnet:zstdpack" }, { "FtpLink", "Current 1.1 tcnet:ftplink" }, { "Registry", "NotFound  " } };
                // Registry is NotFound with empty version and source, which is why its expected
                // text ends in two spaces.
                Assert.Equal(want, f.plugins.ToDictionary(p => p.Name, p => p.State + " " + p.OnlineVersion + " " + p.Source));
                // After a check, exactly the plugins in the Update state are selected.
                Assert.All(f.plugins, p => Assert.Equal(p.State == PluginState.Update, p.Selected));
                Assert.Equal(2, f.list.Items.OfType<PluginGroup>().First().Updates);
                var saved = Saved();
                Assert.Equal("ghisler:FileDate", saved.GetString("Src.filedate", null));
                // A plugin not found is recorded under "Miss." with a positive number.
                Assert.True(long.Parse(saved.GetString("Miss.registry", "")) > 0);

                f.modeSwitch.SelectedIndex = 1;
                // Update mode keeps only Update plugins, with group counts of the updates alone.
                Assert.Equal(new[] { "[wlx 2]", "ImageViewer", "MarkdownView", "[wdx 1]", "FileDate", "[wcx 2]", "SevenZipPack", "ZstdPack" }, Rows(f));
                Assert.Equal("updates", Saved().GetString("ListMode", ""));
            }
        }

        [Fact]
        public void InstallDownloadsOnlyOrInstallsChecksHashAndRecordsTheVersion()
        {
            using (var s = new Scratch())
            using (var f = Form())
            {
                string dl = Path.Combine(s.Dir, "downloads");
                byte[] zstd = File.ReadAllBytes(s.Plugin("wcx/ZstdPack/ZstdPack.wcx64"));
                Pump(f.CheckAsync(f.plugins));
                f.settings.SetString("DownloadDir", dl);

                // Download-only returns 0 failures and saves key-version archives, but leaves the
                // installed version and the Update state alone.
                Assert.Equal(0, Pump(f.InstallCore(Of(f, "ImageViewer", "FileDate"), true)));
                Assert.Equal(new[] { "filedate-3.1.zip", "imageviewer-2.3.zip" }, Directory.GetFiles(dl).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal("2.1", s.Version("wlx/ImageViewer"));
                Assert.Equal(PluginState.Update, P(f, "ImageViewer").State);

                f.settings.SetBool("KeepZip", true);
                // One failure out of three: ZstdPack's hash mismatch leaves its file byte-for-byte
                // unchanged and its version at 0.4, while KeepZip keeps the other archive.
                Assert.Equal(1, Pump(f.InstallCore(Of(f, "ImageViewer", "SevenZipPack", "ZstdPack"), false)));
                Assert.Equal(new[] { "2.3", "1.6", "0.4" }, new[] { "wlx/ImageViewer", "wcx/SevenZipPack", "wcx/ZstdPack" }.Select(s.Version));
                Assert.Contains("sevenzippack-1.6.7z", Directory.GetFiles(dl).Select(Path.GetFileName));
                Assert.Equal(zstd, File.ReadAllBytes(s.Plugin("wcx/ZstdPack/ZstdPack.wcx64")));
                Assert.Equal(PluginState.Error, P(f, "ZstdPack").State);
                Assert.Contains("the download does not match its SHA-256", P(f, "ZstdPack").Message);
                Assert.All(Of(f, "ImageViewer", "SevenZipPack"), p => Assert.Equal(PluginState.Current, p.State));
                // The recorded version has the form version, bar, number.
                Assert.Matches(@"^2\.3\|\d+$", Saved().GetString("Ver.imageviewer", ""));

                // The recorded archive stamp tells a rebuilt archive of the same version.
                var iv = Of(f, "ImageViewer");
                Pump(f.CheckAsync(iv));
                Assert.Equal(PluginState.Current, iv[0].State);
                // Storing a stamp of 1 makes the same version count as an Update with a newer
                // archive.
                f.settings.SetString("Ver.imageviewer", "2.3|1");
                Pump(f.CheckAsync(iv));
                Assert.True(iv[0].State == PluginState.Update && iv[0].ArchiveNewer);
                // A server that sends no Last-Modified gives no archive date.
                Assert.Null(Installer.ArchiveDate("https://totalcmd.net/plugins/imageviewer"));
            }
        }

        [Fact]
        public void SilentUpdateInstallsEverythingAndFailsOnlyForAFailedPlugin()
        {
            using (var s = new Scratch())
            {
                using (var f = Form())
                {
                    // The silent run returns 1 because ZstdPack fails; ignoring it then makes the
                    // next silent run return 0 and leaves it Ignored.
                    Assert.Equal(1, Pump(f.RunSilentAsync()));
                    Assert.Equal(new[] { "2.3", "1.2", "3.1", "1.6", "0.4" },
                        new[] { "wlx/ImageViewer", "wlx/MarkdownView", "wdx/FileDate", "wcx/SevenZipPack", "wcx/ZstdPack" }.Select(s.Version));
                    f.Ignore(Of(f, "ZstdPack"), true);
                }
                using (var f = Form())
                {
                    Assert.Equal(PluginState.Ignored, P(f, "ZstdPack").State);
                    Assert.Equal(0, Pump(f.RunSilentAsync()));
                    Assert.Equal(PluginState.Ignored, P(f, "ZstdPack").State);
                }
            }
        }

        [Fact]
        public void PluginMenuSetsForgetsSkipsMarksAndIgnores()
        {
            using (new Scratch())
            {
                using (var f = Form())
                {
                    Pump(f.CheckAsync(f.plugins));
                    var md = Of(f, "MarkdownView");
                    // Text that is not a usable source is refused, and the found source stays
                    // saved.
                    Assert.False(Pump(f.UseSourceAsync(md[0], "a b c")));
                    Assert.Equal("ghisler:MarkdownView", Saved().GetString("Src.markdownview", null));
                    // A releases page address is accepted and saved as a github source, which then
                    // reports version 1.2 as an Update.
                    Assert.True(Pump(f.UseSourceAsync(md[0], "https://github.com/mdtools/MarkdownView/releases")));
                    Assert.Equal("github:mdtools/MarkdownView 1.2 Update", md[0].Source + " " + md[0].OnlineVersion + " " + md[0].State);
                    Assert.Equal("github:mdtools/MarkdownView", Saved().GetString("Src.markdownview", null));
                    f.ForgetSource(md);
                    // Forgetting clears the source, resets the state to None and removes the
                    // setting.
                    Assert.True(md[0].Source == null && md[0].State == PluginState.None && Saved().GetString("Src.markdownview", null) == null);

                    f.Skip(Of(f, "ImageViewer"), true);
                    f.Mark(Of(f, "FileDate"));
                    f.Ignore(Of(f, "TextPreview"), true);
                    // A skipped plugin counts as Current and is deselected.
                    Assert.Equal("Current True False", P(f, "ImageViewer").State + " " + P(f, "ImageViewer").IsSkipped + " " + P(f, "ImageViewer").Selected);
                    Assert.Equal(PluginState.Current, P(f, "FileDate").State);
                    Assert.Equal(PluginState.Ignored, P(f, "TextPreview").State);
                }
                using (var f = Form())
                {
                    Pump(f.CheckAsync(f.plugins));
                    Assert.True(P(f, "ImageViewer").IsSkipped && P(f, "ImageViewer").State == PluginState.Current);
                    Assert.Equal(PluginState.Current, P(f, "FileDate").State);
                    Assert.Equal(PluginState.Ignored, P(f, "TextPreview").State);
                    // An ignored plugin is not looked up, so it gets no online version.
                    Assert.Null(P(f, "TextPreview").OnlineVersion);
                    // The forgotten source is found again by the next check.
                    Assert.Equal("ghisler:MarkdownView", P(f, "MarkdownView").Source);

                    f.Skip(Of(f, "ImageViewer"), false);
                    f.Ignore(Of(f, "TextPreview"), false);
                    Assert.Equal(PluginState.Update, P(f, "ImageViewer").State);
                    Assert.Equal(PluginState.None, P(f, "TextPreview").State);
                    // Undoing a skip or an ignore removes its setting entirely.
                    Assert.Null(Saved().GetString("Skip.imageviewer", null) ?? Saved().GetString("Ignore.textpreview", null));
                }
            }
        }

        [Fact]
        public void OptionSwitchesApplyAtOnceAndAreSaved()
        {
            using (new Scratch())
            using (var f = Form())
            {
                f.Show();
                f.ToggleOptions();
                Assert.True(f.options.Visible);
                Func<Control, IEnumerable<Control>> all = null;
                // The delegate is declared as null first so the lambda can call itself on each
                // child.
                all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
                var toggles = all(f.options).OfType<ToggleSwitch>().ToList();
                Assert.Equal(8, toggles.Count);
                foreach (var t in toggles) t.Checked = true;
                var saved = Saved();
                // Nine keys for eight toggles, because OptionsOpen was set by ToggleOptions.
                Assert.All(new[] { "AutoCheck", "ForceUpdate", "AutoUpdateCheck", "OwnBitness", "OnlyExisting", "KeepZip", "DownloadOnly", "DownloadPrimary", "OptionsOpen" },
                    k => Assert.True(saved.GetBool(k, false), k));

                // ForceUpdate offers a current plugin for reinstall at the next check.
                var tp = Of(f, "TextPreview");
                Pump(f.CheckAsync(tp));
                // With ForceUpdate on, a current plugin is marked Forced and selected.
                Assert.True(tp[0].State == PluginState.Current && tp[0].Forced && tp[0].Selected);

                f.ToggleOptions();
                Assert.False(f.options.Visible);
                Assert.False(Saved().GetBool("OptionsOpen", true));
                f.Close();
            }
        }

        [Fact]
        public void GitHubTokenIsCheckedStoredEncryptedAndLoadedAtStart()
        {
            using (new Scratch())
            try
            {
                using (var f = Form())
                {
                    var ok = Pump(f.SaveTokenAsync("ghp_standin_valid"));
                    Assert.Equal("ok 5000", ok.State + " " + ok.Limit);
                    string stored = Saved().GetString("GithubToken", "");
                    // The saved value carries the protection prefix and not the token's text.
                    Assert.StartsWith("dpapi:", stored);
                    Assert.DoesNotContain("standin", stored);

                    Assert.Equal("invalid", Pump(f.SaveTokenAsync("wrong")).State);
                    // An invalid token leaves the stored one untouched.
                    Assert.Equal(stored, Saved().GetString("GithubToken", ""));
                }
                // Clearing the token in memory shows that the next form loads it from the
                // settings; the finally block clears it again for other tests.
                GitHub.SetToken("");
                using (Form())
                    Assert.Equal("ghp_standin_valid", GitHub.ActiveToken);
            }
            finally { GitHub.SetToken(""); }
        }

        [Fact]
        public void SettingsConvertTheOldIniAndForgetPluginsNoLongerInstalled()
        {
            // Settings is tested here on its own, in a fresh temporary folder.
            string dir = Path.Combine(Path.GetTempPath(), "obdato-ini-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string json = Path.Combine(dir, "ObdaTo.json"), ini = Path.Combine(dir, "ObdaTo.ini");
                File.WriteAllText(ini, "[General]\r\nAutoCheck=1\r\nSrc.foo=tcnet:foo\r\n");
                var s = new Settings(json);
                Assert.True(s.GetBool("AutoCheck", false));
                // Reading the old ini converts it to JSON and deletes the ini.
                Assert.True(File.Exists(json) && !File.Exists(ini));
                Assert.Equal("tcnet:foo", new Settings(json).GetString("Src.foo", null));

                File.WriteAllText(json, "{ broken");
                Assert.False(new Settings(json).GetBool("AutoCheck", false));
                // Broken JSON falls back to the defaults and keeps a .bak copy.
                Assert.True(File.Exists(json + ".bak"));
            }
            finally { Directory.Delete(dir, true); }

            using (new Scratch())
            {
                Preset("Src.gone", "tcnet:gone", "Src.imageviewer", "tcnet:imageviewer");
                using (Form()) { }
                // Opening a form prunes saved entries for plugins that are not installed and keeps
                // those that are.
                Assert.Null(Saved().GetString("Src.gone", null));
                Assert.Equal("tcnet:imageviewer", Saved().GetString("Src.imageviewer", null));
            }
        }
    }
}
