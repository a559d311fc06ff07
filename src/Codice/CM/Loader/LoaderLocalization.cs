/*
 * Returns localized loader and shell messages, English or Spanish. A static language code picks
 * the table, and a lazily built, cached Translator holds it. GetString looks a Name up in that
 * table and falls back to the enum name when no text exists. The optional overload then fills
 * "{0}" placeholders with string.Format. SetLanguage stores the code and drops the cached
 * Translator, so the next lookup rebuilds the table for the new language.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Codice.CM.Loader
{
    /// <summary>
    /// Every message the loader prints is keyed by Name. Each key should have an entry in both
    /// tables, or lookups fall back to the bare enum name.
    /// </summary>
    static class LoaderLocalization
    {
        [Obfuscation(Exclude = true)]
        public enum Name
        {
            ErrorSqlConfigFound,
            UsageLoader,

            // Shell
            InvalidPortFormat,
            ShellCouldNotConnect,
            ShellReceivedPartialResponse,
            ShellReceivedNoResponse,
            NoProcessesFound,
            ShellConnecting,
            PleaseEnterAValue,
            InvalidChoice,
            FoundServers,
            PleaseChooseAServer,
            ShellHelp,
            ServerCommands,
            ServerNotConfigured,

            // Misc
            TimeoutWaitingChannelShutdown,
        }


        /// <summary>
        /// Setting the language alone would not be enough, because a Translator built earlier keeps
        /// its table. Reset forces the next Get() to build a new one from mLanguage.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            Translator.Reset();
        }

        /// <summary>
        /// The text found for the key is used as a format string. For example, ShellConnecting with
        /// "srv" gives "Connecting to srv" in English. When a key has no text, its enum name has no
        /// placeholders, so the args are ignored.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// Translate returns an empty string for a key with no table entry. Both null and empty
        /// count as missing, so the caller always gets non-empty text, at worst the enum name.
        /// </summary>
        public static string GetString(Name name)
        {
            string translation = Translator.Get().Translate(name);
            if (!string.IsNullOrEmpty(translation))
                return translation;

            return name.ToString(); ;
        }


        /// <summary>
        /// Holds one language's table. A single cached instance lives in mTranslator, built on
        /// first use from whatever mLanguage is at that moment.
        /// </summary>
        class Translator
        {
            /// <summary>
            /// Builds the table lazily on the first call and reuses it until Reset. Nothing here
            /// locks, so two first calls at the same time could each build a table.
            /// </summary>
            internal static Translator Get()
            {
                if (mTranslator == null)
                    mTranslator = new Translator();

                return mTranslator;
            }

            /// <summary>
            /// Clearing the cache is the only way to make a language change take effect.
            /// </summary>
            internal static void Reset()
            {
                mTranslator = null;
            }

            /// <summary>
            /// Uses TryGetValue so a key missing from the table yields an empty string instead of
            /// throwing KeyNotFoundException.
            /// </summary>
            internal string Translate(Name name)
            {
                if (!mTranslations.TryGetValue(name, out var translation))
                    return string.Empty;

                return translation;
            }


            /// <summary>
            /// The constructor is private, so instances come only from Get(). The language is read
            /// here once and fixed for the life of the instance.
            /// </summary>
            Translator()
            {
                // A null language, such as one never set, or an unknown code like "fr" both fall
                // to the default branch and get English.
                switch (mLanguage)
                {
                    case "en":
                        mTranslations = GetEnglishTranslations();
                        break;
                    case "es":
                        mTranslations = GetSpanishTranslations();
                        break;
                    default:
                        mTranslations = GetEnglishTranslations();
                        break;
                }
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException on a duplicate key, so adding one Name twice
            /// would make every lookup fail when the table is built.
            /// </summary>
            static Dictionary<Name, string> GetEnglishTranslations()
            {
                Dictionary<Name, string> result =
                    new Dictionary<Name, string>();

                result.Add(Name.ErrorSqlConfigFound,
                           "SQL backends are not supported in this version. " +
                           "Please rollback to your previously installed version to continue " +
                           "using your SQL backend. " +
                           "Contact support@helpdesk.example for further information and help.");

                // A multi-line help text joined with explicit "\r\n" line breaks, so line endings
                // are the same on every platform.
                result.Add(Name.UsageLoader,
                    "Usage: " + "\r\n" +
                    "\r\n" +
                    "    * Running Server:" + "\r\n" +
                    "    " + "\r\n" +
                    "      Plastic SCM Server can be lauched as a Service, or as a process under shell" + "\r\n" +
                    "\r\n" +
                    "        * Running server as a service:" + "\r\n" +
                    "\r\n" +
                    "            plasticd service_option" + "\r\n" +
                    "\r\n" +
                    "            serviceOptions:" + "\r\n" +
                    "            --installservice: Installs Plastic as a service on this machine" + "\r\n" +
                    "            --uninstallservice: Uninstalls Plastic as a service on this machine" + "\r\n" +
                    "\r\n" +
                    "            --start: Starts Plastic service" + "\r\n" +
                    "            --restart: Restarts Plastic service" + "\r\n" +
                    "            --stop: Stops Plastic service" + "\r\n" +
                    "\r\n" +
                    "        * Running server as a process:" + "\r\n" +
                    "\r\n" +
                    "            plasticd --console [options]" + "\r\n" +
                    "\r\n" +
                    "            Options:" + "\r\n" +
                    "\r\n" +
                    "            --port=port: Working port of the server" + "\r\n" +
                    "            --dbpath=path: Directory to store system databases" + "\r\n" +
                    "            --configfile=file: Server configuration will be loaded from the specified file");

                // The entries with "{0}" expect one argument through the formatting GetString
                // overload. The prompt texts end with a space and no newline so they can go to
                // Console.Write before reading input.
                result.Add(Name.InvalidPortFormat, "Specified port is not valid.");
                result.Add(Name.ShellCouldNotConnect, "Could not connect to {0}");
                result.Add(Name.ShellReceivedPartialResponse, "Partial response received. Keep waiting? [Y/n]: ");
                result.Add(Name.ShellReceivedNoResponse, "No response received. Keep waiting? [Y/n]: ");
                result.Add(Name.NoProcessesFound, "No active servers found. Shell will exit.");
                result.Add(Name.ShellConnecting, "Connecting to {0}");
                result.Add(Name.PleaseEnterAValue, "Please enter a value between 1 and {0}: ");
                result.Add(Name.InvalidChoice, "Invalid choice. Shell will exit.");
                result.Add(Name.FoundServers, "Found {0} servers running:");
                result.Add(Name.PleaseChooseAServer, "Please choose a server [1-{0}]: ");

                // The trailing line break lets callers print this block straight before other
                // output.
                result.Add(Name.ShellHelp,
                    "Shell commands:" + "\r\n" +
                    "    help        Shows this help" + "\r\n" +
                    "    connect     Connect to an active server" + "\r\n" +
                    "    exit        Exit the shell" + "\r\n");
                result.Add(Name.ServerCommands, "Server commands:");

                result.Add(Name.ServerNotConfigured, "Plastic Server is not correctly configured. "
                    + "Execute \"configurerloader\" wizard to configure Server and launch the service again.");

                result.Add(Name.TimeoutWaitingChannelShutdown, "Timeout exceeded waiting for the channel to be shutdown.");

                return result;
            }

            /// <summary>
            /// Must hold the same keys as the English table. A key left out here shows as its bare
            /// enum name when Spanish is selected.
            /// </summary>
            static Dictionary<Name, string> GetSpanishTranslations()
            {
                Dictionary<Name, string> result =
                    new Dictionary<Name, string>();

                result.Add(Name.ErrorSqlConfigFound,
                            "Los backends de SQL no son soportados en esta versión. " +
                            "Por favor, vuelva a la versión que tenía instalada anteriormente " +
                            "para continuar usando su backend de SQL. " +
                            "Contacte con support@helpdesk.example para más información o ayuda.");

                // Uses the same explicit "\r\n" layout as the English usage text.
                result.Add(Name.UsageLoader,
                    "Sintaxis:" + "\r\n" +
                    "\r\n" +
                    "    * Iniciar el Servidor:" + "\r\n" +
                    "    " + "\r\n" +
                    "      El servidor Plastic se puede iniciar como un Servicio, o como un proceso, en una consola" + "\r\n" +
                    "\r\n" +
                    "        * Manejo del servidor como un servicio:" + "\r\n" +
                    "\r\n" +
                    "            plasticd opción_de_servicio" + "\r\n" +
                    "\r\n" +
                    "            opcionesDeServicio:" + "\r\n" +
                    "            --installservice: Instala Plastic como un servicio en esta máquina" + "\r\n" +
                    "            --uninstallservice: Desinstala el servicio Plastic" + "\r\n" +
                    "\r\n" +
                    "            --start: Inicia el servicio Plastic" + "\r\n" +
                    "            --restart: Reinicia el servicio Plastic" + "\r\n" +
                    "            --stop: Detiene el servicio Plastic" + "\r\n" +
                    "\r\n" +
                    "        * Iniciar el servidor como un proceso (en una consola):" + "\r\n" +
                    "\r\n" +
                    "            plasticd --console [opciones]" + "\r\n" +
                    "\r\n" +
                    "        Opciones:" + "\r\n" +
                    "            " + "\r\n" +
                    "            --port=puerto: Puerto de escucha del servidor" + "\r\n" +
                    "            --dbpath=ruta: Directorio donde se guardan las bases de datos del sistema" + "\r\n" +
                    "            --configfile=fichero: La configuración del servidor se cargará desde el fichero especificado" + "\r\n");

                result.Add(Name.InvalidPortFormat, "El puerto especificado no es válido.");
                result.Add(Name.ShellCouldNotConnect, "No se pudo conectar a {0}");
                result.Add(Name.ShellReceivedPartialResponse, "El comando no ha terminado. Seguir esperando? [Y/n]: ");
                result.Add(Name.ShellReceivedNoResponse, "No hay respuesta. Seguir esperando? [Y/n]: ");
                result.Add(Name.NoProcessesFound, "No hay servidores activos. La shell se cerrará.");
                result.Add(Name.ShellConnecting, "Conectando a {0}");
                result.Add(Name.PleaseEnterAValue, "Introduzca un valor entre 1 y {0}: ");
                result.Add(Name.InvalidChoice, "Comando no válido. La shell se cerrará.");
                result.Add(Name.FoundServers, "Encontrados {0} servidores:");
                result.Add(Name.PleaseChooseAServer, "Elija un servidor [1-{0}]: ");

                result.Add(Name.ShellHelp,
                    "Shell commands:" + "\r\n" +
                    "    help        Muestra esta ayuda" + "\r\n" +
                    "    connect     Conectar a un servidor activo" + "\r\n" +
                    "    exit        Salir de esta shell" + "\r\n");
                result.Add(Name.ServerCommands, "Comandos de servidor:");

                result.Add(Name.ServerNotConfigured, "El Servidor Plastic no está configurado correctamente. "
                    + "Ejecute el asistente de configuración del servidor \"configurerloader\", y vuelva "
                    + "a lanzar el servicio de nuevo.");

                result.Add(Name.TimeoutWaitingChannelShutdown, "Se agotó el tiempo de espera para el cierre del canal.");

                return result;
            }

            /// <summary>
            /// Shared cache behind Get(). Null means the next lookup rebuilds the table.
            /// </summary>
            static Translator mTranslator;
            /// <summary>
            /// Set once in the constructor and only read afterward.
            /// </summary>
            Dictionary<Name, string> mTranslations;
        }

        /// <summary>
        /// Language code read when a Translator is built. It stays null until SetLanguage is
        /// called, which selects English.
        /// </summary>
        static string mLanguage;
    }
}
