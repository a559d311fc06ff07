// Stand-in for a mail server: a small SMTP server on 127.0.0.1 (a free port) that takes the
// commands a mail client sends without TLS or authentication (EHLO/HELO, MAIL FROM, RCPT TO,
// DATA, RSET, NOOP, QUIT) and keeps each message it is given: its recipients and its text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpServer
{
    public class SmtpStandIn : IDisposable
    {
        public class Message
        {
            public List<string> Recipients = new List<string>();
            public string Data;
        }

        public SmtpStandIn()
        {
            mListener = new TcpListener(IPAddress.Loopback, 0);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;

            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public List<Message> GetMessages()
        {
            lock (mMessages)
                return new List<Message>(mMessages);
        }

        public void Dispose()
        {
            mListener.Stop();
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = mListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                new Thread(() => Talk(client)) { IsBackground = true }.Start();
            }
        }

        void Talk(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost SMTP stand-in");
                Message message = new Message();
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();

                    switch (command)
                    {
                        case "EHLO":
                        case "HELO":
                        case "MAIL":
                        case "NOOP":
                            writer.WriteLine("250 OK");
                            break;
                        case "RSET":
                            message = new Message();
                            writer.WriteLine("250 OK");
                            break;
                        // Recipients are taken in any order, even with no MAIL command first, and
                        // the MAIL sender is never kept; under SMTP a server answers 503 to RCPT
                        // sent before MAIL.
                        case "RCPT":
                            message.Recipients.Add(line.Substring(line.IndexOf(':') + 1).Trim().Trim('<', '>'));
                            writer.WriteLine("250 OK");
                            break;
                        // DATA is accepted and a message stored even when no recipient was given;
                        // under SMTP a server refuses DATA when no valid recipient was accepted.
                        case "DATA":
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            message.Data = ReadData(reader);
                            lock (mMessages)
                                mMessages.Add(message);
                            message = new Message();
                            writer.WriteLine("250 OK queued");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        default:
                            writer.WriteLine("502 Command not implemented");
                            break;
                    }
                }
            }
        }

        // The message's lines up to the lone dot, with the leading dot of a dot-stuffed line removed.
        static string ReadData(StreamReader reader)
        {
            StringBuilder data = new StringBuilder();
            string line;

            while ((line = reader.ReadLine()) != null && line != ".")
                data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");

            return data.ToString();
        }

        readonly TcpListener mListener;
        readonly List<Message> mMessages = new List<Message>();
    }
}
