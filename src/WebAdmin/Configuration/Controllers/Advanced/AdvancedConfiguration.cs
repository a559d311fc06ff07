/*
 * Moves the advanced server settings between the server configuration file and the web model. Load
 * reads the file into a model, and Validate checks a submitted model. CleanModel drops deleted
 * trigger variables, and Save loads the file again, overwrites only the fields it manages and
 * writes it back, so settings it does not touch are kept. The two ForceBuildNumber helpers convert
 * between the single stored value and the model's flag-plus-number pair, and each one undoes the
 * other.
 */
using System;
using System.Collections.Generic;

using WebAdmin.Configuration.Models;

using Codice.CM.Server;

namespace WebAdmin.Configuration.Controllers.Advanced
{
    public static class AdvancedConfiguration
    {
        /// <summary>
        /// Bytes in one mebibyte, used only to compare the buffer size against the 16 MB default.
        /// </summary>
        const int MB = 1048576;

        public static AdvancedConfigurationModel Load(string serverConfFilePath)
        {
            ServerConfigData serverConf = ServerConfigDataFile.Load(serverConfFilePath);

            // If the stored timeout is missing or not a number, TryParse leaves the value at 0,
            // and that is what the model shows.
            int transactionTimeout;
            int.TryParse(
                serverConf.TransactionTimeout,
                out transactionTimeout);

            AdvancedConfigurationModel advConfModel = new AdvancedConfigurationModel()
            {
                EnforceSecuredPaths = serverConf.SecuredPaths,
                FIPSCompliance = serverConf.FIPSCompliant,
                EnableWebUiEncryption = serverConf.WebUiEncryptionEnabled,
                CustomClientMessage = serverConf.CustomClientMessage,
                ForceClientBuildNumber = GetModelForceBuildNumberValuesFromServerConf(
                    serverConf.ForceBuildNumberMatch, out string minBuildNumber),
                MinClientBuildNumber = minBuildNumber,
                TransactionTimeout = transactionTimeout,
                RecommendedMaxThreads = Environment.ProcessorCount,
                AbortRequestIfSocketCloses = serverConf.AbortRequestIfSocketCloses.ToLower() == "true",
                MaxThreads = serverConf.MaxWorkerThreads,
                MinThreads = serverConf.MinWorkerThreads,
                BlobBuffersCount = serverConf.BlobBufferPoolCount,
                MaxBufferSizeInMB = serverConf.BufferPool_MaxBufferSizeInMB,
                TriggerVariables = new List<TriggerVariableModel>()
            };

            // A stored size of 0 means the file does not set one, so the model shows the 16 MB
            // default instead.
            if (advConfModel.MaxBufferSizeInMB == 0)
                advConfModel.MaxBufferSizeInMB = 16;

            // With no trigger variables in the file, the model keeps the empty list created above.
            if (serverConf.TriggerVariables == null)
                return advConfModel;

            foreach (TriggerVariable triggerVariable in serverConf.TriggerVariables)
            {
                TriggerVariableModel triggerVariableModel = new TriggerVariableModel();
                triggerVariableModel.Name = triggerVariable.name;
                triggerVariableModel.Value = triggerVariable.value;

                advConfModel.TriggerVariables.Add(triggerVariableModel);
            }

            return advConfModel;
        }

