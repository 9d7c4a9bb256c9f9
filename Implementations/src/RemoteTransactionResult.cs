/*
 * Builds a flat record of one finished device transaction from an IResultsFields result plus
 * device, reference, cashier and computer details supplied by the caller. The constructor copies
 * the result fields and stamps the machine name, assembly version and a fixed application key. For
 * sales it also splits the tip out of the processed amount and records it as a Tip adjustment. It
 * turns the device's encoded signature into a base64 PNG: signatureToPNGAndEncode calls PaxDraw,
 * which decodes the prefixed payload into coordinates, joins consecutive usable points with lines
 * on a white bitmap, and hands the bitmap back to be saved and encoded.
 */
namespace Implementations
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using ZalraVex.Interface;

    public class RemoteTransactionResult
    {
        #region Private Constants

        /// <summary>
        /// Both prefixes are five characters long, so PaxDraw strips either one with
        /// Substring(MT30PRESIG.Length); only D210PRESIG is ever compared against the input.
        /// </summary>
        private const string MT30PRESIG = "MT30:";
        private const string D210PRESIG = "D210:";
        /// <summary>
        /// X values are multiplied by this for every signature that does not start with D210PRESIG,
        /// whose X values are used as they are; for example, an X of 13 is drawn at 26.
        /// </summary>
        private const double _mt30XMultiplier = 2D;
        /// <summary>
        /// Together with the height, this sets the bitmap size; after PCL_SHOW_SCALE only drawing
        /// coordinates up to about 320 by 129 (512 and 207 divided by 1.6) fall inside the image.
        /// </summary>
        private const int PictureBoxWidth = 512; // Pixels
        private const int PictureBoxHeight = 207; // Pixels
        /// <summary>
        /// Uniform scale applied to the Graphics before drawing, so a point (26, 50) lands near
        /// pixel (41.6, 80).
        /// </summary>
        private const float PCL_SHOW_SCALE = 1.6f;

        #endregion

        public string Signature { get; set; }

        public string Base64Signature { get; set; }

        public string ComputerName { get; set; }

        public string ApplicationKey { get; set; }

        public Guid RemoteDeviceID { get; set; }

        public string DeviceName { get; set; }

        public string Version { get; set; }

        public bool ResultStatus { get; set; }

        public string ResultMessage { get; set; }

        public string TransactionType { get; set; }

        public string ApprovalNumberResult { get; set; }

        public string BatchNumber { get; set; }

        public string BillingName { get; set; }

        public string AVSResponseCode { get; set; }

        public string AVSResponseText { get; set; }

        public string CVVResponseCode { get; set; }

        public string CVVResponseText { get; set; }

        public decimal AmountBalance { get; set; }

        public string AccountCardType { get; set; }

        public string AccountExpiryDate { get; set; }

        public string MaskedAccount { get; set; }

        public string UniqueTransID { get; set; }

        public string AccountEntryMethod { get; set; }

        public decimal AmountProcessed { get; set; }

        public Guid TransactionID { get; set; }

        public int AdjustmentTypeId { get; set; }

        public decimal AmountAdjusted { get; set; }

        public decimal AmountTipped { get; set; }

        public string TransactionReference { get; set; }

        public string DeviceBatchNumber { get; set; }

        public string ExternalTransactionID { get; set; }

        public Guid RemoteTransactionId { get; set; }

        public string TSI { get; set; }

        public string TVR { get; set; }

        public string IAD { get; set; }

        public string EMVOfflineData { get; set; }

        public string CardHolderVerificationMethod { get; set; }

        public string ARC { get; set; }

        public string AID { get; set; }

        public string AuthorizationMode { get; set; }

        public string CurrencyIndicator { get; set; }

        public string Cashier { get; set; }

        public DateTime TerminalDateTime { get; set; }

        public DateTime ComputerDateTime { get; set; }

        public int ComputerTimeZoneOffset { get; set; }

        public string SerialNumber { get; set; }

        public string OriginalExternalTransactionId { get; set; }

        public string ComputerId { get; set; }

        public bool DuplicateTransaction { get; set; }

        public bool RecoveredTransaction { get; set; }

        public bool TokenSaved { get; set; }

        /// <summary>
        /// results must not be null because its members are read directly; an unusable Signature
        /// makes decoding throw out of this constructor.
        /// </summary>
        public RemoteTransactionResult(IResultsFields results, Guid deviceId, string serialNumber, string deviceName, Guid remoteTransactionId, string externalTransactionId, string cashier, string transactionReference, string computerId, bool duplicateTransaction)
        {
            // Every result is tagged with this fixed key and the name of the machine running the
            // code.
            this.ApplicationKey = "RH";
            this.ComputerName = System.Environment.MachineName;
            this.RemoteDeviceID = deviceId;
            this.DeviceName = deviceName;

            //// Results DTO

            this.Signature = results.Signature;
            // A null or empty signature gives an empty string rather than an image.
            this.Base64Signature = this.signatureToPNGAndEncode(results.Signature);
            this.ResultStatus = results.ResultStatus;
            this.ResultMessage = results.ResultMessage;
            this.TransactionType = results.TransactionType;
            this.ApprovalNumberResult = results.ApprovalNumberResult;
            this.BatchNumber = results.BatchNumber;
            this.BillingName = results.BillingName;
            this.AVSResponseCode = results.AVSResponseCode;
            this.AVSResponseText = results.AVSResponseText;
            this.CVVResponseCode = results.CVVResponseCode;
            this.CVVResponseText = results.CVVResponseText;
            this.AmountBalance = results.AmountBalance;
            this.AccountCardType = results.AccountCardType;
            this.AccountExpiryDate = results.AccountExpiryDate;
            this.MaskedAccount = results.MaskedAccount;
            this.UniqueTransID = results.UniqueTransID;
            this.AccountEntryMethod = results.AccountEntryMethod;
            // For sales the tip is split out: a processed 23.00 with a 3.00 tip is stored as
            // AmountProcessed 20.00 and AmountTipped 3.00. Other types keep the device amount
            // whole.
            this.AmountProcessed = Trans.IsSale(results.TransactionType) ? results.AmountProcessed - results.AmountTipped : results.AmountProcessed;
            this.AmountTipped = results.AmountTipped;
            this.DeviceBatchNumber = results.DeviceBatchNumber;
            this.RemoteTransactionId = remoteTransactionId;
            this.ExternalTransactionID = externalTransactionId;
            this.AID = results.AID;
            this.TSI = results.TSI;
            this.TVR = results.TVR;
            this.IAD = results.IAD;
            this.ARC = results.ARC;
            this.EMVOfflineData = results.EMVOfflineData;
            this.CardHolderVerificationMethod = results.CardHolderVerificationMethod;
            this.CurrencyIndicator = results.CurrencyIndicator;
            this.AuthorizationMode = results.AuthorizationMode;
            this.Cashier = cashier;
            this.TransactionReference = transactionReference;
            // Version of the assembly that contains this class, read at construction.
            this.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.SerialNumber = serialNumber;
            this.ComputerId = computerId;
            this.DuplicateTransaction = duplicateTransaction;
            this.RecoveredTransaction = results.RecoveredTransaction;
            this.TokenSaved = results.TokenSaved;

            // For a sale, AmountAdjusted repeats the tip, and AdjustmentTypeId becomes Tip only
            // when the tip is positive. Otherwise it keeps its default 0, which matches no
            // AdjustmentType member; non-sales leave both values at 0.
            if (Trans.IsSale(results.TransactionType))
            {
                this.AmountAdjusted = results.AmountTipped;
                if (this.AmountTipped > 0)
                {
                    this.AdjustmentTypeId = (int)AdjustmentType.Tip;
                }
            }
        }

        # region Private Methods

        /// <summary>
        /// Converts the custom Signature to a .png image (base64 encoded)
        /// </summary>
        /// <param name="signature">The encoded signature response from the PAX device</param>
        /// <returns>signatureBase64Encoded</returns>
        private string signatureToPNGAndEncode(string signature)
        {
            // Starting from empty means null or empty input returns "" without touching
            // System.Drawing.
            string signatureBase64Encoded = string.Empty;

            if (!string.IsNullOrEmpty(signature))
            {
                // PaxDraw hands ownership of the new bitmap to this method, and the using blocks
                // dispose it and the stream once the PNG bytes are copied out.
                using (Bitmap displaySignature = PaxDraw(signature))
                using (var imageStream = new MemoryStream())
                {
                    displaySignature.Save(imageStream, ImageFormat.Png);
                    signatureBase64Encoded = Convert.ToBase64String(imageStream.ToArray());
                }
            }

            return signatureBase64Encoded;
        }

        /// <summary>
        /// Decodes a PAX signature into a bitmap.
        /// </summary>
        /// <param name="signature">The encoded signature response from the PAX device</param>
        /// <returns>bitmap of PAX signature</returns>
        /// <see>http://www.smartpaymentsolutions.com/SPSUPlatform-devcenter_page_MT30_MT30ENT-RM--PaymentTechnologies-Signature-Bitmaps_ipage_669.aspx</see>
        private static Bitmap PaxDraw(string signature)
        {
            // Any prefix other than D210PRESIG, including MT30PRESIG, gets the doubled X scale.
            double xMultiplier = signature.StartsWith(D210PRESIG) ? 1 : _mt30XMultiplier;
            // The text after the prefix is base64 UTF-8 made of "^"-separated pairs with ","
            // between X and Y. Splitting both ways flattens it so even indexes hold X and odd ones
            // hold Y; for example "3,4^5,6" becomes [3,4,5,6]. Invalid base64 makes
            // Convert.FromBase64String throw FormatException.
            var coordinates = new List<string>();

            // Remove Pre-signature text
            foreach (var xyCoordinates in Encoding.UTF8.GetString(System.Convert.FromBase64String(signature.Substring(MT30PRESIG.Length))).Split('^').ToList())
            {
                coordinates.AddRange(xyCoordinates.Split(','));
            }

            // The caller owns and disposes this bitmap; only the Graphics is disposed here.
            var bitmap = new Bitmap(PictureBoxWidth, PictureBoxHeight);
            var myGraphics = Graphics.FromImage(bitmap);
            // The scale is set before any drawing, so every DrawLine below is enlarged by 1.6.
            myGraphics.ScaleTransform(PCL_SHOW_SCALE, PCL_SHOW_SCALE);

            // Clear fills the whole surface white regardless of the scale transform.
            myGraphics.Clear(Color.White);
            // Pen width is in drawing units, so after scaling a stroke is about 2.4 pixels wide.
            using (Pen thickPen = new Pen(Color.Black, 1.5F))
            {
                // Get the first set of coordinates.
                Point point1 = new Point((int)Math.Round(int.Parse(coordinates[0]) * xMultiplier, MidpointRounding.AwayFromZero), int.Parse(coordinates[1]));
                // The first pair seeds point1, and each later pass reads the pair at i and i+1 and
                // steps by two. At least two numeric entries are needed, or the list indexing or
                // int.Parse throws.
                for (int i = 2; i < coordinates.Count;)
                {
                    // When the previous point has a 65535 coordinate, one extra pair is skipped.
                    // With entries 0,65535,10,20,11,22 the pair 10,20 is never read, and the next
                    // point is (22,22) after doubling X.
                    if (point1.X == 65535 || point1.Y == 65535)
                    {
                        i = i + 2;
                    }

                    // The extra skip can move i past the end, so the pair is read only if it still
                    // exists; otherwise the loop ends.
                    if (i < coordinates.Count)
                    {
                        int next = i + 1;
                        // A "~" in either slot, or an X with no Y after it, skips the pair without
                        // changing point1, so the next segment still starts from the last parsed
                        // point.
                        if ((coordinates[i] == "~") || ((next >= coordinates.Count) || (coordinates[next] == "~")))
                        {
                            i = i + 2;
                            continue;
                        }

                        // Get the next set of coordinates.
                        Point point = new Point((int)Math.Round(int.Parse(coordinates[i]) * xMultiplier, MidpointRounding.AwayFromZero), int.Parse(coordinates[next]));
                        // A line is drawn only when neither end has a 0 or 65535 coordinate, so
                        // such points break the stroke instead of being joined to their
                        // neighbours.
                        if (((point.Y != 0) && (point.X != 0)) && ((point.Y != 65535) && (point.X != 65535)) && ((point1.Y != 0) && (point1.X != 0)) && ((point1.Y != 65535) && (point1.X != 65535)))
                        {
                            // Draw a line between the first point and the second point.
                            myGraphics.DrawLine(thickPen, point1, point);
                        }

                        // cycle
                        point1 = point;
                        // point1 was moved to the new point even when no line was drawn, so every
                        // parsed point becomes the start of the next segment test.
                        i = i + 2;
                    }
                }
            }

            // Only the Graphics is released here; the bitmap stays alive for the caller.
            myGraphics.Dispose();
            return bitmap;
        }

        # endregion
    }
}
