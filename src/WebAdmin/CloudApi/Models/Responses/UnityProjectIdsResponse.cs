/*
 * Maps repositories to cloud project ids: each entry pairs a repository name and GUID with a
 * project id, all as strings under snake_case keys, with an error slot.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class UnityProjectIdsResponse
    {
        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        [JsonProperty("projects")]
        public List<UnityProject> Projects { get; set; }

        public class UnityProject
        {
            [JsonProperty("repo_name")]
            public string RepoName;

            [JsonProperty("repo_guid")]
            public string RepoGuid;

            [JsonProperty("cloud_project_id")]
            public string CloudProjectId;
        }
    }
}
