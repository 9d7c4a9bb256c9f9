/*
 * Stands in for a PAX device (the MT30S signature pad and the S80 terminal): the commands it
 * answers and the state it keeps (transactions, batch, variables, clock). Every command is
 * "CODE, version, fields..." and every reply "CODE+1, version, response code, result text, ...";
 * response code 000000 with result text OK is success.
 *
 *   A00 initialize                          -> A01 ..., serial number, model
 *   A02 get variable: name [, name1..name4] -> A03 ..., value [, value1..]
 *   A04 set variable: name, value [, ...]   -> A05 ...            (dateTime is yyyyMMddHHmmss)
 *   A06 show dialog: title, message, button1..button4 -> A07 ..., number of the button pressed
 *   A08 get signature: version field, "0", "" -> A09 ..., point text "x,y^x,y^...^~", or the
 *                                              error SIGNATURE FILE NOT EXIST as the last field
 *   A10 show message: text                  -> A11 ...
 *   A26 reboot                              -> A27 ...
 *   T00 credit / T02 debit: trans type (01 sale, 02 return, 06 add tip, 16 void, 32 save card),
 *       amount (cents), tip (cents), ECR ref, original ref num, token, zip, street, CVV
 *       -> T01 / T03 ..., host message, auth code, ref num, approved amount (cents), card type,
 *          last digits, AVS, CVV result, timestamp, batch number, ECR ref, ExtData XML
 *   B00 batch close                         -> B01 ..., host message, batch number, credit count,
 *                                              credit amount, debit count, debit amount, timestamp
 *   R00 report of a transaction: ECR ref    -> R01 ... laid out like T01, or NOT FOUND
 *
 * Rules: an amount ending in .13 is declined; one ending in .99 is held HoldSeconds before it is
 * answered (dropped if the driver hangs up first); a repeated ECR ref of an approved transaction
 * answers DUP TRANSACTION with that transaction's data; the dialog presses its last button.
 * The card is the stand-in's own: Visa (01) ending 1111, chip read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace PaxTerminal
{
    public class PaxTerminalCommands
    {
        public const int HoldSeconds = 30;

        private const string Version = "1.37";
        private const string Ok = "000000";
        private const string TimeFormat = "yyyyMMddHHmmss";

        private readonly object _lock = new object();
        private readonly string _serialNumber;
        private readonly List<Record> _records = new List<Record>();
        private readonly Dictionary<string, Card> _tokens = new Dictionary<string, Card>();
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private int _lastRefNum;
        private int _batchNumber = 1;

        public PaxTerminalCommands(int port)
        {
            _serialNumber = "S80" + port.ToString("D7");
        }

        public bool NoSignature { get; set; }

        private DateTime Now => DateTime.Now + _clockOffset;

        /// <summary>The reply to one command; null when a held transaction was given up.</summary>
        public string[] Handle(string[] f, Func<bool> driverGone)
        {
            if ((f[0] == "T00" || f[0] == "T02") && Cents(F(f, 3)) % 100 == 99)
            {
                DateTime until = DateTime.Now.AddSeconds(HoldSeconds);
                while (DateTime.Now < until)
                {
                    if (driverGone())
                        return null;
                    Thread.Sleep(50);
                }
            }

            lock (_lock)
            {
                switch (f[0])
                {
                    case "A00": return Reply("A01", Ok, "OK", _serialNumber, "S80");
                    case "A02": return GetVariables(f);
                    case "A04": return SetVariables(f);
                    case "A06": return ShowDialog(f);
                    case "A08": return NoSignature
                            ? Reply("A09", "100001", "SIGNATURE FILE NOT EXIST")
                            : Reply("A09", Ok, "OK", Signature());
                    case "A10":
                        Console.WriteLine("PaxTerminal display: {0}", F(f, 2));
                        return Reply("A11", Ok, "OK");
                    case "A26":
                        Console.WriteLine("PaxTerminal: rebooting");
                        return Reply("A27", Ok, "OK");
                    case "T00":
                    case "T02": return Transaction(f);
                    case "B00": return CloseBatch();
                    case "R00":
                        Record found = _records.LastOrDefault(r => r.EcrRef == F(f, 2) && F(f, 2) != "");
                        return found == null ? Reply("R01", "100021", "NOT FOUND") : Result("R01", found, found.Code, found.ResultText);
                    default: return Reply(f[0], "100002", "UNKNOWN COMMAND");
                }
            }
        }

        private string[] GetVariables(string[] f)
        {
            var values = f.Skip(2).Where(n => n != "").Select(n => n == "dateTime"
                ? Now.ToString(TimeFormat)
                : _variables.TryGetValue(n, out string value) ? value : "");
            return Reply("A03", Ok, "OK", values.ToArray());
        }

        private string[] SetVariables(string[] f)
        {
            for (int i = 2; i + 1 < f.Length; i += 2)
            {
                if (f[i] == "")
                    continue;
                if (f[i] == "dateTime")
                {
                    if (!DateTime.TryParseExact(f[i + 1], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time))
                        return Reply("A05", "100003", "INVALID VALUE");
                    _clockOffset = time - DateTime.Now;
                }
                _variables[f[i]] = f[i + 1];
            }
            return Reply("A05", Ok, "OK");
        }

        private string[] ShowDialog(string[] f)
        {
            int pressed = 0;
            for (int i = 1; i <= 4; i++)
                if (F(f, 3 + i) != "")
                    pressed = i;
            Console.WriteLine("PaxTerminal dialog: {0} / {1} -> button {2}", F(f, 2), F(f, 3), pressed);
            return pressed == 0 ? Reply("A07", "100004", "NO BUTTONS") : Reply("A07", Ok, "OK", pressed.ToString());
        }

        /// <summary>
        /// A wave across the pad, then a pen-up and an underline; the wave's phase follows the last
        /// reference number, so each transaction gets its own.
        /// </summary>
        private string Signature()
        {
            var points = new List<string>();
            for (int x = 100; x <= 1800; x += 50)
                points.Add(string.Format("{0},{1}", x, 190 + (int)(120 * Math.Sin(x / 150.0 + _lastRefNum))));
            points.Add("0,65535");
            for (int x = 100; x <= 1800; x += 425)
                points.Add(string.Format("{0},330", x));
            points.Add("~");
            return string.Join("^", points);
        }

        private string[] Transaction(string[] f)
        {
            string reply = f[0] == "T00" ? "T01" : "T03";
            string ecrRef = F(f, 5);
            Record dup = _records.FirstOrDefault(r => ecrRef != "" && r.EcrRef == ecrRef && r.Code == Ok);
            if (dup != null)
                return Result(reply, dup, "100011", "DUP TRANSACTION");

            var record = new Record
            {
                Debit = f[0] == "T02",
                TransType = F(f, 2),
                Amount = Cents(F(f, 3)),
                Tip = Cents(F(f, 4)),
                EcrRef = ecrRef,
                Card = TestCard(),
                Timestamp = Now.ToString(TimeFormat),
                Batch = _batchNumber,
                Avs = F(f, 8) != "" ? (F(f, 9) != "" ? "Y" : "Z") : (F(f, 9) != "" ? "A" : ""),
                Cvv = F(f, 10) != "" ? "M" : "",
                Code = Ok,
                ResultText = "OK",
            };
            Record original = _records.FirstOrDefault(r => r.RefNum == F(f, 6) && r.Code == Ok && !r.Voided && r.InBatch);

            switch (record.TransType)
            {
                case "01":
                case "02":
                    if (F(f, 7) != "")
                    {
                        if (!_tokens.TryGetValue(F(f, 7), out Card card))
                            return Fail(reply, record, "100023", "CARD NOT ON FILE");
                        record.Card = card;
                        record.Token = F(f, 7);
                    }
                    if (record.Amount % 100 == 13)
                        return Fail(reply, record, "000100", "DECLINE");
                    record.InBatch = true;
                    break;
                case "06":
                    if (original == null || original.TransType != "01")
                        return Fail(reply, record, "100021", "ORIGINAL NOT FOUND");
                    original.Tip = record.Tip;
                    record.Amount = original.Amount;
                    record.Card = original.Card;
                    record.RefNum = original.RefNum;
                    break;
                case "16":
                    if (original == null)
                        return Fail(reply, record, "100021", "ORIGINAL NOT FOUND");
                    original.Voided = true;
                    record.Amount = original.Amount;
                    record.Tip = original.Tip;
                    record.Card = original.Card;
                    break;
                case "32":
                    record.Amount = 0;
                    record.Token = string.Format("TK{0:D6}{1}", _lastRefNum + 1, record.Card.Last4);
                    _tokens[record.Token] = record.Card;
                    break;
                default:
                    return Fail(reply, record, "100002", "UNKNOWN TRANS TYPE");
            }

            if (record.RefNum == null)
                record.RefNum = (++_lastRefNum).ToString("D6");
            record.AuthCode = string.Format("A{0:D5}", (int.Parse(record.RefNum) * 7919) % 100000);
            _records.Add(record);
            return Result(reply, record, Ok, "OK");
        }

        private string[] Fail(string reply, Record record, string code, string text)
        {
            record.Code = code;
            record.ResultText = text;
            record.RefNum = (++_lastRefNum).ToString("D6");
            record.AuthCode = "";
            _records.Add(record);
            return Result(reply, record, code, text);
        }

        private string[] CloseBatch()
        {
            var batch = _records.Where(r => r.InBatch && !r.Voided && r.Code == Ok && r.Batch == _batchNumber).ToList();
            var credit = batch.Where(r => !r.Debit).ToList();
            var debit = batch.Where(r => r.Debit).ToList();
            string[] reply = Reply("B01", Ok, "OK", "BATCH CLOSED", _batchNumber.ToString(),
                credit.Count.ToString(), credit.Sum(r => r.Signed).ToString(),
                debit.Count.ToString(), debit.Sum(r => r.Signed).ToString(),
                Now.ToString(TimeFormat));
            _batchNumber++;
            return reply;
        }

        private string[] Result(string reply, Record r, string code, string text)
        {
            bool approved = r.Code == Ok;
            string extData = string.Format("<PLEntryMode>{0}</PLEntryMode><TipAmount>{1}</TipAmount><ExpDate>{2}</ExpDate><PLNameOnCard>{3}</PLNameOnCard>",
                r.Card.EntryMode, r.Tip, r.Card.ExpDate, r.Card.Name)
                + (string.IsNullOrEmpty(r.Token) ? "" : string.Format("<Token>{0}</Token>", r.Token));
            return Reply(reply, code, text, approved ? "APPROVED" : text, r.AuthCode, r.RefNum,
                approved ? (r.Amount + r.Tip).ToString() : "0", r.Card.CardType, r.Card.Last4, r.Avs, r.Cvv,
                r.Timestamp, r.Batch.ToString(), r.EcrRef, extData);
        }

        private Card TestCard()
        {
            return new Card { CardType = "01", Last4 = "1111", EntryMode = 4, Name = "CARDHOLDER/TEST", ExpDate = "12" + (Now.Year + 3) % 100 };
        }

        private static string[] Reply(string code, string responseCode, string text, params string[] fields)
        {
            return new[] { code, Version, responseCode, text }.Concat(fields).ToArray();
        }

        private static string F(string[] f, int i)
        {
            return i < f.Length ? f[i] : "";
        }

        private static long Cents(string text)
        {
            return long.TryParse(text, out long cents) ? cents : 0;
        }

        private class Card
        {
            public string CardType, Last4, Name, ExpDate;
            public int EntryMode;
        }

        private class Record
        {
            public bool Debit, InBatch, Voided;
            public string TransType, EcrRef, RefNum, AuthCode, Timestamp, Avs, Cvv, Token, Code, ResultText;
            public long Amount, Tip;
            public int Batch;
            public Card Card;

            public long Signed => TransType == "02" ? -(Amount + Tip) : Amount + Tip;
        }
    }
}
