/*
 * Delegates for a factory that returns an object and for a comparer of two objects that returns
 * bool.
 */
namespace PlasticPipe5.Codice.Nunit.Common
{
    public delegate object CreateObject();

    public delegate bool CompareObject(object src, object dst);
}
