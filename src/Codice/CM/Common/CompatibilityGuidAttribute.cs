using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Gives a type a fixed GUID that identifies it across versions.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class CompatibilityGuidAttribute : Attribute
    {
        public CompatibilityGuidAttribute(string guid)
        {
            mGuid = new Guid(guid);
        }

        public Guid Guid
        {
            get { return mGuid; }
        }

        readonly Guid mGuid;
    }
}
