/*
 * Runs the Polarion issue tracker plug as a console process. It reads its command line and, when a
 * log file exists under the base path, configures log4net from it. It then builds one
 * PolarionClient from the configuration file and connects to the server's web socket, retrying
 * until the socket answers. After sending the login and register messages it loops: it reads one
 * JSON request, turns it through Answer and Run into a reply that echoes the request id with
 * either a value or an error, and sends that reply before reading the next request. When the
 * server closes the socket the process exits with 0, and any failure outside a single request's
 * handling is logged and gives exit code 1.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using log4net;
using log4net.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PolarionPlug
{
    /// <summary>
    /// The plug's start, as PlugProcessService launches it: "--server ws://.../plug --name n
    /// --apikey k --config file". It logs in to the server's plug web socket with the key,
    /// registers as the issue tracker plug named n and answers each request through the Polarion
    /// client built from the configuration file, until the server closes the socket.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The returned int is the process exit code: 0 for a usage request or a normal close by
        /// the server, 1 for a bad command line or any exception that reaches the catch below.
        /// </summary>
        static async Task<int> Main(string[] args)
        {
            PlugArguments arguments = new PlugArguments(args);
            bool bValid = arguments.Parse();

            if (arguments.ShowUsage || !bValid)
            {
                Console.WriteLine(
                    "polarionplug --server <web socket url> --name <plug name> --apikey <key> " +
                    "--config <configuration file> [--organization <name>] [--basepath <folder>]");
                // A valid command line that asks for usage prints the text and exits 0, while an
                // invalid one prints the same text and exits 1 whatever ShowUsage says.
                return bValid ? 0 : 1;
            }

            string logConfigFile = LogConfig.GetLogConfigFile(arguments.BasePath);
            // Logging is configured only when this file exists; otherwise the log4net repository
            // stays unconfigured and the mLog call in the catch produces no output, though the
            // message still goes to standard error.
            if (File.Exists(logConfigFile))
                XmlConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly), new FileInfo(logConfigFile));

            // Errors raised inside a single request are turned into error replies by Answer, so
            // this try only ends the plug for failures outside that: configuration reading or
            // parsing, socket errors, and messages that are not JSON at all.
            try
            {
                // The client is built before any connection is attempted, so an unreadable or
                // invalid configuration file stops the plug without ever opening a socket.
                PolarionClient client = PolarionClient.Build(
                    ParseConfig.Parse(File.ReadAllText(arguments.ConfigFilePath)));

                // Connect returns only once the server accepts the socket, and the using block
                // disposes that socket when the loop ends.
                using (ClientWebSocket socket = await Connect(new Uri(arguments.WebSocketUrl)))
                {
                    // The login and register messages go out back to back without reading anything
                    // in between, and login is sent first.
                    await Send(socket, new JObject(
                        new JProperty("action", "login"), new JProperty("key", arguments.ApiKey),
                        new JProperty("organization", arguments.Organization)));
                    await Send(socket, new JObject(
                        new JProperty("action", "register"), new JProperty("type", "issuetrackerplug"),
                        new JProperty("name", arguments.BotName)));

                    string message;
                    // Requests are handled one at a time: the next message is read only after the
                    // previous reply is sent, so a slow Polarion call delays every later request;
                    // Receive returns null on a close, which ends the loop.
                    while ((message = await Receive(socket)) != null)
                        await Send(socket, await Answer(client, message));
                }

                return 0;
            }
            catch (Exception e)
            {
                mLog.Error("The polarion plug stopped: " + e.Message);
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// The server may start its plugs before its web server listens: each refused try waits
        /// and tries again, with a new socket, until the plug web socket answers.
        /// </summary>
        static async Task<ClientWebSocket> Connect(Uri server)
        {
            // Retries have no limit, one second apart; only WebSocketException is caught, so any
            // other exception from ConnectAsync (such as for a malformed URI scheme) propagates to
            // Main.
            while (true)
            {
                // A new ClientWebSocket is created on each try because an instance can be
                // connected only once, and the one from a failed try is disposed.
                ClientWebSocket socket = new ClientWebSocket();
                try
                {
                    await socket.ConnectAsync(server, CancellationToken.None);
                    return socket;
                }
                catch (WebSocketException)
                {
                    socket.Dispose();
                    await Task.Delay(CONNECT_RETRY_DELAY_MS);
                }
            }
        }

        static async Task<JObject> Answer(PolarionClient client, string message)
        {
            // JObject.Parse runs before the try, so text that is not JSON is not answered with an
            // error reply but ends the plug through Main's catch.
            JObject request = JObject.Parse(message);
            // The requestId token is copied as it came, whatever its JSON type, so the server can
            // match the reply; a request without one gets a null requestId.
            JObject reply = new JObject(new JProperty("requestId", request["requestId"]));

            try
            {
                // The reply carries exactly one of value or error, because value is assigned only
                // after Run completes without throwing.
                reply["value"] = await Run(client, (string)request["action"], message);
            }
            catch (Exception e)
            {
                reply["error"] = e.Message;
            }

            return reply;
        }

        /// <summary>
        /// Each case deserializes the whole message again into its typed message class. Any
        /// exception thrown here becomes the reply's error text, for example an action
        /// "deleteIssue" gives "The issue tracker plug action 'deleteIssue' is not supported.", and
        /// a missing action falls to the same error with empty quotes.
        /// </summary>
        static async Task<string> Run(PolarionClient client, string action, string message)
        {
            switch (action)
            {
                case "getIssueUrl":
                    GetIssueUrlMessage url = JsonConvert.DeserializeObject<GetIssueUrlMessage>(message);
                    // A null URL, meaning the work item was not found, becomes an error, for
                    // example "Workitem PRJ-12 not found in project PRJ."
                    return await client.GetWorkItemUrl(url.ProjectKey, url.TaskNumber)
                        ?? throw new Exception(WorkItemNotFound(url.ProjectKey, url.TaskNumber));

                case "getFieldValue":
                    GetIssueFieldValueMessage get = JsonConvert.DeserializeObject<GetIssueFieldValueMessage>(message);
                    PolarionClient.FieldValueResult result = await client.GetWorkItemFieldValue(
                        get.ProjectKey, get.TaskNumber, get.FieldName);
                    CheckResult(result.Result, get.ProjectKey, get.TaskNumber, get.FieldName);
                    // Reached only when CheckResult did not throw; the value is returned as the
                    // client gave it, including null.
                    return result.Value;

                case "setFieldValue":
                    SetIssueFieldValueMessage set = JsonConvert.DeserializeObject<SetIssueFieldValueMessage>(message);
                    CheckResult(await client.TryUpdateFieldAsync(
                        set.ProjectKey, set.TaskNumber, set.FieldName, set.NewValue),
                        set.ProjectKey, set.TaskNumber, set.FieldName);
                    // A successful update answers with an empty value.
                    return string.Empty;
            }

            throw new Exception(string.Format(
                "The issue tracker plug action '{0}' is not supported.", action));
        }

        /// <summary>
        /// Only the two not-found results throw; every other result value passes silently. For
        /// field "status", task "PRJ-12" and project "PRJ" the message is "Field 'status' not found
        /// in workitem PRJ-12, project PRJ."
        /// </summary>
        static void CheckResult(
            PolarionClient.FieldOperationResult result, string projectKey, string taskNumber, string fieldName)
        {
            if (result == PolarionClient.FieldOperationResult.WorkitemNotFound)
                throw new Exception(WorkItemNotFound(projectKey, taskNumber));

            if (result == PolarionClient.FieldOperationResult.FieldNotFound)
                throw new Exception(string.Format("Field '{0}' not found in workitem {1}, project {2}.",
                    fieldName, taskNumber, projectKey));
        }

        static string WorkItemNotFound(string projectKey, string taskNumber)
        {
            // The task number is formatted first and the project second, the reverse of the
            // parameter order.
            return string.Format("Workitem {0} not found in project {1}.", taskNumber, projectKey);
        }

        static Task Send(ClientWebSocket socket, JObject message)
        {
            // Each reply is compact JSON encoded as UTF-8 and sent as one complete text frame,
            // with endOfMessage set to true.
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(
                message.ToString(Formatting.None))), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// Null once the server closes the socket.
        /// </summary>
        static async Task<string> Receive(ClientWebSocket socket)
        {
            // Messages longer than the 8192-byte buffer arrive in several reads and are joined in
            // the stream; for example, a 20000-byte message takes reads of 8192, 8192 and 3616
            // bytes.
            byte[] buffer = new byte[8192];
            using (MemoryStream message = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // A close frame at any point returns null and drops any part of the message
                    // already read.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Decoding happens only once the whole message has been read, so a multi-byte
                // UTF-8 character split between two reads still decodes correctly.
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        /// <summary>
        /// The pause between connection tries, in milliseconds.
        /// </summary>
        const int CONNECT_RETRY_DELAY_MS = 1000;

        /// <summary>
        /// The logger named "polarionplug", whose output is governed by the log configuration file
        /// loaded in Main.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("polarionplug");
    }
}
