/*
 * Lock rules record written with camelCase keys; constructors need only Name and Rules, leaving
 * TargetBranch empty and the three lists null.
 */
namespace WebAdmin.WebApi.Models
{
    [Newtonsoft.Json.JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public record LockOrganizationsRulesModel(
        string Name,
        string Rules,
        string TargetBranch = "",
        System.Collections.Generic.List<string> ExcludedBranches = null,
        System.Collections.Generic.List<LockRuleModel> RepositoryRules = null,
        System.Collections.Generic.List<string> DestinationBranches = null);
}
