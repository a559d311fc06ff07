/*
 * Newtonsoft JSON model of an error body whose 'error' object carries an error code and message.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi.Responses
{
    public class ErrorResponse
    {
        public class ErrorFields
        {
            public string ErrorCode { get; set; }
            public string Message { get; set; }
        }

        [JsonProperty("error")]
        public ErrorFields Error { get; set; }
    }
}
