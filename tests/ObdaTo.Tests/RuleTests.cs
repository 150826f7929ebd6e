/*
 * Checks the lower-level rules one at a time, mostly against a scratch copy of the commander
 * install. They cover which plugins a scan finds and how it keys, versions and classifies them.
 * They also cover how version strings are cleaned and compared, how typed source input becomes a
 * site spec, and how resolving walks the sites. The rest test how an archive is filtered and
 * unpacked, how the interface language is chosen, and how unused twins of the other bitness are
 * found and recycled. The class joins the ui collection because it shares the static settings and
 * language state of the window tests.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace ObdaTo.Tests
{
    // The rules beneath the jobs: install scan, versions, sources, archives, languages, bitness.
    [Collection("ui")]
    public sealed class RuleTests
    {
        [Fact]
        public void ScanGroupsTwinsReadsVersionsAndTellsRegisteredFromFound()
        {
            using (var s = new Scratch())
            {
                // A loose, unregistered plugin straight in the plugins folder and a wcx copy of
                // ImageViewer give the scan a root file and a same-named plugin of a second type.
                File.WriteAllText(s.Plugin("Loose.wdx64"), "x");
                Directory.CreateDirectory(s.Plugin("wcx/ImageViewer"));
                File.WriteAllText(s.Plugin("wcx/ImageViewer/ImageViewer.wcx64"), "x");
                var tc = new TcInstall(s.Ini);
                // The lookup maps a plugin key to a version|number text or null. Imageviewer is
                // offered 9.9, yet the assertions below still expect 2.1 for it, while exifinfo's
                // 2.0 does appear as its local version.
                var ps = tc.Plugins(k => k == "exifinfo" ? "2.0|123" : k == "imageviewer" ? "9.9|1" : null);

                Assert.Equal(11, ps.Count);
                var iv = ps.Single(p => p.Key == "imageviewer");
                Assert.Equal("wlx 2.1 " + s.Plugin("wlx/ImageViewer"), iv.Types + " " + iv.LocalVersion + " " + iv.Dir);
                // The second ImageViewer gets the key imageviewer-wcx, its name followed by its
                // type, so the two keys stay distinct.
                Assert.Equal("wcx", ps.Single(p => p.Key == "imageviewer-wcx").Types);
                Assert.Equal("2.0", ps.Single(p => p.Name == "ExifInfo").LocalVersion);
                var loose = ps.Single(p => p.Name == "Loose");
                Assert.True(loose.InRoot && !loose.Registered && loose.Dir == s.Plugin(""));
                // Unregistered are the loose file, the wcx ImageViewer and FtpLink from the copied
                // install.
                Assert.Equal(new[] { "FtpLink", "ImageViewer", "Loose" }, ps.Where(p => !p.Registered).Select(p => p.Name).OrderBy(n => n));

                Assert.Equal(64, tc.IniBitness());
                // RegisteredFiles lists only the 64-bit files, matching the ini's bitness; both
                // sides are sorted, so order does not matter.
                Assert.Equal(new[] { "wlx/ImageViewer/ImageViewer.wlx64", "wlx/TextPreview/TextPreview.wlx64", "wlx/MarkdownView/MarkdownView.wlx64",
                    "wdx/FileDate/FileDate.wdx64", "wdx/ExifInfo/ExifInfo.wdx64", "wcx/SevenZipPack/SevenZipPack.wcx64",
                    "wcx/ZstdPack/ZstdPack.wcx64", "wfx/Registry/Registry.wfx64" }.Select(s.Plugin).OrderBy(f => f), tc.RegisteredFiles().OrderBy(f => f));
            }
        }

        [Fact]
        public void VersionsAreCleanedAndComparedByParts()
        {
            // Clean keeps the digit groups and joins them with dots, dropping words, spaces and
            // commas; text with no digits gives null.
            Assert.Equal("2.10", Ver.Clean("Version 2 , 10 beta"));
            Assert.Null(Ver.Clean("beta"));
            // Same treats 2.1.5 and 2.15 as one version. Compare reads each dot-separated part as
            // a number, so 1.10 is above 1.9 and a missing trailing part counts as 0.
            Assert.True(Ver.Same("2.1.5", "2.15"));
            Assert.False(Ver.Same("2.1", "2.2"));
            Assert.Equal(0, Ver.Compare("1.2", "1.2.0"));
            Assert.True(Ver.Compare("1.10", "1.9") > 0);
            Assert.True(Ver.Compare("1.9", "1.10") < 0);
        }

        [Fact]
        public void SourceInputIsParsedToASpecOrRefused()
        {
            var p = new PluginInfo { Name = "FileDate" };
            // totalcmd.net links, with .html dropped, and bare names become tcnet. GitHub URLs in
            // .git or /releases/latest form, owner/repo and a GitHub: label become github. The
            // ghisler plugins page becomes ghisler with the plugin's own name, FileDate.
            Assert.Equal(new[] { "tcnet:imageviewer", "github:o/r", "github:o/r", "ghisler:FileDate", "github:o/r", "tcnet:name", "github:a/b", "tcnet:imageviewer" },
                new[] { "https://totalcmd.net/plugins/imageviewer", "https://github.com/o/r.git", "github.com/o/r/releases/latest",
                    "https://www.ghisler.com/plugins.htm", "o/r", "name", "GitHub: a/b", "https://totalcmd.net/plugins/imageviewer.html" }.Select(i => Sources.Parse(i, p)));
            // Spaces, three path segments, empty text and null are all refused with null.
            Assert.All(new[] { "a b c", "a/b/c", "", null }, i => Assert.Null(Sources.Parse(i, p)));
        }

        [Fact]
        public void ResolveTriesTheSavedSourceFirstAndOnlyTheSitesOfTheMode()
        {
            using (var s = new Scratch())
            {
                var ps = new TcInstall(s.Ini).Plugins(null);
                Func<string, PluginInfo> p = n => ps.Single(x => x.Name == n);
                // A saved source that resolves is used as it stands. One that does not, like
                // tcnet:nosuchplugin, falls back to a search that finds tcnet:imageviewer in mode
                // both.
                Assert.Equal("github:mdtools/MarkdownView", Sources.Resolve(p("MarkdownView"), "github:mdtools/MarkdownView", "both", null).Source);
                Assert.Equal("tcnet:imageviewer", Sources.Resolve(p("ImageViewer"), "tcnet:nosuchplugin", "both", null).Source);
                Assert.Equal("ghisler:FileDate", Sources.Resolve(p("FileDate"), null, "ghisler", null).Source);
                // Modes ghisler and tcnet search only that site, so a plugin listed only on the
                // other one is not found.
                Assert.False(Sources.Resolve(p("ImageViewer"), null, "ghisler", null).Found);
                Assert.False(Sources.Resolve(p("FileDate"), null, "tcnet", null).Found);
                // An index link to a page that has no archive link stays the download.
                Assert.Equal("https://totalcmd.net/plugins/nosuch", Ghisler.ToResult(new GhislerEntry { Name = "X", Url = "https://totalcmd.net/plugins/nosuch" }, null).DownloadUrl);
            }
        }

        static void Zip(string file, params string[] names)
        {
            // Every entry holds the text new plus its path, so a test can tell an unpacked file
            // from one that was already there.
            using (var z = ZipFile.Open(file, ZipArchiveMode.Create))
                foreach (string n in names)
                    using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("new " + n);
        }

        [Fact]
        public void InstallFiltersBitnessAndExistingKeepsInisAndRefusesBadArchives()
        {
            string dir = Path.Combine(Path.GetTempPath(), "obdato-inst-" + Guid.NewGuid().ToString("N"));
            string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b"), zip = Path.Combine(dir, "p.zip");
            Directory.CreateDirectory(a);
            Directory.CreateDirectory(b);
            try
            {
                File.WriteAllText(Path.Combine(dir, "abc"), "abc");
                // Sha256Of returns the lowercase hex SHA-256 digest of the file's bytes, here the
                // three bytes abc.
                Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Installer.Sha256Of(Path.Combine(dir, "abc")));

                Zip(zip, "P/pluginst.inf", "P/P.wlx", "P/P.wlx64", "P/p.ini", "P/new.txt");
                File.WriteAllText(Path.Combine(a, "p.ini"), "old");
                // The 32-bit P.wlx is left out and the existing p.ini keeps its old text. The 3
                // counts the files written: P.wlx64, new.txt and pluginst.inf. The P/ folder
                // inside the archive is flattened into the target.
                Assert.Equal(3, Installer.Install(zip, a, true, true, false));
                Assert.Equal(new[] { "P.wlx64", "new.txt", "p.ini", "pluginst.inf" }, Directory.GetFiles(a).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal("old", File.ReadAllText(Path.Combine(a, "p.ini")));

                File.WriteAllText(Path.Combine(b, "P.wlx"), "old");
                // With the last flag set, only P.wlx is written, the one file already in b, and
                // its content is replaced; new files are not added.
                Assert.Equal(1, Installer.Install(zip, b, false, true, true));
                Assert.Equal(new[] { "P.wlx" }, Directory.GetFiles(b).Select(Path.GetFileName));
                Assert.Equal("new P/P.wlx", File.ReadAllText(Path.Combine(b, "P.wlx")));

                File.WriteAllText(Path.Combine(dir, "junk.zip"), "not an archive");
                Assert.Throws<InvalidDataException>(() => Installer.Install(Path.Combine(dir, "junk.zip"), b));
                File.Delete(zip);
                Zip(zip, "P/P.wlx", "../evil.txt");
                // An entry that climbs out of the target is refused with InvalidDataException.
                // Afterwards b still holds just its one file, and evil.txt is not written above
                // it.
                Assert.Throws<InvalidDataException>(() => Installer.Install(zip, b));
                Assert.Equal(new[] { "P.wlx" }, Directory.GetFiles(b).Select(Path.GetFileName));
                Assert.Equal("new P/P.wlx", File.ReadAllText(Path.Combine(b, "P.wlx")));
                Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void LanguagesFollowTheChoiceAndCommandersLanguage()
        {
            using (var s = new Scratch())
            try
            {
                Assert.Equal("de Deutsch", string.Join(" ", L.Available.Where(l => l.Stem == "de").Select(l => l.Code + " " + l.Name)));
                Assert.Contains("en", L.Available.Select(l => l.Code));
                L.Load("de");
                Assert.Equal("Installieren", L.T("Install", "Installieren"));
                L.Load("en");
                Assert.Equal("Install", L.T("Install", "Installieren"));
                L.TcIniPath = s.Ini;
                // Code tc takes the language from the commander's ini, which gives de for the
                // scratch install.
                L.Load("tc");
                Assert.Equal("de", L.Code);

                // The preset Language setting is read when the window starts, so the first group
                // title comes out in German.
                Scratch.Preset("Language", "de");
                using (var f = Scratch.Form())
                    Assert.Equal("Lister-Plugins", f.list.Items.OfType<PluginGroup>().First().Title);
            }
            finally { L.TcIniPath = ""; L.Load("en"); }
        }

        [Fact]
        public void OtherBitnessTwinsAreFoundAndRecycled()
        {
            using (var s = new Scratch())
            {
                // A twin that is no PE image is not known to be unused.
                File.WriteAllText(s.Plugin("wdx/FileDate/FileDate.wdx"), "x");
                var tc = new TcInstall(s.Ini);
                Assert.True(Bitness.IsHost64(tc));
                string[] twins = { "wcx/SevenZipPack/SevenZipPack.wcx", "wlx/ImageViewer/ImageViewer.wlx", "wlx/MarkdownView/MarkdownView.wlx" };
                // With false the 64-bit file of each twin pair is listed, with true the 32-bit
                // one. FileDate.wdx is in neither list because it is no PE image.
                Assert.Equal(twins.Select(t => s.Plugin(t + "64")), Bitness.Unused(tc, false));
                var unused = Bitness.Unused(tc, true);
                Assert.Equal(twins.Select(s.Plugin), unused);
                // Recycle returns how many files it removed. Afterwards the 64-bit files remain
                // and a new scan finds nothing.
                Assert.Equal(3, Bitness.Recycle(unused));
                Assert.All(twins, t => Assert.True(!File.Exists(s.Plugin(t)) && File.Exists(s.Plugin(t + "64"))));
                Assert.Empty(Bitness.Unused(tc, true));
            }
        }
    }
}
