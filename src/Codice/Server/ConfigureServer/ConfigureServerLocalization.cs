/*
 * Supplies the configure command's console messages in English or Spanish, keyed by the Name enum.
 * SetLanguage stores the language and drops the cached Translator, so the next GetString builds a
 * new one whose table matches. Any language other than Spanish gets English. A key with no text
 * comes back as the enum member's name, so a lookup never yields empty text.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Codice.Server.ConfigureServer
{
    internal static class ConfigureServerLocalization
    {
        /// <summary>
        /// Every member needs an entry in both tables below; a missing one prints as its own name,
        /// e.g. Usage.
        /// </summary>
        [Obfuscation(Exclude=true)]
        public enum Name
        {
            AuthModeChanged,
            AvailableCultures,
            AvailableServerTypes,
            AvailableWorkingModes,
            ConfiguringPort,
            Error,
            ErrorReadingParams,
            Example,
            HelpExample,
            LdapParameters,
            PortHelp,
            PressEnterToContinue,
            RestartServer,
            ServerConfigurationHeader,
            ServerConfigurationSuccess,
            ServerWorkingPort,
            ServerSslWorkingPort,
            UpWorkingModeEmptyUserList,
            Usage,
            WrongParameterNumber,
            ConfiguringBackend,
            ConfiguringDatabaseBackend,
            ChooseBackend,
        }

        /// <summary>
        /// Call before messages are needed in a new language. The shown callers do so at startup
        /// and again right after the user picks a language in the wizard.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            Translator.Reset();
        }

        /// <summary>
        /// Formats the translated text with args: ServerWorkingPort with 8087 gives the port prompt
        /// ending in [8087]. A fallback enum name has no placeholders, so args are then ignored.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// Falls back on null or empty text so output is never blank, even for an untranslated
        /// member.
        /// </summary>
        public static string GetString(Name name)
        {
            string sTranslation = Translator.Get().Translate(name);
            if (!string.IsNullOrEmpty(sTranslation))
                return sTranslation;

            return name.ToString();
        }

        /// <summary>
        /// Lazily built, process-wide cache of one language's table; Reset discards it so the next
        /// Get rereads mLanguage.
        /// </summary>
        class Translator
        {
            internal static Translator Get()
            {
                if (mTranslator == null)
                    mTranslator = new Translator();

                return mTranslator;
            }

            internal static void Reset()
            {
                mTranslator = null;
            }

            /// <summary>
            /// Returns an empty string for a missing key so GetString can apply its fallback.
            /// </summary>
            internal string Translate(Name name)
            {
                string sTranslation;
                if (!mTranslations.TryGetValue(name, out sTranslation))
                    return string.Empty;

                return sTranslation;
            }

            /// <summary>
            /// The table is chosen once, from mLanguage at construction, so later changes need
            /// Reset to take effect. "en", null, empty or any unlisted code all select English.
            /// </summary>
            Translator()
            {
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
            /// Dictionary.Add throws on a duplicate key. Adding a member twice would therefore make
            /// building the Translator throw, and with it every GetString call.
            /// </summary>
            static Dictionary<Name, string> GetEnglishTranslations()
            {
                Dictionary<Name, string> translations = new Dictionary<Name, string>();
                translations.Add(Name.AuthModeChanged, "The authentication mode has changed.");
                translations.Add(Name.AvailableCultures, "  * Available languages:");
                translations.Add(Name.AvailableServerTypes, "  * Available LDAP server types");
                translations.Add(Name.AvailableWorkingModes, "  * Available users/security working modes:");
                translations.Add(Name.ConfiguringPort, "Select the server port numbers:");
                translations.Add(Name.Error, "Error: ");
                translations.Add(Name.ErrorReadingParams, "Error reading the parameters; please check the list of parameters provided.");
                translations.Add(Name.Example, "  * Example:");
                // Verbatim string: the continuation lines, with their leading spaces and
                // backslashes, are printed exactly as written.
                translations.Add(Name.HelpExample, @"      plasticd configure
          --language=en \
          --workingmode=LDAPWorkingMode \
          --LDAPserver=192.168.1.1 \
          --LDAPport=389 \
          --LDAPdomain=myfactory.example \
          --LDAPuser=jack \
          --LDAPpassword=01234 \
          --LDAPservertype=activedirectory \
          --port=8087 \
          --sslport=8088 ");
                translations.Add(Name.LdapParameters, @"    LDAP parameters (only for LDAPWorkingMode)
      --LDAPserver=server
      --LDAPport=port
      --LDAPdomain=domain
      --LDAPuser=user
      --LDAPpassword=password
      --LDAPservertype=typeofserver");
                // Joined with Environment.NewLine so the two port lines break in the platform's
                // line style.
                translations.Add(Name.PortHelp, "          port: Server listening TCP port" + 
                    System.Environment.NewLine + "          sslport: Server listening SSL port");
                translations.Add(Name.PressEnterToContinue, "Press [Enter] key to continue:");
                translations.Add(Name.RestartServer, "To apply these changes it is necessary to restart the Plastic SCM server.");
                translations.Add(Name.ServerConfigurationHeader, "####--- Server configuration wizard ---####");
                translations.Add(Name.ServerConfigurationSuccess, "The Plastic SCM server has been correctly configured.");
                // {0} receives the stored or default port passed by InteractiveConfiguration.
                translations.Add(Name.ServerWorkingPort, "Server TCP listening port [{0}]");
                translations.Add(Name.ServerSslWorkingPort, "Server SSL secured port [{0}]");
                // Concatenated into one message, shown when UPWorkingMode is chosen with an empty
                // users file.
                translations.Add(Name.UpWorkingModeEmptyUserList, "Warning: You have selected UPWorking security mode." +
                    " There are no users defined on the configuration file (users.conf), so no nobody can access" +
                    " Plastic SCM. Use the umtool utility to create users. Type \"umtool - help\" to learn how to use the tool.");
                translations.Add(Name.Usage, "USAGE: plasticd configure [--language=language --workingmode=mode [LDAPparameters] --port=port [--sslport=sslport]]");
                translations.Add(Name.WrongParameterNumber, "Wrong parameter number. Run the command with the --help argument to get help.");
                translations.Add(Name.ConfiguringBackend, "Do you want to configure a database backend?");
                translations.Add(Name.ConfiguringDatabaseBackend, "Select the database backend. These are the available backends");
                translations.Add(Name.ChooseBackend, "Choose a backend (type a number)");

                return translations;
            }

            /// <summary>
            /// Must mirror the English table key for key; both tables hold an entry for each of the
            /// 23 members.
            /// </summary>
            static Dictionary<Name, string> GetSpanishTranslations()
            {
                Dictionary<Name, string> translations = new Dictionary<Name, string>();
                translations.Add(Name.AuthModeChanged, "El modo de autenticación ha cambiado.");
                translations.Add(Name.AvailableCultures, "  * Idiomas disponibles:");
                translations.Add(Name.AvailableServerTypes, "  * Tipos de servidores LDAP disponibles:");
                translations.Add(Name.AvailableWorkingModes, "  * Modos de seguridad/usuarios disponibles:");
                translations.Add(Name.ConfiguringPort, "Seleccione los puertos del servidor:");
                translations.Add(Name.Error, "Error: ");
                translations.Add(Name.ErrorReadingParams, "Error al leer los parámetros; por favor, verifique la lista de parámetros indicados.");
                translations.Add(Name.Example, "  * Ejemplo:");
                translations.Add(Name.HelpExample, @"      plasticd configure
          --language=es \
          --workingmode=LDAPWorkingMode \
          --LDAPserver=192.168.1.1 \
          --LDAPport=389 \
          --LDAPdomain=miempresa.example \
          --LDAPuser=juan \
          --LDAPpassword=01234 \
          --LDAPservertype=activedirectory \
          --port=8087 \
          --sslport=8088");
                translations.Add(Name.LdapParameters, @"    Parámetros de conexión a LDAP (solo para el modo LDAPWorkingMode):
      --LDAPserver=servidor
      --LDAPport=puerto
      --LDAPdomain=dominio
      --LDAPuser=usuario
      --LDAPpassword=password
      --LDAPservertype=tipo_de_servidor");
                translations.Add(Name.PortHelp, "          port: Puerto TCP de escucha del servidor" + 
                    System.Environment.NewLine + "          sslport: Puerto SSL de escucha del servidor");
                translations.Add(Name.PressEnterToContinue, "Pulse la tecla [Enter] para continuar:");
                translations.Add(Name.RestartServer, "Para aplicar estos cambios es necesario reiniciar el servidor de Plastic SCM.");
                translations.Add(Name.ServerConfigurationHeader, "####--- Asistente de configuración del servidor ---####");
                translations.Add(Name.ServerConfigurationSuccess, "El servidor de Plastic SCM ha sido configurado correctamente.");
                translations.Add(Name.ServerWorkingPort, "Puerto TCP del servidor [{0}]");
                translations.Add(Name.ServerSslWorkingPort, "Puerto SSL del servidor [{0}]");
                translations.Add(Name.UpWorkingModeEmptyUserList, "Atención: Ha seleccionado UPWorkingMode como configuración de seguridad." +
                    " La lista de usuarios conocidos por Plastic SCM está vacía (users.conf), por lo que nadie podrá acceder al servidor de" +
                    " Plastic SCM. Utilice la herramienta umtool para crear usuarios. Teclee \"umtool - help\" para aprender como utilizar la herramienta.");
                translations.Add(Name.Usage, "SINTAXIS: plasticd configure [--language=idioma --workingmode=modo [LDAPparameters] --port=puerto [--sslport=puerto_ssl]]");
                translations.Add(Name.WrongParameterNumber, "El número de parámetros no es correcto. Ejecute el comando con el argumento --help para obtener ayuda");
                translations.Add(Name.ConfiguringBackend, "¿Quiere configurar el backend de base de datos?");
                translations.Add(Name.ConfiguringDatabaseBackend, "Configurando el backend de Base de Datos. Estos son los backends disponibles");
                translations.Add(Name.ChooseBackend, "Seleccione un backend (teclee un número)");
                return translations;
            }

            /// <summary>
            /// Assigned only in the constructor.
            /// </summary>
            Dictionary<Name, string> mTranslations;
            /// <summary>
            /// Shared cache, not created until the first Get after startup or after Reset.
            /// </summary>
            static Translator mTranslator;
        }

        /// <summary>
        /// Read only when a Translator is built; null until SetLanguage is first called, which
        /// selects English.
        /// </summary>
        static string mLanguage;
    }
}
