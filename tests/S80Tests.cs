/*
 * Tests run the S80 driver against a PaxTerminalServer. xUnit builds a new instance for every
 * test, so each test gets its own server, started on a free port in the constructor and stopped in
 * Dispose. All S80 objects in a test share one Device. Records the server keeps, such as sales,
 * voids, tokens and the recovery entry, therefore carry across them within that test. Run catches
 * the PaxResponse on the message bus by device Id. The cases are sales, tips, voids, returns with
 * batch totals, saved-card tokens, the recovery file, setting the clock, forms and signatures, an
 * unreachable terminal, and cancel or abort.
 */
using System;
using System.IO;
using HardwareLibrary;
using Implementations;
using PaxTerminal;
using Xunit;
using ZalraVex.Interface;
using ZalraVex.S80;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// Each test runs the S80 driver against its own PAX terminal stand-in.
    /// </summary>
    public class S80Tests : IDisposable
    {
        private readonly int _port = FreePort();
        private readonly PaxTerminalServer _terminal;
        /// <summary>
        /// One Device shared by every S80 the test builds. Tests may change it, for example by
        /// setting RequestSignature.
        /// </summary>
        private readonly Device _device;

        public S80Tests()
        {
            _terminal = new PaxTerminalServer(_port);
            _terminal.Start();
            _device = PaxTests.NewDevice(_port, "S80");
        }

        public void Dispose()
        {
            _terminal.Stop();
        }

        /// <summary>
        /// Same as the overload below, for callers that do not need the EasyIntegrator.
        /// </summary>
        private S80 NewS80(string transType, decimal amount = 0, string uniqueTransRef = null)
        {
            return NewS80(out _, transType, amount, uniqueTransRef);
        }

        /// <summary>
        /// UniqueTransRef names an earlier transaction for a tip, void or token sale. ConfigFields
        /// is added because the recovery test sets UseTransactionRecovery on it.
        /// </summary>
        private S80 NewS80(out EasyIntegrator ei, string transType, decimal amount = 0, string uniqueTransRef = null)
        {
            ei = PaxTests.NewEi(transType);
            ei.TransFields.AmountTotal = amount;
            ei.TransFields.UniqueTransRef = uniqueTransRef;
            ei.ConfigFields = new ConfigFields(ei);
            // Ten hex characters from a new GUID give each S80 its own UniqueTransId, so the
            // server's records never collide.
            return new S80(_device, "pos-1", ei) { UniqueTransId = Guid.NewGuid().ToString("N").Substring(0, 10), TransactionId = Guid.NewGuid() };
        }

        /// <summary>
        /// Runs the job and returns the PaxResponse this device sent.
        /// </summary>
        private PaxResponse Run(S80 s80, Action<S80> job = null)
        {
            // Filtering on _device.Id takes responses from any S80 in this test, since they all
            // share the device.
            return Sent<PaxResponse>(() => (job ?? (s => s.DoTransaction(null)))(s80), r => r.DeviceId == _device.Id);
        }

        [Theory]
        [InlineData("CreditSale", 12.34, "OK", "1234")]
        [InlineData("DebitSale", 7.50, "OK", "750")]
        [InlineData("CreditSale", 5.13, "DECLINE", "0")]
        public void SaleIsApprovedOrDeclinedByTheTerminal(string transType, decimal amount, string resultTxt, string approved)
        {
            // Asking for a signature lets the check at the end tell approvals, which return one,
            // from declines, which do not.
            _device.RequestSignature = true;
            S80 s80 = NewS80(transType, amount);
            Assert.True(s80.IsActive());

            PaxResponse response = Run(s80);

            Assert.Equal(resultTxt, response.ResultTxt);
            Assert.Equal(approved, response.ApprovedAmount);
            // The card type parses to "VS" and the account is "1111" in every case.
            Assert.Equal("VS", CardTypeParser.ParseS80CardType(response.CardType));
            Assert.Equal("1111", response.BogusAccountNum);
            // Only an OK result carries a six-character auth code and a signature with the
            // MT30PRESIG prefix.
            Assert.Equal(resultTxt == "OK", response.AuthCode.Length == 6);
            Assert.Equal(resultTxt == "OK", (response.Signature ?? "").StartsWith(HardwareLibrary.Utilities.MT30PRESIG));
            Assert.Equal(4, ExtData.ParseExtData(response.ExtData).EntryMethod);
            Assert.Equal("pos-1", response.From);
            Assert.Equal(_device.DeviceName, response.DeviceName);
            Assert.Equal(s80.UniqueTransId, response.UniqueTransId);
            Assert.Equal(s80.TransactionId, response.TransactionId);
            Assert.Equal(transType, response.TransFields.TransType);
            Assert.StartsWith("S80", response.SerialNumber);
        }

        [Fact]
        public void AddTipVoidReturnAndCloseBatchWorkOnTheTerminalsRecords()
        {
            // Three records go into the batch: a 20.00 sale that is kept, a 12.34 sale that is
            // voided later, and a 5.00 return.
            string kept = Run(NewS80("CreditSale", 20m)).RefNum;
            string voided = Run(NewS80("CreditSale", 12.34m)).RefNum;
            Run(NewS80("CreditReturn", 5m));

            PaxResponse tip = Run(NewS80("CreditAddTip", 3m, kept));
            PaxResponse voidResponse = Run(NewS80("Void", 0, voided));
            PaxResponse voidAgain = Run(NewS80("Void", 0, voided));
            PaxResponse closed = Run(NewS80(out EasyIntegrator ei, "CloseBatch"));

            // A 3.00 tip on the 20.00 sale approves 2300 in cents. ExtData holds the tip in cents
            // too: 300 / 100 = 3.
            Assert.Equal("2300", tip.ApprovedAmount);
            Assert.Equal(3m, ExtData.ParseExtData(tip.ExtData).TipAmount / 100);
            Assert.Equal("OK", voidResponse.ResultTxt);
            Assert.Equal("1234", voidResponse.ApprovedAmount);
            // A sale that has already been voided is no longer found by a second void.
            Assert.Equal("ORIGINAL NOT FOUND", voidAgain.ResultTxt);
            Assert.Equal("OK", closed.ResultTxt);
            ICloseBatchFields batch = ei.CloseBatchFields;
            // Two credits settle 18: the 20.00 sale plus the 3.00 tip, minus the 5.00 return. The
            // voided sale is left out.
            Assert.Equal(2, batch.CreditCount);
            Assert.Equal(18m, batch.CreditSettled);
            Assert.Equal(0, batch.DebitCount);
        }

        [Fact]
        public void SavedCardGivesATokenThatASaleCanUse()
        {
            PaxResponse saved = Run(NewS80("CreditSaveCard"));
            string token = ExtData.ParseExtData(saved.ExtData).Token;

            // A token sale names its source as "PAX_" plus the save's RefNum, then "|TA_" plus the
            // token.
            PaxResponse sale = Run(NewS80("CreditSale", 4m, $"PAX_{saved.RefNum}|TA_{token}"));

            Assert.True(saved.TokenSaved);
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Equal("OK", sale.ResultTxt);
            Assert.True(sale.IsTokenTransaction);
        }

        [Fact]
        public void RecoveryFileNamesTheTransactionThatRecoverTransactionReports()
        {
            S80 s80 = NewS80(out EasyIntegrator ei, "CreditSale", 9m);
            ei.ConfigFields.UseTransactionRecovery = true;
            // The file is deleted in finally so later runs start without this entry.
            string path = ZalraVex.Mt30S.Resource.LastTransactionFilePath;
            try
            {
                PaxResponse sale = Run(s80);
                string[] line = File.ReadAllLines(path)[0].Split(',');

                // A new S80 recovers the sale by the identifier in field 3 and reports it with the
                // original RefNum and 9.00 as "900".
                PaxResponse recovered = Run(NewS80("CreditSale"), s => s.RecoverTransaction(line[3]));

                // Seven fields: pos id, device name, transaction type, UniqueTransId twice,
                // TransactionId, and an empty last field.
                Assert.Equal(new[] { "pos-1", _device.DeviceName, "CreditSale", s80.UniqueTransId, s80.UniqueTransId, s80.TransactionId.ToString(), "" }, line);
                Assert.True(recovered.RecoveredTransaction);
                Assert.Equal(sale.RefNum, recovered.RefNum);
                Assert.Equal("900", recovered.ApprovedAmount);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SetTimeIsWhatTheTerminalStampsAndReports()
        {
            S80 s80 = NewS80("CreditSale", 1m);

            // SetVar accepts a yyyyMMddHHmmss value and rejects text that is not in that form.
            Assert.True(s80.SetVar("dateTime", "20240102030405"));
            Assert.False(s80.SetVar("dateTime", "yesterday"));
            // Only the digits down to the hour are compared, because later digits may move on
            // while the test runs.
            Assert.StartsWith("2024010203", s80.GetVar("dateTime")[0]);
            Assert.StartsWith("2024010203", Run(s80).Timestamp);
        }

        [Fact]
        public void RebootDisplayTextFormAndSignatureReachTheTerminal()
        {
            S80 s80 = NewS80(out EasyIntegrator ei, "ShowForm");
            var form = new FormFields { Title = "Tip?", Message = "Add a tip", Button1Text = "No", Button2Text = "15%", Button3Text = "20%" };
            ei.FormFields = form;
            // All four calls run inside Sent so the PaxSignatureCaptured from RequestSignature is
            // caught. Reboot and DisplayText must succeed on the way there.
            PaxSignatureCaptured captured = Sent<PaxSignatureCaptured>(() =>
            {
                Assert.True(s80.Reboot());
                Assert.True(s80.DisplayText("Hello"));
                s80.ShowForm();
                s80.RequestSignature();
            }, m => m.DeviceId == _device.Id);

            // ShowForm writes the terminal's answer into the FormFields instance given to ei.
            Assert.Equal(3, form.Result);
            Assert.StartsWith(HardwareLibrary.Utilities.MT30PRESIG, captured.Signature);
        }

        [Fact]
        public void UnreachableTerminalFailsEveryRequest()
        {
            // Stopping the server here leaves the port dead. Dispose stops it again afterwards.
            _terminal.Stop();
            S80 s80 = NewS80(out EasyIntegrator ei, "CreditSale", 1m);

            Assert.False(s80.IsActive());
            Assert.False(s80.Reboot());
            // A failed request leaves "No reply" in ResultMessage, and DoTransaction publishes "NO
            // REPLY".
            Assert.Contains("No reply", ei.ResultsFields.ResultMessage);
            Assert.Equal("NO REPLY", Run(s80).ResultTxt);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelOrAbortStopsAHeldTransaction(bool softwareCancel)
        {
            // The server holds this sale until a cancel arrives.
            S80 s80 = NewS80("CreditSale", 1.99m);
            PaxResponse response = null;

            // The third argument is an abort flag, so softwareCancel true sends
            // DeviceSoftwareCancel and false sends DeviceAbortCurrent.
            Assert.True(CancelUntilDone(() => response = Run(s80), _device.DeviceName, !softwareCancel));
            Assert.Equal("CANCELLED", response.ResultTxt);
            // A cancelled sale leaves no record, so recovering it by its UniqueTransId gives "NOT
            // FOUND".
            Assert.Equal("NOT FOUND", Run(NewS80("CreditSale"), s => s.RecoverTransaction(s80.UniqueTransId)).ResultTxt);
        }
    }
}
