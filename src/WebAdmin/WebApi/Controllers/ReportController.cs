/*
 * Describes a merge report payload, using DataAnnotations to require the mergebot, repository and
 * date.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Controllers;

public record MergeReportModel(
    [Required] string MergebotName,
    [Required] string RepositoryName,
    [Required] DateTime Date,
    long BranchId,
    MergeReportProperty[]? Properties
);

/// <summary>
/// Each report property is a pair of type and value strings.
/// </summary>
public record MergeReportProperty(string Type, string Value);
