using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// A release to create in an issue tracker, with the tasks it holds.
    /// </summary>
    public class CreateReleaseRequest
    {
        [Required]
        public string ReleaseName { get; set; }
        public string ReleaseComment { get; set; }
        public List<string> TaskNumbers { get; set; }
    }
}
