/*
 * Declares user prompts about a server certificate. A new or changed certificate is answered with
 * store, do not store, or cancel; a hostname mismatch is answered yes or no.
 */
namespace PlasticPipe.Certificates
{
    public enum CertOperationResult
    {
        AddToStore,
        DoNotAddToStore,
        Cancel
    }

    public interface IChannelCertificateUI
    {
        CertOperationResult AcceptNewServerCertificate(PlasticCertInfo serverCertificate);

        CertOperationResult AcceptChangedServerCertificate(PlasticCertInfo serverCertificate);

        bool AcceptInvalidHostname(string certHostname, string serverHostname);
    }
}
