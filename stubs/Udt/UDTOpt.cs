// Stand-in for the UDT engine's socket options (see UdtSocket.cs): only the options the
// socket settings set and read back.
namespace PlasticPipe.Udt
{
    public enum UDTOpt
    {
        UDT_SNDTIMEO,
        UDT_RCVTIMEO,
        UDT_SNDBUF,
        UDT_RCVBUF
    }
}
