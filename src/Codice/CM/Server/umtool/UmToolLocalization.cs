/*
 * Maps each Name key to a display string in the language chosen through SetLanguage, building the
 * table lazily on the first lookup. SetLanguage stores the language in a static field and drops
 * the cached Translator, so the next GetString builds a fresh table. "es" selects Spanish, while
 * "en" and every other value, including null and empty, select English. GetString returns the enum
 * member's own name when no non-empty entry exists, and its params overload runs string.Format
 * over the result.
 */
using System.Reflection;
using System.Collections.Generic;

namespace Codice.CM.Server.umtool
{
    internal static class UmToolLocalization
    {
        /// <summary>
        /// Call this before GetString; the next lookup after the reset builds a table for the new
        /// language.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            UmToolLocalization.Translator.Reset();
        }

        /// <summary>
        /// Formats even when no values are given, so a translation containing literal braces would
        /// throw FormatException here; for example, UnknownCommand with "x" gives "Unknown command
        /// 'x'".
        /// </summary>
        public static string GetString(
            UmToolLocalization.Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// Calls without extra arguments bind to this overload, so braces in the help texts pass
        /// through unformatted. A key missing from the table, or mapped to an empty string, returns
        /// the member name; for example, an absent Name.ResetOk would read "ResetOk".
        /// </summary>
        public static string GetString(UmToolLocalization.Name name)
        {
            // The lookup goes through the cached translator, so the table is built here on first
            // use.
            string result = UmToolLocalization.Translator.Get().Translate(name);

            if (!string.IsNullOrEmpty(result))
                return result;

            return name.ToString();
        }

        /// <summary>
        /// A cached instance plus its table, both static, so only one language is active at a time
        /// across the process.
        /// </summary>
        class Translator
        {
            internal static Translator Get()
            {
                // Built on first use after startup or after Reset, reading mLanguage as it is at
                // that moment.
                if (mTranslator == null)
                    mTranslator = new Translator();

                return mTranslator;
            }

            /// <summary>
            /// Clearing the instance is enough to force a rebuild, because Get checks only for
            /// null.
            /// </summary>
            internal static void Reset()
            {
                mTranslator = null;
            }

            internal string Translate(UmToolLocalization.Name name)
            {
                string result;

                // A missing key gives an empty string, which GetString treats the same as an empty
                // translation.
                if (!mTranslations.TryGetValue(name, out result))
                    return string.Empty;

                return result;
            }

            /// <summary>
            /// Private, so tables are built only through Get.
            /// </summary>
            Translator()
            {
                // Exact, case-sensitive match: "EN" or "es-ES" fall through to English.
                if(mLanguage == "en")
                {
                    mTranslations = GetEnglishTranslations();
                    return;
                }

                if(mLanguage== "es")
                {
                    mTranslations = GetSpanishTranslations();
                    return;
                }

                mTranslations = GetEnglishTranslations();
            }

            /// <summary>
            /// Builds the English table. Dictionary.Add throws ArgumentException on a repeated key,
            /// so each Name may be added only once, or else the first lookup fails. Verbatim
            /// strings keep their line breaks and leading spaces, which are printed as written.
            /// </summary>
            static Dictionary<UmToolLocalization.Name, string> GetEnglishTranslations()
            {
                Dictionary<UmToolLocalization.Name, string> result = 
                    new Dictionary<UmToolLocalization.Name, string>();

                // The {0} is filled with the command name the user typed.
                result.Add(UmToolLocalization.Name.UnknownCommand, "Unknown command '{0}'");
                result.Add(UmToolLocalization.Name.LongName, "Long name");
                result.Add(UmToolLocalization.Name.PasswordMismatch, "The specified passwords don't match");
                result.Add(UmToolLocalization.Name.ShortName, "Short name");
                // Printed by UmTool after a successful command that requires a server restart.
                result.Add(UmToolLocalization.Name.ServerRestartRequired,
                    "You need to restart the Plastic SCM server to make the change effective, or wait until the user/group information reloads (typically 5 minutes)");

                // These three entries label the console prompts of the interactive password
                // change.
                result.Add(UmToolLocalization.Name.NewPassword, "New password");
                result.Add(UmToolLocalization.Name.RepeatNewPassword, "Repeat the new password");
                result.Add(UmToolLocalization.Name.Username, "Username");

                // The leading line break puts a blank line before the confirmation on the console.
                result.Add(UmToolLocalization.Name.ResetOk, @"
Password was reset successfully
    ");
                result.Add(UmToolLocalization.Name.HelpIntroduction, @"
These are the available commands. You can either use long commands names or short command names.
        ");

                // Printed after the command table in ShowHelp.
                result.Add(UmToolLocalization.Name.HelpEnd, @"
        <value>
* Executing a command:
      umtool command_name

* Get the help of a command:
      umtool help command_name
      
* Show this help:
      umtool /? or umtool -help
      
");

                // The Help entries are returned by the commands' GetHelp and printed as they are,
                // with no formatting applied to them.
                result.Add(UmToolLocalization.Name.HelpCreateUser, @"
        <value>Create a new Plastic SCM user.

Usage:

    umtool createuser | cu <usr_name> <pwd>

Examples:

    umtool createuser maria mypwd
");
                result.Add(UmToolLocalization.Name.HelpCreateGroup, @"
        <value>Create a new Plastic SCM group.

Usage:

    umtool creategroup |cg <group_name>

Examples:

    umtool creategroup developers
");
                result.Add(UmToolLocalization.Name.HelpDeleteUser, @"
        <value>Delete an existing Plastic SCM user.

Usage:

    umtool removeuser | rmu <usr_name>

Examples:

    umtool removeuser maria
");
                result.Add(UmToolLocalization.Name.HelpRenameUser, @"
        <value>Rename an existing Plastic SCM user.

Usage:

    umtool renameuser | rnu <old_usr_name> <new_usr_name>

Examples:

    umtool renameuser maria mbc
");
                result.Add(UmToolLocalization.Name.HelpDeleteGroup, @"
        <value>Delete an existing Plastic SCM group.

Usage:

    umtool removegroup | rmg <group_name>

Examples:

    umtool removegroup developers
");
                result.Add(UmToolLocalization.Name.HelpRenameGroup, @"
        <value>Rename an existing Plastic SCM group.

Usage:

    umtool renamegroup | rng <old_group_name> <new_group_name>

Examples:

    umtool renamegroup developers devs
");
                result.Add(UmToolLocalization.Name.HelpAddUserToGroup, @"
        <value>Add an existing user to a group.

Usage:

    umtool addusertogroup | autg <usr_name> <group_name>

Examples:

    umtool addusertogroup maria developers
");
                result.Add(UmToolLocalization.Name.HelpAddGroupToGroup, @"
        <value>Add an existing group to another group.

Usage:

    umtool addgrouptogroup | agtg <group_to_add> <group_name>

Examples:

    umtool addgrouptogroup testers developers
");
                result.Add(UmToolLocalization.Name.HelpDeleteUserFromGroup, @"
        <value>Delete a user from a group.

Usage:

    umtool removeuserfromgroup | rmufg <usr_name> <group_name>

Examples:

    umtool removeuserfromgroup maria developers
");
                result.Add(UmToolLocalization.Name.HelpDeleteGroupFromGroup, @"Delete a group from another group.

Usage:

    umtool removegroupfromgroup | rmgfg <group_to_delete> <group_name>

Examples:

    umtool removegroupfromgroup testers developers
");
                // Doubled quotes inside a verbatim string print as a single quote mark.
                result.Add(UmToolLocalization.Name.HelpChangeUserPassword, @"Change a user's password.

Usage:

    umtool changeuserpassword | passwd [<usr_name> <new_pwd>
      <repeated_new_pwd>]

Remarks:

    If no arguments are provided, the command runs in interactive mode.

Examples:

    umtool changeuserpassword maria mypass mypass
    (Changes maria's password to ""mypass"".)

    umtool changeuserpassword
    (The system will ask you for the required values.)
                    ");
                result.Add(UmToolLocalization.Name.HelpListUsers, @"List the current Plastic SCM users.

Usage:

    umtool listusers | lu
");
                result.Add(UmToolLocalization.Name.HelpListGroups, @"List the current Plastic SCM groups.

Usage:

    umtool listgroups | lg
");
                result.Add(UmToolLocalization.Name.HelpListGroupMembers, @"List the members of a group.

Usage:

    umtool listmembersfromgroup | lmfg <group_name>
");
                // Has no trailing line break, unlike most entries; Console.WriteLine adds one when
                // the text is printed.
                result.Add(UmToolLocalization.Name.HelpHelp, @"Show help for a command.

Usage:

    umtool help <command_name>");

                return result;
            }


            /// <summary>
            /// Builds the Spanish table, selected only when the language is exactly "es". It must
            /// hold the same keys as the English table, because a missing key shows the raw member
            /// name instead of the English text.
            /// </summary>
            static Dictionary<UmToolLocalization.Name, string> GetSpanishTranslations()
            {
                Dictionary<UmToolLocalization.Name, string> result =
                    new Dictionary<UmToolLocalization.Name, string>();

                // Keeps the {0} placeholder so that UmTool's formatted message still receives the
                // command name.
                result.Add(UmToolLocalization.Name.UnknownCommand, "Comando desconocido '{0}'");
                result.Add(UmToolLocalization.Name.LongName, "Nombre largo");
                result.Add(UmToolLocalization.Name.PasswordMismatch, "Las contraseñas especificadas no coinciden");
                result.Add(UmToolLocalization.Name.ShortName, "Nombre corto");
                result.Add(UmToolLocalization.Name.ServerRestartRequired,
                    "Necesita reiniciar el servidor de Plastic SCM para hacer el cambio efectivo, o esperar hasta que el servidor recargue la información de usuarios/grupos (típicamente 5 minutos)");

                result.Add(UmToolLocalization.Name.NewPassword, "Nueva contraseña");
                result.Add(UmToolLocalization.Name.RepeatNewPassword, "Repita la nueva contraseña");
                result.Add(UmToolLocalization.Name.Username, "Nombre de usuario");

                result.Add(UmToolLocalization.Name.ResetOk, @"
La contraseña se reestableció correctamente ");

                result.Add(UmToolLocalization.Name.HelpIntroduction, @"
Estos son los comandos disponibles. Se puede utilizar el nombre largo o corto 
  indistintamente.
        ");

                result.Add(UmToolLocalization.Name.HelpEnd, @"
* Ejecutar un comando:
      umtool nombre_comando [parámetros]

* Obtener ayuda de un comando:
      umtool help nombre_comando
      
* Mostrar esta ayuda:
      umtool /? o umtool -help
      
");

                result.Add(UmToolLocalization.Name.HelpCreateUser, @"Crea un nuevo usuario de Plastic SCM.

Utilización:

    umtool createuser | cu <nombre_usuario> <contraseña>

Ejemplo:

    umtool createuser maria mypwd

");
                result.Add(UmToolLocalization.Name.HelpCreateGroup, @"Crea un nuevo grupo de Plastic SCM.

Utilización:

    umtool creategroup | cg <nombre_grupo>

Ejemplos:

    umtool creategroup developers
");
                result.Add(UmToolLocalization.Name.HelpDeleteUser, @"Borra un usuario existente en Plastic SCM.

Utilización:

  umtool removeuser | rmu <nombre_usuario>

Ejemplos:

    umtool removeuser maria
");
                result.Add(UmToolLocalization.Name.HelpRenameUser, @"Renombra un usuario de Plastic SCM.

Utilización:

  umtool renameuser | rnu <nombre_usuario_antiguo> <nombre_usuario_nuevo>

Ejemplos:

    umtool renameuser maria mbc
");
                result.Add(UmToolLocalization.Name.HelpDeleteGroup, @"Borra un grupo existente en Plastic SCM.

Utilización:

  umtool removegroup | rmg <nombre_grupo>

Ejemplos:

    umtool removegroup developers
");
                result.Add(UmToolLocalization.Name.HelpRenameGroup, @"Renombra un grupo existente en Plastic SCM.

Utilización:

  umtool renamegroup | rng <nombre_grupo_antiguo> <nombre_grupo_nuevo>

Ejemplos:

    umtool renamegroup developers devs
");
                result.Add(UmToolLocalization.Name.HelpAddUserToGroup, @"Incluye a un usuario existente dentro de un grupo.

Utilización:

  umtool addusertogroup | autg <nombre_usuario> <nombre_grupo>

Ejemplos:

    umtool addusertogroup maria developers
");
                result.Add(UmToolLocalization.Name.HelpAddGroupToGroup, @"Incluye a un grupo existente dentro de otro grupo.

Utilización:

  umtool addgrouptogroup | agtg <nombre_de_grupo_a_añadir> <nombre_grupo>

Ejemplos:

    umtool addgrouptogroup testers developers
");
                result.Add(UmToolLocalization.Name.HelpDeleteUserFromGroup, @"Borra a un usuario de un grupo.

Utilización:

  umtool removeuserfromgroup | rmufg <nombre_usuario> <nombre_grupo>

Ejemplos:

    umtool removeuserfromgroup maria developers
");
                result.Add(UmToolLocalization.Name.HelpDeleteGroupFromGroup, @"Borra a un grupo de otro grupo.

Utilización:

  umtool removegroupfromgroup | rmgfg <nombre_grupo_a_borrar> <nombre_grupo> 

Ejemplos:

    umtool removegroupfromgroup testers developers
");
                result.Add(UmToolLocalization.Name.HelpChangeUserPassword, @"Cambia la contraseña del usuario especificado.

Utilización:

    umtool changeuserpassword | passwd [<nombre_usuario> 
      <nueva_contraseña> <nueva_contraseña_repetida>]

Notas:

    Si no se proporcionan argumentos, el comando se ejecuta en modo interactivo.

Ejemplos:

    umtool changeuserpassword maria mypass mypass
    (Cambia la contraseña del usuario ""maria"" a ""mypass"".)

    umtool changeuserpassword
    (El sistema preguntará los valores requeridos.)
");
                result.Add(UmToolLocalization.Name.HelpListUsers, @"Muestra un listado de los usuarios de Plastic SCM.

Utilización:

    umtool listusers | lu
");
                result.Add(UmToolLocalization.Name.HelpListGroups, @"Muestra un listado de los grupos de Plastic SCM.

Utilización:

    umtool listgroups | lg
");
                result.Add(UmToolLocalization.Name.HelpListGroupMembers, @"Muestra una lista con los miembros del grupo especificado.

Utilización:

  umtool listmembersfromgroup | lmfg <nombre_grupo>
");
                result.Add(UmToolLocalization.Name.HelpHelp, @"Muestra la ayuda de un comando dado.

Utilización:

  umtool help <nombre_comando>");

                return result;
            }

            /// <summary>
            /// Replaced by each Translator constructor and shared by every lookup through the
            /// cached instance.
            /// </summary>
            static Dictionary<UmToolLocalization.Name, string> mTranslations;

            /// <summary>
            /// Null until the first Get, and null again after each Reset.
            /// </summary>
            static UmToolLocalization.Translator mTranslator;
        }

        /// <summary>
        /// Read only when a Translator is constructed, so changing it without Reset would have no
        /// effect; it stays null until SetLanguage runs.
        /// </summary>
        static string mLanguage;

        /// <summary>
        /// Keys for every localized message. Their identifiers also serve as the fallback text
        /// returned by GetString, so renaming a member changes what users see when a translation is
        /// missing.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public enum Name
        {
            /// <summary>
            /// First group: short messages and prompt labels used by UmTool and the commands.
            /// </summary>
            UnknownCommand,
            LongName,
            PasswordMismatch,
            ShortName,
            ServerRestartRequired,
            NewPassword,
            RepeatNewPassword,
            Username,
            ResetOk,

            /// <summary>
            /// Help texts: the opening and closing lines around the command table, followed by one
            /// entry for each command's GetHelp.
            /// </summary>
            HelpIntroduction,
            HelpEnd,
            HelpCreateUser,
            HelpCreateGroup,
            HelpDeleteUser,
            HelpRenameUser,
            HelpDeleteGroup,
            HelpRenameGroup,
            HelpAddUserToGroup,
            HelpAddGroupToGroup,
            HelpDeleteUserFromGroup,
            HelpDeleteGroupFromGroup,
            HelpChangeUserPassword,
            HelpListUsers,
            HelpListGroups,
            HelpListGroupMembers,
            HelpHelp,
        }
    }
}
