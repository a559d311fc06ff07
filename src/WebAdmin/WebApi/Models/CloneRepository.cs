/*
 * Request and response records for cloning a repository from a source server with credentials,
 * returning a repository, a clone id and the clone's status.
 */
using System;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models;

public record CloneRepositoryBody(CloneRepositorySource Source, string RepositoryName);

public record CloneRepositorySource(
    string Server,
    string RepositoryName,
    Guid? RepositoryGuid,
    Guid? BranchGuid,
    string BranchName,
    CloneRepositoryCredentials Credentials
);

public record CloneRepositoryCredentials(string User, string Token);

public record CloneRepositoryResponse(
    RepositoryModel Repository,
    Guid CloneGuid
);

/// <summary>
/// Status is written to JSON as the enum member's name, not its number.
/// </summary>
public record CloneRepositoryStatusResponse(
    [property: JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))] CloneStatus Status
);
