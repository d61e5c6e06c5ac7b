/*
 * Runs each command-line mode end to end and checks the file it writes. Run copies the assembly
 * holding MainForm into the sandbox root as FolderLaunch.exe, starts it under mono, waits up to 90
 * seconds and returns the exit code. Every test builds the same sandbox through Box, runs one mode
 * with an output path, and then inspects that output. The output is a marker text, a
 * comma-separated report, or a PNG whose size and sampled pixels are compared, the pixels through
 * At. Tests that run several modes in one sandbox reuse the single exe copy.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using FolderLaunch;
using Xunit;

namespace FolderLaunch.Tests {
    /// <summary>
    /// The command-line modes, each run as a process of a copy of the built exe with a folders.json
    /// beside it (portable mode).
    /// </summary>
    public class ModeTests {
        /// <summary>
        /// The copy is made only when absent, so later runs in the same sandbox skip it. Each
        /// argument is wrapped in double quotes so paths and Chinese arguments arrive whole.
        /// args[0] names the mode in the timeout message, so Run needs at least one argument.
        /// </summary>
        static int Run(Sandbox box, params string[] args) {
            string exe = Path.Combine(box.Root, "FolderLaunch.exe");
            if (!File.Exists(exe)) File.Copy(typeof(MainForm).Assembly.Location, exe);
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            using (var p = Process.Start(info)) {
                // WaitForExit returns false on timeout, and the assertion then fails the test
                // before ExitCode is read from a process that has not exited, which would throw.
                Assert.True(p.WaitForExit(90000), "timed out: " + args[0]);
                return p.ExitCode;
            }
        }
        /// <summary>
        /// Three categories, one of which, 空分类, holds no folder, and three folders, two in 其他; the
        /// tests that count rows expect 3 from this.
        /// </summary>
        static Sandbox Box() => new Sandbox(new[] { "学习", "空分类", "其他" }, ("Alpha", "学习"), ("Beta", "其他"), ("Gamma", "其他"));
        /// <summary>
        /// Samples at fractions of the image size: for a 400 by 480 image, fx .1 and fy .25 read
        /// pixel (40, 120). Truncation keeps any fraction below 1 inside the bitmap.
        /// </summary>
        static Color At(string png, float fx, float fy) { using (var b = new Bitmap(png)) return b.GetPixel((int)(b.Width * fx), (int)(b.Height * fy)); }

        [Fact]
        public void Job13_SelftestWritesItsResult_StopsAtTheDriveLetterFixtureOnLinux() {
            using (var box = Box()) {
                string marker = Path.Combine(box.Root, "marker.txt");
                // Exit code 1 marks the failed self-test, yet the marker file still receives the
                // exception text.
                Assert.Equal(1, Run(box, "--selftest", marker));
                // Its fixture is saved with the drive root E:\, which Store.Key rejects on Linux.
                Assert.StartsWith("System.ArgumentException: 请输入绝对文件夹路径", File.ReadAllText(marker));
            }
        }

        [Fact]
        public void Job14_BootProbeReportsAReadyBoot() {
            using (var box = Box()) {
                string report = Path.Combine(box.Root, "boot.txt");
                Assert.Equal(0, Run(box, "--boot-probe", report));
                // The report has the same field layout as the boot log checked in WindowTests:
                // field 0 must not be -1, and fields 4, 5 and 7 read 3, True and True, with 3
                // matching Box's three folders.
                var fields = File.ReadAllText(report).Split(',');
                Assert.NotEqual("-1", fields[0]);
                Assert.Equal(new[] { "3", "True", "True" }, new[] { fields[4], fields[5], fields[7] });
            }
        }

        [Fact]
        public void Job15_PerfWritesTheCsvWithTheRowCount() {
            using (var box = Box()) {
                string csv = Path.Combine(box.Root, "perf.csv");
                Assert.Equal(0, Run(box, "--perf", csv));
                var fields = File.ReadAllText(csv).Split(',');
                // Seven fields: six non-negative integers, then the row count, 3 for Box.
                Assert.Equal(7, fields.Length);
                Assert.All(fields.Take(6), f => Assert.True(long.Parse(f) >= 0));
                Assert.Equal("3", fields[6]);
            }
        }

        [Fact]
        public void Job16_FolioAtlasDrawsThreeColumnsOfRowArt() {
            using (var box = Box()) {
                string png = Path.Combine(box.Root, "atlas.png");
                Assert.Equal(0, Run(box, "--folio-atlas", png));
                using (var b = new Bitmap(png)) {
                    // Three 400 px columns make 1200 px; each row is 52 px tall below a 38 px
                    // band, and the row count is Row.CycleRows plus Row.SpreadLength(0). The probe
                    // y 38 + 26 is the middle of the first row, at each column's centre x 200, 600
                    // and 1000.
                    Assert.Equal(new Size(1200, (Row.CycleRows + Row.SpreadLength(0)) * 52 + 38), b.Size);
                    for (int col = 0; col < 3; col++) Assert.NotEqual(Color.White.ToArgb(), b.GetPixel(col * 400 + 200, 38 + 26).ToArgb());
                }
            }
        }

        [Fact]
        public void Job17_SettingsShotPicturesTheDialog() {
            using (var box = Box()) {
                string png = Path.Combine(box.Root, "settings.png");
                Assert.Equal(0, Run(box, "--settings-shot", png));
                // Only minimum sizes are asserted; the actual size becomes the failure message.
                using (var b = new Bitmap(png)) Assert.True(b.Width >= 530 && b.Height >= 390, b.Size.ToString());
            }
        }

        [Fact]
        public void Job18_CategoryShotPicturesTheManagerInTheGivenStyle() {
            using (var box = Box()) {
                string png = Path.Combine(box.Root, "category.png");
                // The trailing 1 chooses the style, and the centre pixel must then match
                // Theme.C("#171A1B").
                Assert.Equal(0, Run(box, "--category-shot", png, "1"));
                using (var b = new Bitmap(png)) Assert.True(b.Width >= 790 && b.Height >= 450, b.Size.ToString());
                Assert.Equal(Theme.C("#171A1B").ToArgb(), At(png, .5f, .5f).ToArgb());
            }
        }

        [Fact]
        public void Job19_CurtainShotCoversAtTheHoldAndOpensToGrey() {
            using (var box = Box()) {
                string held = Path.Combine(box.Root, "held.png"), open = Path.Combine(box.Root, "open.png"), done = Path.Combine(box.Root, "done.png");
                // The last two arguments set the image size to 400 by 480; the run for done omits
                // them and comes out at 800 by 960.
                Assert.Equal(0, Run(box, "--curtain-shot", held, "2", "0.24", "400", "480"));
                Assert.Equal(0, Run(box, "--curtain-shot", open, "1", "0.8", "400", "480"));
                Assert.Equal(0, Run(box, "--curtain-shot", done, "0", "1"));
                int grey = Color.FromArgb(210, 210, 210).ToArgb();
                using (var b = new Bitmap(held)) Assert.Equal(new Size(400, 480), b.Size);
                // At 0.24 both opposite corners are still covered, so neither is the grey the
                // curtain reveals.
                Assert.NotEqual(grey, At(held, .02f, .02f).ToArgb());
                Assert.NotEqual(grey, At(held, .98f, .98f).ToArgb());
                // Opening, the upper half has left the left side and the lower half the right.
                Assert.Equal(grey, At(open, .1f, .25f).ToArgb());
                Assert.Equal(grey, At(open, .9f, .75f).ToArgb());
                // At .98 of the width the upper half is still covered, so at 0.8 the curtain has
                // only partly cleared.
                Assert.NotEqual(grey, At(open, .98f, .25f).ToArgb());
                using (var b = new Bitmap(done)) Assert.Equal(new Size(800, 960), b.Size);
                Assert.Equal(grey, At(done, .5f, .5f).ToArgb());
            }
        }

        [Fact]
        public void Job20_ShotCompositesTheBootOverlayAtItsProgress() {
            using (var box = Box()) {
                string png = Path.Combine(box.Root, "shot.png"), plain = Path.Combine(box.Root, "plain.png");
                // The same point is sampled in both images: with the boot overlay composited it
                // shows #082C2C, and without it #F5F2E9.
                Assert.Equal(0, Run(box, "--shot", png, "boot", "0", "40"));
                Assert.Equal(0, Run(box, "--shot", plain));
                Assert.Equal(Theme.C("#082C2C").ToArgb(), At(png, .5f, .2f).ToArgb());
                Assert.Equal(Theme.C("#F5F2E9").ToArgb(), At(plain, .5f, .2f).ToArgb());
            }
        }
    }
}
