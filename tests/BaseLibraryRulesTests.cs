/*
 * Checks the rules of the base library's data classes: receipt fields written to XML and read
 * back, parsing of a terminal's extra-data block, AVS and CVS code texts, the ten-second duplicate
 * window, the emulator's canned approvals and declines, the remote result built from results
 * fields, and the masking copies made by safeClone. Most tests build inputs inline and compare
 * several values in one array assertion so a failure shows them all. The ResultsFields test
 * creates a per-location folder holding a Computer.txt and deletes it afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using HardwareLibrary;
using Implementations;
using Xunit;
using ZalraVex.Interface;
using static Tests.Helpers;

namespace Tests
{
    public class BaseLibraryRulesTests
    {
        [Fact]
        public void ReceiptFields_WritesItsFieldsToXmlAndReadsThemBack()
        {
            // The empty Receipt element is the target that getReceiptFieldsAsXml fills in.
            var doc = StaticMethods.BuildParamsDocument("<Params><Receipt/></Params>");
            var element = StaticMethods.GetElement(doc.DocumentElement, "Receipt");
            new ReceiptFields
            {
                LicenseName = "Lic", StoreName = "Corner Shop", MerchantNumber = "M-77", StoreAddress1 = "1 Main St", StoreAddress2 = "Unit 2",
                CityStateZip = "Springfield, IL", StorePhone = "555-0100", Footer1 = "F1", Footer2 = "F2", Footer3 = "F3"
            }.getReceiptFieldsAsXml(element);

            var back = new ReceiptFields();
            // Parsing the written document's OuterXml again makes setReceipt read from serialized
            // text, not from the element that was just written to.
            back.setReceipt(StaticMethods.BuildParamsDocument(doc.OuterXml).DocumentElement["Receipt"]);
            Assert.Equal(new[] { "Lic", "Corner Shop", "M-77", "1 Main St", "Unit 2", "Springfield, IL", "555-0100", "F1", "F2", "F3" },
                new[] { back.LicenseName, back.StoreName, back.MerchantNumber, back.StoreAddress1, back.StoreAddress2, back.CityStateZip, back.StorePhone, back.Footer1, back.Footer2, back.Footer3 });
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void ExtData_ParsesTerminalExtraData(string culture)
        {
            ExtData data = null;
            // Under de-DE the decimal separator is a comma, so getting 2.50m from 2.50 in both
            // rows shows the amounts are read independently of the current culture. DOE/JANE is
            // expected back as JANE DOE, the part after the slash first.
            InCulture(culture, () => data = ExtData.ParseExtData("<PLNameOnCard>DOE/JANE</PLNameOnCard><PLEntryMode>4</PLEntryMode><TipAmount>2.50</TipAmount>" +
                "<CashBackAmout>10</CashBackAmout><AmountDue>1.25</AmountDue><CVM>6</CVM><AID>A0000000031010</AID><BatchNum>7</BatchNum>"));
            Assert.Equal(new object[] { "JANE DOE", 4, 2.50m, 10m, 1.25m, 6, "A0000000031010", "7" },
                new object[] { data.BillingName, data.EntryMethod, data.TipAmount, data.CashBackAmount, data.AmountDue, data.CVM, data.AID, data.BatchNum });
        }

        /// <summary>
        /// A name without a slash is kept whole, and with two slashes only the first two parts are
        /// used. CVM is -1 when the block has content but no CVM and 0 for an empty block; a
        /// non-numeric ProgramType reads as 0.
        /// </summary>
        [Theory]
        [InlineData("<PLNameOnCard>JANE DOE</PLNameOnCard><ProgramType>x</ProgramType>", "JANE DOE", -1)]
        [InlineData("<PLNameOnCard>DOE/JANE/X</PLNameOnCard><CVM>2</CVM>", "JANE DOE", 2)]
        [InlineData("", "", 0)]
        public void ExtData_NameAndCvmRules(string extData, string name, int cvm)
        {
            var data = ExtData.ParseExtData(extData);
            Assert.Equal(name, data.BillingName);
            Assert.Equal(cvm, data.CVM);
            Assert.Equal(0, data.ProgramType);
        }

        /// <summary>
        /// Known codes map to text, an unknown code gives Unmapped message., and null or blank
        /// gives an empty string.
        /// </summary>
        [Theory]
        [InlineData(true, "Y", "Match of address and 5-Digit ZIP Code.")]
        [InlineData(true, "a", "Unmapped message.")]
        [InlineData(true, " ", "")]
        [InlineData(false, "M", "Match.")]
        [InlineData(false, "Q", "Unmapped message.")]
        [InlineData(false, null, "")]
        public void AvsAndCvsMappersGiveTextForCodes(bool avs, string code, string text)
        {
            Assert.Equal(text, avs ? AvsMapper.GetAvsMessage(code) : CvsMapper.GetCvsMessage(code));
        }

        [Fact]
        public void DuplicateChecker_FlagsARepeatInsideTenSeconds()
        {
            var checker = new DuplicateChecker();
            var pos = Guid.NewGuid();
            Assert.False(checker.IsDuplicate(pos, "sale 10.00"));
            Assert.True(checker.IsDuplicate(pos, "sale 10.00"));
            // Another POS with the same text, or the same POS with other text, counts as a new
            // entry, not a repeat.
            Assert.False(checker.IsDuplicate(Guid.NewGuid(), "sale 10.00"));
            Assert.False(checker.IsDuplicate(pos, "sale 11.00"));

            // Moving every entry's expiry into the past avoids a real wait; after that the first
            // text counts as new again.
            checker.Entries.ForEach(e => e.ExpiryDate = DateTime.Now.AddSeconds(-1)); // ten seconds later
            Assert.False(checker.IsDuplicate(pos, "sale 10.00"));
        }

        /// <summary>
        /// Amount 23 with a token declines and 33 gives a token error; a return with token
        /// AB99999991 is approved while OTHER is not found. Approval 0001751 comes with a signature
        /// or that token return, 0001750 otherwise, and CVM is 7 for credit without signature, 6
        /// with one, 5 for debit.
        /// </summary>
        [Theory]
        [InlineData("CreditSale", null, 18, false, false, true, "Approved", "0001750", 7)]
        [InlineData("CreditSale", null, 12, true, true, true, "Approved", "0001751", 6)]
        [InlineData("DebitSale", null, 12, false, false, true, "Approved", "0001750", 5)]
        [InlineData("CreditSale", "AB99999991", 23, true, false, false, "DECLINED", null, 0)]
        [InlineData("CreditSale", "AB99999991", 33, true, false, false, "Tokens Not Supported On Device", null, 0)]
        [InlineData("CreditReturn", "AB99999991", 5, false, false, true, "Approved", "0001751", 7)]
        [InlineData("CreditReturn", "OTHER", 5, false, false, false, "Token Not Found", null, 0)]
        public void Emulator_GivesApprovalsAndDeclinesAsResultsFields(string type, string token, int amount, bool getToken, bool signature,
            bool approved, string message, string approval, int cvm)
        {
            var test = new TransactionTestCase { TransactionType = type, UniqueTransRef = token, AmountTotal = amount, GetToken = getToken };
            // GetResult takes whether to attach a signature; GetResultsFields then turns the
            // emulator outcome into ResultsFields for a new EasyIntegrator.
            var results = test.GetResult(signature).GetResultsFields(new EasyIntegrator());

            Assert.Equal(approved, results.ResultStatus);
            Assert.Equal(message, results.ResultMessage);
            Assert.Equal(approval, results.ApprovalNumberResult);
            Assert.Equal(cvm, results.CVMCode);
            // A decline processes nothing and carries no signature or CVM text, so these fields
            // follow the approved flag.
            Assert.Equal(approved ? amount : 0m, results.AmountProcessed);
            Assert.Equal(approved ? TransactionTestCase.Signature : string.Empty, results.Signature);
            Assert.Equal(approved ? StaticMethods.GetFriendlyCVM(cvm) : null, results.CardHolderVerificationMethod);
            // Entry method, batch number and the empty receipt are the same in every row; only
            // approvals get the AVS code M.
            Assert.Equal(new[] { type, "Keyed", "99", "", approved ? "M" : "" }, new[] { results.TransactionType, results.AccountEntryMethod, results.BatchNumber, results.Receipt, results.AVSResponseCode });
        }

        /// <summary>
        /// AmountProcessed is 25 throughout: for the two sale types a tip of 5 is taken out, giving
        /// 20, and recorded as adjustment type 2, while the return keeps 25 and, like a zero tip,
        /// gets type 0.
        /// </summary>
        [Theory]
        [InlineData("CreditSale", 5, 20, 2, true)]
        [InlineData("CreditSale", 0, 25, 0, false)]
        [InlineData("DebitSale", 5, 20, 2, false)]
        [InlineData("CreditReturn", 5, 25, 0, false)]
        public void RemoteTransactionResult_RendersMt30SignatureAsPngAndTakesTipOutOfSales(string type, int tip, int processed, int adjustmentType, bool signed)
        {
            var results = new ResultsFields { TransactionType = type, AmountProcessed = 25m, AmountTipped = tip, Signature = signed ? TransactionTestCase.Signature : null };
            var remote = new RemoteTransactionResult(results, Guid.NewGuid(), "SN1", "Emulator", Guid.NewGuid(), "ext-1", "Ann", "ref-1", "cid", false);

            // AmountAdjusted is expected to equal the tip only for types Trans.IsSale accepts.
            Assert.Equal(new decimal[] { processed, tip, Trans.IsSale(type) ? tip : 0 }, new[] { remote.AmountProcessed, remote.AmountTipped, remote.AmountAdjusted });
            Assert.Equal(adjustmentType, remote.AdjustmentTypeId);
            if (!signed)
            {
                Assert.Equal(string.Empty, remote.Base64Signature);
                return;
            }
            // The result is a Base64 PNG; dark pixels (red below 128) must number at least 300 and
            // at most a quarter of the image, so strokes were drawn without filling it.
            using (var png = new Bitmap(new MemoryStream(Convert.FromBase64String(remote.Base64Signature))))
            {
                Assert.Equal(new Size(512, 207), png.Size);
                var ink = Enumerable.Range(0, png.Width).Sum(x => Enumerable.Range(0, png.Height).Count(y => png.GetPixel(x, y).R < 128));
                Assert.InRange(ink, 300, png.Width * png.Height / 4);
            }
        }

        /// <summary>
        /// Log.log masks a line only when IsASuspectedAccount finds an account number in it.
        /// </summary>
        [Fact]
        public void StaticMethods_SuspectsANumberThatPassesLuhn()
        {
            // 4111111111111111 passes Luhn: doubling every second digit from the right gives seven
            // 2s plus the leading 4 doubled to 8, 14 + 8 = 22, and the eight undoubled 1s bring it
            // to 30, a multiple of 10.
            Assert.True(StaticMethods.IsASuspectedAccount("card 4111111111111111 ok"));
        }

        [Fact]
        public void TransFields_SafeCloneShowsLastFourAndDropsCvv()
        {
            // The clone is compared with the original afterwards, so masking must happen on the
            // copy only.
            var fields = new TransFields(null) { AccountData = "4111111111111111", CVVNumber = "123", TransType = "CreditSale" };
            var copy = fields.safeClone(new EasyIntegrator());
            // The copy shows the card as stars with the last four, blanks the CVV and keeps the
            // transaction type; the original keeps both values.
            Assert.Equal(new[] { "************1111", "", "CreditSale", "4111111111111111", "123" }, new[] { copy.AccountData, copy.CVVNumber, copy.TransType, fields.AccountData, fields.CVVNumber });
        }

        [Fact]
        public void ResultsFields_SafeCloneMasksAccountAndTakesComputerIdOfLocation()
        {
            var location = "loc-" + Guid.NewGuid().ToString("N");
            // safeClone reads the computer id from Computer.txt in the updater folder named after
            // the EasyIntegrator's LocationId, so a fresh random location gives each run its own
            // folder.
            var folder = $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\GalriNex\Updater\{location}";
            Directory.CreateDirectory(folder);
            // The surrounding spaces and newline are trimmed, giving PC-7.
            File.WriteAllText(folder + @"\Computer.txt", " PC-7 \n");
            try
            {
                var ei = new EasyIntegrator { ConfigFields = new ConfigFields(null) { LocationId = location } };
                var fields = new ResultsFields(ei) { MaskedAccount = "4111111111111111", UniqueTransID = "4111111111111111" };
                var cid = "before";
                var copy = fields.safeClone(ei, ref cid);

                Assert.Equal("PC-7", cid);
                Assert.Equal("************1111", copy.MaskedAccount);
                // UniqueTransID holds the same digits but is copied unmasked; BillingName was
                // never set and comes back empty.
                Assert.Equal("4111111111111111", copy.UniqueTransID);
                Assert.Equal("", copy.BillingName);
                Assert.Equal("4111111111111111", fields.MaskedAccount);

                var none = "before";
                // Without a location the ref value is left as passed.
                new ResultsFields().safeClone(new EasyIntegrator(), ref none);
                Assert.Equal("before", none);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ResultsFields_ValidateLengthCutsTextsButNotSignatureOrReceipt()
        {
            // Texts over 255 characters are cut to 255 and shorter ones kept; Signature and
            // Receipt are exempt. AID, never set here, reads as empty afterwards.
            var fields = new ResultsFields { BillingName = new string('n', 300), ResultMessage = "ok", Signature = new string('s', 300), Receipt = new string('r', 300) };
            fields.ValidateLength();
            Assert.Equal(new[] { 255, 2, 300, 300 }, new[] { fields.BillingName.Length, fields.ResultMessage.Length, fields.Signature.Length, fields.Receipt.Length });
            Assert.Equal("", fields.AID);
        }
    }
}
