/*
 * Unit tests of the Store and Theme persistence calls, run in-process against a Sandbox folder.
 * Key and CategoryName normalise a single value or throw; Validate and Categories work on whole
 * lists. Save, Read and ReadConfig are exercised on the sandbox config, including the .bak copy,
 * leftover .tmp files and the stamp that ReadConfig returns. The style test uses style.txt beside
 * the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FolderLaunch;
using Xunit;

namespace FolderLaunch.Tests {
    public class StoreTests {
        [Fact]
        public void Job12_KeyAcceptsOnlyAbsolutePathsAndDropsTheTrailingSeparator() {
            // Surrounding spaces and quotes are stripped, .. is resolved and a trailing separator
            // dropped, while the root / stays as it is. C:foo and E:\ are not absolute on Linux
            // and throw, which is also where the self-test in ModeTests stops.
            Assert.Equal("/tmp/a", Store.Key(" \"/tmp/a/\" "));
            Assert.Equal("/", Store.Key("/"));
            Assert.Equal("/tmp/b", Store.Key("/tmp/a/../b"));
            foreach (var bad in new[] { "", null, "relative/dir", "C:foo", "E:\\" })
                Assert.Throws<ArgumentException>(() => Store.Key(bad));
        }

        [Fact]
        public void Job12_ValidateRejectsDuplicatesAndFillsNamesAndGroups() {
            var ok = Store.Validate(new[] { new Entry { path = " /tmp/Data/ ", name = " ", group = "" } });
            // The blank name becomes the last path part, Data, and the empty group becomes 其他. The
            // stored path loses its outer spaces but keeps its trailing slash.
            Assert.Equal("Data|其他|/tmp/Data/", ok[0].name + "|" + ok[0].group + "|" + ok[0].path);
            // /tmp/x and /tmp/X/ count as the same folder, so the duplicate check ignores case and
            // the trailing separator.
            Assert.Throws<InvalidDataException>(() => Store.Validate(new[] { new Entry { path = "/tmp/x" }, new Entry { path = "/tmp/X/" } }));
            Assert.Throws<InvalidDataException>(() => Store.Validate(new Entry[] { null }));
            // An entry with no path fails with ArgumentException, the type Key throws, not
            // InvalidDataException.
            Assert.Throws<ArgumentException>(() => Store.Validate(new[] { new Entry { name = "n" } }));
        }

        [Fact]
        public void Job12_CategoryNamesAndOrder() {
            Assert.Equal("工作", Store.CategoryName(" 工作 "));
            // Refused: empty, whitespace only, the reserved 全部分组, a fourteen-character name and
            // one containing a tab.
            foreach (var bad in new[] { "", "   ", "全部分组", "一二三四五六七八九十十一十二", "a\tb" })
                Assert.Throws<InvalidDataException>(() => Store.CategoryName(bad));
            var entries = new[] { new Entry { group = "乙" }, new Entry { group = "甲" }, new Entry { group = "丙" } };
            // Listed categories keep their order with repeats removed, and groups used only by
            // entries are appended in entry order. 其他 is not added here, but with no list and no
            // entries it is the only category.
            Assert.Equal(new[] { "甲", "空", "乙", "丙" }, Store.Categories(new[] { "甲", "空", "甲" }, entries));
            Assert.Equal(new[] { "其他" }, Store.Categories(null, new Entry[0]));
        }

        [Fact]
        public void Job12_SaveIsAtomicKeepsABackupAndEmptyCategoriesAndRejectsMalformedFiles() {
            using (var box = new Sandbox(new[] { "学习", "空分类", "其他" }, ("Alpha", "学习"))) {
                // The stamp is non-empty for an existing file and empty for a missing one, as the
                // last assertions show.
                var config = Store.ReadConfig(box.Config, out string stamp);
                Assert.Equal(new[] { "学习", "空分类", "其他" }, config.categories);
                Assert.NotEqual("", stamp);
                config.folders.Add(new Entry { name = "Beta", path = box.Folder("Beta"), group = "其他" });
                Store.Save(box.Config, config.folders, config.categories);
                Assert.Equal(2, Store.Read(box.Config).Count);
                // The .bak holds the one-entry list that was on disk before this save.
                Assert.Single(Store.Read(box.Config + ".bak"));
                Assert.Empty(Directory.GetFiles(box.Root, "*.tmp"));
                // A list that fails validation leaves the file as it was.
                Assert.Throws<InvalidDataException>(() => Store.Save(box.Config, new List<Entry> { config.folders[0], config.folders[0] }));
                Assert.Equal(2, Store.Read(box.Config).Count);
                File.WriteAllText(box.Config, "{bad");
                // Text that is not JSON throws some exception, while valid JSON without the folder
                // list throws InvalidDataException.
                Assert.ThrowsAny<Exception>(() => Store.Read(box.Config));
                File.WriteAllText(box.Config, "{\"title\":\"x\"}");
                Assert.Throws<InvalidDataException>(() => Store.Read(box.Config));
                // A missing file is not an error: the stamp is empty, the categories are just 其他
                // and there are no folders.
                var missing = Store.ReadConfig(Path.Combine(box.Root, "none.json"), out stamp);
                Assert.Equal("|其他", stamp + "|" + string.Join(",", missing.categories));
                Assert.Empty(missing.folders);
            }
        }

        [Fact]
        public void Job12_StyleFileFallsBackToTheFirstStyle() {
            using (var box = new Sandbox(new[] { "其他" })) {
                // With no style.txt yet, the style reads as 0.
                Assert.Equal(0, Theme.ReadStyle(box.Config));
                Theme.SaveStyle(box.Config, 2); Assert.Equal(2, Theme.ReadStyle(box.Config));
                Theme.SaveStyle(box.Config, 1); Assert.Equal(1, Theme.ReadStyle(box.Config));
                // Only 0 to 2 can be saved; a value outside that range written by hand reads back
                // as 0.
                Assert.Throws<ArgumentException>(() => Theme.SaveStyle(box.Config, 3));
                File.WriteAllText(Path.Combine(box.Root, "style.txt"), "7");
                Assert.Equal(0, Theme.ReadStyle(box.Config));
                // All style data lives in the one style.txt.
                Assert.Single(Directory.GetFiles(box.Root, "style*"));
            }
        }
    }
}
