/*
 * Holds the terms of one license as public fields that a static factory fills and a shallow clone
 * copies, with feature flags packed as bits in one long.
 */
namespace Codice.CM.Common
{
    using System;

    [Serializable]
    public class LicenseData
    {
        public int UserNumber;
        public EnumLicenseType LicenseType;
        public int Edition;
        public DateTime ExpirationDate;
        public int NumberOfDays;
        public string ClientName;
        public DateTime GenerationDate;
        public long Features;
        public int FloatingLeaseTimeInMinutes;
        public short MajorVersionSupported;

        public bool IsEnabled(Features feature)
        {
            // True only when every bit of the flag is set, so a combined flag needs all its parts;
            // Features 0b0110 with flag 0b0010 gives true, with 0b1010 false.
            return (this.Features & (long) feature) == (long) feature;
        }

        public static LicenseData GetLicenseData(int licenseId, string clientName, int numberOfDays, DateTime expirationDate, Features features, EnumLicenseType licenseType, Edition edition, int licensedUsers)
        {
            LicenseData data = new LicenseData();
            // Prefixes the id in brackets, so id 7 and "Lab" give "[7]Lab".
            data.ClientName = string.Format("[{0}]{1}", licenseId, clientName);
            data.NumberOfDays = numberOfDays;
            data.ExpirationDate = expirationDate;
            // Stamped in UTC at call time rather than passed in.
            data.GenerationDate = DateTime.UtcNow;
            data.Features = (long) features;
            data.LicenseType = licenseType;
            data.Edition = (int) edition;
            data.UserNumber = licensedUsers;
            // FloatingLeaseTimeInMinutes and MajorVersionSupported stay at their default of zero
            // here.
            return data;
        }

        public LicenseData Clone()
        {
            // Every field is a value type or an immutable string, so the copy shares no mutable
            // state with the original.
            return (LicenseData) base.MemberwiseClone();
        }
    }
}
