namespace Codice.CM.Common
{
    [CompatibilityGuidAttribute("c160114b-7dc5-4c83-88d4-4bc832944b68")]
    public enum SEIDWorkingMode : byte
    {
        /// <summary>
        /// Values are explicit and out of declaration order. NameWorkingMode is
        /// the zero member.
        /// </summary>
        NameWorkingMode = 0,
        NameIDWorkingMode = 1,
        ADWorkingMode = 4,
        LDAPWorkingMode = 2,
        ManualWorkingMode= 3,
        UPWorkingMode = 5,
        SSOWorkingMode = 7,
        OIDCWorkingMode = 8,
        SAMLWorkingMode = 9,
        OnlySecondaryAuthentication = 6,
        // Please note that there is null checking to assign the working 
        // mode because of that the first value should have the value 0
    }
}
