// Stand-in for CookComputing.XmlRpc (XML-RPC.NET), which NuGet does not serve: builds a proxy of
// an interface whose [XmlRpcMethod] methods are XML-RPC calls posted over HTTP to the proxy's Url.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    public static class XmlRpcProxyGen
    {
        public static T Create<T>() where T : IXmlRpcProxy
        {
            // The proxy starts with a null Url, because this stub reads no XmlRpcUrl attribute
            // from the interface as the library does. Url must be set before the first call, or
            // the call fails.
            return DispatchProxy.Create<T, XmlRpcDispatchProxy>();
        }
    }

    public class XmlRpcDispatchProxy : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            switch (targetMethod.Name)
            {
                case "get_Url": return mUrl;
                case "set_Url": mUrl = (string)args[0]; return null;
                case "get_Credentials": return mCredentials;
                case "set_Credentials": mCredentials = (ICredentials)args[0]; return null;
            }

            XmlRpcMethodAttribute attribute = targetMethod.GetCustomAttribute<XmlRpcMethodAttribute>();
            string methodName = attribute != null ? attribute.Method : targetMethod.Name;

            object result = Call(methodName, args ?? new object[0]);

            if (targetMethod.ReturnType == typeof(void))
                return null;

            return XmlRpcValue.ConvertTo(result, targetMethod.ReturnType);
        }

        object Call(string methodName, object[] args)
        {
            XElement call = new XElement("methodCall",
                new XElement("methodName", methodName),
                new XElement("params", args.Select(a =>
                    new XElement("param", XmlRpcValue.Write(a)))));

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, mUrl))
            {
                request.Content = new StringContent(
                    call.ToString(SaveOptions.DisableFormatting),
                    Encoding.UTF8, "text/xml");

                // Credentials go out up front as a Basic header on every call, and no other scheme
                // is tried. The library hands them to HttpWebRequest, which sends them in answer
                // to the server's challenge.
                NetworkCredential credential = mCredentials?.GetCredential(new Uri(mUrl), "Basic");
                if (credential != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(
                            credential.UserName + ":" + credential.Password)));

                using (HttpResponseMessage response = mHttpClient.Send(request))
                {
                    string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // This WebException has no Response and the status UnknownError. The one
                    // HttpWebRequest throws for an error status carries the response.
                    if (!response.IsSuccessStatusCode)
                        throw new WebException(string.Format(
                            "The XML-RPC server answered {0} ({1})",
                            (int)response.StatusCode, response.StatusCode));

                    return XmlRpcValue.ReadResponse(XDocument.Parse(content));
                }
            }
        }

        string mUrl;
        ICredentials mCredentials;

        static readonly HttpClient mHttpClient = new HttpClient();
    }

    static class XmlRpcValue
    {
        internal static XElement Write(object value)
        {
            return new XElement("value", WriteInner(value));
        }

        static object WriteInner(object value)
        {
            switch (value)
            {
                case null: return new XElement("nil");
                case string s: return new XElement("string", s);
                case bool b: return new XElement("boolean", b ? "1" : "0");
                case int i: return new XElement("int", i.ToString(CultureInfo.InvariantCulture));
                case long l: return new XElement("i8", l.ToString(CultureInfo.InvariantCulture));
                case double d: return new XElement("double", d.ToString("R", CultureInfo.InvariantCulture));
                case DateTime dt: return new XElement("dateTime.iso8601",
                    dt.ToString("yyyyMMdd'T'HH':'mm':'ss", CultureInfo.InvariantCulture));
                case byte[] bytes: return new XElement("base64", Convert.ToBase64String(bytes));
                case IDictionary dict: return new XElement("struct",
                    dict.Keys.Cast<object>().Select(k => new XElement("member",
                        new XElement("name", k.ToString()), Write(dict[k]))));
                case IEnumerable list: return new XElement("array", new XElement("data",
                    list.Cast<object>().Select(Write)));
            }

            // Any other value, a class or struct included, is sent as the string of its ToString.
            // The library writes such an object as a <struct> of its members.
            return new XElement("string", value.ToString());
        }

        internal static object ReadResponse(XDocument doc)
        {
            XElement root = doc.Root;

            XElement fault = root.Element("fault");
            if (fault != null)
            {
                XmlRpcStruct faultStruct = Read(fault.Element("value")) as XmlRpcStruct;
                throw new XmlRpcFaultException(
                    Convert.ToInt32(faultStruct?["faultCode"] ?? 0, CultureInfo.InvariantCulture),
                    faultStruct?["faultString"] as string);
            }

            XElement value = root.Element("params")?.Element("param")?.Element("value");
            return value == null ? null : Read(value);
        }

        internal static object Read(XElement value)
        {
            XElement typed = value.Elements().FirstOrDefault();

            if (typed == null)
                return value.Value;

            switch (typed.Name.LocalName)
            {
                case "string": return typed.Value;
                case "int":
                case "i4": return int.Parse(typed.Value.Trim(), CultureInfo.InvariantCulture);
                case "i8": return long.Parse(typed.Value.Trim(), CultureInfo.InvariantCulture);
                case "boolean": return typed.Value.Trim() == "1";
                case "double": return double.Parse(typed.Value.Trim(), CultureInfo.InvariantCulture);
                case "dateTime.iso8601": return ParseDate(typed.Value.Trim());
                case "base64": return Convert.FromBase64String(typed.Value.Trim());
                case "nil": return null;
                case "struct":
                    XmlRpcStruct result = new XmlRpcStruct();
                    foreach (XElement member in typed.Elements("member"))
                        result[member.Element("name").Value] = Read(member.Element("value"));
                    return result;
                case "array":
                    return typed.Element("data").Elements("value").Select(Read).ToArray();
            }

            throw new FormatException("Unknown XML-RPC value type: " + typed.Name.LocalName);
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;

            if (type.IsArray && value is object[] items)
            {
                Type elementType = type.GetElementType();
                Array array = Array.CreateInstance(elementType, items.Length);
                for (int i = 0; i < items.Length; i++)
                    array.SetValue(ConvertTo(items[i], elementType), i);
                return array;
            }

            // A <struct> returned for a method declared with a class or struct return type is not
            // mapped onto its members as in the library; ChangeType throws for an XmlRpcStruct.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static DateTime ParseDate(string value)
        {
            string[] formats = { "yyyyMMdd'T'HH':'mm':'ss", "yyyy-MM-dd'T'HH':'mm':'ss", "yyyyMMdd'T'HHmmss" };
            return DateTime.ParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
