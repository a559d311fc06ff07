/*
 * Result of one API call: the body on success, error text on failure.
 */
namespace Codice.Axosoft.AxosoftAPI
{
    public class AxosoftAPIResponse
    {
        public string ResponseData;
        public string ErrorMsg;
        public bool Success;
    }
}
