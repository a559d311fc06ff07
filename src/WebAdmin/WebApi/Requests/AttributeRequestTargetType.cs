/*
 * Attribute target kinds with plural names; the model-side AttributeTargetType uses singular
 * names.
 */
namespace WebAdmin.WebApi.Requests
{
    public enum AttributeRequestTargetType
    {
        Branches,
        Labels,
        Changesets
    }
}
