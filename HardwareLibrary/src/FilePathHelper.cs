using System;
using System.IO;

namespace HardwareLibrary
{
    public static class FilePathHelper
    {
        /// <summary>
        /// The working directory the process started in, kept before anything changes it.
        /// </summary>
        private static readonly string OriginalWorkingDirectory = Environment.CurrentDirectory;

        /// <summary>
        /// A relative file name is taken from the original working directory; a rooted one stays.
        /// </summary>
        public static string GetPathFromOriginalWorkingDirectory(string fileName)
        {
            return Path.IsPathRooted(fileName) ? fileName : Path.Combine(OriginalWorkingDirectory, fileName);
        }
    }
}
