/*
 * Maps one long object id to another long object id.
 */
namespace Codice.CM.Data
{
    public interface IObjectTranslator
    {
        long Translate(long objId);
    }
}
