/*
 * Callback asked for the external data of one file segment, returning a result object.
 */
using Codice.CM.Common.Serialization;

namespace Codice.Client.Commands
{
    public delegate OnExternalDataNeededResult OnExternalDataNeeded(
        ExternalDataInfo externalData,
        string file,
        ulong segment);
}
