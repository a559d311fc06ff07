/*
 * Holds a configured plug with JSON settings, and a plug definition for listing.
 */
using Newtonsoft.Json.Linq;

namespace WebAdmin.WebApi.Controllers;

public record PlugModel(string? Name, string? Plug, string? Type, string? Key, bool? Started, JObject? Configuration);

public record PlugDefinitionModel(
    string? Name,
    string? Description,
    string? Type,
    bool BuiltIn,
    object? Configuration
);
