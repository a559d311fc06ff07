using System;
using System.Diagnostics;

namespace Codice.CM.Loader.JetConvert
{
    /// <summary>
    /// mLastLineLength is kept across calls, so only one progress line should be built at a time.
    /// </summary>
    internal static class BuildProgress
    {
        static int mLastLineLength = 0;

        internal static string For(
            JetToCloudBlobs.Status dumperStatus,
            int processedUploads,
            Stopwatch elapsed)
        {
            int outputMaxLength = ConsoleUtils.GetMaxConsoleWidth(padding: 2);

            // hh shows only the hours component, so after 24 hours the display wraps, e.g. 25
            // hours shows as 01.
            string message = string.Format(
                "{0} | {1} | Time elapsed: {2:hh\\:mm\\:ss}",
                GetStatusForDumper(dumperStatus),
                GetStatusForUploader(
                    processedUploads,
                    dumperStatus.TotalBlobs,
                    dumperStatus.HasFinished,
                    !elapsed.IsRunning),
                elapsed.Elapsed);

            // Padding happens before truncation. For example, a previous line of 50 characters and
            // a new 30-character message gets 20 trailing spaces, then is cut to the console
            // width.
            message = AddPaddingToCoverPreviousLine(outputMaxLength, message);

            // we want to avoid the progress writer breaking lines since we use the '\r'
            // to rewind the cursor but if that happens, it handles it gracefully
            if (message.Length > outputMaxLength)
                message = message.Substring(0, outputMaxLength);

            // save the current message length to make the next progress line cover
            // any possible unwanted remaining characters.
            // let's set it before return so a possible '\r' argument doesn't interfere.
            mLastLineLength = message.Length;
            return message;
        }

        static string GetStatusForDumper(JetToCloudBlobs.Status dumperStatus)
        {
            const string FORMAT = "{0}/{1} repos - {2} {3}";

            return string.Format(
                FORMAT,
                dumperStatus.CurrentRepNumber,
                dumperStatus.TotalRepNumber,
                dumperStatus.CurrentPhase,
                dumperStatus.HasFinished ? string.Empty :
                    string.Format("('{0}' repo)", dumperStatus.CurrentRep));
        }

        static string GetStatusForUploader(
            int processedUploads,
            int totalBlobsCount,
            bool dumperHasFinished,
            bool uploaderHasFinished)
        {
            if (uploaderHasFinished)
            {
                return string.Format(
                    "Upload to cloud storage - " +
                    "Finished {0}/{1} blobs",
                    processedUploads,
                    totalBlobsCount);
            }

            // A total of 0 means the dumper hasn't reported any blobs yet.
            string status = totalBlobsCount == 0 ?
                "Calculating" :
                string.Format("{0}/{1} blobs {2}",
                    processedUploads,
                    totalBlobsCount,
                    dumperHasFinished ? string.Empty : "(Calculating...)");

            return string.Format(
                "Uploading to cloud storage {0}",
                status);
        }

        static string AddPaddingToCoverPreviousLine(int consoleWidth, string message)
        {
            // if the message is longer than the last print, there's no need to
            // cover anything, since it already will be covered
            if (message.Length >= mLastLineLength)
                return message;

            // Capped at the console width so the padding itself can't wrap the line.
            int paddingSize = Math.Min(mLastLineLength, consoleWidth);

            // substract the message length so that the console doesn't break lines
            int spacesToWrite = paddingSize - message.Length;

            if (spacesToWrite <= 0)
                return message; // there's an edge case where spacesToWrite < 0
                //(a long title + a long message that makes a line break) and it broke lines

            return message + new string(' ', spacesToWrite);
        }

        static class ConsoleUtils
        {
            const int MIN_CONSOLE_WIDTH = 10;
            const int DEFAULT_CONSOLE_WIDTH = 80;

            /// <summary>
            /// For example, a 12-column window with padding 2 leaves 10, which falls back to 80.
            /// </summary>
            public static int GetMaxConsoleWidth(int padding)
            {
                int width = Console.WindowWidth - padding;
                if(width <= MIN_CONSOLE_WIDTH)
                    return DEFAULT_CONSOLE_WIDTH;

                return width;
            }
        }
    }
}
