using System;

namespace LogGrabConfigLib
{
    /// <summary>
    /// Class to handle a response from a file operation
    /// </summary>
    public class FileResponse
    {
        /// <summary>
        /// True only when the operation completed; Exception is set only when a caught exception
        /// caused the failure.
        /// </summary>
        public bool Success { get; set; }
        public Exception Exception { get; set; }
        public LogConfig Config { get; set; }
    }
}
