/*
 * Parses a signature into strokes kept in static state, then draws them on a fixed 512 by 207
 * white bitmap. Load must run before Draw, and Draw renders whatever the last Load left. Because
 * the strokes are static, all callers share one signature.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;

namespace HardwareLibrary
{
    /// <summary>
    /// Draws an Ingenico RBA device's signature: ASCII points "x,y" separated by '^', where "~"
    /// lifts the pen. The strokes are scaled to fit the signature box.
    /// </summary>
    public static class IngenicoSignature
    {
        private const int Width = 512;
        private const int Height = 207;

        private static List<List<Point>> _strokes = new List<List<Point>>();

        public static void Load(byte[] data, int length)
        {
            // Starts with one empty stroke so the first points have a list to go into.
            _strokes = new List<List<Point>> { new List<Point>() };
            foreach (var token in Encoding.ASCII.GetString(data, 0, length).Split('^'))
            {
                var pair = token.Split(',');
                int x, y;
                // Tokens that are not two integers are skipped. For example, "1,2^3,4^~^5,6" gives
                // the strokes [(1,2),(3,4)] and [(5,6)].
                if (pair.Length == 2 && int.TryParse(pair[0], out x) && int.TryParse(pair[1], out y))
                {
                    _strokes.Last().Add(new Point(x, y));
                }
                if (token.Contains("~"))
                {
                    _strokes.Add(new List<Point>());
                }
            }
        }

        public static Bitmap Draw()
        {
            var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            var points = _strokes.SelectMany(s => s).ToList();
            using (var g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, 2))
            {
                g.Clear(Color.White);
                if (points.Count == 0)
                {
                    return bitmap;
                }
                // One scale for both axes keeps the aspect ratio. With max X 1022 and max Y 206 it
                // is min(511/1022, 206/206) = 0.5. Max(1, …) avoids dividing by zero when every
                // coordinate is 0.
                var scale = System.Math.Min((Width - 1f) / System.Math.Max(1, points.Max(p => p.X)), (Height - 1f) / System.Math.Max(1, points.Max(p => p.Y)));
                // Strokes with a single point are skipped because DrawLines needs at least two
                // points.
                foreach (var stroke in _strokes.Where(s => s.Count > 1))
                {
                    g.DrawLines(pen, stroke.Select(p => new PointF(p.X * scale, p.Y * scale)).ToArray());
                }
            }
            return bitmap;
        }
    }
}
