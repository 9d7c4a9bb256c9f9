/*
 * Before each append, rolls the log over once the file on disk has reached the maximum size.
 */
using System.IO;
using log4net.Appender;

namespace Logging
{
    public class MaxSizeRollingFileAppender : RollingFileAppender
    {
        protected override void AdjustFileBeforeAppend()
        {
            FileInfo curFileInfo = new FileInfo(File);
            // A missing file never rolls; a length equal to the limit already does.
            if (curFileInfo.Exists && curFileInfo.Length >= MaxFileSize)
            {
                RollOverSize();
            }
        }
    }
}
