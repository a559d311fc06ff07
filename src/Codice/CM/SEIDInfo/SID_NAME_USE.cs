namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// The kind of account a Windows SID names, as the Win32 account lookups report it.
    /// </summary>
    public enum SID_NAME_USE
    {
        SidTypeUser = 1,
        SidTypeGroup = 2,
        SidTypeAlias = 4,
        SidTypeWellKnownGroup = 5
    }
}
