/*
 * Lists the ways a security id can be carried across during replication.
 */
namespace Codice.CM.Common.Replication
{
    [System.Serializable]
    public enum EnumReplicationSEIDTranslationMode
    {
        estmCopy = 0,
        estmTranslateByName = 1,
        estmUseTranslationTable = 2
    }
}
