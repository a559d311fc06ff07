/*
 * Carries a mergebot's name, type, key, start state and raw JSON configuration.
 */
using Newtonsoft.Json.Linq;

namespace WebAdmin.WebApi.Controllers;

public record MergebotModel(
    string? Name,
    string? Description,
    string? Type,
    string? Key,
    bool? Started,
    JObject? Configuration
);
