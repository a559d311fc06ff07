/*
 * Manages the server's license file and renewal-token file in the server directory: it reads,
 * writes and deletes them, and supplies an in-memory license during unit testing.
 * GetLicenseFromFile returns null when no license file exists, and GetLicenseToken returns null
 * when the token file is missing or unreadable, so callers must handle null. Auto-renewal counts
 * as enabled whenever a non-empty token is present. A remotely disabled license is recognized by a
 * fixed combination of field values, not by a dedicated flag.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.License;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class LicenseHelper
    {
        public const string LICENSE_TOKEN_FILE = "plasticd.token.lic";
        public const string LICENSE_FILE = "plasticd.lic";
        public const string CRIPT_ALGORITM = "3DES";

        /// <summary>
        /// Builds the license in memory without touching disk: unlimited type, edition 1, ten users
        /// and major version supported set to 99.
        /// </summary>
        public static LicenseData LoadTestingLicense()
        {
            LicenseData testingLicense = new LicenseData();

            testingLicense.ClientName = "Codice Software nunit testing";
            testingLicense.LicenseType = EnumLicenseType.eltUnlimited;
            testingLicense.Edition = 1;
            testingLicense.UserNumber = 10;
            testingLicense.MajorVersionSupported = 99;

            return testingLicense;
        }

        public static void WriteLicenseFile(byte[] licenseData)
        {
            // Overwrites any existing license file with the given bytes as they are; nothing is
            // validated here.
            string filepath = Path.Combine(ServerPath.Get(), LICENSE_FILE);
            File.WriteAllBytes(filepath, licenseData);
        }

        public static string GetLicenseToken()
        {
            string filepath = Path.Combine(ServerPath.Get(), LICENSE_TOKEN_FILE);
            if (!File.Exists(filepath))
                return null;

            try
            {
                // Trim strips surrounding whitespace and line breaks, so a token saved with a
                // trailing newline is returned as the bare token.
                return File.ReadAllText(filepath).Trim();
            } catch (Exception ex)
            {
                // Read failures are logged and turned into null, so IsAutoRenewalEnabled reports
                // false instead of throwing.
                mLog.FatalFormat("Can't read license token file: {0}", ex.Message);
                mLog.DebugFormat("Stack trace: {0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        public static void WriteLicenseToken(string token)
        {
            string filepath = Path.Combine(ServerPath.Get(), LICENSE_TOKEN_FILE);
            File.WriteAllText(filepath, token);
        }

        /// <summary>
        /// In unit-testing mode the testing license is returned before any file access. Otherwise a
        /// missing file gives null.
        /// </summary>
        public static LicenseData GetLicenseFromFile()
        {
            if (ServerConf.UnitTesting)
                return LoadTestingLicense();

            string licenseFilePath = Path.Combine(ServerPath.Get(), LICENSE_FILE);
            if (File.Exists(licenseFilePath))
            {
                // The reader receives true exactly when the server configuration is not FIPS
                // compliant.
                LicenseData license = LicenseReader.ReadLicenseData(licenseFilePath,
                    !ServerConf.Get().IsFIPSCompliant());
                return license;
            }
            return null;
        }

        public static void DeleteLicenseFile()
        {
            string licenseFilePath = Path.Combine(ServerPath.Get(), LICENSE_FILE);

            // The existence check makes deletion a no-op when there is no file.
            if (File.Exists(licenseFilePath))
                File.Delete(licenseFilePath);
        }

        public static void DeleteLicenseToken()
        {
            string licenseTokenFilePath = Path.Combine(ServerPath.Get(), LICENSE_TOKEN_FILE);

            if (File.Exists(licenseTokenFilePath))
                File.Delete(licenseTokenFilePath);
        }
        
        // Only used in tests to save a test license.
        public static void SaveLicenseToFile(byte[] licenseData)
        {
            string licenseFilePath = Path.Combine(ServerPath.Get(), LICENSE_FILE);
            File.WriteAllBytes(licenseFilePath, licenseData);
        }

        /// <summary>
        /// Judged only by the token file: a missing, unreadable, empty or whitespace-only token all
        /// give false.
        /// </summary>
        public static bool IsAutoRenewalEnabled()
        {
            return !String.IsNullOrEmpty(GetLicenseToken());
        }

        /// <summary>
        /// Returns the bytes of a license embedded as a Base64 constant; each call decodes a new
        /// array.
        /// </summary>
        public static byte[] BuildRemotelyDisabledLicenseData()
        {
            return Convert.FromBase64String("UlTvm3nR6rbYA8Yiqz0cfYij4MBCus09zNAzkk7QeESJdgB/pSx+wwXZ1rkpAMOK7Zt4pb0+9ijWXbiiEIkaJIgyaxUSRI6+qisIgeUj9/0ha1fqCMMYNUXDzU/8FWQI+9q7WnJnhOXleEG8ridOy2KvjSW7f9J6Lr0MZ56Nj93giPPyFzFmtnUVGaEPDdCalGkHyrc7QLOWAK3PioHDjr5XTJLEENPcX7wkmaoJ7ALKCXhtHgTe4Y/+VB5hqbNzDL+5ieh1hHY0e52NHkTh8csDfrJoM8vcVp76lK0gkL6EbXwurtQuH4N2sUX1X693CqfiVA22/UXlZIX0bLVjBhQUAIgtOSPIaVh/UcbXn2OUfJWr7JGbau5Wld9imy2n8AVqfOVUUAgIdFUWBrGJXYvOpYtcxH8bxjMssXMeJgcBRlp5qkfu99GKc6BGblyAqpz1zRMdxhInJTdxBKKjS3bTFIhvunHhduttBJ8Zx7EPU9t2gJDCY/UUrqlJrZJF+OI+drFzhkMAJ+MaZHDVGqEgQkHP51SDuvK0RtqA1Qgw0HkyJjFm/sgRqwBjLmkHg2JFL6Lbmj770rRCx18mXxhn7bBCct4w8PGS8fAwD7hm5mFFD/31NoKGy6ZPaYzggkB2DKNFF1sT9Uxt1oOXB5azn4CkC9Xm");
        }

        /// <summary>
        /// Null is never treated as disabled. All four conditions must hold: limited-days type,
        /// zero users, zero days and an empty client name. A license with zero users but a
        /// non-empty client name, for example, is not considered disabled.
        /// </summary>
        public static bool IsRemotelyDisabledLicense(LicenseData license)
        {
            if (license == null)
                return false;

            return license.LicenseType == EnumLicenseType.eltLimitedDays
                && license.UserNumber == 0
                && license.NumberOfDays == 0
                && license.ClientName == string.Empty;
        }

        /// <summary>
        /// Declared after the methods but initialized with the type, so it is ready before any
        /// method above logs.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("LicenseManager");
    }
}
