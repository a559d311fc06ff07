/*
 * Error body that nests the message in an Error object beside KeyMessage; the parameterless
 * constructor leaves both null for deserializers.
 */
namespace WebAdmin.WebApi.Models
{
    public class ErrorResponse
    {
        public ErrorResponse()
        {
        }

        public ErrorResponse(string message, string keyMessage)
        {
            Error = new ErrorResponse.Data() { Message = message };
            KeyMessage = keyMessage;
        }

        public Data Error { get; set; }

        public string KeyMessage { get; set; }

        public class Data
        {
            public string Message { get; set; }
        }
    }
}
