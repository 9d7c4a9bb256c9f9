/*
 * Saves and loads a LogConfig as JSON text in a single file under the machine-wide application
 * data folder, and reports the outcome in a FileResponse instead of letting errors escape the try
 * blocks. SaveConfig creates the folder when needed and writes the file. LoadConfig reads the file
 * back. Both build the file path by appending the file name straight to LogPath, which works
 * because LogPath already ends with a directory separator.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace LogGrabConfigLib
{
    public class LogGrabConfigurator
    {
        public const String Pppfolder = "GalriNex";
        public const String Log = "Log";
        public const String Loggrabber = "MaintenanceService";
        public const String Configfile = "MaintenanceServiceConfig.txt";
        public const String IntervalFile = "CheckInterval.txt";

        //folder locations
        public static String LogPath = String.Format("{0}{1}{2}{1}{3}{1}",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Path.DirectorySeparatorChar, Pppfolder, Loggrabber);

        public FileResponse SaveConfig(LogConfig config)
        {
            try
            {
                if (!Directory.Exists(LogPath))
                {
                    Directory.CreateDirectory(LogPath); //create if it doesn't exist
                }
                // Replaces any earlier file. On success the response carries the same config
                // object that was passed in.
                File.WriteAllText(String.Format("{0}{1}", LogPath, Configfile),
                    new JavaScriptSerializer().Serialize(config));
            }
            catch (Exception ex)
            {
                return new FileResponse { Success = false, Exception = ex};
            }
            return new FileResponse { Success = true, Config = config };
        }

        /// <summary>
        /// A missing file gives Success false with a null Exception, so callers can tell it apart
        /// from a read or parse failure, which sets Exception.
        /// </summary>
        public FileResponse LoadConfig()
        {
            //check if file exists
            if (!File.Exists(String.Format("{0}{1}", LogPath, Configfile)))
            {
                //return empty object
                return new FileResponse { Config = null, Success = false };
            }

            try
            {
                LogConfig result =
                    new JavaScriptSerializer().Deserialize<LogConfig>(File.ReadAllText(String.Format("{0}{1}",
                        LogPath, Configfile)));

                return new FileResponse { Success = true, Config = result };
            }
            catch (Exception ex)
            {
                return new FileResponse { Success = false, Exception = ex };
            }
        }
    }
}
