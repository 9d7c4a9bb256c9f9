/*
 * Turns signature strings captured by several card-terminal families into bitmaps, then shows them
 * in a dialog or saves them as BMP, JPEG or PCL files. GetBitmap is the single entry point: it
 * picks a decoder from the string's prefix or suffix, strips that prefix, base64-decodes where
 * needed and hands off to a per-device drawer. The Ingenico path keeps state:
 * GetValuesFromSignature fills static point arrays and bounds that ScaleX, ScaleY and IngenicoDraw
 * then read, so a decode and its draw must run as one sequence. The save methods share the
 * SignatureReduction percentage, a static field that every instance's property reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using log4net;
using System.Runtime.InteropServices;
using System.Threading;
using CipEiServerWpf.Interfaces;
using Messaging;
using M = Messaging.Messages;
using SimpleInjector;
using IOC;
using ZalraVex.Interface;

namespace HardwareLibrary
{
    /// <summary>
    /// ClassInterfaceType.None stops COM from generating a class interface, so COM clients reach
    /// this class only through IUtilities.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Utilities : IUtilities
    {
        /// <summary>
        /// Used only for logging from ShowSignature.
        /// </summary>
        readonly IEasyIntegrator _easyIntegrator;
        
        /// <summary>
        /// Static backing field, so the instance property reads and writes one value shared by
        /// every Utilities instance.
        /// </summary>
        static bool _signatureCanceled;
        public bool signatureCanceled { get { return _signatureCanceled; } set { _signatureCanceled = value; } }

        const int PictureBoxWidth = 512;
        const int PictureBoxHeight = 207;
        #region Ingenico
        private static int xMax;
        private static int xMin;
        private static int yMax;
        private static int yMin;
        static bool _requestAgain = true;
        public bool requestAgain { get { return _requestAgain; } set { _requestAgain = value; } }

        static bool _showDialog = true;
        public bool showDialog { get { return _showDialog; } set { _showDialog = value; } }

        public int SignatureReduction { get { return m_SignatureReduction; } set { m_SignatureReduction = value; } }

        /// <summary>
        /// Percentage by which the static save methods shrink the 512×207 drawing. A save resets
        /// values outside 0 to 100 to 60, and with 60 the saved image is 205×83.
        /// </summary>
        static int m_SignatureReduction = 60;

        /// <summary>
        /// Points from the latest GetValuesFromSignature call. Index 0 always holds the -11
        /// separator, so real points start at 1 and _numPoints counts the separator too.
        /// </summary>
        private static int _numPoints = 0;
        private static int[] x;
        private static int[] y;

        /// <summary>
        /// One-based positions of the twelve check characters. GetRawSignature removes these
        /// characters, and GetApproval reads the same characters as the approval text.
        /// </summary>
        static readonly int[] _primes = new int[]
        {
            1,
            3,
            5,
            7,
            11,
            13,
            17,
            19,
            23,
            29,
            31,
            37
        };

        /// <summary>
        /// Approval text from the latest decode, drawn at the lower left of the Ingenico bitmap.
        /// </summary>
        private static string approval = "";

        /// <summary>
        /// Graphics scale for the Magtek and PAX drawers: a device coordinate of 100 lands at pixel
        /// 160.
        /// </summary>
        const float PCL_SHOW_SCALE = 1.6f;
        #endregion
        /// <summary>
        /// Prefixes that tag a signature's device family; GetBitmap and DetermineSelectedPinpad
        /// test and strip them. PaxDraw strips five characters, the length shared by MT30PRESIG and
        /// D210PRESIG.
        /// </summary>
        internal const string PRESIGNATURE = "MAIP:";
        private const string ISC250PRESIG = "iSC250:";
        public const string RBADEVICEPRESIG = "RBADevice:";
        public const string MT30PRESIG = "MT30:";
        public const string D210PRESIG = "D210:";
        public const string PRECIDIAPRESIG = "TransLink:";

        /// <summary>
        /// PaxDraw doubles MT30 X values; D210 X values are used as they are.
        /// </summary>
        const double _mt30XMultiplier = 2;

        public Utilities(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
        }

        /// <summary>
        /// Publishes the signature and a progress text on the message bus, then opens the screen's
        /// dialog and waits for it to close. Any failure, including one raised on the dialog
        /// thread, is logged and published as a ShowException message rather than thrown to the
        /// caller.
        /// </summary>
        public void ShowSignature(string signature)
        {
            try
            {
                // The dialog runs on its own STA thread, which WPF requires for windows. Join
                // blocks the caller until the dialog closes; what the thread throws is thrown
                // again here.
                Exception error = null;
                Thread newThread = new Thread(() =>
                {
                    try
                    {
                        // The screen is resolved inside a lifetime scope, so scoped services it
                        // depends on live until the dialog closes and are released afterwards.
                        using (IOC.Kernel.Container.BeginLifetimeScope())
                        {
                            var sc = IOC.Kernel.Container.GetInstance<ICipScreen>();
                            // Both messages go out after the screen is resolved and before
                            // ShowDialog blocks this thread.
                            MessageBus.Send<M.SignatureCaptured>(new M.SignatureCaptured() {Signature = signature});
                            MessageBus.Send<M.UpdateProgressLabel>(new M.UpdateProgressLabel() { Text = "Display Signature"});
                            sc.ShowDialog();
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                }) {IsBackground = false};
                newThread.SetApartmentState(ApartmentState.STA);
                newThread.Start();
                newThread.Join();
                if (error != null)
                    throw error;
            }
            catch (Exception ex)
            {
                _easyIntegrator.Log.log(string.Format("Exception in Utilities.ShowSignature : {0}", ex.Message), Verbosity.Low);
                MessageBus.Send<M.ShowException>(new M.ShowException()
                {
                    Exception = new Exception("Unable to show signature. Probably wrong format. Error " + ex.Message)
                });
            }
        }

        /// <summary>
        /// Save signature as BMP To A File...
        /// </summary>
        /// <param name="signature">string signature</param>
        /// <param name="fileName">filename as string</param>
        /// <returns>True/False</returns>
        public static bool SaveSignatureAsBmp(string signature, string fileName)
        {
            MessageBus.Send<M.LogMessage>(new M.LogMessage() { Text = string.Format("Saving signature as BMP to file: {0}", fileName) });
            // Empty or whitespace input returns false before any directory or file is touched; the
            // log message above is sent in every case.
            if (string.IsNullOrWhiteSpace(signature)) return false;
            try
            {
                // The file name is resolved against the original working directory, and a missing
                // parent directory is created.
                var path = FilePathHelper.GetPathFromOriginalWorkingDirectory(fileName);
                var parent = Directory.GetParent(path);
                if(!Directory.Exists(parent.FullName)) 
                    Directory.CreateDirectory(parent.FullName);
                
                using (Bitmap map = GetBitmap(signature))
                {
                    // An out-of-range reduction is corrected in the shared static field, so the
                    // corrected 60 also applies to later saves. Example: 60 gives 512×0.4 = 204.8
                    // and 207×0.4 = 82.8, which Convert.ToInt16 rounds to 205 and 83.
                    if (m_SignatureReduction < 0 || m_SignatureReduction > 100) m_SignatureReduction = 60;
                    int x = Convert.ToInt16(PictureBoxWidth*(1 - (m_SignatureReduction/100.0)));
                    int y = Convert.ToInt16(PictureBoxHeight*(1 - (m_SignatureReduction/100.0)));
                    Size newsize = new Size(x, y); // reduce? reduces quality.
                    using (Bitmap source = new Bitmap(x, y, PixelFormat.Format24bppRgb))
                    using (Graphics g = Graphics.FromImage(source))
                    {
                        g.ScaleTransform(40, 40);
                        g.DrawImage(source, new Point(0, 0));
                        // Bitmap(Image, Size) scales the decoded drawing to newsize, and this
                        // resized copy is what is written as BMP.
                        using (Bitmap target = new Bitmap(map, newsize))
                        {
                            target.Save(path, ImageFormat.Bmp);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure, including a signature in an unexpected format, is logged on the bus
                // and reported as false.
                MessageBus.Send<M.LogMessage>(new M.LogMessage() { Text = string.Format("Exception in Utilities.SaveSignatureAsBmp : {0}", ex.Message) });
                return false;
            }

            return true;
        }

        #region Ingenico

        /// <summary>
        /// Parses a hex literal: "70" gives 112, "60" gives 96 and "20" gives 32. The decoder uses
        /// these for its byte markers and offsets.
        /// </summary>
        private static int HexToDecimal(string hex)
        {
            return Int32.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        private static string GetRawSignature(string signature)
        {
            string sig = signature;

            try
            {
                // Remove check characters from the string... 
                for (int i = 0; i < 12; i++)
                {
                    // Each pass removes position _primes[i] - 1 of the already shortened string.
                    // Earlier removals all lie before that position, so pass i removes original
                    // index _primes[i] + i - 1: 0, 3, 6, 9 and so on. A string too short for a
                    // position loses its last character instead.
                    if (sig.Length > _primes[i])
                        sig = sig.Remove(_primes[i] - 1, 1);
                    else
                        sig = sig.Remove(sig.Length - 1, 1);
                }
            }
            catch (Exception ex)
            {
                // On empty input the Remove call gets index -1 and throws. That exception, and any
                // other, yields an empty string.
                MessageBus.Send<M.LogMessage>(new M.LogMessage() { Text = string.Format("Exception in Utilities.GetRawSignature - {0}", ex.Message) });
                return string.Empty;
            }
            return sig;
        }

        /// <summary>
        /// Get the approval string from the signature...
        /// </summary>
        /// <param name="signature">string signature</param>
        /// <returns>string name</returns>
        private static string GetApproval(string signature)
        {
            string localApproval = "";
            // Reads index _primes[i] + (i - 1) of the unmodified string, which are the same
            // original positions GetRawSignature removes (0, 3, 6, 9, ...), and skips any index
            // past the end.
            for (int i = 0; i < 12; i++)
            {
                if (signature.Length > _primes[i] + (i - 1))
                    localApproval = localApproval + signature[_primes[i] + (i - 1)];
            }

            return localApproval;
        }

        /// <summary>
        /// Decodes an Ingenico signature into the static x, y and _numPoints fields and the
        /// approval text, then fixes the scaling bounds. Each record starts with a byte that sets
        /// its type: 0x70 ends a stroke, 0x60 to 0x6F opens a four-byte absolute point, and any
        /// other byte opens a three-byte relative move.
        /// </summary>
        private static void GetValuesFromSignature(string signature)
        {
            // Get X and Y values from signature...
            // Get the string excluding check characters...
            string localSignature = GetRawSignature(signature);
            // Get Approval name...
            approval = GetApproval(signature);

            int x0 = 0, y0 = 0, bytesInData;
            String dataString = "";
            String data = "";
            bytesInData = localSignature.Length;

            // Room for the look-ahead reads past the last byte of a record.
            int[] decValues = new int[bytesInData + 4];

            // At most one point per byte, plus the leading separator and one slot read past the last point.
            x = new int[bytesInData + 2];
            y = new int[bytesInData + 2];

            // Each character becomes its code cast to a byte; a character above 255 keeps only its
            // low eight bits.
            for (int i = 0; i < bytesInData; i++)
                decValues[i] = (Byte)localSignature[i];

            _numPoints = 0;

            // The leading -11 marker makes index 0 a separator, so IngenicoDraw starts strokes at
            // index 1.
            x[_numPoints] = -11;
            y[_numPoints] = -11;
            _numPoints++;

            int ix = 0;
            while (ix < bytesInData)
            {
                dataString = dataString + decValues[ix] + ",";
                // The end-of-stroke byte stores a -11/-11 marker and resets the running position,
                // so the next relative move starts from 0,0.
                if (decValues[ix] == HexToDecimal("70"))
                {// End of segment
                    x[_numPoints] = -11;
                    y[_numPoints] = -11;
                    data = data + x[_numPoints] + "/" + y[_numPoints] + ",";
                    _numPoints++;
                    x0 = 0;
                    y0 = 0;
                }
                else
                {
                    // For an absolute point, X takes bits 2-3 of the first byte minus 0x60 as its
                    // top bits, the second byte minus 0x20 shifted left three, and bits 3-5 of the
                    // fourth byte minus 0x20 as its low bits. Y uses bits 0-1, the third byte and
                    // bits 0-2 the same way. Example: bytes 0x61, 0x30, 0x28, 0x2B give x 129 and
                    // y 579.
                    if (decValues[ix] >= HexToDecimal("60") && decValues[ix] < HexToDecimal("70"))
                    {// Absolute Position
                        int val1 = (decValues[ix] - HexToDecimal("60"));
                        val1 = val1 & HexToDecimal("0C");
                        val1 = val1 << 7;
                        int val2 = (decValues[ix + 1] - HexToDecimal("20"));
                        val2 = val2 << 3;
                        int val3 = (decValues[ix + 3] - HexToDecimal("20"));
                        val3 = val3 & HexToDecimal("38");
                        val3 = val3 >> 3;
                        x0 = val1 | val2 | val3;
                        val1 = (decValues[ix] - HexToDecimal("60"));
                        val1 = val1 & HexToDecimal("03");
                        val1 = val1 << 9;
                        val2 = (decValues[ix + 2] - HexToDecimal("20"));
                        val2 = val2 << 3;
                        val3 = (decValues[ix + 3] - HexToDecimal("20"));
                        val3 = val3 & HexToDecimal("07");
                        y0 = val1 | val2 | val3;
                        // With the ix++ at the end of the loop, this consumes all four bytes of
                        // the record.
                        ix = ix + 3;
                        x[_numPoints] = x0;
                        y[_numPoints] = y0;
                        data = data + x[_numPoints] + "/" + y[_numPoints] + ",";
                        _numPoints++;
                    }
                    else
                    {
                        // For a relative move, each delta is a nine-bit value built like the
                        // absolute fields, and the short shifted left and then right by seven
                        // sign-extends it. Example: first byte 0x5F with bits 3-5 of the third
                        // byte all set gives (0x3F << 3) | 7 = 511, which becomes -1.
                        int val1 = (decValues[ix] - HexToDecimal("20"));
                        val1 = val1 << 3;
                        int val2 = (decValues[ix + 2] - HexToDecimal("20"));
                        val2 = val2 & HexToDecimal("38");
                        val2 = val2 >> 3;
                        short x1 = (short)(val1 | val2);
                        x1 = (short)(x1 << 7);
                        x1 = (short)(x1 >> 7);
                        ix = ix + 1;
                        val1 = (decValues[ix] - HexToDecimal("20"));
                        val1 = val1 << 3;
                        val2 = (decValues[ix + 1] - HexToDecimal("20"));
                        val2 = val2 & HexToDecimal("07");
                        short y1 = (short)(val1 | val2);
                        y1 = (short)(y1 << 7);
                        y1 = (short)(y1 >> 7);
                        // These two increments, plus the one at the end of the loop, consume the
                        // three bytes of the record.
                        ix = ix + 1;
                        // The running position advances even when the resulting point is not
                        // stored.
                        x0 = x0 + x1;
                        y0 = y0 + y1;

                        // A point with a negative coordinate is not stored, so it never reaches
                        // the drawing.
                        if (x0 >= 0)
                        {
                            if (y0 >= 0)
                            {
                                // Add to values...
                                x[_numPoints] = x0;
                                y[_numPoints] = y0;
                                data = data + x[_numPoints] + "/" + y[_numPoints] + ",";
                                _numPoints++;
                            }
                        }
                    }
                }
                ix++;
            }

            // Fixed bounds for ScaleX and ScaleY. GetBitmap overrides xMax and yMax for iSC250
            // after this call, so that override has to come after the decode.
            xMin = 0;
            yMin = 0;
            xMax = 1899;
            yMax = 383;
        }

        /// <summary>
        /// Picks a decoder and returns a new bitmap. PAX prefixes are checked first, before
        /// DetermineSelectedPinpad strips or classifies anything.
        /// </summary>
        public static Bitmap GetBitmap(string signature)
        {
            if (signature.StartsWith(MT30PRESIG) || signature.StartsWith(D210PRESIG))
                return PaxDraw(signature);

            // DetermineSelectedPinpad strips MAIP: or TransLink: from signature through ref, so
            // the branches below see only the payload.
            switch (DetermineSelectedPinpad(ref signature))
            {
                case SelectedPINPad.Ingenico:
                    // The iSC250 prefix is unwrapped here, but the flag is kept so the bounds can
                    // be narrowed after decoding.
                    var iSC250 = signature.StartsWith(ISC250PRESIG);
                    if (iSC250)
                        signature = Encoding.UTF8.GetString(Convert.FromBase64String(signature.Substring(ISC250PRESIG.Length)));

                    // This is base64 encoded RBADevice signature
                    if(signature.StartsWith(RBADEVICEPRESIG))
                    {
                        // RBADevice data is loaded into and drawn by IngenicoSignature rather than
                        // by the decoder in this class.
                        signature = Encoding.UTF8.GetString(Convert.FromBase64String(signature.Substring(RBADEVICEPRESIG.Length)));
                        IngenicoSignature.Load(Encoding.ASCII.GetBytes(signature), signature.Length);
                        return IngenicoSignature.Draw();
                    }

                    // A payload that is still base64 after the prefix handling is decoded once
                    // more before parsing.
                    if (StaticMethods.IsBase64String(signature))
                        signature = Encoding.UTF8.GetString(Convert.FromBase64String(signature));

                    // This is RBA signature
                    GetValuesFromSignature(signature);
                    // Special ingenico for iSC250... they resize the signature to 1mm by 1mm
                    if (iSC250)
                    {
                        // These bounds replace the 1899 × 383 set by GetValuesFromSignature, so
                        // the smaller iSC250 coordinate range fills the picture box.
                        xMax = 450;
                        yMax = 150;
                    }
                    return IngenicoDraw();

                case SelectedPINPad.Magtek:
                    return MagtekDraw(signature);
                    
                // Ecr data is the base64 of an image file in any format that GDI+ can read.
                case SelectedPINPad.Ecr:
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] data = Convert.FromBase64String(signature);
                        ms.Write(data, 0, data.Length);
                        // GDI+ needs the stream to stay open for the bitmap's lifetime, so the
                        // image is copied into a bitmap that does not use the stream disposed here.
                        using (Bitmap image = new Bitmap(ms))
                            return new Bitmap(image);
                    }
            }

            // Clover signatures reach this point and yield null, as does any other pinpad value
            // without a case above.
            return null;
        }

        /// <summary>
        /// Maps a device X onto 0..512. The multiply and divide use integers, so the fraction is
        /// dropped before rounding: with bounds 0..1899, an X of 950 gives 486400 / 1899 = 256.
        /// </summary>
        private static int ScaleX(int xVal)
        {
            double xVal1 = (PictureBoxWidth) * (xVal - xMin) / (xMax - xMin);
            return Convert.ToInt16((Math.Round(xVal1, 0)));
        }

        /// <summary>
        /// Applies the same mapping to Y onto 0..207. IngenicoDraw subtracts the result from
        /// PictureBoxHeight to flip the axis, so device Y 0 lands on the bottom row.
        /// </summary>
        private static int ScaleY(int yVal)
        {
            return Convert.ToInt16((Math.Round((double)((PictureBoxHeight) * (yVal - yMin) / (yMax - yMin)), 0)));
        }

        /// <summary>
        /// Joins the points left by the last GetValuesFromSignature call with lines, starts a new
        /// stroke after each -11 marker, and writes the approval text. With no decoded points the
        /// bitmap stays plain white.
        /// </summary>
        private static Bitmap IngenicoDraw()
        {
            Bitmap bitmap = new Bitmap(PictureBoxWidth, PictureBoxHeight, PixelFormat.Format24bppRgb);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);

                using (Pen pen = new Pen(Color.Black, 2))
                {
                    int previousX = 0;
                    int previousY = 0;
                    if (x != null && _numPoints > 1 && pen != null)
                    {
                        // Index 1 is the first real point after the leading separator, so drawing
                        // runs from index 2.
                        previousX = ScaleX(x[1]);
                        previousY = PictureBoxHeight - ScaleY(y[1]);
                        for (int i = 2; i < _numPoints; i++)
                        {
                            if (x[i] == -11 && y[i] == -11)
                            {
                                if (i < _numPoints)
                                {
                                    // At a -11 marker the following point becomes the start
                                    // position, and no line is drawn to it from the previous
                                    // stroke.
                                    previousX = ScaleX(x[i + 1]);
                                    previousY = PictureBoxHeight - ScaleY(y[i + 1]);
                                }
                            }
                            else
                            {
                                g.DrawLine(pen, previousX, previousY, ScaleX(x[i]), PictureBoxHeight - ScaleY(y[i]));
                                previousX = ScaleX(x[i]);
                                previousY = PictureBoxHeight - ScaleY(y[i]);
                            }
                        }

                        // The approval text is placed near the bottom edge, at y 177 of 207.
                        using (Font font = new Font(FontFamily.GenericSansSerif, 18))
                            g.DrawString(approval, font, Brushes.Black, 1, 177);
                        g.Save();
                    }
                }
            }

            return bitmap;
        }
        #endregion

        #region Magtek
        /// <summary>
        /// Reads the decoded bytes as x,y pairs from 0 to 255 and joins consecutive pairs with
        /// lines under the 1.6 scale. A pair whose Y is 255 marks a pen lift, so no line is drawn
        /// into or out of it. Example: bytes 10,20,30,40,0,255,50,60 draw only the line from
        /// (10,20) to (30,40).
        /// </summary>
        private static Bitmap MagtekDraw(string signature)
        {
            Bitmap bitmap = new Bitmap(PictureBoxWidth, PictureBoxHeight);

            var signatureBytes = Convert.FromBase64String(signature);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.ScaleTransform(PCL_SHOW_SCALE, PCL_SHOW_SCALE);
                g.Clear(Color.White);

                using (Pen pen = new Pen(Color.Black, 1))
                {
                    Point prior = new Point(signatureBytes[0], signatureBytes[1]);
                    for (int i = 2; i < signatureBytes.Length; i += 2)
                    {
                        Point current = new Point(signatureBytes[i], signatureBytes[i + 1]);
                        if (current.Y != 255 && prior.Y != 255)
                        {
                            g.DrawLine(pen, prior, current);
                        }
                        prior = current;
                    }
                }
            }
            return bitmap;
        }
        #endregion

        /// <summary>
        /// Classifies in this order: MAIP: means Magtek and TransLink: means Ecr, and both prefixes
        /// are stripped through ref. Otherwise a string ending in ,65535^~ is Clover, and anything
        /// else, including an unknown prefix, is Ingenico and is left unchanged.
        /// </summary>
        static SelectedPINPad DetermineSelectedPinpad(ref string signature)
        {
            if (signature.StartsWith(PRESIGNATURE))
            {
                signature = signature.Substring(PRESIGNATURE.Length);
                return SelectedPINPad.Magtek;
            }
            if(signature.StartsWith(PRECIDIAPRESIG))
            {
                signature = signature.Substring(PRECIDIAPRESIG.Length);
                return SelectedPINPad.Ecr;
            }
            return signature.EndsWith(",65535^~") ? SelectedPINPad.Clover : SelectedPINPad.Ingenico;
        }

        /// <summary>
        /// Writes a copy of the bitmap as a PCL raster file: a header, then for each row a raster
        /// command carrying that row's byte count followed by the bytes from getLine, then a
        /// footer. FileMode.Create replaces any existing file.
        /// </summary>
        private static void WritePclFile(Bitmap bitmapToConvert, string fileName)
        {
            using (Bitmap oldbitmap = new Bitmap(bitmapToConvert))
            {
                fileName = StaticMethods.SanitizePath(fileName);
                var path = FilePathHelper.GetPathFromOriginalWorkingDirectory(fileName);
                var parent = Directory.GetParent(path);

                if (!Directory.Exists(parent.FullName))
                    Directory.CreateDirectory(parent.FullName);

                string header = "\u001B*r0F\u001B*t0300R\u001B*r1A\u001B&l0E";
                string footer = "\u001B*rB";

                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter bw = new BinaryWriter(fs))
                    {
                        WriteString(bw, header);

                        for (int rows = oldbitmap.Height, i = 0; i < rows; i++)
                        {
                            byte[] aline = getLine(oldbitmap, i);
                            // Each row command embeds the decimal byte count, which is 64 for a
                            // 512-pixel row.
                            string rasterheader = "\u001B*b" + aline.Length + "W";
                            WriteString(bw, rasterheader);
                            bw.Write(aline);
                        }

                        WriteString(bw, footer);

                        bw.Close();
                    }

                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Base64-decodes an MT30 or D210 payload of comma-separated coordinates, splits groups on
        /// ^, and flattens everything into one token list read as x,y pairs. X is scaled by the
        /// device multiplier and rounded away from zero.
        /// </summary>
        private static Bitmap PaxDraw(string signature)
        {
            double mtXMultiplier = signature.StartsWith(D210PRESIG) ? 1 : _mt30XMultiplier;
            List<string> arrOriginalBytes = new List<string>();
            string sig = Encoding.UTF8.GetString(Convert.FromBase64String(signature.Substring(MT30PRESIG.Length)));
            List<string> arrOfLists = sig.Split('^').ToList();
            foreach (string s in arrOfLists)
            {
                arrOriginalBytes.AddRange(s.Split(','));
            }

            Bitmap bitmap = new Bitmap(PictureBoxWidth, PictureBoxHeight);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.ScaleTransform(PCL_SHOW_SCALE, PCL_SHOW_SCALE);
                g.Clear(Color.White);

                using (Pen pen = new Pen(Color.Black, 1.5f))
                {
                    Point prior = new Point((int)Math.Round(int.Parse(arrOriginalBytes[0])*mtXMultiplier, MidpointRounding.AwayFromZero), int.Parse(arrOriginalBytes[1]));
                    for (int i = 2; i < arrOriginalBytes.Count; i += 2)
                    {
                        // After a 65535 pen-up marker the next pair is skipped, and the pair after
                        // it starts the new stroke. Example for D210 tokens
                        // 10,20,30,40,65535,65535,50,60,70,80: a line joins (10,20) and (30,40),
                        // the marker becomes prior, (50,60) is skipped, and (70,80) becomes the
                        // new start without a line.
                        if (prior.X == 65535 || prior.Y == 65535)
                        { 
                            i += 2;
                        }
                        if (i >= arrOriginalBytes.Count)
                        {
                            continue;
                        }
                        // A ~ token or a trailing unpaired token is passed over without changing
                        // prior.
                        if (arrOriginalBytes[i] == "~" || i + 1 >= arrOriginalBytes.Count || arrOriginalBytes[i + 1] == "~")
                        { 
                            continue;
                        }


                        Point current = new Point((int)Math.Round(int.Parse(arrOriginalBytes[i])*mtXMultiplier, MidpointRounding.AwayFromZero), int.Parse(arrOriginalBytes[i+1]));

                        // A line is drawn only when neither endpoint has a coordinate of 0 or
                        // 65535; the current point still becomes prior either way.
                        if (current.Y != 0 && current.X != 0 && current.Y != 65535 && current.X != 65535 && prior.Y != 0 && prior.X != 0 && prior.Y != 65535 && prior.X != 65535)
                        {
                            g.DrawLine(pen, prior, current);
                        }
                        prior = current;
                    }
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Renders the signature with GetBitmap and writes it through WritePclFile; empty or
        /// whitespace input and any exception give false. No SignatureReduction is applied, so the
        /// drawing is written at full size.
        /// </summary>
        public static bool SaveSignatureAsPCL(string signature, string fileName)
        {
            if (string.IsNullOrWhiteSpace(signature)) return false;
            try
            {
                using (Bitmap map = GetBitmap(signature))
                {
                    WritePclFile(map, fileName);
                }
            }
            catch (Exception ex)
            {
                MessageBus.Send<M.LogMessage>(new M.LogMessage() { Text = string.Format("Exception in Utilities.SaveSignatureAsPCL : {0}", ex.Message) });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Packs one row into bytes of eight pixels each, most significant bit first, padding the
        /// width up to a multiple of eight. Example: a 10-pixel row takes 2 bytes, and pixel 9 adds
        /// weight 64 to byte 1.
        /// </summary>
        static byte[] getLine(Bitmap bitmap, int row)
        {
            int width = bitmap.Width;
            int remainder = bitmap.Width%8;
            if (remainder > 0)
                width += (8 - remainder);
            int paddedSize = width/8;
            byte[] arr = new byte[paddedSize];
            int weight = 1;
            for (int i = 0; i < bitmap.Width; i++)
            {
                if (i%8 == 0)
                {
                    weight = 128;
                }
                else
                    weight /= 2;
                // Only the red channel is tested, so a pixel counts as set only when its red value
                // is 0.
                if (bitmap.GetPixel(i, row).R == 0)
                    arr[i/8] += (byte) weight;
            }
            return arr;
        }

        /// <summary>
        /// Writes each character with BinaryWriter.Write(char), which encodes it with the writer's
        /// encoding, UTF-8 by default. The ASCII header, row and footer strings therefore come out
        /// as one byte per character.
        /// </summary>
        private static void WriteString(BinaryWriter bw, string s)
        {
            foreach (var character in s.ToCharArray())
            {
                bw.Write(character);
            }
        }

        /// <summary>
        /// Follows the same steps as SaveSignatureAsBmp: resolve the path, create the parent
        /// folder, render with GetBitmap and shrink by SignatureReduction. The result is saved as
        /// JPEG instead of BMP.
        /// </summary>
        public static bool SaveSignatureAsJPG(string signature, string fileName)
        {
            MessageBus.Send<M.LogMessage>(new M.LogMessage() { Text = string.Format("Saving signature as JPG to file: {0}", fileName) });
            if (string.IsNullOrWhiteSpace(signature)) return false;
            try
            {
                var path = FilePathHelper.GetPathFromOriginalWorkingDirectory(fileName);
                var parent = Directory.GetParent(path);
                if(!Directory.Exists(parent.FullName))
                    Directory.CreateDirectory(parent.FullName);

                using (Bitmap map = GetBitmap(signature))
                {
                    if (m_SignatureReduction < 0 || m_SignatureReduction > 100) m_SignatureReduction = 60;
                    int x = Convert.ToInt16(PictureBoxWidth * (1 - (m_SignatureReduction / 100.0)));
                    int y = Convert.ToInt16(PictureBoxHeight * (1 - (m_SignatureReduction / 100.0)));
                    Size newsize = new Size(x, y); // reduce? reduces quality.

                    using(Bitmap target = new Bitmap(map, newsize))
                    {
                        target.Save(path, ImageFormat.Jpeg);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBus.Send<M.LogMessage>(new M.LogMessage() { Text = string.Format("Exception in Utilities.SaveSignatureAsJPG : {0}", ex.Message) });
                return false;
            }
            return true;
        }
    }
}
