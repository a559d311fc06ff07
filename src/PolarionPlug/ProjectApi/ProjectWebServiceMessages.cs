// The SOAP message classes of the Polarion ProjectWebService the generated client names and the tree
// lacks, written from the client's operations: each request holds the operation's arguments, each
// response the value the client returns.
namespace PolarionPlug.ProjectApi
{

}
