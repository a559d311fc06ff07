/*
 * Defines the exceptions the UDT layer raises for failed connection setup, broken connections,
 * failed non-blocking calls and unsupported operations. The connection classes derive from
 * SocketException and pass a fixed Winsock code to the base constructor, so a caller catching
 * SocketException can branch on SocketErrorCode. The other two classes derive from plain
 * Exception. Every class builds its text once in its constructor from the arguments (in three
 * classes an internal Error enum), keeps it in a readonly field and returns it from an overridden
 * Message.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace PlasticPipe.Udt.Internal
{
/// <summary>
/// When UDT socket was unable to connect to the server withing the specified timeout. 
/// </summary>
public class UdtConnectionSetupTimeoutException : SocketException
{
/// <summary>
/// Built once in the constructor and never changed, so Message always returns the same text.
/// </summary>
private readonly string mMessage;


/// <summary>
/// A null server throws NullReferenceException while the message is formatted, because
/// server.Address is read.
/// </summary>
public UdtConnectionSetupTimeoutException(IPEndPoint server, int connTimeoutMillisec)
:base(10060) //WSAETIMEDOUT
{
	// With connTimeoutMillisec 5000 the text reads "...within the 5000 ms timeout.", preceded by
	// the address and the port.
	mMessage = string.Format( "Udt failed to connect"
		+ " to {0}:{1} within the {2} ms timeout."
		+ " To increase the timeout, set SocketConnectTimeoutMillisec in client.conf."
		+ " if the timeout happens during push/pull, configure server.conf."
		,server.Address.ToString(),server.Port,connTimeoutMillisec);	

}

/// <summary>
/// Overrides the base SocketException text, which would otherwise describe only the numeric code.
/// </summary>
public override string Message
{
    get
    {
    return mMessage;
    }
}

} //UdtConnectionSetupTimeoutException



/// <summary>
/// Connection setup rejected, maybe because the connection did not reach the service
/// </summary>
public class UdtConnectionRejectedException : SocketException
{
private readonly string mMessage;

/// <summary>
/// This class, UdtConnectionClosedBeforeConnectionException and
/// UdtConnectionAbortedForSecurityReasonsException all pass 10061. SocketErrorCode alone cannot
/// tell them apart; only the exception type or Message can.
/// </summary>
public UdtConnectionRejectedException(IPEndPoint server)
:base(10061) //WSAECONNREFUSED
{
mMessage = "Connection setup failure: connection rejected."
    + " Server: " + server.ToString();
}

public override string Message
{
    get
    {
    return mMessage;
    }
}
} //UdtConnectionRejectedException


/// <summary>
/// Connection was closed before connection.
/// </summary>
public class UdtConnectionClosedBeforeConnectionException : SocketException
{
private readonly string mMessage;

public UdtConnectionClosedBeforeConnectionException(IPEndPoint server)
:base(10061)
{
mMessage = "Connection setup failure: the socket was closed before connection."
    + " Server: " + server.ToString();
}

public override string Message
{
    get
    {
    return mMessage;
    }
}
} //UdtConnectionClosedBeforeConnectionException



    /// <summary>
    /// The connection was broken or does not exist.
    /// </summary>
internal class UdtConnectionAbortedException : SocketException
{
    internal enum Error
    {
        Broken,
        DoesNotExist
    } //enum Error

    private readonly string mMessage;

    /// <summary>
    /// A null server throws NullReferenceException when server.ToString() runs.
    /// </summary>
    public UdtConnectionAbortedException(Error error, IPEndPoint server)
    :base(10053) //WSAECONNABORTED
    {
        // Only Broken selects the first prefix. Any other value, including a cast integer outside
        // the enum, yields "Connection does not exist".
        string prefix = error == Error.Broken ? "Connection was broken" : "Connection does not exist";

        mMessage = prefix + ". Server: " + server.ToString();
    }

    public override string Message
    {
        get
        {
        return mMessage;
        }
    }
}



/// <summary>
/// Connection setup aborted for security reasons.
/// </summary>
public class UdtConnectionAbortedForSecurityReasonsException : SocketException
{
    private readonly string mMessage;

    public UdtConnectionAbortedForSecurityReasonsException(IPEndPoint server)
    :base(10061)
    {
        mMessage = "Connection setup failure: abort for security reasons."
            + " Server: " + server.ToString();
    }

    public override string Message
    {
        get
        {
        return mMessage;
        }
    }
} // UdtConnectionAbortedForSecurityReasonsException

/// <summary>
/// Signals a reset by the peer. It carries code 10054 rather than the 10061 used by the
/// setup-failure classes.
/// </summary>
public class UdtPeerSignaledErrorException : SocketException
{
    private readonly string mMessage;

    public UdtPeerSignaledErrorException(IPEndPoint server)
    :base(10054)  //WSAECONNRESET
    {
        mMessage = "The peer side has signalled an error."
            + " Server: " + server.ToString();
    }

    public override string Message
    {
        get
        {
        return mMessage;
        }
    }

} }// namespace

namespace PlasticPipe.Udt.Internal
{
/// <summary>
/// For example, read buffer is empty or socket buffer is full while unable to send
/// </summary>
public class UdtNonBlockingCallException : Exception
{
    /// <summary>
    /// Describes why a call that must not wait had to return at once.
    /// </summary>
    internal enum Error
    {
        NoSendBuffer,
        NoReadData,
        Unknown
    } //enum Error

    private readonly string mMessage;

    /// <summary>
    /// Internal, so only code in this assembly can raise it. A null server throws
    /// NullReferenceException while the message is built.
    /// </summary>
    internal UdtNonBlockingCallException(Error error, IPEndPoint server)
    {
        string prefix = "Non-blocking call failure. ";
        // Unknown has no case, so it adds no detail text. The message is then just the generic
        // prefix followed by the server part.
        switch(error)
        {
        case Error.NoSendBuffer:
            prefix += "No buffer available for sending";
            break;

        case Error.NoReadData:
            prefix += "No data available for reading";
            break;
        }

        mMessage = prefix + ". Server: " + server.ToString();

    }

    public override string Message
    {
        get
        {
        return mMessage;
        }
    }
} // UdtNonBlockingCallException

/// <summary>
/// The requested operation is not supported in the current socket state
/// </summary>
public class UdtOperationNotSupportedException : Exception
{
    /// <summary>
    /// InvalidOp takes the implicit value 0, so every later member's implicit value matches the
    /// number in its trailing comment, for example SocketStream is 9.
    /// </summary>
    internal enum Error
    {
        InvalidOp,

        BoundSocket, //       = 1,
        ConnectedSocket,//   = 2,
        BadParameters,//     = 3,
        InvalidSocketId, //   = 4,
        UnboundSocket,//     = 5,
        SocketNotListening, // = 6,
        RendezvousListenAccept, // = 7,
        RendezvousUnbound, // = 8,
        SocketStream, //      = 9,
        SocketDgram, //       = 10,
        AlreadyListeningInSamePort, //  = 11,
        MessageTooLargeToSend,//    = 12,
        InvalidEpollId //      = 13
   } //enum Error

    private readonly string mMessage;

    /// <summary>
    /// Unlike the connection classes, this constructor takes no endpoint, so the message never
    /// names a server.
    /// </summary>
    internal UdtOperationNotSupportedException(Error e)
    {
        mMessage = "Operation not supported";
        // Each listed case appends a colon and a detail to the base text. InvalidOp has no case
        // and leaves just "Operation not supported".
        switch(e)
        {

        case Error.BoundSocket:
            mMessage += ": Cannot do this operation on a BOUND socket";
            break;
        case Error.ConnectedSocket:
            mMessage += ": Cannot do this operation on a CONNECTED socket";
            break;
        case Error.BadParameters:
            mMessage += ": Bad parameters";
            break;
        case Error.InvalidSocketId:
            mMessage += ": Invalid socket ID";
            break;
        case Error.UnboundSocket:
            mMessage += ": Cannot do this operation on an UNBOUND socket";
            break;
        case Error.SocketNotListening:
            mMessage += ": Socket is not in listening state";
            break;
        case Error.RendezvousListenAccept:
            mMessage += ": Listen/accept is not supported in rendezous connection setup";
            break;
        case Error.RendezvousUnbound:
            mMessage += ": Cannot call connect on UNBOUND socket in rendezvous connection setup";
            break;
        case Error.SocketStream:
            mMessage += ": This operation is not supported in SOCK_STREAM mode";
            break;
        case Error.SocketDgram:
            mMessage += ": This operation is not supported in SOCK_DGRAM mode";
            break;
        case Error.AlreadyListeningInSamePort:
            mMessage += ": Another socket is already listening on the same port";
            break;
        case Error.MessageTooLargeToSend:
            mMessage += ": Message is too large to send (it must be less than the UDT send buffer size)";
            break;
        case Error.InvalidEpollId:
            mMessage += ": Invalid epoll ID";
            break;

        }    //switch

    }//ctor

    public override string Message
    {
        get
        {
        return mMessage;
        }
    }

}///UdtOperationNotSupportedException
} // namespace
