/*
 * Saves signatures in several pad formats as BMP, JPEG and PCL through the static
 * HardwareLibrary.Utilities methods, building each format's signature text in the test. Rba
 * encodes strokes as an RBA device string, Png draws a small image for the PNG-based prefix, and
 * Signature picks the text for a test row. InFolder gives each test a fresh relative folder for
 * the save calls, resolves its full path for reading the files back, and deletes it afterwards.
 * Unreadable inputs must make every save method return false.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using HardwareLibrary;
using Sig = HardwareLibrary.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// HardwareLibrary.Utilities draws through static state, so these run in one collection.
    /// </summary>
    [Collection("Signatures")]
    public class BaseLibrarySignatureTests
    {
        /// <summary>
        /// Twelve one-based positions where Rba puts a blank.
        /// </summary>
        static readonly int[] Primes = { 1, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37 };

        static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// An Ingenico RBA signature: each point as four absolute-position bytes, 'p' ending a stroke,
        /// and the twelve check characters (blanks here) at the places the reader removes them from.
        /// </summary>
        static string Rba(params int[][] strokes)
        {
            var sb = new StringBuilder();
            foreach (var stroke in strokes)
            {
                for (var i = 0; i < stroke.Length; i += 2)
                {
                    int x = stroke[i], y = stroke[i + 1];
                    // Each point becomes four characters covering 11-bit coordinates: bits 9-10 of
                    // x and y in the first, bits 3-8 of x, bits 3-8 of y, then the low three bits
                    // of both. For (100, 50): 0x60, 0x20 + 12, 0x20 + 6 and 0x20 + (4 << 3) + 2.
                    sb.Append((char)(0x60 + (((x >> 9) & 3) << 2) + ((y >> 9) & 3))).Append((char)(0x20 + ((x >> 3) & 0x3F)))
                      .Append((char)(0x20 + ((y >> 3) & 0x3F))).Append((char)(0x20 + ((x & 7) << 3) + (y & 7)));
                }
                sb.Append('p');
            }
            var signature = sb.ToString();
            // Inserting from the largest position down shifts each earlier-placed blank right, so
            // the blank for the i-th position p lands at p - 1 + i (3 at 3, 5 at 6); deleting at p
            // - 1 in ascending order from the shrinking string removes exactly these.
            for (var i = Primes.Length - 1; i >= 0; i--)
            {
                signature = signature.Insert(Primes[i] - 1, " ");
            }
            return signature;
        }

        static string Png(Action<Graphics> draw, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    // A white background means the ink checks count only what draw adds.
                    g.Clear(Color.White);
                    draw(g);
                }
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        static string Signature(string form)
        {
            // The same point list feeds both MT30 and D210, which differ only by prefix.
            const string points = "10,10^60,100^110,10^160,100^0,65535^30,55^90,60^140,55^~";
            var rba = Rba(new[] { 100, 50, 400, 300, 700, 60, 1000, 320, 1300, 80 }, new[] { 200, 200, 1700, 200, 1800, 350, 1850, 100 });
            switch (form)
            {
                case "MT30": return Sig.MT30PRESIG + B64(points);
                case "D210": return Sig.D210PRESIG + B64(points);
                case "Magtek": return "MAIP:" + Convert.ToBase64String(new byte[] { 10, 10, 100, 100, 190, 10, 0, 255, 20, 60, 180, 60 });
                case "RBA raw": return rba;
                case "RBA Base64": return B64(rba);
                // iSC250 wraps a Base64 RBA string of its own strokes behind a text prefix.
                case "iSC250": return "iSC250:" + B64(Rba(new[] { 20, 20, 100, 130, 200, 20, 300, 130, 420, 20, 440, 100 }, new[] { 50, 75, 400, 75, 410, 140 }));
                case "RBADevice": return Sig.RBADEVICEPRESIG + B64("10,10^200,150^400,10^~^50,80^350,80^~");
                // Any other form name, such as the TransLink row, gets a Base64 PNG ellipse behind
                // PRECIDIAPRESIG.
                default: return Sig.PRECIDIAPRESIG + Png(g => g.DrawEllipse(new Pen(Color.Black, 4), 10, 10, 100, 40), 120, 60);
            }
        }

        /// <summary>A new relative folder: the code puts it under the original working directory.</summary>
        static void InFolder(Action<string, string> test)
        {
            var folder = "signature-tests-" + Guid.NewGuid().ToString("N");
            // Save calls take the relative name and resolve it against the original working
            // directory; the resolved path is what the test opens to read the files.
            var path = FilePathHelper.GetPathFromOriginalWorkingDirectory(folder);
            try { test(folder, path); }
            finally { if (Directory.Exists(path)) Directory.Delete(path, true); }
        }

        [Theory]
        [InlineData("MT30")]
        [InlineData("D210")]
        [InlineData("Magtek")]
        [InlineData("RBA raw")]
        [InlineData("RBA Base64")]
        [InlineData("iSC250")]
        [InlineData("RBADevice")]
        [InlineData("TransLink")]
        public void SavesSignatureAsBmpJpgAndPcl(string form)
        {
            var signature = Signature(form);
            InFolder((folder, path) =>
            {
                Assert.True(Sig.SaveSignatureAsBmp(signature, folder + "/s.bmp"));
                Assert.True(Sig.SaveSignatureAsJPG(signature, folder + "/s.jpg"));
                Assert.True(Sig.SaveSignatureAsPCL(signature, folder + "/s.pcl"));

                using (var bmp = new Bitmap(Path.Combine(path, "s.bmp")))
                using (var jpg = new Bitmap(Path.Combine(path, "s.jpg")))
                {
                    // 205 by 83 matches a 512 by 207 drawing kept at 40% (204.8 and 82.8 rounded);
                    // the next test's 256 by 104 matches 50%.
                    Assert.Equal(new Size(205, 83), bmp.Size);
                    Assert.Equal(bmp.Size, jpg.Size);
                    // At least 100 dark pixels and at most a quarter of the image.
                    var ink = Enumerable.Range(0, bmp.Width).Sum(x => Enumerable.Range(0, bmp.Height).Count(y => bmp.GetPixel(x, y).R < 160));
                    Assert.InRange(ink, 100, bmp.Width * bmp.Height / 4);
                }
                var pcl = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(path, "s.pcl")));
                // PCL raster setup: presentation mode, 300 dpi resolution, start raster, zero top
                // margin, then the first row transfer; the file must close with the end-raster
                // command.
                Assert.StartsWith("\u001B*r0F\u001B*t0300R\u001B*r1A\u001B&l0E\u001B*b", pcl);
                Assert.EndsWith("\u001B*rB", pcl);
            });
        }

        [Fact]
        public void SavesTheBmpAndJpgAtTheReductionSet()
        {
            // The reduction is set on an instance but read by the static save methods, so it is
            // put back to 60 in finally for the other tests in this collection.
            var utilities = new Sig(null) { SignatureReduction = 50 };
            InFolder((folder, path) =>
            {
                try
                {
                    Assert.True(Sig.SaveSignatureAsBmp(Signature("MT30"), folder + "/s.bmp") && Sig.SaveSignatureAsJPG(Signature("MT30"), folder + "/s.jpg"));
                    using (var bmp = new Bitmap(Path.Combine(path, "s.bmp")))
                    using (var jpg = new Bitmap(Path.Combine(path, "s.jpg")))
                        Assert.Equal(new[] { new Size(256, 104), new Size(256, 104) }, new[] { bmp.Size, jpg.Size });
                }
                finally { utilities.SignatureReduction = 60; }
            });
        }

        [Fact]
        public void ShowSignatureWithNoScreenReportsItAndReturns()
        {
            // The predicate accepts any ShowException; only its message text is checked.
            var shown = Helpers.Sent<Messaging.Messages.ShowException>(() => new Sig(new EasyIntegrator()).ShowSignature(Signature("MT30")), e => true);
            Assert.StartsWith("Unable to show signature", shown.Exception.Message);
        }

        [Theory]
        [InlineData("   ")]
        [InlineData("10,10^20,20^65535,65535^~")] // Clover: no drawing for it
        [InlineData("MT30:not base64!")]
        public void SignatureThatCannotBeDrawnIsNotSaved(string signature)
        {
            // Blank text, an unrecognised point list and a prefix followed by invalid Base64 must
            // each fail all three saves.
            InFolder((folder, path) =>
            {
                Assert.False(Sig.SaveSignatureAsBmp(signature, folder + "/s.bmp"));
                Assert.False(Sig.SaveSignatureAsJPG(signature, folder + "/s.jpg"));
                Assert.False(Sig.SaveSignatureAsPCL(signature, folder + "/s.pcl"));
            });
        }

        [Fact]
        public void PclRasterPutsEachPixelInItsOwnColumn()
        {
            // A 16 by 1 image with black pixels at x = 0 and x = 15 fills exactly two raster
            // bytes.
            var image = Png(g => { g.FillRectangle(Brushes.Black, 0, 0, 1, 1); g.FillRectangle(Brushes.Black, 15, 0, 1, 1); }, 16, 1);
            InFolder((folder, path) =>
            {
                Assert.True(Sig.SaveSignatureAsPCL(Sig.PRECIDIAPRESIG + image, folder + "/s.pcl"));
                var pcl = File.ReadAllBytes(Path.Combine(path, "s.pcl"));
                // The row command for two bytes is five characters long, so adding 5 reaches the
                // data; ASCII keeps string and byte indexes equal.
                var row = Encoding.ASCII.GetString(pcl).IndexOf("\u001B*b2W", StringComparison.Ordinal) + 5;
                // Pixel 0 is the top bit of the first byte (0x80) and pixel 15 the low bit of the
                // second (0x01), so black is a set bit.
                Assert.Equal(new byte[] { 0x80, 0x01 }, pcl.Skip(row).Take(2).ToArray());
            });
        }
    }
}
