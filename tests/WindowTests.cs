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
                var form = new MainForm(box.Config, false, true) { BootLog = log };
                var overlay = All<BootOverlay>(form).Single();
                form.Show();
                Pump(() => form.BootReady && File.Exists(log));
                using (form) {
                    Assert.True(overlay.FirstPaintMs >= 0 && overlay.IsDisposed);
                    Assert.Empty(All<BootOverlay>(form));
                    var report = File.ReadAllText(log).Split(',');
                    Assert.Equal(new[] { "3", "True", "True" }, new[] { report[4], report[5], report[7] });
                    Assert.NotEqual("-1", report[0]);
                    var sections = All<Section>(form).ToList();
                    Assert.Equal(new[] { "学习", "空分类", "其他" }, sections.Select(s => s.Group));
                    foreach (var s in sections)
                        Assert.Equal(Store.Read(box.Config).Where(e => e.group == s.Group).Select(e => e.name), s.Controls.OfType<Row>().Select(r => r.Item.name));
                    Assert.Equal(new[] { 1, 2, 3 }, All<Row>(form).Select(r => r.Number));
                }
            }
        }
    }
}
