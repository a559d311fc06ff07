/*
 * Gets or sets one field of a Trac ticket. Each call builds a fresh XML-RPC proxy and turns the
 * task number into an integer ticket id. A read takes the attribute map from GetTicket, and a
 * write sends a one-field map with an empty comment through SetTicket.
 */
using System;
using System.Globalization;

using CookComputing.XmlRpc;
using TracPlug.Api;

namespace TracPlug
{
    /// <summary>
    /// Reads and writes ticket fields through Trac's XML-RPC ticket API. The task number is the
    /// ticket id; ticket.get answers [id, created, changed, attributes].
    /// </summary>
    internal static class TracClient
    {
        internal static string GetIssueFieldValue(
            string url, string user, string password,
            string projectKey, string taskNumber, string fieldName)
        {
            ITicketHandler handler = TicketHandler.Create(url, user, password);

            object[] ticket = handler.GetTicket(ParseTicketId(taskNumber));

            if (ticket == null || ticket.Length < 4 || !(ticket[3] is XmlRpcStruct attributes))
                throw new Exception(string.Format("Trac did not return the ticket {0}.", taskNumber));

            object value;
            // A missing field and a null value both give null; other values are formatted with the
            // invariant culture, so the number 3 becomes "3".
            if (!attributes.TryGetValue(fieldName, out value) || value == null)
                return null;

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static void SetIssueFieldValue(
            string url, string user, string password,
            string projectKey, string taskNumber, string fieldName, string newValue)
        {
            ITicketHandler handler = TicketHandler.Create(url, user, password);

            XmlRpcStruct attributes = new XmlRpcStruct();
            attributes[fieldName] = newValue;

            handler.SetTicket(ParseTicketId(taskNumber), string.Empty, attributes);
        }

        static int ParseTicketId(string taskNumber)
        {
            int id;
            // NumberStyles.Integer accepts surrounding spaces and a sign, so " 42 " gives 42,
            // while "#42" throws.
            if (!int.TryParse(taskNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                throw new Exception(string.Format("'{0}' is not a Trac ticket number.", taskNumber));

            return id;
        }
    }
}
