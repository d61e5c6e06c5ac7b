/*
 * Checks that the icon Windows shows for the running executable matches the icon embedded as the
 * resource "FolderLaunch.BrandIcon", and exposes that resource as a 32x32 Icon. Verify loads the
 * resource again and compares the two images pixel by pixel. It throws if their sizes differ, or
 * if too many opaque pixels differ in colour.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace FolderLaunch {
    static internal class Brand {
        private static readonly Stream IconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FolderLaunch.BrandIcon");
        /// <summary>
        /// Built from the stream in the field above, which is kept in a field and not disposed.
        /// </summary>
        public static readonly Icon Icon = new Icon(IconStream, 32, 32);

        public static void Verify() {
            // The resource is reloaded at the size of the executable's associated icon, so both
            // images are requested at the same nominal size.
            using (Icon fileIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("FolderLaunch.BrandIcon"))
            using (Icon loaded = new Icon(resource, fileIcon.Width, fileIcon.Height))
            using (Bitmap fileBitmap = fileIcon.ToBitmap())
            using (Bitmap loadedBitmap = loaded.ToBitmap()) {
                if (fileBitmap.Width != loadedBitmap.Width || fileBitmap.Height != loadedBitmap.Height)
                    throw new Exception("icon dimensions " + fileBitmap.Size + " / " + loadedBitmap.Size);
                int visible = 0, mismatch = 0;
                for (int y = 0; y < fileBitmap.Height; y++)
                    for (int x = 0; x < fileBitmap.Width; x++) {
                        Color a = fileBitmap.GetPixel(x, y), b = loadedBitmap.GetPixel(x, y);
                        // Only pixels with alpha of 240 or more in both images take part.
                        if (a.A < 240 || b.A < 240) continue;
                        visible++;
                        // A pixel mismatches when its summed R, G and B differences exceed 18, for
                        // example 10 + 5 + 4 = 19.
                        if (Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) > 18) mismatch++;
                    }
                // Fails when no pixel is opaque, or when more than one in twenty differ: a fully
                // opaque 32x32 icon has 1024 pixels, so up to 51 may differ.
                if (visible == 0 || mismatch > visible / 20)
                    throw new Exception("PE visible icon mismatch " + mismatch + " / " + visible);
            }
        }
    }
}
