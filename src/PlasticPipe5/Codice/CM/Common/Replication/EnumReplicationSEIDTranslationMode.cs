using System;

namespace PlasticPipe5.Codice.CM.Common.Replication
{
    // "estm" stands for Enum Server ID Translation Mode
    [Serializable]
    public enum EnumReplicationSEIDTranslationMode
    {

        /// <summary>
        /// Implicit values start at 0, so estmCopy is the default.
        /// </summary>
        estmCopy,
        estmTranslateByName,
        estmUseTranslationTable
    }
}
