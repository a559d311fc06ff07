// Stand-in for the ITfoxtec.Identity.Saml2.MvcCore package, which no served registry has: the
// conversion of an ASP.NET Core request into the request type of the served
// ITfoxtec.Identity.Saml2 package, which the SAML sign-in callback reads its response from.
using System.Collections.Generic;
using System.Collections.Specialized;

using Microsoft.Extensions.Primitives;

namespace ITfoxtec.Identity.Saml2.MvcCore
{
    public static class HttpRequestExtensions
    {
        public static Http.HttpRequest ToGenericHttpRequest(
            this Microsoft.AspNetCore.Http.HttpRequest request)
        {
            Http.HttpRequest result = new Http.HttpRequest
            {
                Method = request.Method,
                QueryString = request.QueryString.Value,
                Query = ToNameValueCollection(request.Query),
                Form = new NameValueCollection()
            };

            if (request.HasFormContentType)
                result.Form = ToNameValueCollection(request.Form);

            return result;
        }

        static NameValueCollection ToNameValueCollection(
            IEnumerable<KeyValuePair<string, StringValues>> values)
        {
            NameValueCollection result = new NameValueCollection();

            foreach (KeyValuePair<string, StringValues> value in values)
            {
                foreach (string item in value.Value)
                    result.Add(value.Key, item);
            }

            return result;
        }
    }
}