        public static void Save(
            AdvancedConfigurationModel model, string serverConfFilePath)
        {
            ServerConfigData serverConf = ServerConfigDataFile.Load(serverConfFilePath);

            serverConf.AbortRequestIfSocketCloses =
                model.AbortRequestIfSocketCloses ? "true" : "false";

            serverConf.SecuredPaths = model.EnforceSecuredPaths;
            serverConf.FIPSCompliant = model.FIPSCompliance;
            serverConf.WebUiEncryptionEnabled = model.EnableWebUiEncryption;
            serverConf.CustomClientMessage = model.CustomClientMessage;
            serverConf.ForceBuildNumberMatch = GetForceBuildNumberMatchValueFromModel(
                model.ForceClientBuildNumber, model.MinClientBuildNumber);

            serverConf.MaxWorkerThreads = model.MaxThreads;
            serverConf.MinWorkerThreads = model.MinThreads;
            serverConf.TransactionTimeout = model.TransactionTimeout.ToString();
            serverConf.BlobBufferPoolCount = model.BlobBuffersCount;

            // The buffer size is written when the file already sets one, or when the model differs
            // from the 16 MB default. This keeps an unset file unset when the user leaves the
            // default. Example: the file has 0 and the model has 16, so 16 * 1048576 equals
            // 16777216, which equals 1024 * 16 * 1024, and nothing is written.
            if (serverConf.BufferPool_MaxBufferSizeInMB != 0 ||
                model.MaxBufferSizeInMB * MB != 1024 * 16 * 1024)
                serverConf.BufferPool_MaxBufferSizeInMB = model.MaxBufferSizeInMB;

            // The stored array is rebuilt from the model, so variables removed by CleanModel
            // disappear from the file.
            serverConf.TriggerVariables = new TriggerVariable[
                model.TriggerVariables.Count];

            for (int i = 0; i < model.TriggerVariables.Count; i++)
            {
                TriggerVariable triggerVariable = new TriggerVariable();
                triggerVariable.name = model.TriggerVariables[i].Name;
                triggerVariable.value = model.TriggerVariables[i].Value;
                serverConf.TriggerVariables[i] = triggerVariable;
            }

            ServerConfigDataFile.Save(
                serverConfFilePath, serverConf);
        }

        public static bool Validate(
            AdvancedConfigurationModel model, out string errorMessage)
        {
            // An empty minimum build number is allowed and means any build. A value like "abc" or
            // "-5" is rejected, and "0" passes.
            if (!string.IsNullOrEmpty(model.MinClientBuildNumber))
            {
                if (!int.TryParse(model.MinClientBuildNumber, out int checkInt) ||
                        checkInt < 0)
                {
                    errorMessage = "The min build number must be a positive number";
                    return false;
                }
            }

            // A thread count of 0 means unset, so the ordering check applies only when both counts
            // are set.
            if (model.MinThreads != 0 && model.MaxThreads != 0 &&
                model.MaxThreads < model.MinThreads)
            {
                errorMessage =
                    "The max number of threads must be equal or greater than the min number.";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        public static void CleanModel(AdvancedConfigurationModel model)
        {
            if (model.TriggerVariables == null)
            {
                model.TriggerVariables = new List<TriggerVariableModel>();
                return;
            }

            // Drops the rows the user marked as deleted, so Save never writes them.
            model.TriggerVariables.RemoveAll(port => port.IsDeleted);
        }

        /// <summary>
        /// Maps the stored value to the model. "yes" or "true", in any case, forces a match with no
        /// minimum. An integer forces a match with that minimum, normalized by parsing, so "0042"
        /// becomes "42". Anything else, including null or empty, means no forcing.
        /// </summary>
        public static bool GetModelForceBuildNumberValuesFromServerConf(
            string value, out string buildNumber)
        {
            if (string.Compare(value, "yes", true) == 0 ||
                string.Compare(value, "true", true) == 0)
            {
                buildNumber = string.Empty;
                return true;
            }

            if (int.TryParse(value, out int checkInt))
            {
                buildNumber = checkInt.ToString();
                return true;
            }

            buildNumber = string.Empty;
            return false;
        }

        /// <summary>
        /// Does the reverse of the mapping above. Not forcing stores an empty string, forcing with
        /// no minimum stores "yes", and otherwise the minimum itself is stored, so a Load after a
        /// Save gives the same flag and number back.
        /// </summary>
        public static string GetForceBuildNumberMatchValueFromModel(
            bool forceBuildNumber, string minBuildNumber)
        {
            if (!forceBuildNumber)
                return string.Empty;

            if (string.IsNullOrEmpty(minBuildNumber))
                return "yes";

            return minBuildNumber;
        }
    }
}
