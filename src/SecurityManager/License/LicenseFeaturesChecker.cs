/*
 * Answers edition and feature questions about the license held by the license manager singleton,
 * and checks the server configuration against Team Edition limits. Each public method asks the
 * manager for the license on every call. All of them except IsAvailableGitServerMode throw when no
 * license is loaded; that one returns false instead. For Team Edition licenses, the configuration
 * check rejects AD or LDAP authentication and any UDT endpoint in the network configuration file
 * by throwing FeatureUnavailableException.
 */
using System;
using Codice.CM.Server;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Server.Configuration;

namespace SecurityManager.License
{
    public static class LicenseFeaturesChecker
    {
        const string LICENSE_NOT_FOUND = "Plastic SCM server can't work without a license file.";
        const string INVALID_TEAM_EDITION_FEATURE_AUTH = "Team Edition does not support the specified authentication mode: [{0}].";
        const string INVALID_TEAM_EDITION_FEATURE_UDT = "Team Edition does not support the usage of UDT channel.";

        public static void CheckTeamEditionConfig(ServerConf serverConf)
        {
            LicenseData currentLicense =
                LicenseManagerFactory.Get().GetLicense();

            if (currentLicense == null)
                throw new Exception(LICENSE_NOT_FOUND);

            // Licenses that are not Team Edition skip both checks. Authentication is checked
            // before the network file, so when both are wrong only the authentication error is
            // reported.
            if (!IsLimitedLicense(currentLicense))
                return;

            CheckValidAuthMode(serverConf.GetSEIDWorkingMode());

            CheckChannelConfig(serverConf.NetworkConfigFile);
        }

        public static bool IsAvailableGitServerMode()
        {
            var currentLicense =
                LicenseManagerFactory.Get().GetLicense();

            return currentLicense != null &&
                IsCommercialLicense(currentLicense.ClientName);
        }

        public static bool IsCloudEdition()
        {
            var currentLicense =
                LicenseManagerFactory.Get().GetLicense();

            if (currentLicense == null)
                throw new Exception(LICENSE_NOT_FOUND);

            return (Edition)currentLicense.Edition == Edition.Cloud;
        }

        public static bool IsDvcsEdition()
        {
            var currentLicense =
                LicenseManagerFactory.Get().GetLicense();

            if (currentLicense == null)
                throw new Exception(LICENSE_NOT_FOUND);

            return (Edition)currentLicense.Edition == Edition.Dvcs;
        }

        public static bool IsFloatingLicense(out int maxUsers, out int leaseTimeInMinutes)
        {
            LicenseData currentLicense =
                LicenseManagerFactory.Get().GetLicense();

            if (currentLicense == null)
                throw new Exception(LICENSE_NOT_FOUND);

            maxUsers = currentLicense.UserNumber;
            leaseTimeInMinutes = currentLicense.FloatingLeaseTimeInMinutes;

            // A stored lease time of 0 falls back to 30 minutes. Both out values are set even when
            // the floating feature is disabled.
            if (leaseTimeInMinutes == 0)
                leaseTimeInMinutes = 30;

            return currentLicense.IsEnabled(Features.Floating);
        }

        static void CheckValidAuthMode(SEIDWorkingMode workingMode)
        {
            // Every working mode other than AD and LDAP is accepted.
            if (workingMode != SEIDWorkingMode.ADWorkingMode &&
                workingMode != SEIDWorkingMode.LDAPWorkingMode)
                return;

            throw new FeatureUnavailableException(string.Format(
                INVALID_TEAM_EDITION_FEATURE_AUTH, workingMode.ToString()));
        }

        static void CheckChannelConfig(string networkFilePath)
        {
            // A missing network configuration file means there are no UDT endpoints, so the check
            // passes.
            if (!File.Exists(networkFilePath))
                return;

            List<NetworkConfiguration.EndPoint> endPoints =
                NetworkConfiguration.Load(networkFilePath);

            if (!endPoints.Any(e =>
                    e.Type == NetworkConfiguration.EndPoint.TransportType.Udt))
                return;

            throw new FeatureUnavailableException(
                INVALID_TEAM_EDITION_FEATURE_UDT);
        }

        static bool IsCommercialLicense(string clientName)
        {
            var comparison = StringComparison.OrdinalIgnoreCase;

            // This is a case-insensitive prefix test. A client name starting with "community"
            // counts as non-commercial, while "My Community" counts as commercial because the word
            // is not at the start.
            return !clientName.StartsWith("Personal", comparison) &&
                   !clientName.StartsWith("Community", comparison);
        }

        static bool IsLimitedLicense(LicenseData licData)
        {
            return LicenseEditionTypes.IsTeamEdition(licData);
        }
    }

    public class FeatureUnavailableException : Exception
    {
        public FeatureUnavailableException(string message) : base(message)
        {
        }
    }
}
