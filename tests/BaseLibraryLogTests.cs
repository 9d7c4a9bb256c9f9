/*
 * Exercises the logging side of the hardware library: the log grab config round trip, masking of
 * request and reply XML written to the EIServer logs, age-based cleanup of dated log files,
 * account masking in the cloud hardware log, and size-based rolling. Tests that write through Log
 * find their own line again by a random letter tag, since the log files are shared with other
 * writers. WithConfigPath swaps the global LogGrabConfigurator.LogPath for a throwaway folder and
 * puts it back afterwards, so config tests leave the configured path as they found it.
 */
using System;
using System.IO;
using System.Linq;
using HardwareLibrary;
using LogGrabConfigLib;
using Logging;
using Messaging;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The log files and the maintenance config: log4net's appenders and LogGrabConfigurator.LogPath are global.
    /// </summary>
    [Collection("BaseLogs")]
    public class BaseLibraryLogTests
    {
        /// <summary>
        /// One Logger for the class; the test that sets its MessageReceived callback clears it
        /// again so later writes don't call back into a finished test.
        /// </summary>
        static readonly Logger CloudLogger = new Logger();

        /// <summary>
        /// Maps each of the 32 hex digits of a new GUID to a letter from g to z, e.g. '0' (48)
        /// gives 48 % 20 = 8, so 'o', and 'a' (97) gives 17, so 'x'. With no digits the tag
        /// survives digit masking and is usable as an XML element name.
        /// </summary>
        static string Tag() => new string(Guid.NewGuid().ToString("N").Select(c => (char)('g' + c % 20)).ToArray());

        /// <summary>
        /// The EIServer folder sits in a Log folder under the parent of the folder Log.GetLogPath
        /// returns.
        /// </summary>
        static string EiServerDir => Path.Combine(new DirectoryInfo(Log.GetLogPath()).Parent.FullName, "Log", "EIServer");

        static string EiServerLine(string tag)
        {
            // Searches every line of all matching Ei logs; First throws if no line holds the tag,
            // which fails the test.
            return Directory.GetFiles(EiServerDir, "*Cip*Ei.log").SelectMany(File.ReadAllLines).First(l => l.Contains(tag));
        }

        /// <summary>
        /// Each read builds a new EasyIntegrator and casts its Log to the concrete Log class so
        /// logRequest and logReply can be called.
        /// </summary>
        static Log SharedLog => (Log)new EasyIntegrator().Log;

        static void WithConfigPath(Action<LogGrabConfigurator, string> test)
        {
            var saved = LogGrabConfigurator.LogPath;
            // The trailing separator is needed because the config file name is appended by plain
            // concatenation. The folder isn't created here, so a test that never writes leaves it
            // missing.
            var dir = Path.Combine(Path.GetTempPath(), "loggrab-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            LogGrabConfigurator.LogPath = dir;
            try { test(new LogGrabConfigurator(), dir); }
            finally
            {
                // Restored in finally so a failing assertion can't leave other tests pointed at a
                // deleted folder.
                LogGrabConfigurator.LogPath = saved;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LogGrabConfigurator_SavesConfigAndLoadsItBack()
        {
            WithConfigPath((configurator, dir) =>
            {
                Assert.True(configurator.SaveConfig(new LogConfig { LocationId = "LOC-42", ComputerId = "00-11-22", IsTestMode = true }).Success);
                var loaded = configurator.LoadConfig();
                // Comparing all four values in one array shows every mismatch at once.
                Assert.Equal(new object[] { true, "LOC-42", "00-11-22", true }, new object[] { loaded.Success, loaded.Config.LocationId, loaded.Config.ComputerId, loaded.Config.IsTestMode });
            });
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{not json")]
        public void LogGrabConfigurator_LoadFailsWithoutThrowing(string fileText)
        {
            WithConfigPath((configurator, dir) =>
            {
                // null leaves no config file at all; the other row writes one that isn't valid
                // JSON.
                if (fileText != null)
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(dir + LogGrabConfigurator.Configfile, fileText);
                }
                var loaded = configurator.LoadConfig();
                Assert.False(loaded.Success);
                Assert.Null(loaded.Config);
                // Only a file that exists and cannot be read carries the exception.
                Assert.Equal(fileText != null, loaded.Exception != null);
            });
        }

        [Fact]
        public void Log_WritesRequestAndReplyWithValuesAndDigitRunsMasked()
        {
            var tag = Tag();
            // The request carries a 16-digit card number and a name with a 10-digit run, so
            // field-value masking and digit-run masking both show in one line.
            SharedLog.logRequest($"<{tag} TransType=\"CreditSale\" AccountData=\"4111111111111111\" Cashier=\"Bob 1234567890\" AmountTotal=\"12.50\"/>", Verbosity.Info);
            SharedLog.logReply($"<{tag}Reply ResultMessage=\"Approved\" BillingName=\"JOHN DOE\" MaskedAccount=\"411111 1111\"/>", Verbosity.Info);

            // The trailing space matches only the request element, because the reply element's
            // name, the tag followed by Reply, also contains the bare tag.
            var request = EiServerLine(tag + " ");
            Assert.Contains("Request: ", request);
            // Masked values keep their length: CreditSale becomes ten Zs and the card number turns
            // to stars with its last four shown as 9999, while Cashier keeps its text and only its
            // digit run is starred down to the last four.
            Assert.Contains("TransType=\"ZZZZZZZZZZ\" AccountData=\"************9999\" Cashier=\"Bob ******7890\" AmountTotal=\"12.50\"", request);
            var reply = EiServerLine(tag + "Reply");
            Assert.Contains("Reply: ", reply);
            // In a reply letters become Z and spaces stay, so JOHN DOE becomes ZZZZ ZZZ;
            // ResultMessage stays readable.
            Assert.Contains("ResultMessage=\"Approved\" BillingName=\"ZZZZ ZZZ\" MaskedAccount=\"****** 1111\"", reply);
        }

        /// <summary>
        /// Fields on a side's keep list stay readable, others are masked letter by letter (Bob to
        /// ZZZ) or digit by digit (123 to 999), and digit runs in kept fields lose all but their
        /// last four.
        /// </summary>
        [Theory]
        [InlineData(false, "Cashier", "Bob", "Bob")]
        [InlineData(false, "CVVNumber", "123", "999")]
        [InlineData(false, "Text", "4111 1111 1111 1111", "**** **** **** 1111")]
        [InlineData(true, "ResultMessage", "Approved", "Approved")]
        [InlineData(true, "Cashier", "Bob", "ZZZ")]
        [InlineData(true, "ApprovalNumber", "12345678", "****5678")]
        public void Log_MasksFieldsNotOnItsDontMaskList(bool reply, string field, string value, string written)
        {
            var tag = Tag();
            var xml = $"<{tag} {field}=\"{value}\"/>";
            if (reply) SharedLog.logReply(xml, Verbosity.Info);
            else SharedLog.logRequest(xml, Verbosity.Info);

            Assert.Contains($"{field}=\"{written}\"", EiServerLine(tag));
        }

        /// <summary>
        /// Files named with a date 9 days back survive for Transactions and 11 do not; for Cip Ei
        /// logs, numbered backups included, 30 days survive and 32 do not.
        /// </summary>
        [Theory]
        [InlineData("Transactions.txt", 11, false)]
        [InlineData("Transactions.txt", 9, true)]
        [InlineData("Cip7Ei.log", 32, false)]
        [InlineData("Cip7Ei.log.1", 30, true)]
        public void CleanLogs_DeletesDatedLogsPastTheirAgeAndKeepsNewerOnes(string suffix, int daysOld, bool kept)
        {
            Directory.CreateDirectory(EiServerDir);
            // The date is written as yyyy-M-dd, with the month unpadded and the day padded, the
            // form CleanLogs must recognise.
            var file = Path.Combine(EiServerDir, DateTime.Now.Date.AddDays(-daysOld).ToString("yyyy-M-dd") + suffix);
            File.WriteAllText(file, "old log");
            // File.Delete in finally is harmless when CleanLogs already removed the file, since it
            // doesn't throw for a missing file.
            try
            {
                Log.CleanLogs();
                Assert.Equal(kept, File.Exists(file));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void Logger_WritesMessageWithAccountNumberMasked()
        {
            var tag = Tag();
            string heard = null;
            // MessageReceived gets the message before masking, which the last assertion checks
            // against the raw card number.
            CloudLogger.MessageReceived = m => heard = m;
            CloudLogger.Log($"{tag} paid with 4111 1111 1111 1111, order 1234567890123");
            CloudLogger.MessageReceived = null;

            // The log path is joined with a backslash, so this expects Windows separators.
            var line = File.ReadAllLines(Logger.GetLogPath() + "\\CloudHardware.log").First(l => l.Contains(tag));
            // The spaced card number is written as one starred run keeping its last four, while
            // the 13-digit order number after the comma is left alone.
            Assert.Contains("paid with ************1111, order 1234567890123", line);
            Assert.Contains("4111 1111 1111 1111", heard);
        }

        [Theory]
        [InlineData(50, true)]
        [InlineData(40, false)]
        public void LogFileManager_RollsAnOversizedLogIntoNumberedBackups(int size, bool rolled)
        {
            var dir = Path.Combine(Path.GetTempPath(), "roll-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var log = Path.Combine(dir, "app.log");
                // A 50-character file is over the 40-character limit and rolls; exactly 40 does
                // not, so only a size above the limit triggers a roll.
                File.WriteAllText(log, new string('x', size));
                File.WriteAllText(log + ".1", "one");
                File.WriteAllText(log + ".2", "two");

                new LogFileManager("app.log", dir) { MaxLogFileSize = 40 }.RollLogFile();

                // Sorted names are app.log, app.log.1, .2 and .3: a roll leaves app.log empty,
                // moves its text to .1 and shifts each older backup up one number.
                var expected = rolled ? new[] { "", new string('x', size), "one", "two" } : new[] { new string('x', size), "one", "two" };
                Assert.Equal(expected, Directory.GetFiles(dir).OrderBy(f => f).Select(File.ReadAllText));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
