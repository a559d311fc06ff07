/*
 * Stores merge reports as JSON arrays, one file per day, under a folder per mergebot, and reads
 * them back. GetFilePath builds the path from the org id, the mergebot name and the timestamp.
 * SaveMergeReport creates the folders as needed. It then either writes a fresh one-element array
 * or splices the new report into the existing array on disk without reading the whole file.
 * Serialization goes through MergeReportsJson. DeleteMergeReports removes everything stored for
 * one mergebot.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Devops;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Controllers.Devops.Data.Mergebots
{
    internal static class MergeReportsJson
    {
        internal static string Serialize(List<MergeReport> mergeReport)
        {
            return JsonConvert.SerializeObject(mergeReport, Formatting.Indented, mSerializerSettings);
        }

        /// <summary>
        /// Shared by every Serialize call. Property names are written in camelCase and members
        /// whose value is null are left out. Load reads with default settings, and Json.NET's
        /// case-insensitive name matching still maps the camelCase names back to properties.
        /// </summary>
        static JsonSerializerSettings mSerializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new DefaultContractResolver()
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            NullValueHandling = NullValueHandling.Ignore,
        };
    }

    public static class MergeReportsStorage
    {
        public static void SaveMergeReport(MergeReport mergeReport, string filePath)
        {
            var reportFolderPath = System.IO.Path.GetDirectoryName(filePath);

            // On the first save of a month the year-month folder is missing; CreateDirectory also
            // creates any missing parent folders.
            if (!System.IO.Directory.Exists(reportFolderPath))
            {
                System.IO.Directory.CreateDirectory(reportFolderPath);
            }

            // A zero-length file has no closing ']' for AppendMergeReport to find, so it is
            // treated like a missing file and gets a complete array.
            if (!System.IO.File.Exists(filePath) || new System.IO.FileInfo(filePath).Length == 0)
            {
                WriteMergeReport(mergeReport, filePath);
                return;
            }

            // A non-empty file must already end in a JSON array; its last ']' is overwritten by
            // the new element.
            AppendMergeReport(mergeReport, filePath);
        }

        public static void DeleteMergeReports(uint orgId, string mergebotName)
        {
            // Uses the same first two path segments as GetFilePath, so deleting this folder
            // removes every monthly folder and daily file of that mergebot.
            var mergebotReportsPath = System.IO.Path.Combine(
                Codice.CM.Server.Devops.DevopsStoragePath.GetDataMergebotsFolder(orgId),
                Codice.CM.Server.Devops.DevopsStoragePath.GetReportFileNameFromName(mergebotName));

            var directoryInfo = new System.IO.DirectoryInfo(mergebotReportsPath);

            if (!directoryInfo.Exists)
            {
                return;
            }

            directoryInfo.Delete(true);
        }

        /// <summary>
        /// Returns an empty list when the day's file does not exist.
        /// </summary>
        public static List<MergeReport> Load(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return new List<MergeReport>();
            }

            var json = System.IO.File.ReadAllText(filePath);

            return JsonConvert.DeserializeObject<List<MergeReport>>(json);
        }

        public static string GetFilePath(uint orgId, string mergebotName, DateTime timestamp)
        {
            // The year-month string names the month folder and the eight-digit day string names
            // the file, so all reports from one day share a file.
            var yearAndMonth = timestamp.ToString("yyyyMM");
            var fileName = timestamp.ToString("yyyyMMdd") + ".json";

            return System.IO.Path.Combine(
                Codice.CM.Server.Devops.DevopsStoragePath.GetDataMergebotsFolder(orgId),
                Codice.CM.Server.Devops.DevopsStoragePath.GetReportFileNameFromName(mergebotName),
                MERGEREPORTS_FOLDER, yearAndMonth, fileName);
        }

        static void WriteMergeReport(MergeReport mergeReport, string filePath)
        {
            var json = MergeReportsJson.Serialize(new List<MergeReport>() { mergeReport });

            System.IO.File.WriteAllText(filePath, json);
        }

        static void AppendMergeReport(MergeReport mergeReport, string filePath)
        {
            var json = MergeReportsJson.Serialize(new List<MergeReport>() { mergeReport });

            // Strips everything up to and including the opening '[' and prefixes a comma. For
            // example, "[ {…} ]" becomes ", {…} ]", which continues the existing array and closes
            // it again.
            var valuesStart = json.IndexOf('[');

            json = ',' + json.Remove(0, valuesStart + 1);

            using (var streamer = new System.IO.FileStream(filePath,
                System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite))
            {
                streamer.Seek(0, System.IO.SeekOrigin.End);

                char lastChar;
                long currentPosition;
                // Walks backwards one byte per pass: step back, read, then restore the position.
                // The loop stops on the last ']' or at offset 0, leaving the position on that byte
                // so the write replaces it.
                do
                {
                    currentPosition = streamer.Seek(-1, System.IO.SeekOrigin.Current);
                    byte readedByte = (byte)streamer.ReadByte();
                    streamer.Position = currentPosition;
                    lastChar = (char)readedByte;
                }
                while (lastChar != ']' && currentPosition > 0);

                // GetBytes does not emit the byte-order mark, so only the JSON text is written
                // over the old bracket.
                byte[] jsonBytes = new System.Text.UTF8Encoding(true).GetBytes(json);
                streamer.Write(jsonBytes, 0, jsonBytes.Length);
            }
        }

        /// <summary>
        /// Folder segment between the mergebot's folder and the year-month folder.
        /// </summary>
        const string MERGEREPORTS_FOLDER = "mergereports";
    }
}
