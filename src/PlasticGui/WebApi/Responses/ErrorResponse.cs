/*
 * Maps a JSON error body whose "error" object holds an error code and a message, using
 * Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace PlasticGui.WebApi.Responses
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
