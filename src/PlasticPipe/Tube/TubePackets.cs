/*
 * Defines the messages of the tube protocol. Each class pairs a static builder with Write, which
 * emits the message type byte and then the fields in order, and Read, which expects the caller to
 * have already consumed the type byte and reads the fields in the same order. Response packets
 * carry a result byte, followed by an error text only when the result is ERROR; the
 * data-connection response also carries a host name when it is OK. Connection ids travel as GUID
 * strings.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.Tube
{
    /* 
    /// <summary>
    /// Packet to request to create a control connection
    /// 
    /// 01 byte == CREATE_CONTROL_CONN
    /// <user> string
    /// <password> string
    /// 
    /// </summary>
    */
    class CreateControlConnPacket
    {
        /// <summary>
        /// The type byte that Write puts first. Readers compare the received byte against these
        /// constants before calling Read.
        /// </summary>
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_CONTROL_CONN;

        internal string UserName;
        internal string Password;

        public static CreateControlConnPacket Build(
            string userName, string password)
        {
            CreateControlConnPacket result = new CreateControlConnPacket();
            result.UserName = userName;
            result.Password = password;
            return result;
        }

        /// <summary>
        /// Writes the type byte, then the user, then the password; Read expects the same field
        /// order.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(UserName);
            writer.WriteString(Password);
        }

        /// <summary>
        /// Starts after the type byte, which the stream reader consumes to choose the packet class.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            UserName = reader.ReadString();
            Password = reader.ReadString();
        }
    }

    /* 
    /// <summary>
    /// Response to control connection request
    /// 
    /// 02 byte == CREATE_CONTROL_CONN_RESP
    /// <result> byte OK | ERROR
    /// if ERROR - <error_msg>
    /// </summary>
    */
    class CreateControlConnResponsePacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_CONTROL_CONN_RESP;

        internal TubeResultStatus Result;
        internal string ErrorMsg;

        /// <summary>
        /// Leaves ErrorMsg null, which is harmless because Write skips the error text for OK.
        /// </summary>
        public static CreateControlConnResponsePacket BuildSuccessfulResponsePacket()
        {
            CreateControlConnResponsePacket result = new CreateControlConnResponsePacket();
            result.Result = TubeResultStatus.OK;
            return result;
        }

        public static CreateControlConnResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            CreateControlConnResponsePacket result = new CreateControlConnResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        /// <summary>
        /// The error text is written only for ERROR, so an OK response is just the type and result
        /// bytes.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);

            if (Result.Equals(TubeResultStatus.ERROR))
                writer.WriteString(ErrorMsg);
        }

        /// <summary>
        /// Reads the error text only for ERROR; after OK the stream is left at the next message.
        /// TubeControlConnection turns any non-OK result into an exception.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
                ErrorMsg = reader.ReadString();
        }
    }

    /* 
    /// <summary>
    /// Packet to request to keep alive a control connection
    /// 
    /// 17 byte == KEEP_ALIVE_CONTROL_CONN
    /// <data> string
    /// 
    /// </summary>
    */
    class KeepAliveControlConnPacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.KEEP_ALIVE_CONTROL_CONN;

        /// <summary>
        /// A short form of a new GUID, fresh on each Build, which the control connection logs when
        /// sending.
        /// </summary>
        internal string Data;

        public static KeepAliveControlConnPacket Build()
        {
            KeepAliveControlConnPacket result = new KeepAliveControlConnPacket();
            result.Data = Codice.Utils.ShortGuid.Get(Guid.NewGuid());
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            // According to the protocol, a KEEP_ALIVE_CONTROL_CONN has code 0x11

            writer.WriteByte((byte)0x11);
            writer.WriteString(Data);
        }

        /// <summary>
        /// Reads only the data string; as with the other packets, the type byte is consumed by the
        /// caller.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            Data = reader.ReadString();
        }
    }

    /* 
    /// <summary>
    /// Packet to request a data connection
    /// 
    /// 03 byte == CREATE_DATA_CONN
    /// 
    /// <user> string
    /// <password> string
    /// <user_to_connect> string
    /// 
    /// </summary>
    */
    class CreateDataConnPacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_DATA_CONN;

        internal string User;
        internal string Password;
        internal string UserToConnect;

        /// <summary>
        /// TubeDataConnection passes the target host as userToConnect.
        /// </summary>
        public static CreateDataConnPacket Build(string userName, string password, string userToConnect)
        {
            CreateDataConnPacket result = new CreateDataConnPacket();
            result.User = userName;
            result.Password = password;
            result.UserToConnect = userToConnect;
            return result;
        }

        /// <summary>
        /// Writes the type byte, user, password and user to connect; Read mirrors the last three.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);

            writer.WriteString(User);
            writer.WriteString(Password);
            writer.WriteString(UserToConnect);
        }

        public void Read(BinaryReader reader)
        {
            User = reader.ReadString();
            Password = reader.ReadString();
            UserToConnect = reader.ReadString();
        }
    }

    /* 
    /// <summary>
    /// Packet that notifies the peer about a new connection. This packet is sent
    /// on a control connection.
    /// 04 byte == CLIENT_CREATE_DATA_CONN
    /// <connection_id> string
    /// </summary>
    */
    class ClientCreateDataConnPacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.CLIENT_CREATE_DATA_CONN;

        /// <summary>
        /// Left empty in the marker built by WrongRequestReceivedPacket.
        /// </summary>
        internal Guid ConnectionId;
        /// <summary>
        /// Set only by WrongRequestReceivedPacket. It tells the control loop to skip the message
        /// rather than stop.
        /// </summary>
        internal bool WrongRequestReceived;

        internal static ClientCreateDataConnPacket WrongRequestReceivedPacket()
        {
            ClientCreateDataConnPacket result = new ClientCreateDataConnPacket();
            result.WrongRequestReceived = true;
            return result;
        }

        /// <summary>
        /// Builds the notification sent on a control connection; TubeControlConnection only
        /// receives it, through ReadDataConnRequest.
        /// </summary>
        public static ClientCreateDataConnPacket Build(Guid connectionId)
        {
            ClientCreateDataConnPacket result = new ClientCreateDataConnPacket();
            result.ConnectionId = connectionId;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            // The GUID travels in its string form, and Read parses it back with the Guid
            // constructor.
            writer.WriteString(ConnectionId.ToString());
        }

        public void Read(BinaryReader reader)
        {
            // A string that is not a valid GUID throws FormatException here. ReadDataConnRequest
            // catches it and returns null, which ends that control connection.
            ConnectionId = new Guid(reader.ReadString());
        }
    }

    /*
    /// <summary>
    /// Packet to accept a data connection
    /// 
    /// 05 byte == CREATE_DATA_CONNECT_ACK
    /// 
    /// <connection_id> string
    /// <hostname> string
    /// 
    /// </summary>
    */

    class CreateDataConnAckPacket
    {
        /// <summary>
        /// Sent on each new data socket by TubeControlConnection, with the requested connection id
        /// and the local host name.
        /// </summary>
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_DATA_CONN_ACK;

        internal Guid ConnectionId;
        internal string Hostname;

        public static CreateDataConnAckPacket Build(Guid connectionId, string hostname)
        {
            CreateDataConnAckPacket result = new CreateDataConnAckPacket();
            result.ConnectionId = connectionId;
            result.Hostname = hostname;
            return result;
        }

        /// <summary>
        /// Writes the type byte, the connection id string and the host name; Read mirrors the last
        /// two.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(ConnectionId.ToString());
            writer.WriteString(Hostname);
        }

        public void Read(BinaryReader reader)
        {
            ConnectionId = new Guid(reader.ReadString());
            Hostname = reader.ReadString();
        }
    }

    /*
    /// <summary>
    /// Response to create a data connection
    /// 
    /// 06 byte == CREATE_DATA_CONNECT_RESPONSE
    /// <result> byte OK | ERROR
    /// if ERROR - <error_msg>
    /// if OK - <hostname>
    /// </summary>
    */
    class CreateDataConnResponsePacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_DATA_CONN_RESP;

        internal TubeResultStatus Result;
        internal string ErrorMsg;
        internal string Hostname;

        /// <summary>
        /// Success carries the host name and failure carries the error text; Write sends only the
        /// one that matches Result.
        /// </summary>
        public static CreateDataConnResponsePacket BuildSuccessfulResponsePacket(string hostname)
        {
            CreateDataConnResponsePacket result = new CreateDataConnResponsePacket();
            result.Result = TubeResultStatus.OK;
            result.Hostname = hostname;
            return result;
        }

        public static CreateDataConnResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            CreateDataConnResponsePacket result = new CreateDataConnResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        /// <summary>
        /// One string follows the result byte for OK or for ERROR. Any other result value is
        /// followed by nothing, and Read handles it the same way.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);

            if (Result.Equals(TubeResultStatus.ERROR))
                writer.WriteString(ErrorMsg);

            if (Result.Equals(TubeResultStatus.OK))
                writer.WriteString(Hostname);
        }

        /// <summary>
        /// The host name read here is what TubeDataConnection returns through remoteHostname.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
                ErrorMsg = reader.ReadString();

            if (Result.Equals(TubeResultStatus.OK))
                Hostname = reader.ReadString();
        }
    }

    /*
    /// <summary>
    /// Initial request to ensure the pair has access to Plastic Tube
    /// 
    /// 07 byte == OPEN_TUBE_SESSION
    /// <user> string
    /// <password> string
    /// 
    /// </summary>
    /// 
    */
    public class StartTubeSessionPacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.OPEN_TUBE_SESSION;

        public string UserName;
        public string Password;

        public static StartTubeSessionPacket Build(string userName, string password)
        {
            StartTubeSessionPacket result = new StartTubeSessionPacket();
            result.UserName = userName;
            result.Password = password;
            return result;
        }

        /// <summary>
        /// Same layout as the control-connection request, but with its own type byte: type, user,
        /// password.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(UserName);
            writer.WriteString(Password);
        }

        public void Read(BinaryReader reader)
        {
            UserName = reader.ReadString();
            Password = reader.ReadString();
        }
    }

    /*
    /// <summary>
    /// Response to create a tube session
    /// 
    /// 08 byte == CREATE_TUBE_SESSION_RESPONSE
    /// <result> byte OK | ERROR
    /// if ERROR - <error_msg>
    /// </summary>
    */
    public class StartTubeSessionResponsePacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.OPEN_TUBE_SESSION_RESP;

        public TubeResultStatus Result;
        public string ErrorMsg;

        public static StartTubeSessionResponsePacket BuildSuccessfulResponsePacket()
        {
            StartTubeSessionResponsePacket result = new StartTubeSessionResponsePacket();
            result.Result = TubeResultStatus.OK;
            return result;
        }

        public static StartTubeSessionResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            StartTubeSessionResponsePacket result = new StartTubeSessionResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        /// <summary>
        /// Writes the error text only for ERROR, as the other response packets do.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);

            if (Result.Equals(TubeResultStatus.ERROR))
                writer.WriteString(ErrorMsg);
        }

        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
                ErrorMsg = reader.ReadString();
        }
    }

    /*
    /// <summary>
    /// Packet to add users to the pending list
    /// 
    /// 09 byte == CREATE_TUBE
    /// <src_user> string
    /// <dst_user> string
    /// 
    /// </summary>
    */
    public class CreateTubePacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_TUBE;

        public string SrcUser;
        public string DstUser;

        public static CreateTubePacket Build(string srcUser, string dstUser)
        {
            CreateTubePacket result = new CreateTubePacket();
            result.SrcUser = srcUser;
            result.DstUser = dstUser;
            return result;
        }

        /// <summary>
        /// Writes the type byte, the source user and the destination user; Read reads the two users
        /// after the type byte.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(SrcUser);
            writer.WriteString(DstUser);
        }

        public void Read(BinaryReader reader)
        {
            SrcUser = reader.ReadString();
            DstUser = reader.ReadString();
        }
    }

    /*
    /// <summary>
    /// Response to create a tube
    /// 
    /// 10 byte == CREATE_TUBE_RESPONSE
    /// <result> byte OK | ERROR
    /// if ERROR - <error_msg>
    /// </summary>
    */
    public class CreateTubeResponsePacket
    {
        internal const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_TUBE_RESP;

        public TubeResultStatus Result;
        public string ErrorMsg;

        public static CreateTubeResponsePacket BuildSuccessfulResponsePacket()
        {
            CreateTubeResponsePacket result = new CreateTubeResponsePacket();
            result.Result = TubeResultStatus.OK;
            return result;
        }

        public static CreateTubeResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            CreateTubeResponsePacket result = new CreateTubeResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        /// <summary>
        /// Same layout as the session and control-connection responses: type byte, result byte, and
        /// error text on ERROR.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);

            if (Result.Equals(TubeResultStatus.ERROR))
                writer.WriteString(ErrorMsg);
        }

        /// <summary>
        /// Example: a result byte of ERROR followed by a text sets both fields, while a result of
        /// OK leaves ErrorMsg null.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
                ErrorMsg = reader.ReadString();
        }
    }
}
