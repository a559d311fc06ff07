/*
 * Request body carrying the name of a repository to create.
 */
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models;

public class CreateRepositoryModel
{
    [JsonProperty("name", Required = Required.DisallowNull)]
    public string Name { get; set; }
}
