/*
 * Drives MainForm in-process through the UI helpers: Boot or the constructor builds the window
 * over a Sandbox config, and Pump runs the message loop until a condition holds or time runs out.
 * Dialogs runs an action, collects the text of each dialog it raises, and answers each one through
 * a callback. Get, All and Call reach private fields, child controls and protected handlers. Each
 * test checks both what the form shows, such as rows, sections, button text and the status line,
 * and what Store.Read then finds on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FolderLaunch;
using Xunit;
using static FolderLaunch.Tests.UI;

namespace FolderLaunch.Tests {
    public class WindowTests {
        [Fact]
        public void Job01_StartBootsThroughTheOverlayAndShowsEveryEntryInItsSection() {
            using (var box = new Sandbox(new[] { "学习", "空分类", "其他" }, ("Alpha", "学习"), ("Beta", "其他"), ("Gamma", "学习"))) {
                string log = Path.Combine(box.Root, "boot.log");
                // The two flags are (false, true) here, while the startup and settings tests pass
                // (true, false). BootLog names the file the boot report is written to.
                var form = new MainForm(box.Config, false, true) { BootLog = log };
                // The overlay is captured before Show so it can still be checked after it has
                // removed itself.
                var overlay = All<BootOverlay>(form).Single();
                form.Show();
                // Pump returns once both the ready flag and the log file are present.
                Pump(() => form.BootReady && File.Exists(log));
                using (form) {
                    Assert.True(overlay.FirstPaintMs >= 0 && overlay.IsDisposed);
                    Assert.Empty(All<BootOverlay>(form));
                    var report = File.ReadAllText(log).Split(',');
                    Assert.Equal(new[] { "3", "True", "True" }, new[] { report[4], report[5], report[7] });
                    Assert.NotEqual("-1", report[0]);
                    var sections = All<Section>(form).ToList();
                    // Sections follow the saved category order, including 空分类, which has no rows.
                    Assert.Equal(new[] { "学习", "空分类", "其他" }, sections.Select(s => s.Group));
                    foreach (var s in sections)
                        Assert.Equal(Store.Read(box.Config).Where(e => e.group == s.Group).Select(e => e.name), s.Controls.OfType<Row>().Select(r => r.Item.name));
                    // Row numbers run across sections: Alpha and Gamma in 学习 are 1 and 2, and Beta
                    // in 其他 is 3.
                    Assert.Equal(new[] { 1, 2, 3 }, All<Row>(form).Select(r => r.Number));
                }
            }
        }

        [Fact]
        public void Job01_StartupSequenceHoldsRevealsAndRemovesItself() {
            using (var box = new Sandbox(new[] { "其他" }, ("Alpha", "其他")))
            using (var form = new MainForm(box.Config, true, false)) {
                form.Show();
                form.TestStartup();
                Assert.Empty(All<StartupSequence>(form));
            }
        }

        [Fact]
        public void Job01_MassesRowsOfASectionWithSeveralRowsDrawTheGroupArt() {
            using (var box = new Sandbox(new[] { "学习", "其他" }, ("Alpha", "学习"), ("Beta", "学习"), ("Solo", "其他"))) {
                Theme.Apply(2);
                using (var form = Boot(box.Config)) {
                    // At scale 1 the group art's last unit, 35 to 34 px short of the row's right
                    // edge, lies past the spread art; the next pixel is plain row. A section of one row
                    // draws no group art.
                    form.ClientSize = new System.Drawing.Size(800, 960); Pump(() => RowOf(form, "Alpha").ArtScale == 1, 1000);
                    Func<string, bool> art = name => {
                        Row row = RowOf(form, name);
                        using (var bmp = new System.Drawing.Bitmap(row.Width, row.Height)) {
                            row.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, row.Width, row.Height));
                            // Two neighbouring pixels at mid-height differ only where the art has
                            // an edge, so inequality marks the group art's last unit.
                            return bmp.GetPixel(row.Width - 35, row.Height / 2) != bmp.GetPixel(row.Width - 34, row.Height / 2);
                        }
                    };
                    Assert.True(art("Alpha") && art("Beta"));
                    Assert.False(art("Solo"));
                }
            }
        }

        /// <summary>
        /// The three categories most tests start from; no test puts a folder in 空分类.
        /// </summary>
        static readonly string[] Cats = { "学习", "空分类", "其他" };
        static Button Btn(MainForm form, string name) => Get<Button>(form, name);
        static bool Warning(string text) => text.Contains("一键文件夹");

        [Fact]
        public void Job02_OpenOneFolderReportsTheFailureForThatEntryAndGuardsRepeats_HostCannotOpenFolders() {
            using (var box = new Sandbox(Cats, ("Alpha", "学习"), ("Beta", "其他")))
            using (var form = Boot(box.Config)) {
                // The clock bounds the first click and its wait to 450 ms. Pump waits for the
                // private busy flag to clear for at most 400 ms.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // The second click comes after the first open has finished, inside its 500 ms.
                var seen = Dialogs(() => {
                    Click(RowOf(form, "Beta")); Pump(() => !Get<bool>(form, "busy"), 400);
                    Assert.InRange(clock.ElapsedMilliseconds, 0, 450); Click(RowOf(form, "Beta"));
                }, (f, t) => DialogResult.OK);
                // Only one dialog appears because the second click, inside the guard, opens
                // nothing. The report names Beta alone.
                Assert.Single(seen);
                Assert.Contains("以下目录无法打开", seen[0]); Assert.Contains("Beta：", seen[0]); Assert.DoesNotContain("Alpha", seen[0]);
                // This 500 ms wait lets the repeat guard lapse before the next open.
                Pump(() => false, 500);
                // Key 1 opens the first row by its global number.
                seen = Dialogs(() => Key(form, Keys.D1), (f, t) => DialogResult.OK);
                Assert.Contains("Alpha：", Assert.Single(seen));
                // Enter in the search box opens only when exactly one row matches.
                var search = Get<TextBox>(form, "search");
                search.Text = "a";
                // Both Alpha and Beta contain an a, so two rows match and Enter opens nothing.
                Assert.Empty(Dialogs(() => Call(search, "OnKeyDown", new KeyEventArgs(Keys.Return)), (f, t) => DialogResult.OK));
                search.Text = "Beta";
                Assert.Contains("Beta：", Assert.Single(Dialogs(() => Call(search, "OnKeyDown", new KeyEventArgs(Keys.Return)), (f, t) => DialogResult.OK)));
            }
        }

        [Fact]
        public void Job03_OpenAllGoesInCategoryOrderAndAsksAboveTwelve() {
            using (var box = new Sandbox(Cats, ("Late", "其他"), ("Early", "学习")))
            using (var form = Boot(box.Config)) {
                // Late's folder is removed so its open fails as missing. Early still comes first
                // although it was saved second, because opening follows category order and 学习
                // precedes 其他.
                Directory.Delete(box.Folder("Late"));
                var seen = Dialogs(() => Btn(form, "all").PerformClick(), (f, t) => DialogResult.OK);
                string report = Assert.Single(seen);
                Assert.True(report.IndexOf("Early：") < report.IndexOf("Late：目录不存在"), report);
            }
            // Thirteen entries are one above twelve, so a question comes first; answering No stops
            // there, leaving that question as the only dialog.
            var many = Enumerable.Range(1, 13).Select(i => ("F" + i, "其他")).ToArray();
            using (var box = new Sandbox(Cats, many))
            using (var form = Boot(box.Config)) {
                var seen = Dialogs(() => Btn(form, "all").PerformClick(), (f, t) => DialogResult.No);
                Assert.Contains("打开 13 个文件夹？", Assert.Single(seen));
            }
        }

        /// <summary>
        /// Calls the protected OnDragDrop with a file-drop DataObject, so no real drag is needed.
        /// </summary>
        static void Drop(Control target, params string[] paths) =>
            Call(target, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

        [Fact]
        public void Job04_DroppedFoldersAreAddedAndInvalidOrDuplicatePathsSkipped() {
            using (var box = new Sandbox(Cats, ("Alpha", "学习")))
            using (var form = Boot(box.Config)) {
                string fresh = box.Folder("Fresh"), other = box.Folder("Other");
                // Only Fresh is new. Alpha already exists, and fresh + "/" is Fresh again once the
                // separator is dropped. The missing folder does not exist, and the relative path
                // is refused. With no group filter chosen, the new entry goes to 其他.
                Drop(form, fresh, box.Folder("Alpha"), fresh + "/", Path.Combine(box.Root, "missing"), "relative/path");
                Assert.Equal("已添加 1 个目录", Status(form));
                Assert.Equal(new[] { "Alpha|学习", "Fresh|其他" }, Store.Read(box.Config).Select(e => e.name + "|" + e.group));
                // With a group filter chosen, a drop onto a row lands in that group.
                Get<ComboBox>(form, "groups").SelectedIndex = 1;
                Drop(RowOf(form, "Alpha"), other);
                Assert.Equal("Other|学习", Store.Read(box.Config).Select(e => e.name + "|" + e.group).Last());
                Drop(form, fresh);
                Assert.Equal("没有新增目录（路径无效或已存在）", Status(form));
            }
        }

        [Fact]
        public void Job05_EditListSavesTheGridThroughCommit() {
            using (var box = new Sandbox(Cats, ("Alpha", "学习"), ("Beta", "其他")))
            using (var form = Boot(box.Config)) {
                // Column 0 is the name and column 2 the group; the 保存 click commits them before
                // the dialog returns OK.
                var seen = Dialogs(() => Btn(form, "edit").PerformClick(), (f, t) => {
                    var grid = All<DataGridView>(f).Single();
                    grid.Rows[1].Cells[0].Value = "Renamed"; grid.Rows[0].Cells[2].Value = "其他";
                    All<Button>(f).Single(b => b.Text == "保存").PerformClick();
                    return DialogResult.OK;
                });
                Assert.Contains("编辑文件夹清单", Assert.Single(seen));
                // Both the file and the rebuilt rows show the edit, with both entries now in 其他.
                Assert.Equal(new[] { "Alpha|其他", "Renamed|其他" }, Store.Read(box.Config).Select(e => e.name + "|" + e.group));
                Assert.Equal(new[] { "Alpha", "Renamed" }, All<Row>(form).Select(r => r.Item.name));
            }
        }

        [Fact]
        public void Job06_RefreshRereadsAndCommitRefusesOutsideEditsAndFailedReads() {
            using (var box = new Sandbox(Cats, ("Alpha", "学习")))
            using (var form = Boot(box.Config)) {
                // The file is replaced behind the form, so the form's next drop is refused with
                // the outside-edit message.
                Store.Save(box.Config, new[] { new Entry { name = "Outside", path = box.Folder("Outside"), group = "其他" } }.ToList(), Cats.ToList());
                string fresh = box.Folder("Fresh");
                var seen = Dialogs(() => Drop(form, fresh), (f, t) => DialogResult.OK);
                Assert.Contains("配置已被外部修改，请先刷新", Assert.Single(seen));
                Btn(form, "reload").PerformClick();
                // After reload the form shows the outside list, and a drop now saves, giving two
                // entries.
                Assert.Equal("已刷新 · 1 / 1 个位置", Status(form));
                Assert.Equal("Outside", All<Row>(form).Single().Item.name);
                Drop(form, fresh);
                Assert.Equal(2, Store.Read(box.Config).Count);

                // With a malformed file, reload keeps the two rows already shown, and later
                // commits are refused, leaving the bad text on disk untouched.
                File.WriteAllText(box.Config, "{bad");
                seen = Dialogs(() => Btn(form, "reload").PerformClick(), (f, t) => DialogResult.OK);
                Assert.Contains("配置读取失败。原文件未修改。", Assert.Single(seen));
                Assert.Equal(2, All<Row>(form).Count());
                seen = Dialogs(() => Drop(form, box.Folder("Third")), (f, t) => DialogResult.OK);
                Assert.Contains("请先恢复有效配置并刷新", Assert.Single(seen));
                Assert.Equal("{bad", File.ReadAllText(box.Config));
            }
        }

        [Fact]
        public void Job07_BatchManageSelectsAndRemovesRows() {
            using (var box = new Sandbox(Cats, ("Alpha", "学习"), ("Beta", "其他"), ("Gamma", "其他")))
            using (var form = Boot(box.Config)) {
                Button all = Btn(form, "all");
                Btn(form, "manage").PerformClick();
                // Clicking Alpha twice toggles it off again, so only Gamma stays selected. In this
                // mode add selects all and edit clears the selection, and the all button shows the
                // selected count and is disabled at 0.
                Click(RowOf(form, "Alpha")); Click(RowOf(form, "Gamma")); Click(RowOf(form, "Alpha"));
                Assert.Equal("移除所选 1", all.Text);
                Btn(form, "add").PerformClick(); Assert.Equal("移除所选 3", all.Text);
                Btn(form, "edit").PerformClick(); Assert.Equal("移除所选 0", all.Text); Assert.False(all.Enabled);
                Key(form, Keys.Control | Keys.A); Assert.Equal("移除所选 3", all.Text);
                // Declining the confirmation keeps everything.
                Assert.Single(Dialogs(() => Key(form, Keys.Delete), (f, t) => DialogResult.No));
                Assert.Equal(3, Store.Read(box.Config).Count);
                // After edit clears the selection, only Beta is selected, so Yes removes just that
                // one entry.
                Btn(form, "edit").PerformClick(); Click(RowOf(form, "Beta"));
                var seen = Dialogs(() => all.PerformClick(), (f, t) => DialogResult.Yes);
                Assert.Contains("从清单移除 1 项？", Assert.Single(seen));
                Assert.Equal(new[] { "Alpha", "Gamma" }, Store.Read(box.Config).Select(e => e.name));
                // Escape leaves manage mode, restoring the all button's label, and does not close
                // the form.
                Key(form, Keys.Escape);
                Assert.Equal("全部打开", all.Text);
                Assert.False(form.IsDisposed);
            }
        }

        [Fact]
        public void Job08_RowMenuCopiesMovesAndRemoves() {
            using (var box = new Sandbox(Cats, ("Alpha", "学习"), ("Beta", "其他")))
            using (var form = Boot(box.Config)) {
                var menu = RowOf(form, "Alpha").MenuFactory();
                Assert.Equal(new[] { "打开文件夹", "复制路径", "编辑此项", "移动到分类", "从清单移除" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
                menu.Items[1].PerformClick();
                Assert.Equal("已复制路径", Status(form));
                Assert.Equal(box.Folder("Alpha"), Clipboard.GetText());
                var move = (ToolStripMenuItem)menu.Items[3];
                // In the move submenu the row's own category, 学习 at index 0, is disabled; index 2
                // is 其他.
                Assert.False(move.DropDownItems[0].Enabled);
                move.DropDownItems[2].PerformClick();
                Assert.Equal(new[] { "Alpha|其他", "Beta|其他" }, Store.Read(box.Config).Select(e => e.name + "|" + e.group));
                // The fifth item removes the row once its confirmation is answered Yes.
                var seen = Dialogs(() => RowOf(form, "Beta").MenuFactory().Items[4].PerformClick(), (f, t) => DialogResult.Yes);
                Assert.Single(seen);
                Assert.Equal("Alpha", Store.Read(box.Config).Single().name);
            }
        }

        [Fact]
        public void Job09_CategoryManagerEditsCategoriesAndFolders() {
            using (var box = new Sandbox(Cats, ("甲", "学习"), ("乙", "学习")))
            using (var form = Boot(box.Config)) {
                form.TestCategories();
                // After TestCategories, 学习 is gone and the saved order is 其他 then 空分类.
                Assert.Equal(new[] { "其他", "空分类" }, Store.ReadConfig(box.Config).categories);
            }
        }

        [Fact]
        public void Job09_DeletingACategoryMovesItsFoldersToOther() {
            using (var box = new Sandbox(new[] { "学习", "工作", "其他" }, ("Alpha", "学习"), ("Beta", "工作")))
            using (var form = Boot(box.Config)) {
                bool queued = false;
                // Mono's timer does not tick inside its own handler, so the clicks that open the
                // confirmation run from the dialog's own loop.
                var seen = Dialogs(() => Key(form, Keys.Control | Keys.Shift | Keys.G), (f, t) => {
                    if (t.Contains("确认删除分类")) return DialogResult.Yes;
                    if (!(f is CategoryWindow) || queued) return null;
                    queued = true;
                    f.BeginInvoke((Action)(() => {
                        All<ListBox>(f).Single().SelectedIndex = 0;
                        All<Button>(f).Single(b => b.Text == "删除分类").PerformClick();
                        All<Button>(f).Single(b => b.Text == "保存").PerformClick();
                    }));
                    return null;
                });
                // Alpha was the only folder in 学习, so the message counts 1 and Alpha is moved to
                // 其他.
                Assert.Contains("其中 1 项将迁移至「其他」", seen[0]);
                var config = Store.ReadConfig(box.Config);
                Assert.Equal(new[] { "工作", "其他" }, config.categories);
                Assert.Equal(new[] { "Alpha|其他", "Beta|工作" }, config.folders.Select(e => e.name + "|" + e.group));
            }
        }

        [Fact]
        public void Job10_SearchAndGroupFilter() {
            using (var box = new Sandbox(Cats, ("Alpha", "学习"), ("Beta", "其他"), ("Gamma", "其他")))
            using (var form = Boot(box.Config)) {
                form.TestUI();
                var filter = Get<Panel>(form, "filter");
                // Ctrl+K shows the filter panel.
                Key(form, Keys.Control | Keys.K); Assert.True(filter.Visible);
                // A search for 其他 matches by category as well as by name, so Beta and Gamma show.
                Get<TextBox>(form, "search").Text = "其他";
                Assert.Equal(new[] { "Beta", "Gamma" }, All<Row>(form).Select(r => r.Item.name));
                Btn(form, "clear").PerformClick();
                Assert.Equal(3, All<Row>(form).Count());
                // Escape hides the filter panel rather than closing the form.
                Key(form, Keys.Escape); Assert.False(filter.Visible); Assert.False(form.IsDisposed);
            }
        }

        [Fact]
        public void Job11_SettingsSwitchesSavesAndRecoloursThroughTheCurtain() {
            using (var box = new Sandbox(Cats, ("Alpha", "学习")))
            using (var form = new MainForm(box.Config, true, false)) {
                form.TestSettingsEntry();
                // After TestSettingsEntry, style 0 is saved in style.txt beside the config.
                Assert.Equal("0", File.ReadAllText(Path.Combine(box.Root, "style.txt")));
                // The display faces render as boxes here, and unstably on a process's first calls
                // (see README, Under Mono), so they are drawn once before TestMotion counts pixels.
                using (var bmp = new System.Drawing.Bitmap(60, 20)) using (var g = System.Drawing.Graphics.FromImage(bmp))
                    for (int i = 0; i < 4; i++) for (int v = 0; v < 5; v++) DisplayArt.Type(g, "AB", v, System.Drawing.Color.Black, new System.Drawing.RectangleF(0, 0, 60, 20), 20, false);
                form.TestMotion();
                Assert.Empty(All<ThemeCurtain>(form));
                // ChangeStyle both saves the style and recolours the form. Theme.Apply(0)
                // afterwards sets the shared style back to 0.
                form.ChangeStyle(2);
                Assert.Equal(2, Theme.ReadStyle(box.Config));
                Assert.Equal(Theme.C("#F4F3EF"), form.BackColor);
                Theme.Apply(0);
            }
        }
    }
}
