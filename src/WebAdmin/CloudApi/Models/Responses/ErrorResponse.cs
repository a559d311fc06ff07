/*
 * Wraps an error code and message; its ErrorFields class is also embedded as the Error member of
 * the other response models.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class ErrorResponse
    {
        [JsonProperty("error")]
        public ErrorFields Error { get; set; }

        public class ErrorFields
        {
            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Leaves Error null until the deserializer or a caller assigns it.
        /// </summary>
        public ErrorResponse() { }

        /// <summary>
        /// Builds a response whose Error is already filled with the given code and message.
        /// </summary>
        public ErrorResponse(string code, string message)
        {
            Error = new ErrorFields()
            {
                ErrorCode = code,
                Message = message
            };
        }
    }
}
