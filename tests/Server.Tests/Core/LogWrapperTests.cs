/*
 * Loads the logging configuration from loader.log.conf in the test output folder with NodeName set
 * to tests, logs a unique marker at Info and at Debug, and reads the single file appender's file
 * back to see which line was written.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;
using Xunit;

namespace Server.Tests.Core
{
    public class LogWrapperTests
    {
        [Fact]
        public void LoggerWritesToTheFileThatLoaderLogConfNames()
        {
            string conf = Path.Combine(AppContext.BaseDirectory, "loader.log.conf");

            Configurator.ConfigureAndWatchWithCustomProperties(
                conf, new Dictionary<string, string> { { "NodeName", "tests" } });

            ILog log = LogManager.GetLogger("LogWrapperTests");
            string marker = Guid.NewGuid().ToString();
            log.InfoFormat("marker {0}", marker);
            // The configured level lets Info through but not Debug, so only the first marker must
            // appear.
            log.Debug("below the configured level " + marker);

            List<string> files = LogManager.GetLogFileAppenders();
            Assert.Single(files);
            Assert.EndsWith("plasticd.tests.log", files[0]);

            string content;
            // ReadWrite sharing lets the file be opened while the appender may still hold it for
            // writing.
            using (FileStream stream = new FileStream(
                files[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                content = reader.ReadToEnd();

            Assert.Contains("INFO  LogWrapperTests - marker " + marker, content);
            Assert.DoesNotContain("below the configured level " + marker, content);
        }
    }
}
