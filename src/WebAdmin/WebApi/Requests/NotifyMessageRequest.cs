using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// A message to send through a notifier plug.
    /// </summary>
    public class NotifyMessageRequest
    {
        [Required]
        public string Message { get; set; }
        public List<string> Recipients { get; set; }
    }
}
