/*
 * Output sink for commands: sets the encoding and reports messages, partial writes, messages and
 * errors with raw field arrays, displayed objects, and exceptions with an associated object;
 * ComVisible(false) keeps it hidden from COM.
 */
using System;

using System.Runtime.InteropServices;
using System.Text;

namespace Codice.Client.Commands
{
    [ComVisible(false)]
    public interface ICmdNotifier
    {
        void SetEncoding(Encoding encoding);
        void NotifyMessage(string msg);
        void NotifyMessageWrite(string msg);
        void NotifyRawMessage(string msg, params Object[] rawFields);
        void NotifyError(string msg);
        void NotifyRawError(string msg, params Object[] rawFields);
        void DisplayObject(Object obj);
        void NotifyException(Exception ex, Object obj);
    }
}
