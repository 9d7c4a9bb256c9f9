using System;
using System.Reflection;
using ZalraVex.Interface;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Logging
{
    public class Logger
    {
        private static log4net.ILog _log = LogManager.GetLogger("CloudHardware");
        public Action<string> MessageReceived;

        public Logger()
        {
            Setup();
        }

        public static string GetLogPath()
        {
            // In some cases, this application will be running under the context of the 
            // local system (e.g. as a windows service) and only common application data
            // folder appears to have permissions for the local system to write log files.
            return string.Format("{0}\\GalriNex\\Log\\CloudHardwareService", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        public void Log(string message)
        {
            MessageReceived?.Invoke(message);
            // Listeners get the message before masking, while the file only ever gets the masked
            // text.
            StaticMethods.SmartMask(ref message);
            _log.Info(string.Format("{0} - Version: {1} - {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Assembly.GetExecutingAssembly().GetName().Version, message));
        }

        /// <summary>
        /// Writes straight to a named file in the log folder, outside log4net, with no rotation or
        /// masking.
        /// </summary>
        public static void AdhocLog(string fileName, string message)
        {
            string path = GetLogPath();

            // ensure the directory exists
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            try
            {
                System.IO.File.AppendAllText(string.Format("{0}\\{1}", path, fileName), message);
            }
            catch (Exception ex)
            {
                // Goes to the CloudHardware log, which reaches the file once a Logger has run Setup.
                _log.Info(string.Format("{0} - Version: {1} - Error writing to {2}: {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Assembly.GetExecutingAssembly().GetName().Version, fileName, ex));
            }
        }

        /// <summary>
        /// Each call adds another appender to the root, so a second Logger instance causes every
        /// line to be written twice.
        /// </summary>
        public void Setup()
        {
            var repository = (Hierarchy) LogManager.GetRepository();

            var patternLayout = new PatternLayout { ConversionPattern = "%message%newline" };
            patternLayout.ActivateOptions();

            var roller = new MaxSizeRollingFileAppender
            {
                AppendToFile = true,
                File = string.Format("{0}\\CloudHardware.log", GetLogPath()),
                Layout = patternLayout,
                MaxSizeRollBackups = 60,
                MaximumFileSize = "2MB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true,
                ImmediateFlush = true,
                LockingModel = new FileAppender.MinimalLock()
            };
            roller.ActivateOptions();
            repository.Root.AddAppender(roller);

            repository.Root.Level = Level.Info;
            repository.Configured = true;

            _log = LogManager.GetLogger("CloudHardware");
        }
    }
}
