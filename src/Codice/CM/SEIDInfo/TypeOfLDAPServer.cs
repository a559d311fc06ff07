namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// The kind of directory server named in the security config. AD is the short name of
    /// ActiveDirectory.
    /// </summary>
    public enum TypeOfLDAPServer
    {
        ActiveDirectory,
        LDAP,
        AD = ActiveDirectory
    }
}
