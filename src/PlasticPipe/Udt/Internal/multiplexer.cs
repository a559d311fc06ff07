using System.Net.Sockets;
using System.Threading;

namespace PlasticPipe.Udt.Internal
{
	internal class Multiplexer
	{
	   internal SndQueue	m_pSndQueue;	// The sending queue
	   internal RcvQueue	m_pRcvQueue;	// The receiving queue
	   internal Channel   m_pChannel;	// The UDP channel for sending and receiving
	   internal Timer	m_pTimer;	// The timer

	   internal int	m_iPort;	// The UDP port number of this multiplexer

	   internal AddressFamily m_iIPversion;	// IP version
	   internal int	m_iMSS;		// Maximum Segment Size

	   /// <summary>
	   /// This is a plain int with no synchronization in this class, so concurrent increments and
	   /// decrements need Interlocked or an outside lock.
	   /// </summary>
	   internal int	m_iRefCount;		// number of UDT instances that are associated with this multiplexer
	   internal bool	m_bReusable;		// if this one can be shared with others

	   internal int	m_iID;			// multiplexer ID

	}
}
