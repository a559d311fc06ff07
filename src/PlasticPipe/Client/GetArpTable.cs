/*
 * Looks up the hardware address that the operating system's ARP table holds for an IPv4 address.
 * TryGetPhysicalAddress picks one platform reader, which builds a list of Entry pairs from that
 * platform's table, and then searches the list for the address. The Windows reader calls
 * GetIpNetTable. The macOS reader walks the routing messages returned by sysctl. The Linux reader
 * parses /proc/net/arp. Each call reads a fresh table; nothing is cached or shared between calls.
 */
namespace PlasticPipe.Client
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;

    public static class GetArpTable
    {
        /// <summary>
        /// The whole table is read on every call and searched in order, so the first entry whose
        /// address is equal in family and bytes wins. Exceptions thrown while reading the table
        /// reach the caller. A null ip matches no entry, and then the method returns false with mac
        /// set to null.
        /// </summary>
        public static bool TryGetPhysicalAddress(IPAddress ip, out PhysicalAddress mac)
        {
            List<Entry> list;

            if (Codice.Utils.PlatformIdentifier.IsMac())
                list = ForMacOs.Get();
            else if (Codice.Utils.PlatformIdentifier.IsWindows())
                list = ForWindows.Get();
            else
                list = ForLinux.Get();

            foreach (Entry ent in list)
            {
                if (ent.IPAddress.Equals(ip))
                {
                    mac = ent.PhysicalAddress;
                    return true;
                }
            }

            mac = null;
            return false;
        }

        /// <summary>
        /// Immutable pair of an IP address and its hardware address, as read from one table row.
        /// </summary>
        internal class Entry
        {
            internal readonly IPAddress IPAddress;
            internal readonly PhysicalAddress PhysicalAddress;

            internal Entry(IPAddress ip, PhysicalAddress mac)
            {
                IPAddress = ip;
                PhysicalAddress = mac;
            }
        }

        internal static class ForWindows
        {
            /// <summary>
            /// Calls GetIpNetTable twice. The first call passes no buffer so that the API stores
            /// the size it needs in dwSize. The second call fills a buffer of that size.
            /// </summary>
            internal static List<Entry> Get()
            {
                Int32 dwSize = 0;
                Int32 retVal = GetIpNetTable(IntPtr.Zero, ref dwSize, false);

                const Int32 ERROR_INSUFFICIENT_BUFFER = 122;

                // Only ERROR_INSUFFICIENT_BUFFER lets the size query continue. Any other code,
                // success included, becomes a Win32Exception.
                if (retVal != ERROR_INSUFFICIENT_BUFFER)
                    throw new System.ComponentModel.Win32Exception(retVal);

                // Starts at Zero so that the finally block can always call FreeCoTaskMem, which
                // ignores Zero if the allocation itself throws.
                IntPtr pIpNetTable = IntPtr.Zero;
                List<Entry> entries = new();

                try
                {
                    pIpNetTable = System.Runtime.InteropServices.Marshal.
                                          AllocCoTaskMem(dwSize);

                    // dwSize is passed by ref again, and the API may update it.
                    retVal = GetIpNetTable(pIpNetTable, ref dwSize, false);

                    if (retVal != 0)
                        throw new System.ComponentModel.Win32Exception(retVal);

                    // The returned buffer starts with an Int32 row count, and the MIB_IPNETROW
                    // records follow back to back, so the first row sits sizeof(Int32) bytes in.
                    Int32 rowsCount = System.Runtime.InteropServices.Marshal.ReadInt32(pIpNetTable);

                    IntPtr table = new IntPtr(pIpNetTable.ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(typeof(Int32)));

                    MIB_IPNETROW[] rows = new MIB_IPNETROW[rowsCount];

                    for (Int32 i = 0; i < rowsCount; i++)
                    {
                        // Row i is read at table + i * SizeOf(MIB_IPNETROW). With a marshaled row
                        // size of 24, row 2 starts 48 bytes after the count.
                        rows[i] = (MIB_IPNETROW)System.Runtime.InteropServices.Marshal.PtrToStructure(
                            new IntPtr(table.ToInt64() + (i *
                                System.Runtime.InteropServices.Marshal.SizeOf(typeof(MIB_IPNETROW)))),
                                typeof(MIB_IPNETROW));
                    }

                    for (int i = 0; i < rowsCount; i++)
                    {
                        // Rows that report a zero-length hardware address are skipped and produce
                        // no Entry.
                        if (rows[i].dwPhysAddrLen != 0)
                        {
                            IPAddress ip = new IPAddress(rows[i].dwAddr);

                            // Only the first dwPhysAddrLen bytes of the fixed bPhysAddr array are
                            // the address. For a 6-byte address, 6 of the 8 bytes are copied.
                            byte[] raw = new byte[rows[i].dwPhysAddrLen];

                            Array.Copy(rows[i].bPhysAddr, 0, raw, 0, raw.Length);

                            PhysicalAddress mac = new PhysicalAddress(raw);
                            entries.Add(new Entry(ip, mac));
                        }
                    }

                    return entries;
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pIpNetTable);
                }
            }

            [System.Runtime.InteropServices.DllImport("iphlpapi.dll")]
            static extern Int32 GetIpNetTable(IntPtr pIpNetTable, ref Int32 pdwSize, bool bOrder);
            /// <summary>
            /// Sequential layout, so the fields are marshaled in declaration order to match the
            /// native row.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
            struct MIB_IPNETROW
            {
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)]
                public int dwIndex;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
                public int dwPhysAddrLen;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = MAXLEN_PHYSADDR)]
                public Byte[] bPhysAddr;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
                public uint dwAddr;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)]
                public int dwType;
            }

            /// <summary>
            /// Fixed length of bPhysAddr, used as SizeConst when the row is marshaled.
            /// </summary>
            private const int MAXLEN_PHYSADDR = 8;
        }

        internal static class ForMacOs
        {
            /// <summary>
            /// Uses the usual two-step sysctl pattern. A call with a null buffer stores the needed
            /// byte count in lengthPointer, and a second call fills a buffer of that size. The size
            /// travels as an IntPtr so that it matches the native pointer-sized length.
            /// </summary>
            internal static List<Entry> Get()
            {
                int[] mib = { Sysctl.CLT_NET, Socket.PF_ROUTE, 0, Socket.AF_INET, Socket.NET_RT_FLAGS, Route.RTF_LLINFO };
                IntPtr lengthPointer = IntPtr.Zero;
                if (Sysctl.sysctl(mib, (uint) mib.Length, (IntPtr) 0, ref lengthPointer, (IntPtr) 0, (IntPtr) 0) < 0)
                    throw new Exception("sysctl: unable to estimate routing table size");

                List<Entry> result = new();
                IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(lengthPointer);

                try
                {
                    if (Sysctl.sysctl(mib, (uint) mib.Length, buffer, ref lengthPointer, (IntPtr) 0, (IntPtr) 0) < 0)
                        throw new Exception("sysctl: unable to retrieve routing table");

                    Route.rt_msghdr header = default(Route.rt_msghdr);
                    int headerLength = System.Runtime.InteropServices.Marshal.SizeOf(header);
                    Ethernet.sockaddr_inarp entry = default(Ethernet.sockaddr_inarp);
                    int entryLength = System.Runtime.InteropServices.Marshal.SizeOf(entry);

                    // The buffer holds variable-length messages. Each one starts with an rt_msghdr
                    // whose rtm_msglen gives the byte count to the next message, and the loop ends
                    // once position reaches the end of the bytes returned.
                    for (long position = buffer.ToInt64(), end = buffer.ToInt64() + lengthPointer.ToInt64();
                         position < end;
                         position += header.rtm_msglen)
                    {
                        header = System.Runtime.InteropServices.Marshal.PtrToStructure<Route.rt_msghdr>(
                            (IntPtr) position);

                        // Inside each message, the header is followed directly by a sockaddr_inarp
                        // with the IPv4 address and then by a sockaddr_dl with the link-level
                        // address. Their offsets come from the marshaled sizes computed above.
                        entry = System.Runtime.InteropServices.Marshal.
                            PtrToStructure<Ethernet.sockaddr_inarp>((IntPtr) (position + headerLength));

                        NetLinkLevel.sockaddr_dl gateway = System.Runtime.InteropServices.Marshal.
                            PtrToStructure<NetLinkLevel.sockaddr_dl>(
                                (IntPtr) (position + headerLength + entryLength));

                        // A link-level record with no address bytes produces no Entry.
                        if (gateway.sdl_alen <= 0)
                            continue;

                        // The first sdl_alen bytes of sdl_data are copied as the hardware address.
                        byte[] mac = new byte[gateway.sdl_alen];
                        Array.Copy(gateway.sdl_data, 0, mac, 0, gateway.sdl_alen);
                        result.Add(new Entry(new IPAddress(entry.sin_addr), new PhysicalAddress(mac)));
                    }

                    return result;
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                }
            }

            /// <summary>
            /// Managed copies of native structures. Fields are laid out sequentially in declaration
            /// order because a C# struct defaults to sequential layout, and their marshaled sizes
            /// set the offsets used in Get.
            /// </summary>
            static class Ethernet
            {
                public const int SIN_PROXY = 0x1;
                public const int SIN_ROUTER = 0x2;
                public struct sockaddr_inarp
                {
                    public byte sin_len;
                    public byte sin_family;
                    public ushort sin_port;
                    public uint sin_addr;
                    public uint sin_srcaddr;
                    public ushort sin_tos;
                    public ushort sin_other;
                }
            }

            static class NetLinkLevel
            {
                /// <summary>
                /// sdl_data is marshaled as a fixed array of NetLinkLevel.Length bytes, so at most
                /// that many bytes are read per record.
                /// </summary>
                public struct sockaddr_dl
                {
                    public byte sdl_len;
                    public byte sdl_family;
                    public ushort sdl_index;
                    public byte sdl_type;
                    public byte sdl_nlen;
                    public byte sdl_alen;
                    public byte sdl_slen;

                    [System.Runtime.InteropServices.MarshalAs(
                        System.Runtime.InteropServices.UnmanagedType.ByValArray,
                        SizeConst = NetLinkLevel.Length)]
                    public byte[] sdl_data;
                }

                private const int Length = 12;
            }

            static class Route
            {
                public const int RTF_LLINFO = 0x400;
        
                public const int RTA_NETMASK = 4;
        
                public struct rt_metrics
                {
                    public uint rmx_locks;
                    public uint rmx_mtu;
                    public uint rmx_hopcount;
                    public Int32 rmx_expire;
                    public uint rmx_recvpipe;
                    public uint rmx_sendpipe;
                    public uint rmx_ssthresh;
                    public uint rmx_rtt;
                    public uint rmx_rttvar;
                    public uint rmx_pksent;
                    public uint rmx_filler_0;
                    public uint rmx_filler_1;
                    public uint rmx_filler_2;
                    public uint rmx_filler_3;
                }
        
                /// <summary>
                /// Its marshaled size, including the embedded rt_metrics, is the offset from the
                /// start of a message to its sockaddr_inarp.
                /// </summary>
                public struct rt_msghdr
                {
                    public ushort rtm_msglen;
                    public byte rtm_version;
                    public byte rtm_type;
                    public ushort rtm_index;
                    public Int32 rtm_flags;
                    public Int32 rtm_addrs;
                    public Int32 rtm_pid;
                    public Int32 rtm_seq;
                    public Int32 rtm_errno;
                    public Int32 rtm_use;
                    public uint rtm_inits;
                    public rt_metrics rtm_rmx;
                }
            }

            static class Socket
            {
                public const int AF_ROUTE = 17;
                public const int PF_ROUTE = 17;
                public const int AF_INET = 2;
                public const int NET_RT_FLAGS = 2;
            }

            static class Sysctl
            {
                public const int CLT_NET = 4;

                /// <summary>
                /// Bound from libc with the native signature. oldlenp is passed by ref so that both
                /// calls can read and update the byte count.
                /// </summary>
                [System.Runtime.InteropServices.DllImport("libc", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
                public static extern int sysctl(int[] name, uint namelen, IntPtr oldp, ref IntPtr oldlenp, IntPtr newp, IntPtr newlen);
            }
        }

        internal static class ForLinux
        {
            /// <summary>
            /// The first line of /proc/net/arp is read and discarded before the loop, so only data
            /// rows are parsed.
            /// </summary>
            public static List<Entry> Get()
            {
                List<Entry> entries = new();

                using (System.IO.FileStream file = new System.IO.FileStream("/proc/net/arp", System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(file))
                    {
                        string headerLine = reader.ReadLine();

                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();
                            // Blank lines are skipped. Any line that Parse rejects is dropped by
                            // the empty catch, so a single malformed row does not stop the rest
                            // from being read.
                            if (!string.IsNullOrEmpty(line))
                            {
                                try
                                {
                                    entries.Add(Parse(line));
                                }
                                catch
                                {
                                }
                            }
                        }
                        return entries;
                    }
                }
            }

            private static Entry Parse(string line)
            {
                // Splits on spaces with runs collapsed. The first field is parsed as the IP
                // address and the fourth field (index 3) as the hardware address. A line with
                // fewer than four fields throws, and Get drops it.
                string[] arr = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return new Entry(
                    IPAddress.Parse(arr[0]),
                    PhysicalAddress.Parse(arr[3]));
            }
        }
    }
}
