/*
 * Writes the server's diagnostic log through log4net and masks card-like data before it is
 * written. The constructor derives a Log\EIServer folder under the parent of GetLogPath(). It
 * configures a size-rolled file appender named for the day and Windows session, and sets the
 * shared static logger that every log call writes to, so a Log must be constructed before logging
 * produces output. Request and reply XML passes first through maskTransmission, which hides
 * attribute values not on an allow list, and then through maskDigits, which hides long digit runs.
 * Static helpers append to ad hoc files, list files and delete old logs in the same folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading;
using ZalraVex.Interface;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Logging;
using Messaging;
using Messaging.Messages;

namespace HardwareLibrary
{
    public sealed class Log : ZalraVex.Interface.ILog
    {
        #region Singleton and global
        /// <summary>
        /// Shared by all instances and assigned only by the constructor. It stays null until a
        /// constructor succeeds, and until then log() ends in its catch without writing.
        /// </summary>
        static log4net.ILog _logger;

        string _path;
        /// <summary>
        /// Windows session id of this process. It goes into the log file name and into every line,
        /// so each session writes its own file.
        /// </summary>
        int _mySessionId;

        const Verbosity MinimumTslVerbosity = Verbosity.Info;

        const char TAB = '\t';
        #endregion
        #region members
        public string LocationId { get; set; }
        public string ComputerId { get; set; }

        /// <summary>
        /// Set by log() to every message text passed in, not only to exceptions.
        /// </summary>
        public string LastException { get; set; }
        #endregion

        #region other methods
        /// <summary>
        /// Reply attribute names whose values maskTransmission leaves readable. Matching uses
        /// List.Contains, so it is exact and case-sensitive, and repeated names have no effect.
        /// </summary>
        readonly List<string> _dontMaskReply = new List<string>
        {
            "Command",
            "LicenseName",
            "StoreName",
            "MerchantNumber",
            "StoreAddress",
            "StoreAddress2",
            "City",
            "StorePhone",
            "Footer1",
            "Footer2",
            "Footer3",
            "CustomerFields",
            "ScheduledPayments",
            "EIVersion",
            "AccountCardType",
            "AccountEntryMethod",
            "AmountBalance",
            "AmountProcessed",
            "AVSResponseCode",
            "AVSResponseText",
            "BatchNumber",
            "CVVResponseCode",
            "CVVResponseText",
            "MaskedAccount",
            "ResultMessage",
            "ResultStatus",
            "Signature",
            "TransactionType",
            "CustomerRef",
            "PaymentID",
            "ScheduledPayments",
            "AmountTotal",
            "ApprovalNumber",
        };

        /// <summary>
        /// Same role for request attribute names. Values of listed names are left readable by
        /// maskTransmission, but maskDigits still hides runs of six or more digits in them.
        /// </summary>
        readonly List<string> _dontMaskRequest = new List<string>
        {
            "LocationPhone",
            "MachineNameIP",
            "Port",
            "TimeToWait",
            "ScreenNumber",
            "DisplayResultScreen",
            "Recurring",
            "DisplayNoResult",
            "DisplayResultScreenOnError",
            "PopupOnDebit",
            "UseLevel2",
            "UseTips",
            "UseFees",
            "ProcessAfterSwipe",
            "Processor",
            "LogActive",
            "LogDate",
            "UserName",
            "GiftPrimaryURL",
            "GiftSecondaryURL",
            "InTestMode",
            "ScreenColor",
            "ButtonsColor",
            "UseGift",
            "IsMultiLocation",
            "MultiLocUserName",
            "GiftTestPrimaryURL",
            "GiftTestSecondaryURL",
            "UseACHFormat",
            "ACHFormats",
            "DefaultACHFormat",
            "PromptLast4Digits",
            "CipActive",
            "Version",
            "Security",
            "Hash",
            "EncryptedSwipe",
            "EMVPort",
            "UseUserPath",
            "UserPath",
            "ShowVirtualKeyboard",
            "EiTimeout",
            "EiPort",
            "AllowPartialApproval",
            "IsMoto",
            "CardAlert",
            "AvsUnchecked",
            "UseCreditDebit",
            "Active",
            "DebitPromptSeconds",
            "PinEntrySeconds",
            "msBeforeClosePort",
            "msAfterClosePort",
            "Port",
            "PinPadBeep",
            "edtMessage",
            "edtPacket",
            "boxTestBefore",
            "boxAskDebit",
            "PinPadActive",
            "ConnectivityTest",
            "Active",
            "Port",
            "CashBack",
            "ShowSignature",
            "Signature",
            "DebitEnabled",
            "Timeout",
            "SignatureTimeout",
            "RequestSignature",
            "ShowSignature",
            "SwipedCard",
            "SwipedGift",
            "Signature",
            "SelectedDevice",
            "T1Start",
            "T1End",
            "T2Start",
            "T2End",
            "PreventOneTimeTransaction",
            "PreventAddAccount",
            "PreventDeleteAccount",
            "PreventChangeExpDate",
            "PreventSetDefault",
            "PreventChangeName",
            "PreventTestAVS",
            "PreventUseChecks",
            "PreventSchedulePayments",
            "ACHFormat",
            "ACHType",
            "AmountFee",
            "AmountTip",
            "AmountTotal",
            "ApprovalNumber",
            "CashBack",
            "Cashier",
            "CheckNumber",
            "Level2CustomerCode",
            "Level2OrderNumber",
            "Level2Tax",
            "TransactionReference",
            "Text",
            "FileName",
            "SignatureReduction",
            "FromDate",
            "ToDate",
            "CustomerRef",
            "PaymentID",
            "Command",
            "ProxyVersion",
        };

        /// <summary>
        /// The root level Info means log4net drops the Debug calls made by log(). MinimalLock opens
        /// the file only for each write, so other processes can reach it between writes. With size
        /// rolling, one backup and 100MB, at most about 200MB is kept per file name.
        /// </summary>
        public void Setup()
        {
            Hierarchy hierarchy = (Hierarchy) LogManager.GetRepository();

            // Patternlayout by default puts the date in, we don't want it.
            PatternLayout patternLayout = new PatternLayout();
            // Level and logger name come first; log() puts the timestamp and session id into the
            // message text itself.
            patternLayout.ConversionPattern = "%-5level %logger - %message%newline";
            patternLayout.ActivateOptions();

            // this is the entire log filename which we add additional attributes to
            var fileName = string.Format("{0}\\{1}Cip{2}Ei.log",
                _path, DateTime.Now.ToString("yyyy-M-dd"), _mySessionId);

            // We create our own appender because we need to stipulate that it's
            // a file appender, which requires quite a bit of code.
            MaxSizeRollingFileAppender appender = new MaxSizeRollingFileAppender
            {
                Name = "EIServer",
                AppendToFile = true,
                File = fileName,
                Layout = patternLayout,
                MaxSizeRollBackups = 1, // don't go crazy
                MaximumFileSize = "100MB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true,
                ImmediateFlush = true,
                LockingModel = new FileAppender.MinimalLock()
            };
            // log4net applies the properties set above only once ActivateOptions runs, so this
            // must follow them and precede AddAppender.
            appender.ActivateOptions();

            // tell it what to log
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = Level.Info;
            hierarchy.Configured = true;
        }


        /// <summary>
        /// The callers in this class use only the parent of this folder, adding Log\EIServer to it.
        /// </summary>
        public static string GetLogPath()
        {
            return string.Format(@"{0}\PaymentProcessingPartners\EIServer", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        public Log()
        {
            // Relative fallback kept if the lookup below throws before replacing it.
            _path = string.Format(@"Log{0}", Path.DirectorySeparatorChar);
            try
            {
                var dI = new DirectoryInfo(GetLogPath());
                if (dI.Parent == null)
                {
                    throw new Exception("Invalid install. Log path is invalid");
                }
                // Example: with GetLogPath() ending in PaymentProcessingPartners\EIServer, _path
                // becomes ...\PaymentProcessingPartners\Log\EIServer\ with a trailing separator.
                _path = string.Format(@"{0}{1}{2}{3}{1}", dI.Parent.FullName, Path.DirectorySeparatorChar, _path, "EIServer");
                if (!Directory.Exists(_path))
                {
                    Directory.CreateDirectory(_path);
                }
                _mySessionId = Process.GetCurrentProcess().SessionId;
                // Setup reads _path and _mySessionId, so both must be set before it runs.
                Setup();
                _logger = LogManager.GetLogger("EiServer");
            }
            catch (Exception e)
            {
                // Failures are reported on the message bus rather than thrown, so _logger keeps
                // whatever value it had before.
                MessageBus.Send(new ShowException { Exception = e });
            }
        }

        /// <summary>
        /// maskTransmission turns digits in masked values into '9', which are still digits.
        /// maskDigits therefore then stars long runs of them except the last four. Depth -1 writes
        /// no stack trace.
        /// </summary>
        public void logRequest(string xmlParams, Verbosity verbosity)
        {
            string transmission = "Request: " + maskTransmission(xmlParams, _dontMaskRequest);
            transmission = maskDigits(transmission);
            log(transmission, -1, verbosity);
        }


        /// <summary>
        /// Same steps as logRequest, using the reply allow list.
        /// </summary>
        public void logReply(string xmlParams, Verbosity verbosity)
        {
            string transmission = "Reply: " + maskTransmission(xmlParams, _dontMaskReply);
            transmission = maskDigits(transmission);
            log(transmission, -1, verbosity);
        }

        /// <summary>
        /// States of maskTransmission's scan: reading a name until '=', waiting for the opening
        /// quote, then collecting the value until the closing quote.
        /// </summary>
        enum LookingFor
        {
            Equal,
            FirstQuote,
            SecondQuote
        }

        /// <summary>
        /// Changes the l characters just before idx, positions idx-l to idx-1, stopping at 0, and
        /// never changes the length, so later indexes stay valid. With asterisk, letters and digits
        /// become '*'; otherwise digits become '9' and letters 'Z', which keeps the value's shape;
        /// other characters stay.
        /// </summary>
        static void maskSB(ref StringBuilder sb, int idx, int l, bool asterisk)
        {
            for (var i = idx - 1; i + l + 1 > idx && i >= 0; i--)
            {
                if (asterisk)
                {
                    if (char.IsLetterOrDigit(sb[i])) sb[i] = '*';
                }
                else
                {
                    if (char.IsDigit(sb[i])) sb[i] = '9';
                    else if (char.IsLetter(sb[i])) sb[i] = 'Z';
                }
            }
        }

        /// <summary>
        /// Hides all but the last four digits of any run of six or more digits, where spaces do not
        /// end a run. Trace for "1234567890X": at 'X' fieldEnd is 10 with 10 digits, so maskSB(sb,
        /// 6, 6) stars positions 0 to 5 and gives "******7890X". Spaces counted into the length are
        /// left unchanged, since maskSB changes only letters and digits. Any exception returns the
        /// line unmasked.
        /// </summary>
        internal static string maskDigits(string line)
        {
            try
            {
                var sb = new StringBuilder(line);

                int qualifyingDigits = 0;
                var spaceCount = 0;
                int fieldEnd = 0;

                foreach (var c in line)
                {
                    if (char.IsDigit(c))
                    {
                        qualifyingDigits++;
                    }
                    else if (c == ' ')
                    {
                        // Spaces don't break a cluster of digits, they are counted along with it.
                        spaceCount++;
                    }
                    else
                    {
                        // Any characters, including value-less ones like '.' will break a cluster
                        // of digits unless they stayed exclusively numeric.
                        if (qualifyingDigits > 5)
                            maskSB(ref sb, fieldEnd - 4, qualifyingDigits + spaceCount - 4, true);

                        qualifyingDigits = 0;
                        spaceCount = 0;
                    }
                    // fieldEnd is the index of the current character, so at a breaking character
                    // it points just past the run.
                    fieldEnd++;
                }

                // A run that reaches the end of the line is never closed by a breaking character,
                // so it is handled here.
                if (qualifyingDigits > 5)
                    maskSB(ref sb, fieldEnd - 4, qualifyingDigits + spaceCount - 4, true);

                return sb.ToString();
            }
            catch
            {
                return line;
            }
        } //maskDigits

        /// <summary>
        /// Scans name="value" pairs and masks the value of each name not in ignoredList. A space
        /// while reading a name restarts it, so "&lt;Request Account" yields the name "Account".
        /// Example: Account="4111 ab" becomes Account="9999 ZZ"; the closing quote is at i, so
        /// maskSB covers exactly the value. On an exception, the error is sent on the bus and the
        /// text masked so far is returned.
        /// </summary>
        internal static string maskTransmission(string line, List<string> ignoredList)
        {
            var sb = new StringBuilder(line);
            try
            {
                var fieldStart = 0;
                int i = 0;
                LookingFor state = LookingFor.Equal;
                string fieldName = "",
                    fieldValue = "";

                foreach (var c in line)
                {
                    switch (state)
                    {
                        case LookingFor.Equal:
                            if (c == '=')
                                state = LookingFor.FirstQuote;
                            else if (c == ' ')
                            {
                                fieldStart = i;
                                fieldName = "";
                            }
                            else fieldName += c.ToString();
                            break;
                        case LookingFor.FirstQuote:
                            if (c == '\"')
                            {
                                state = LookingFor.SecondQuote;
                            }
                            break;
                        case LookingFor.SecondQuote:
                            if (c == '\"')
                            {
                                if (!ignoredList.Contains(fieldName))
                                    maskSB(ref sb, i, fieldValue.Length, false);
                                fieldName = fieldValue = "";
                                state = LookingFor.Equal;
                            }
                            else fieldValue += c.ToString();
                            break;
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Exception in HardwareLibrary.Log.maskTransmission : {0}", ex.Message) });
            }

            return sb.ToString();
        }
        #endregion

        #region ILog implementation
        public void setEI(IEasyIntegrator ei)
        {
        }

        public void logTemp(string st)
        {
        }

        /// <summary>
        /// Passes depth 3, so the trace starts one frame further out than it does for the string
        /// overload.
        /// </summary>
        internal void log(Exception ex, Verbosity verbosity = Messaging.Verbosity.Info)
        {
            log("Exception: " + ex.Message, 3, verbosity);
        }

        /// <summary>
        /// Depth 2 skips the formatting overload and this one, so the trace starts at the caller.
        /// </summary>
        public void log(string st, Verbosity verbosity = Messaging.Verbosity.Info)
        {
            log(st, 2, verbosity);
        }

        /// <summary>
        /// Writes one tab-separated line: timestamp, session id, a constant 1, the message, then up
        /// to five frames as type and method pairs starting depth frames above this method. A
        /// negative depth, or a stack no deeper than depth, writes ten tabs in place of the trace.
        /// Messages that StaticMethods flags as suspected accounts are masked by it first. Unknown
        /// verbosity values are written as Info, and any exception is swallowed.
        /// </summary>
        public void log(string st, int depth, Verbosity verbosity)
        {
            try
            {
                LastException = st;

                if (StaticMethods.IsASuspectedAccount(st))
                {
                    StaticMethods.SmartMask(ref st);
                }
                //Build the dept child portion StackTrace
                var stackTrace = new StackTrace();
                var methodCalls = stackTrace.GetFrames();
                var stackTraceString = "";
                if (depth >= 0 && methodCalls.Length > depth)
                {
                    var m = methodCalls[depth].GetMethod();
                    stackTraceString = "\t" +
                                               "Trace (" + Thread.CurrentThread.ManagedThreadId + "): ";
                    int levels = 0;
                    for (var i = depth; i < methodCalls.Length && levels < 5; i++)
                    {
                        m = methodCalls[i].GetMethod();
                        stackTraceString += m.DeclaringType.FullName + TAB + m + TAB;
                        levels++;
                    }
                }
                else
                {
                    stackTraceString = "";
                    for (var i = 0; i < 5; i++)
                    {
                        stackTraceString = stackTraceString + "\t\t";
                    }
                }
                // Build the whole message
                var message = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + _mySessionId + "\t1\t" + st + stackTraceString;
                switch (verbosity)
                {
                    case Verbosity.Debug:
                        _logger.Debug(message);
                        break;
                    case Verbosity.Warning:
                        _logger.Warn(message);
                        break;
                    case Verbosity.Error:
                        _logger.Error(message);
                        break;
                    case Verbosity.Fatal:
                        _logger.Fatal(message);
                        break;
                    case Verbosity.Info:
                    default:
                        _logger.Info(message);
                        break;
                }
            }
            catch
            {
                // Don't think a logging error would be caught anywhere else
            }
        }

        /// <summary>
        /// Returns full paths of files in the log folder whose names end with fileSearchPattern.
        /// Returns null when the folder cannot be derived or does not exist.
        /// </summary>
        public static List<string> GetMissingTransactionLogs(string fileSearchPattern)
        {
            //Build the root path of the eiservers log directory
            var dI = new DirectoryInfo(GetLogPath());
            if (dI.Parent == null)
            {
                return null;
            }
            var rootPath = string.Format(@"{0}{1}{2}{3}{1}", dI.Parent.FullName, Path.DirectorySeparatorChar, "Log" + Path.DirectorySeparatorChar, "EIServer");

            //Check to ensure it exists
            if (!Directory.Exists(rootPath))
                return null;

            return Directory.GetFiles(rootPath, "*" + fileSearchPattern).ToList();
        }

        /// <summary>
        /// Held while a line is added to an adhoc file, and while the saved results are read,
        /// resent and deleted.
        /// </summary>
        internal static readonly object AdhocLogLock = new object();

        /// <summary>
        /// Appends message as given, with no newline added, to fileName in the log folder, creating
        /// the folder first. A failure to create the folder is thrown to the caller, while a
        /// failure to write is reported on the bus.
        /// </summary>
        public static void AdhocLog(string fileName, string message)
        {
            //Build the root path of the eiservers log directory
            var dI = new DirectoryInfo(GetLogPath());
            if (dI.Parent == null)
            {
                return;
            }
            var rootPath = string.Format(@"{0}{1}{2}{3}{1}", dI.Parent.FullName, Path.DirectorySeparatorChar, "Log" + Path.DirectorySeparatorChar, "EIServer");

            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }
            try
            {
                lock (AdhocLogLock)
                    File.AppendAllText(string.Format("{0}{1}", rootPath, fileName), message);
            }
            catch (Exception ex)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Error logging to {0}: {1}", fileName, ex.ToString()) });
            }
        }

        /// <summary>
        /// Transaction files are kept 10 days and Cip logs 31 days. The ".log*" pattern also
        /// matches rolled backups such as ".log.1".
        /// </summary>
        public static void CleanLogs()
        {
            CleanLogs("*Transactions.txt", "T", new TimeSpan(10, 0, 0, 0));
            CleanLogs("*Cip*.log*", "C", new TimeSpan(31, 0, 0, 0));
        }

        /// <summary>
        /// Takes the text before the first firstNonDateCharacter in each name as its date, so for
        /// Cip logs the part before 'C' is parsed with the current culture. With 10 days kept, a
        /// file dated exactly 10 days before today stays and one dated 11 days before is deleted,
        /// because the difference must exceed the span. A name with an empty date part is deleted.
        /// A name without the marker, or with an unparsable date, throws, is reported and is kept.
        /// </summary>
        private static void CleanLogs(string searchPattern, string firstNonDateCharacter, TimeSpan howMuchToKeep)
        {
            //Build the root path of the eiservers log directory
            var dI = new DirectoryInfo(GetLogPath());
            if (dI.Parent == null)
            {
                return;
            }
            var rootPath = string.Format(@"{0}{1}{2}{3}{1}", dI.Parent.FullName, Path.DirectorySeparatorChar,
                "Log" + Path.DirectorySeparatorChar, "EIServer");

            //Check to ensure the logs dir exists
            if (!Directory.Exists(rootPath))
                return;

            //Read all the text files in the paths directory
            //There's one translaction file per day
            var directoryInfo = new DirectoryInfo(rootPath);
            var files = directoryInfo.GetFiles(searchPattern);
            foreach (var file in files)
            {
                try
                {
                    var dateOfFileCreation =
                        file.Name.Substring(0, file.Name.IndexOf(firstNonDateCharacter, StringComparison.Ordinal));

                    if (string.IsNullOrWhiteSpace(dateOfFileCreation))
                    {
                        File.Delete(file.FullName);
                        continue;
                    }

                    //Get the date that the file was written
                    var fileDate = DateTime.Parse(dateOfFileCreation);

                    //Delete the file if it's older than the time to keep
                    if ((DateTime.Now.Date - fileDate) > howMuchToKeep)
                        File.Delete(file.FullName);
                }
                catch (Exception ex)
                {
                    MessageBus.Send(new LogMessage { Text = string.Format("Error deleting old log file: {0}", ex.ToString()) });
                }
            }
        }
        #endregion
    }
}
