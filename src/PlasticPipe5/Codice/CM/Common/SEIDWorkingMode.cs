namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Determines the format of the server name and ID.
    /// </summary>
    public enum SEIDWorkingMode : byte
    {
        /// <summary>
        /// Node names are unique within the SCMClusterNode
        /// </summary>
        NameWorkingMode = 0,

        /// <summary>
        /// Node names could be repeated within the SCMClusterNode, so they 
        /// need an integer to identify them.
        /// </summary>
        NameIDWorkingMode = 1,

        /// <summary>
        /// Node names must follow the AD Schema and should provide the domain. 
        /// Node names could not be empty and the ID is the Object GUID (not a 
        /// string).
        /// </summary>
        ADWorkingMode = 4,
        /// <summary>
        /// Node names must follow the LDAP Schema. Node names could not be 
        /// empty and the ID is the Object GUID (not a string).
        /// </summary>
        LDAPWorkingMode = 2,

        /// <summary>
        /// Values are not in declaration order: LDAP is 2, Manual 3 and AD 4.
        /// </summary>
        ManualWorkingMode = 3,

        /// <summary>
        /// Node names match Users and Password (no domains) so they should be 
        /// unique within the SCM Cluster.
        /// </summary>
        UPWorkingMode = 5,
    }
}
