/*
 * Main chooses the data file and the theme style, applies that style, then branches on the first
 * argument. The diagnostic modes are perf timing, boot probe, self-test, atlas, settings,
 * category, curtain and window screenshots. Each writes its result to the path in args[1] and
 * returns before the normal path. With no mode argument the program runs as a single instance. A
 * named mutex decides which process is first; a later process signals a named event and exits, and
 * the first process polls that event on a UI timer to restore and activate its window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace FolderLaunch
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A folders.json beside the executable makes the program portable and takes
            // precedence; otherwise the path falls back to a subfolder of the Personal folder,
            // which is not checked for existence here.
            string exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            string portableDataPath = Path.Combine(exeFolder, "folders.json");
            string dataPath = File.Exists(portableDataPath) ? portableDataPath
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "一键文件夹", "folders.json");
            // Style precedence: --shot takes args[3] only when at least four arguments exist, so
            // "--shot out.png small 2" uses style 2 while "--shot out.png" reads the saved style;
            // --category-shot takes args[2]; --selftest forces 0. A non-numeric value makes
            // int.Parse throw before any mode runs.
            int bootStyle = args.Length > 3 && args[0] == "--shot" ? int.Parse(args[3])
                          : args.Length > 2 && args[0] == "--category-shot" ? int.Parse(args[2])
                          : args.Length > 0 && args[0] == "--selftest" ? 0
                          : Theme.ReadStyle(dataPath);
            // The style is applied before any MainForm is constructed in every branch below.
            Theme.Apply(bootStyle);
            // Perf mode writes one comma-separated line of timings and process counters to
            // args[1].
            if (args.Length >= 2 && args[0] == "--perf")
            {
                Stopwatch sw = Stopwatch.StartNew();
                using (MainForm perfForm = new MainForm(dataPath, true, false))
                {
                long afterCtor = sw.ElapsedMilliseconds;
                perfForm.ShowInTaskbar = false;
                perfForm.StartPosition = FormStartPosition.Manual;
                // The window is placed 5000 pixels left of and above the virtual screen, so it is
                // shown and painted but sits outside every monitor.
                perfForm.Location = new Point(SystemInformation.VirtualScreen.Left - 5000, SystemInformation.VirtualScreen.Top - 5000);
                perfForm.Show();
                // Update forces a synchronous paint and DoEvents drains queued messages, so
                // afterFirstPaint includes the first full paint, not just Show.
                perfForm.Update();
                Application.DoEvents();
                long afterFirstPaint = sw.ElapsedMilliseconds;
                long paintTicks;
                long recalcTicks;
                // PerfProbe returns a layout text and fills the two tick counts through out
                // parameters; all three go into the output line.
                string layoutDebug = perfForm.PerfProbe(out paintTicks, out recalcTicks);
                Process me = Process.GetCurrentProcess();
                // Process caches its property values, so Refresh is needed for HandleCount and
                // PrivateMemorySize64 to reflect the state after painting.
                me.Refresh();
                File.WriteAllText(args[1], afterCtor + "," + afterFirstPaint + "," + paintTicks + "," + recalcTicks + "," + me.HandleCount + "," + me.PrivateMemorySize64 + "," + layoutDebug);
                perfForm.Close();
                }
                return;
            }
            // Boot-probe mode reports either the form's boot report or "FAIL " plus the exception,
            // setting exit code 1 on failure.
            if (args.Length >= 2 && args[0] == "--boot-probe")
            {
                try
                {
                    // Opacity 0 would suppress OnPaint and make a black window look ready.
                    using (MainForm probe = new MainForm(dataPath, true, true))
                    {
                        probe.ShowInTaskbar = false;
                        probe.StartPosition = FormStartPosition.Manual;
                        probe.Location = new Point(SystemInformation.VirtualScreen.Left - 5000, SystemInformation.VirtualScreen.Top - 5000);
                        Stopwatch sw = Stopwatch.StartNew();
                        probe.Show();
                        // The loop pumps messages every 2 ms so the form can progress toward
                        // BootReady; it stops when ready, when the form is disposed, or after
                        // 15000 ms.
                        while (!probe.BootReady && !probe.IsDisposed && sw.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(2); }
                        // A form disposed before becoming ready also reaches this throw, since
                        // BootReady is still false.
                        if (!probe.BootReady) throw new Exception("boot timeout");
                        probe.TestUI();
                        File.WriteAllText(args[1], probe.BootReport());
                        probe.Close();
                    }
                }
                catch (Exception ex) { File.WriteAllText(args[1], "FAIL " + ex); Environment.ExitCode = 1; }
                return;
            }
            // Self-test runs checks in order and stops at the first failure; the marker file
            // receives either the PASS line or the exception text, with exit code 1 on failure.
            if (args.Length >= 2 && args[0] == "--selftest")
            {
                string marker = args[1];
                try
                {
                    // The "N" format gives 32 hex digits with no hyphens, so each run gets its own
                    // temporary folder; the inner finally deletes it recursively even when a check
                    // throws.
                    string sandbox = Path.Combine(Path.GetTempPath(), "folderlaunch-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(sandbox);
                    try
                    {
                        string p = Path.Combine(sandbox, "folders.json");
                        List<Entry> a = new List<Entry> { new Entry { name = "甲", path = @"E:\", group = "学习" } };
                        Store.Save(p, a);
                        // A drive root must keep its trailing backslash through Key, and the saved
                        // single entry must read back as exactly one.
                        if (Store.Key(@"E:\") != "E:\\" || Store.Read(p).Count != 1) throw new Exception("root");
                        bool duplicate = false;
                        // Paths that differ only in letter case ("E:\" and "e:\") must make
                        // Validate throw InvalidDataException; no exception means the check fails.
                        try { Store.Validate(new[] { a[0], new Entry { path = "e:\\", name = "dup" } }); }
                        catch (InvalidDataException) { duplicate = true; }
                        if (!duplicate) throw new Exception("duplicate");
                        a.Add(new Entry { name = "乙", path = @"C:\Windows", group = "其他" }); Store.Save(p, a);
                        // After the second save the file holds two entries and the .bak copy holds
                        // the previous single entry, so Save keeps the prior content as a backup.
                        if (Store.Read(p).Count != 2 || Store.Read(p + ".bak").Count != 1) throw new Exception("atomic backup");
                        MainForm iconForm = new MainForm(p, false, false);
                        try
                        {
                            iconForm.TestUI();
                            // The form must show an icon whose handle is the same as Brand.Icon's
                            // handle.
                            if (!iconForm.ShowIcon || iconForm.Icon.Handle != Brand.Icon.Handle) throw new Exception("window icon mismatch");
                        }
                        finally { iconForm.Dispose(); }
                        string configPath = Path.Combine(sandbox, "categories.json");
                        List<Entry> configured = new List<Entry> { new Entry { name = "甲", path = @"E:\", group = "学习" }, new Entry { name = "乙", path = @"C:\Windows", group = "学习" } };
                        // The category list includes a category with no folders, and ReadConfig
                        // must keep it along with the order-independent count of three.
                        Store.Save(configPath, configured, new List<string> { "学习", "空分类", "其他" });
                        Config loadedConfig = Store.ReadConfig(configPath);
                        if (loadedConfig.categories.Count != 3 || !loadedConfig.categories.Contains("空分类") || loadedConfig.folders.Count != 2)
                            throw new Exception("category persistence");
                        MainForm catForm = new MainForm(configPath, false, false);
                        try { catForm.TestUI(); catForm.TestCategories(); }
                        finally { catForm.Dispose(); }
                        // Writing style 2 then style 1 checks both first persistence and that a
                        // later save replaces the earlier value.
                        Theme.SaveStyle(p, 2);
                        if (Theme.ReadStyle(p) != 2) throw new Exception("style persistence");
                        Theme.SaveStyle(p, 1);
                        if (Theme.ReadStyle(p) != 1) throw new Exception("style replacement");
                        // For each of the styles 0, 1 and 2, five foreground/background pairs must
                        // reach a contrast ratio of at least 4.5.
                        for (int z = 0; z < 3; z++)
                        {
                            Theme.Apply(z);
                            if (Theme.Contrast(Theme.Ink, Theme.Paper) < 4.5 || Theme.Contrast(Theme.Muted, Theme.Paper) < 4.5
                                || Theme.Contrast(Theme.Paper, Theme.Forest) < 4.5 || Theme.Contrast(Theme.Ink, Theme.Lime) < 4.5
                                || Theme.Contrast(Theme.Ink, Theme.Hover) < 4.5) throw new Exception("theme contrast " + z);
                        }
                        // Style 0 is restored, then two text colours are checked against each of
                        // three surfaces, first for one set of literals and then for another.
                        Theme.Apply(0);
                        foreach (string surface in new[] { "#F0E5D0", "#F7D9B8", "#E5C6A2" })
                            if (Theme.Contrast(Theme.C("#202727"), Theme.C(surface)) < 4.5 || Theme.Contrast(Theme.C("#50483D"), Theme.C(surface)) < 4.5)
                                throw new Exception("survey record contrast");
                        foreach (string surface in new[] { "#F4F3EF", "#E1E8F1", "#CDDCEC" })
                            if (Theme.Contrast(Theme.C("#191D25"), Theme.C(surface)) < 4.5 || Theme.Contrast(Theme.C("#505968"), Theme.C(surface)) < 4.5)
                                throw new Exception("cathedral record contrast");
                        // The theme form runs its checks under style 0, then under styles 1 and 2,
                        // and is returned to style 0 so the contrast check after it runs against
                        // style 0.
                        MainForm themeForm = new MainForm(p, true, false);
                        try
                        {
                            themeForm.TestSettingsEntry();
                            themeForm.TestUI();
                            themeForm.TestMotion();
                            themeForm.TestStartup();
                            for (int z = 1; z <= 2; z++)
                            {
                                themeForm.ChangeStyle(z, false);
                                themeForm.TestUI();
                            }
                            themeForm.ChangeStyle(0, false);
                        }
                        finally { themeForm.Dispose(); }
                        Brand.Verify();
                        if (Theme.Contrast(Theme.Ink, Theme.Paper) < 4.5 || Theme.Contrast(Theme.Muted, Theme.Paper) < 4.5
                            || Theme.Contrast(Theme.Paper, Theme.Forest) < 4.5 || Theme.Contrast(Theme.Ink, Theme.Lime) < 4.5
                            || Theme.Contrast(Theme.Ink, Theme.Hover) < 4.5) throw new Exception("text contrast");
                        // When a requested font family is unavailable the returned Font carries a
                        // substituted name, so comparing Name detects a fallback; the font is
                        // disposed either way.
                        using (Font cjk = Theme.PX(20, true)) { if (cjk.Name != "Noto Sans SC") throw new Exception("CJK font fallback: " + cjk.Name); }
                        using (Font mono = Theme.Mono(20, true)) { if (mono.Name != "Cascadia Mono") throw new Exception("mono font fallback: " + mono.Name); }
                        // Required values: (0,0,0,false) gives 0, (13,13,2,true) gives 2/13,
                        // (13,13,2,false) gives 1 and (13,20,0,false) gives 1; the comparisons use
                        // exact float equality.
                        if (FooterArt.Ratio(0, 0, 0, false) != 0 || FooterArt.Ratio(13, 13, 2, true) != 2f / 13f
                            || FooterArt.Ratio(13, 13, 2, false) != 1 || FooterArt.Ratio(13, 20, 0, false) != 1) throw new Exception("ratio");
                        // Container width is 88 for one row and rows × 56 otherwise, e.g. 5 rows
                        // gives 280. Geometry must satisfy cut[0] = 2 × (130 − cut[2]) and cut[1]
                        // = 2 × (cut[2] − cut[3]) within 0.01, with cut[3] not negative. For
                        // example, cut[2] = 100 requires cut[0] = 60.
                        foreach (int rows in new[] { 1, 2, 5, 11, 100 })
                        {
                            float containerWidth = rows == 1 ? 88 : rows * 56;
                            float[] cut = Section.Geometry(130, containerWidth, 1f);
                            if (Math.Abs((130f - cut[2]) * 2f - cut[0]) > .01f
                                || Math.Abs((cut[2] - cut[3]) * 2f - cut[1]) > .01f || cut[3] < 0) throw new Exception("cut geometry " + rows);
                        }
                        // Malformed JSON in the main file must make Read throw, while the .bak
                        // file still reads back one entry.
                        File.WriteAllText(p, "{bad"); bool badFailed = false; try { Store.Read(p); } catch { badFailed = true; }
                        if (!badFailed || Store.Read(p + ".bak").Count != 1) throw new Exception("malformed recovery");
                    }
                    finally { Directory.Delete(sandbox, true); }
                    // The PASS line is written only after the sandbox has been deleted; a failing
                    // delete lands in the catch and writes its exception instead.
                    File.WriteAllText(marker, "PASS root path, duplicate, atomic save, backup, corrupted config rejection, UI search/group/selection/reset, Noto/Cascadia, 2:1 cut (1/2/5/11/100), ratio, brand icon, contrast, category persistence, total/filtered counts, rename/migration/delete, partial and bulk staged move, category/folder sort, style persistence/contrast, gear click -> modal theme button -> live switch (5 cycles), alternate record contrast, chapter geometry and data");
                }
                catch (Exception ex) { File.WriteAllText(marker, ex.ToString()); Environment.ExitCode = 1; }
                return;
            }
            // The atlas draws three 400-pixel columns, one per art variant, with segment rows of
            // 52 pixels each below a 38-pixel title band.
            if (args.Length >= 2 && args[0] == "--folio-atlas")
            {
                int rowHeight = 52, segment = Row.CycleRows + Row.SpreadLength(0);
                using (Bitmap atlas = new Bitmap(1200, segment * rowHeight + 38))
                {
                    using (Graphics g = Graphics.FromImage(atlas))
                    {
                        g.Clear(Color.White); g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        for (int col = 0; col < 3; col++)
                        {
                            using (Font title = new Font("Arial", 14, FontStyle.Bold)) g.DrawString(new[] { "WULING", "LONE STAR", "MASSES TRAVELS" }[col], title, Brushes.Black, col * 400 + 10, 8);
                            for (int cycle = 0; cycle < segment; cycle++)
                            {
                                // SpreadAt reports the spread index for this row and sets the
                                // spread's first row; len is not used here.
                                int first, len; int spread = Row.SpreadAt(cycle, out first, out len);
                                // Save and Restore wrap the translation so each cell starts from
                                // the untransformed origin instead of accumulating offsets.
                                GraphicsState cell = g.Save(); g.TranslateTransform(col * 400, cycle * rowHeight + 38);
                                Row.DrawFolioArt(g, 12, 388, rowHeight, 1f, col, cycle, segment, "其他", false);
                                // Only the first row of a spread also shows the spread number,
                                // numbered from 1.
                                using (Font number = new Font("Arial", 10)) g.DrawString((cycle + 1).ToString("00") + (cycle == first ? " / " + (spread + 1).ToString("00") : ""), number, Brushes.Black, 4, 18);
                                // A faint semi-transparent rule marks the bottom edge of each row.
                                using (Pen rule = new Pen(Color.FromArgb(55, 100, 100, 100))) g.DrawLine(rule, 12, rowHeight - 1, 388, rowHeight - 1);
                                g.Restore(cell);
                            }
                        }
                        atlas.Save(args[1]);
                    }
                }
                return;
            }
            // Settings-shot shows the form hidden at opacity 0 and off-screen, then
            // PreviewSettings writes its image to args[1].
            if (args.Length >= 2 && args[0] == "--settings-shot")
            {
                using (MainForm settingsForm = new MainForm(dataPath, true, false))
                {
                    settingsForm.ShowInTaskbar = false;
                    settingsForm.Opacity = 0;
                    settingsForm.StartPosition = FormStartPosition.Manual;
                    settingsForm.Location = new Point(SystemInformation.VirtualScreen.Left - 5000, SystemInformation.VirtualScreen.Top - 5000);
                    settingsForm.Show();
                    Application.DoEvents();
                    settingsForm.PreviewSettings(args[1]);
                    settingsForm.Close();
                }
                return;
            }
            if (args.Length >= 2 && args[0] == "--category-shot")
            {
                // The style for this mode was already taken from args[2] when the theme was
                // applied.
                using (MainForm categoryForm = new MainForm(dataPath, true, false))
                    categoryForm.ManageCategories(null, false, args[1]);
                return;
            }
            // Curtain-shot needs style and phase; width and height default to 800 × 960 unless
            // args[4] and args[5] are given.
            if (args.Length >= 4 && args[0] == "--curtain-shot")
            {
                int style = int.Parse(args[2]);
                // The invariant culture makes "0.5" parse the same regardless of the system's
                // decimal separator.
                float phase = float.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture);
                using (ThemeCurtain curtain = new ThemeCurtain(style, null))
                {
                    curtain.Size = new Size(args.Length > 4 ? int.Parse(args[4]) : 800, args.Length > 5 ? int.Parse(args[5]) : 960);
                    curtain.SetPhase(phase);
                    using (Bitmap art = new Bitmap(curtain.Width, curtain.Height))
                    using (Graphics g = Graphics.FromImage(art))
                    {
                        // The light grey background makes the curtain's transparent areas visible
                        // in the saved image.
                        g.Clear(Color.FromArgb(210, 210, 210));
                        curtain.Composite(g);
                        art.Save(args[1]);
                    }
                }
                return;
            }
            // The variant in args[2] is matched by several independent checks, so one name can
            // trigger more than one: "boot-small" both resizes and runs DemoBoot, and
            // "motion-small" resizes and draws a motion frame.
            if (args.Length >= 2 && args[0] == "--shot")
            {
                using (MainForm shotForm = new MainForm(dataPath, true, false))
                {
                shotForm.ShowInTaskbar = false;
                shotForm.Opacity = 0;
                shotForm.StartPosition = FormStartPosition.Manual;
                shotForm.Location = new Point(SystemInformation.VirtualScreen.Left - 5000, SystemInformation.VirtualScreen.Top - 5000);
                shotForm.Show(); Application.DoEvents();
                shotForm.TestUI();
                if (args.Length > 2 && args[2] == "manage") shotForm.DemoManage();
                if (args.Length > 2 && args[2].StartsWith("boot"))
                {
                    // int.TryParse writes 0 on failure, so a non-numeric fifth argument gives seed
                    // 0, not 67; the float parses below likewise fall to 0.
                    int seed = 67; if (args.Length > 4) int.TryParse(args[4], out seed);
                    if (args[2] == "boot-small") shotForm.Size = new Size(590, 540);
                    shotForm.DemoBoot(seed);
                }
                if (args.Length > 2 && (args[2] == "small" || args[2] == "motion-small" || args[2] == "startup-small")) shotForm.Size = new Size(590, 540);
                if (args.Length > 2 && args[2] == "search") shotForm.OpenSearchForPreview();
                if (args.Length > 2 && args[2] == "hires")
                {
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    // Hi-res mode caps the client area at 1600 × 1920 and keeps it 40 by 70 pixels
                    // inside the primary working area.
                    shotForm.ClientSize = new Size(Math.Min(1600, wa.Width - 40), Math.Min(1920, wa.Height - 70));
                }
                if (args.Length > 2 && (args[2] == "bottom" || args[2] == "pointer")) shotForm.ScrollForPreview();
                if (args.Length > 2 && args[2] == "pointer") shotForm.DemoPointerFrame();
                if (args.Length > 2 && args[2].StartsWith("motion"))
                {
                    float progress = 0.24f;
                    if (args.Length > 4) float.TryParse(args[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out progress);
                    shotForm.DemoMotionFrame(progress);
                }
                if (args.Length > 2 && args[2].StartsWith("startup"))
                {
                    float startupPhase = 0.55f;
                    if (args.Length > 4) float.TryParse(args[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out startupPhase);
                    shotForm.DemoStartup(startupPhase);
                }
                // Layout and pending messages are flushed so size and demo changes appear before
                // capture. The window is then drawn to a bitmap and the motion, startup or boot
                // overlay is composited on top before saving.
                shotForm.PerformLayout(); Application.DoEvents();
                using (Bitmap bmp = new Bitmap(shotForm.Width, shotForm.Height)) { shotForm.DrawToBitmap(bmp, new Rectangle(0, 0, shotForm.Width, shotForm.Height)); if (args.Length > 2 && args[2].StartsWith("motion")) shotForm.CompositeMotion(bmp); if (args.Length > 2 && args[2].StartsWith("startup")) shotForm.CompositeStartup(bmp); if (args.Length > 2 && args[2].StartsWith("boot")) shotForm.CompositeBoot(bmp); bmp.Save(args[1]); }
                shotForm.Close();
                }
                return;
            }
            // Normal run: single-instance guard.
            bool created;
            // The mutex is requested as initially owned; created is false when another process in
            // the same session already holds the name.
            using (Mutex mutex = new Mutex(true, @"Local\FolderLaunchCommercialV3", out created))
            {
                if (!created)
                {
                    try
                    {
                        // OpenExisting throws if the first instance has not created the event yet;
                        // that failure is swallowed and this process exits without activating
                        // anything.
                        using (EventWaitHandle other = EventWaitHandle.OpenExisting(@"Local\FolderLaunchActivateV3")) other.Set();
                    }
                    catch { }
                    return;
                }
                // An auto-reset event releases one wait per Set and then resets, so each later
                // launch yields one activation.
                using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\FolderLaunchActivateV3"))
                using (MainForm form = new MainForm(dataPath, false, true))
                using (System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer { Interval = 300 })
                {
                    // The timer ticks on the UI thread every 300 ms, and WaitOne(0) checks without
                    // blocking, so the form can be touched directly here.
                    watcher.Tick += delegate(object s, EventArgs e)
                    {
                        if (activate.WaitOne(0))
                        {
                            // A minimized window is restored first, because activating it alone
                            // would leave it minimized.
                            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                            form.Activate(); form.BringToFront();
                        }
                    };
                    watcher.Start();
                    // Opt-in diagnostics only; normal users write no boot files and pay one well-predicted branch.
                    if (args.Length >= 2 && args[0] == "--boot-log") form.BootLog = args[1];
                    // Run blocks until the form closes; the using blocks then dispose the timer,
                    // form, event and mutex in reverse order of creation.
                    Application.Run(form);
                }
            }
        }
    }
}
