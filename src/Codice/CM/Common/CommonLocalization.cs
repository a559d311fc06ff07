/*
 * Maps each Name key to a user-facing message in the chosen language and fills in the caller's
 * arguments. SetLanguage stores a language code and drops any cached translator. The next
 * GetString rebuilds it through GetTranslator and BuildTranslator. BuildTranslator first tries a
 * "common" localization file in LocalizationDirectory, and uses the in-memory tables when that
 * directory is missing or the loaded translator is empty. The in-memory path picks Spanish for
 * "es" and English for anything else. Language and translator are static fields, so one setting is
 * shared by every caller in the process.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Utils;

namespace Codice.CM.Common
{
    /// <summary>
    /// All members are static and instances hold no state, so callers use the class directly.
    /// </summary>
    public class CommonLocalization
    {
        /// <summary>
        /// Keys for every message. Each member has exactly one entry in the English table and one
        /// in the Spanish table below. When the translator has no entry, GetString returns the
        /// member's own name, so renaming a member also changes that fallback text. Most Gameui
        /// members come in Action/Description pairs, but some have only one half:
        /// GameuiCheckinChangedFileConflictDescription has no Action, and
        /// GameuiCheckinReplacedChangedConflictAction has no Description.
        /// </summary>
        public enum Name
        {
            AddNotApplicable,
            DeleteNotApplicable,
            GameuiCheckinAddedMissingParentConflictAction,
            GameuiCheckinAddedMissingParentConflictDescription,
            GameuiCheckinAddedPathInUseConflictAction,
            GameuiCheckinAddedPathInUseConflictDescription,
            GameuiCheckinChangedFileConflictDescription,
            GameuiCheckinChangedMissingConflictDescription,
            GameuiCheckinChangedMissingConflictAction,
            GameuiCheckinChangedXlinkConflictDescription,
            GameuiCheckinChangedXlinkConflictAction,
            GameuiCheckinCopiedLoadedConflictAction,
            GameuiCheckinCopiedLoadedConflictDescription,
            GameuiCheckinCopiedMissingParentConflictAction,
            GameuiCheckinCopiedMissingParentConflictDescription,
            GameuiCheckinCopiedPathInUseConflictAction,
            GameuiCheckinCopiedPathInUseConflictDescription,
            GameuiCheckinDeletedAlreadyDeletedConflictAction,
            GameuiCheckinDeletedAlreadyDeletedConflictDescription,
            GameuiCheckinDeletedChangedWarningDescription,
            GameuiCheckinDeletedMovedWarningDescription,
            GameuiCheckinDeletedWarningAction,
            GameuiCheckinDirReplacedChangedConflictDescription,
            GameuiCheckinFileReplacedChangedConflictDescription,
            GameuiCheckinFsProtectionMissingConflictAction,
            GameuiCheckinFsProtectionMissingConflictDescription,
            GameuiCheckinMovedAlreadyMovedConflictAction,
            GameuiCheckinMovedAlreadyMovedConflictDescription,
            GameuiCheckinMovedDivergentConflictAction,
            GameuiCheckinMovedDivergentConflictDescription,
            GameuiCheckinMovedDstInUseConflictAction,
            GameuiCheckinMovedDstInUseConflictDescription,
            GameuiCheckinMovedInsideItselfConflictAction,
            GameuiCheckinMovedInsideItselfConflictDescription,
            GameuiCheckinMovedMissingDstConflictAction,
            GameuiCheckinMovedMissingDstConflictDescription,
            GameuiCheckinMovedMissingItemConflictAction,
            GameuiCheckinMovedMissingItemConflictDescription,
            GameuiCheckinReplacedMissingConflictAction,
            GameuiCheckinReplacedMissingConflictDescription,
            GameuiCheckinReplacedChangedConflictAction,
            GameuiOutOfDateUnresolvedXlink,
            ItemAlreadyChanged,
            ItemPathAlreadyUsedByChange,
            MoveIgnoredDestinationWasntSelected,
            MoveIgnoredSourceWasntSelected,
            MoveItemAlreadyChanged,
            MoveNotApplicable,
            UnloadItemAlreadyChanged,
        }
        /// <summary>
        /// Takes effect from the next GetString call. Because the cached translator is cleared, a
        /// later call rebuilds everything, and the localization directory is checked again. On the
        /// in-memory path, null or any value other than "es" (ignoring case) selects English. What
        /// the file-based path does with the value is up to LocalizationTranslator.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null; // we don't build it until all args are setup in SetLanguage
        }

        /// <summary>
        /// Looks up the template, then lets string.Format substitute args by index. Example:
        /// GetString(Name.GameuiCheckinMovedDstInUseConflictDescription, "/src/a.txt",
        /// "/dst/a.txt") yields "The item '/src/a.txt' cannot be moved to '/dst/a.txt' because
        /// there is another item loaded in the same location in the server." Passing fewer args
        /// than the highest placeholder index needs makes string.Format throw FormatException, and
        /// extra args are ignored. When the lookup misses, the template is the bare member name,
        /// which has no placeholders, so every arg is dropped.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// Returns the raw template with its {0}/{1} placeholders still in place. Callers that need
        /// arguments filled in use the params overload. A miss falls back to name.ToString(), for
        /// example "MoveNotApplicable".
        /// </summary>
        public static string GetString(Name name)
        {
            if (!GetTranslator().TryTranslate(name, out string translated))
                return name.ToString();

            return translated;
        }

        /// <summary>
        /// Builds the translator on first use from mLanguage and caches it. The directory check and
        /// any file reading therefore happen once per SetLanguage, not once per message.
        /// </summary>
        static LocalizationTranslator<Name> GetTranslator()
        {
            if (mTranslator == null)
                mTranslator = BuildTranslator(mLanguage);

            return mTranslator;
        }

        /// <summary>
        /// Picks the source in a fixed order. If the localization directory does not exist, it goes
        /// straight to the in-memory tables. Otherwise it loads the "common" file for the language
        /// from that directory. If the result reports IsEmpty, it also falls back to the in-memory
        /// tables, so a directory that exists but yields nothing still produces messages.
        /// </summary>
        static LocalizationTranslator<Name> BuildTranslator(string language)
        {
            // Resolved again each time a translator is built, which means after every SetLanguage.
            string localizationDir = LocalizationDirectory.Get();
            if (!Directory.Exists(localizationDir))
                return BuildFromMemmory(language);

            LocalizationTranslator<Name> translator =
                LocalizationTranslator<Name>.BuildFromLocalizationFileOnDir(
                    localizationDir,
                    "common",
                    language);

            // A non-empty file-based translator is returned as is. The in-memory tables are only
            // used when it is empty.
            if (!translator.IsEmpty)
                return translator;

            return BuildFromMemmory(language);
        }

        /// <summary>
        /// Matches "es" exactly, ignoring case. "ES" selects Spanish, while "es-ES", null or ""
        /// select English. For Spanish, the Spanish table is the first argument and the English
        /// table the second; for English, the second argument is null. Both tables are new
        /// dictionaries on every call.
        /// </summary>
        static LocalizationTranslator<Name> BuildFromMemmory(string language)
        {
            // The null check must come first, because calling Equals on a null language would
            // throw NullReferenceException.
            if (!string.IsNullOrEmpty(language) &&
                language.Equals("es", System.StringComparison.OrdinalIgnoreCase))
                return LocalizationTranslator<Name>.BuildFromInMemoryTranslations(
                    GetSpanishCommonTranslations(),
                    GetEnglishCommonTranslations());

            return LocalizationTranslator<Name>.BuildFromInMemoryTranslations(
                GetEnglishCommonTranslations(),
                null);
        }

        /// <summary>
        /// Builds a new dictionary on each call. Dictionary.Add throws ArgumentException on a
        /// duplicate key, so a second entry for the same member fails when the translator is first
        /// built instead of quietly replacing the first. Templates are composite format strings, so
        /// a literal brace added to any text would need doubling ({{ or }}) or string.Format will
        /// throw.
        /// </summary>
        static Dictionary<Name, string> GetEnglishCommonTranslations()
        {
            Dictionary<Name, string> translations = new Dictionary<Name, string>();

            // The single argument goes at the very end, after the instructions. For example,
            // "/art/tree.fbx" ends the message with "retry the operation: '/art/tree.fbx'."
            translations.Add(
                Name.AddNotApplicable,
                "The new item cannot be loaded in the workspace. Probably, the path is already used. " +
                "Please unload the item (from the configuration view) and retry the operation: '{0}'.");

            translations.Add(
                Name.DeleteNotApplicable,
                "The item cannot be unloaded because the item wasn't found in the workspace. " +
                "Your workspace might be corrupt. " +
                "Please contact support: '{0}'.");

            // Like most Action texts here, this has no placeholder, so args passed with this key
            // are ignored.
            translations.Add(
                Name.GameuiCheckinAddedMissingParentConflictAction,
                "Please undo the add operation or move it to an existing location in the server.");
            
            translations.Add(
                Name.GameuiCheckinAddedMissingParentConflictDescription,
                "The item '{0}' cannot be added because its parent directory is not loaded anymore in the server.");

            translations.Add(
                Name.GameuiCheckinAddedPathInUseConflictAction,
                "Please undo the add operation or move it to a free location in the server.");

            translations.Add(
                Name.GameuiCheckinAddedPathInUseConflictDescription,
                "The item '{0}' cannot be added because there is another item loaded in the same location in the server.");
            
            // Same text as the GameuiCheckinFileReplacedChangedConflictDescription entry below,
            // but the two keys are separate entries, so editing one leaves the other unchanged.
            translations.Add(
                Name.GameuiCheckinChangedFileConflictDescription,
                "'{0}' requires merge.");

            translations.Add(
                Name.GameuiCheckinChangedMissingConflictAction,
                "Please undo your local changes or restore the item in an existing location in the server.");

            translations.Add(
                Name.GameuiCheckinChangedMissingConflictDescription,
                "The item '{0}' cannot be changed because it is not loaded anymore in the server.");

            translations.Add(
                Name.GameuiCheckinChangedXlinkConflictAction,
                "Please undo your local changes, download the latest version and edit the Xlink again.");

            translations.Add(
                Name.GameuiCheckinChangedXlinkConflictDescription,
                "The target of the Xlink '{0}' cannot be changed because it was changed in the server.");
            
            translations.Add(
                Name.GameuiCheckinCopiedLoadedConflictAction,
                "Please undo your local changes, download the latest version and reapply your local changes.");

            translations.Add(
                Name.GameuiCheckinCopiedLoadedConflictDescription,
                "The item '{0}' cannot be copied because it is already loaded in the server.");

            translations.Add(
                Name.GameuiCheckinCopiedMissingParentConflictAction,
                "Please undo the copy operation or move it to an existing location in the server.");

            translations.Add(
                Name.GameuiCheckinCopiedMissingParentConflictDescription,
                "The item '{0}' cannot be copied because its parent directory is not loaded anymore in the server.");

            translations.Add(
                Name.GameuiCheckinCopiedPathInUseConflictAction,
                "Please undo the copy operation or move it to a free location in the server.");

            translations.Add(
                Name.GameuiCheckinCopiedPathInUseConflictDescription,
                "The item '{0}' cannot be copied because there is another item loaded in the same location in the server.");
            
            translations.Add(
                Name.GameuiCheckinDeletedAlreadyDeletedConflictAction,
                "Please undo the delete operation and update to the latest version.");

            translations.Add(
                Name.GameuiCheckinDeletedAlreadyDeletedConflictDescription,
                "The item '{0}' cannot be deleted because the item is not loaded anymore in the server.");

            // This and the next Description are paired with GameuiCheckinDeletedWarningAction,
            // which asks for confirmation about the same item; all three take one argument, {0}.
            translations.Add(
                Name.GameuiCheckinDeletedChangedWarningDescription,
                "The deleted item '{0}' has been changed in the server. If the deleted is applied, the server change will be lost.");

            translations.Add(
                Name.GameuiCheckinDeletedMovedWarningDescription,
                "The deleted item '{0}' has been moved in the server. If the deleted is applied, the server move will be lost.");

            translations.Add(
                Name.GameuiCheckinDeletedWarningAction,
                "Are you sure that you want to delete the item '{0}'?");

            translations.Add(
                Name.GameuiCheckinDirReplacedChangedConflictDescription,
                "The item '{0}' cannot be reverted because it was already changed in the server.");
            
            translations.Add(
                Name.GameuiCheckinFileReplacedChangedConflictDescription,
                "'{0}' requires merge.");

            translations.Add(
                Name.GameuiCheckinFsProtectionMissingConflictAction,
                "Please undo your local changes or restore the item in an existing location in the server.");

            translations.Add(
                Name.GameuiCheckinFsProtectionMissingConflictDescription,
                "The permissions for item '{0}' cannot be changed because it is not loaded anymore in the server.");
            
            translations.Add(
                Name.GameuiCheckinMovedAlreadyMovedConflictAction,
                "Please undo the move operation and update to the latest version.");

            // Takes two args: {0} is the item being moved and {1} its destination. Callers must
            // pass both or string.Format throws.
            translations.Add(
                Name.GameuiCheckinMovedAlreadyMovedConflictDescription,
                "The item '{0}' cannot be moved to '{1}' because it is already loaded in the destination in the server.");

            // Unlike most Action texts, this one has placeholders: a question using the same order
            // as the move Descriptions, source first and destination second.
            translations.Add(
                Name.GameuiCheckinMovedDivergentConflictAction,
                "Do you want to move the item '{0}' to '{1}' anyway?");
            
            translations.Add(
                Name.GameuiCheckinMovedDivergentConflictDescription,
                "The moved item '{0}' has been moved to a different place in the server. If move is applied the server move will be lost.");

            translations.Add(
                Name.GameuiCheckinMovedDstInUseConflictAction,
                "Please undo the move operation or move it to a free location in the server.");

            translations.Add(
                Name.GameuiCheckinMovedDstInUseConflictDescription,
                "The item '{0}' cannot be moved to '{1}' because there is another item loaded in the same location in the server.");

            translations.Add(
                Name.GameuiCheckinMovedInsideItselfConflictAction,
                "Please undo the move operation or move it to valid location in the server.");

            // Each index appears twice. string.Format reuses an argument for every occurrence, so
            // two args fill all four slots. With "/a" and "/a/b" this gives "The item '/a' cannot
            // be moved inside '/a/b' because '/a/b' is loaded inside '/a' in the server."
            translations.Add(
                Name.GameuiCheckinMovedInsideItselfConflictDescription,
                "The item '{0}' cannot be moved inside '{1}' because '{1}' is loaded inside '{0}' in the server.");

            translations.Add(
                Name.GameuiCheckinMovedMissingDstConflictAction,
                "Please undo the move operation or move the item to an existing location in the server.");

            translations.Add(
                Name.GameuiCheckinMovedMissingDstConflictDescription,
                "The item '{0}' cannot be moved to '{1}' because the destination is not loaded anymore in the server.");

            translations.Add(
                Name.GameuiCheckinMovedMissingItemConflictAction,
                "Please undo the move operation or restore the item in an existing location in the server.");

            translations.Add(
                Name.GameuiCheckinMovedMissingItemConflictDescription,
                "The item '{0}' cannot be moved because it is not loaded anymore in the server.");

            translations.Add(
                Name.GameuiCheckinReplacedMissingConflictAction,
                "Please undo your revert operation.");

            translations.Add(
                Name.GameuiCheckinReplacedMissingConflictDescription,
                "The item '{0}' cannot be reverted because it is not loaded anymore in the server.");
            
            translations.Add(
                Name.GameuiCheckinReplacedChangedConflictAction,
                "Please undo your revert operation, download the latest version and revert it.");

            translations.Add(
                Name.GameuiOutOfDateUnresolvedXlink,
                "The xlink '{0}' cannot be resolved." +
                "The items under an unresolved xlink cannot be updated.");

            // ItemAlreadyChanged, MoveItemAlreadyChanged and UnloadItemAlreadyChanged share the
            // same one-argument layout, with the path placed after the list of local-change kinds.
            translations.Add(
                Name.ItemAlreadyChanged,
                "The item won't be downloaded because it is already changed " +
                "(checked-out, locally changed, deleted, moved or reverted) in the workspace: '{0}'. " +
                "Please undo or checkin the local change and retry the operation.");

            translations.Add(
                Name.ItemPathAlreadyUsedByChange,
                "The item won't be downloaded/moved because there is an existing change at '{0}'. " +
                "Please undo the local change, unload the item " +
                "(from the configuration view) and retry the operation.");

            // {0} is the moved item and {1} the move destination. MoveIgnoredSourceWasntSelected
            // below uses the same order.
            translations.Add(
                Name.MoveIgnoredDestinationWasntSelected,
                "The item '{0}' won't be moved because the destination of the move '{1}' wasn't selected. " +
                "Please, update the workspace or select the source and destination of the move " +
                "and retry the operation.");

            translations.Add(
                Name.MoveIgnoredSourceWasntSelected,
                "The item '{0}' won't be moved because it wasn't selected although the destination of the move '{1}' was selected. " +
                "Please, update the workspace or select the source and destination of the move " +
                "and retry the operation.");

            translations.Add(
                Name.MoveItemAlreadyChanged,
                "The item won't be moved because it is already changed (checked-out, locally changed, deleted, moved or reverted) in the workspace: '{0}'. " +
                "Please undo or checkin the local change and retry the operation.");

            // Unlike the other move messages, the only argument here is the destination, not the
            // item being moved.
            translations.Add(
                Name.MoveNotApplicable,
                "The item cannot be moved to '{0}'. Probably, the destination path is already used. " +
                "Please unload the item (from the configuration view) and retry the operation.");

            translations.Add(
                Name.UnloadItemAlreadyChanged,
                "The item won't be unloaded because it is already changed (checked-out, locally changed, deleted, moved or reverted) in the workspace: '{0}'. " +
                "Please undo or checkin the local change and retry the operation.");

            // The dictionary is not stored in any field here; every call builds a new one.
            return translations;
        }

        /// <summary>
        /// Same keys and placeholder indices as the English table. GetString passes the same args
        /// whatever the active language, so a Spanish template using {1} where English uses only
        /// {0} would throw for callers that pass a single argument.
        /// </summary>
        static Dictionary<Name, string> GetSpanishCommonTranslations()
        {
            Dictionary<Name, string> translations = new Dictionary<Name, string>();

            // Long texts are split across concatenated literals, and the spaces at each join are
            // part of the message, so edits must keep the spacing at the seams.
            translations.Add(
                Name.AddNotApplicable,
                "El ítem no puede ser descargado en el workspace. Posiblemente," +
                " el path ya está en uso. " +
                "Por favor, desmarque el ítem " +
                " (desde la vista de configuración) y reintente la operación: '{0}'.");

            translations.Add(
                Name.DeleteNotApplicable,
                "El ítem no puede ser borrado porque no ha sido encontrado. Su workspace" +
                " podría estar corrupto." +
                " Por favor, contacte con el equipo de soporte: '{0}'.");

            translations.Add(
                Name.GameuiCheckinAddedMissingParentConflictAction,
                "Por favor, deshaga el añadido o muévalo a una ruta que exista en el servidor.");

            translations.Add(
                Name.GameuiCheckinAddedMissingParentConflictDescription,
                "El ítem '{0}' no se puede añadir " +
                "porque su directorio padre ya no está cargado en el servidor.");

            translations.Add(
                Name.GameuiCheckinAddedPathInUseConflictAction,
                "Por favor, deshaga el añadido o muévalo a una ruta que este libre en el servidor.");

            translations.Add(
                Name.GameuiCheckinAddedPathInUseConflictDescription,
                "El ítem '{0}' no se puede añadir porque hay otro ítem " +
                "cargado en el mismo sitio en el servidor.");

            translations.Add(
                Name.GameuiCheckinChangedFileConflictDescription,
                "'{0}' necesita merge.");

            translations.Add(
                Name.GameuiCheckinChangedMissingConflictAction,
                "Por favor, deshaga el cambio o restaure el ítem en una ruta que exista en el servidor.");

            translations.Add(
                Name.GameuiCheckinChangedMissingConflictDescription,
                "El ítem '{0}' no se puede modificar porque ya no está cargado en el servidor.");

            translations.Add(
                Name.GameuiCheckinChangedXlinkConflictAction,
                "Por favor, deshaga su cambio local, descargue la última versión y vuelva a editar el Xlink.");

            translations.Add(
                Name.GameuiCheckinChangedXlinkConflictDescription,
                "El destino del Xlink '{0}' no se puede cambiar porque fue modificado en el servidor.");
            
            translations.Add(
                Name.GameuiCheckinCopiedLoadedConflictAction,
                "Por favor, deshaga su cambio local, descargue la última versión " +
                "y reaplique sus cambios locales.");

            translations.Add(
                Name.GameuiCheckinCopiedLoadedConflictDescription,
                "El ítem '{0}' no se puede copiar porque ese ítem ya esta cargado en el servidor.");

            translations.Add(
                Name.GameuiCheckinCopiedMissingParentConflictAction,
                "Por favor, deshaga el copiado o muévalo a una ruta que exista en el servidor.");

            translations.Add(
                Name.GameuiCheckinCopiedMissingParentConflictDescription,
                "El ítem '{0}' no se puede copiar " +
                "porque su directorio padre ya no está cargado en el servidor.");

            translations.Add(
                Name.GameuiCheckinCopiedPathInUseConflictAction,
                "Por favor, deshaga el copiado o muévalo a una ruta que este libre en el servidor.");

            translations.Add(
                Name.GameuiCheckinCopiedPathInUseConflictDescription,
                "El ítem '{0}' no se puede copiar porque hay otro ítem " +
                "cargado en el mismo sitio en el servidor.");
            
            translations.Add(
                Name.GameuiCheckinDeletedAlreadyDeletedConflictAction,
                "Por favor, deshaga el borrado y actualícese a la última versión.");

            translations.Add(
                Name.GameuiCheckinDeletedAlreadyDeletedConflictDescription,
                "El ítem '{0}' no se puede borrar porque ya no está cargado en el servidor.");

            translations.Add(
                Name.GameuiCheckinDeletedChangedWarningDescription,
                "El ítem borrado '{0}' ha sido modificado en el servidor. Si se borra el ítem, el" +
                " cambio del servidor se perderá.");

            translations.Add(
                Name.GameuiCheckinDeletedMovedWarningDescription,
                "El ítem borrado '{0}' ha sido movido en el servidor. Si se borra el ítem, el" +
                " movido del servidor se perderá.");

            translations.Add(
                Name.GameuiCheckinDeletedWarningAction,
                "¿Está seguro que desea borrar el ítem '{0}'?");

            translations.Add(
                Name.GameuiCheckinDirReplacedChangedConflictDescription,
                "El ítem '{0}' no se puede reemplazar (revert) porque fue modificado en el servidor.");
            
            translations.Add(
                Name.GameuiCheckinFileReplacedChangedConflictDescription,
                "'{0}' necesita merge.");

            translations.Add(
                Name.GameuiCheckinFsProtectionMissingConflictAction,
                "Por favor, deshaga el cambio o restaure el ítem en una ruta que exista en el servidor.");

            translations.Add(
                Name.GameuiCheckinFsProtectionMissingConflictDescription,
                "Los permisos del ítem '{0}' no se puede" +
                " modificar porque ya no está cargado en el servidor.");
            
            translations.Add(
                Name.GameuiCheckinMovedAlreadyMovedConflictAction,
                "Por favor, deshaga el movido y actualícese a la última versión.");

            // Two arguments in the same order as the English text: the item, then the destination.
            translations.Add(
                Name.GameuiCheckinMovedAlreadyMovedConflictDescription,
                "El ítem '{0}' no se puede mover a '{1}' porque ya está cargado en el destino en el servidor.");

            translations.Add(
                Name.GameuiCheckinMovedDivergentConflictAction,
                "¿Está seguro que desea mover el ítem '{0}' a '{1}' ? ");
            
            translations.Add(
                Name.GameuiCheckinMovedDivergentConflictDescription,
                "El ítem movido '{0}' ha sido movido en el servidor a otra ruta." +
                "Si se aplica el movido local, el movido del servidor se perderá.");

            translations.Add(
                Name.GameuiCheckinMovedDstInUseConflictAction,
                "Por favor, deshaga el movido o muévalo a una ruta que este libre en el servidor.");

            translations.Add(
                Name.GameuiCheckinMovedDstInUseConflictDescription,
                "El ítem '{0}' no se puede mover a '{1}' porque hay otro ítem cargado" +
                " en el mismo sitio en el servidor.");

            translations.Add(
                Name.GameuiCheckinMovedInsideItselfConflictAction,
                "Por favor, deshaga el movido o muévalo a una ruta valida en el servidor.");

            // Uses {0} and {1} twice each, like the English template, so the same two args fill
            // it.
            translations.Add(
                Name.GameuiCheckinMovedInsideItselfConflictDescription,
                "El ítem '{0}' no se puede mover dentro de '{1}' porque " +
                " '{1}' está cargado dentro '{0}' en el servidor.");

            translations.Add(
                Name.GameuiCheckinMovedMissingDstConflictAction,
                "Por favor, deshaga el movido o mueva el ítem a una ruta que exista en el servidor.");

            translations.Add(
                Name.GameuiCheckinMovedMissingDstConflictDescription,
                "El ítem '{0}' no se puede mover a '{1}' porque el destino ya no está cargado" +
                " en el servidor.");

            translations.Add(
                Name.GameuiCheckinMovedMissingItemConflictAction,
                "Por favor, deshaga el movido o restaure el ítem en una ruta que exista en el servidor.");

            translations.Add(
                Name.GameuiCheckinMovedMissingItemConflictDescription,
                "El ítem '{0}' no se puede mover porque ya no está cargado en el servidor.");

            translations.Add(
                Name.GameuiCheckinReplacedMissingConflictAction,
                "Por favor, deshaga el reemplazo(revert).");

            translations.Add(
                Name.GameuiCheckinReplacedMissingConflictDescription,
                "El ítem '{0}' no se puede reemplazar(revert) porque ya no está cargado en el servidor.");
            
            translations.Add(
                Name.GameuiCheckinReplacedChangedConflictAction,
                "Por favor, deshaga el reemplazo(revert), descargue la última versión" +
                " y reemplácela(revert) de nuevo.");

            translations.Add(
                Name.GameuiOutOfDateUnresolvedXlink,
                "El xlink '{0}' no pudo resolverse. Los ítems debajo de un xlink " +
                "no resuelto no pueden actualizarse.");

            translations.Add(
                Name.ItemAlreadyChanged,
                "El ítem no se actualizará porque se encuentra cambiado (checked-out, cambiado," +
                " borrado o movido) en el workspace: '{0}'. " +
                "Por favor, deshaga o confirme el cambio local" +
                " y reintente la operación.");

            translations.Add(
                Name.ItemPathAlreadyUsedByChange,
                "El ítem no será descargado/movido porque hay un cambio local en '{0}'. " +
                "Por favor, deshaga el cambio local," +
                " desmarque el ítem (desde la vista de configuración) y reintente la operación.");

            // Same argument order as the English version: {0} is the item and {1} the move
            // destination.
            translations.Add(
                Name.MoveIgnoredDestinationWasntSelected,
                "El ítem '{0}' no será movido porque el destino del movido '{1}' no fue seleccionado. " +
                "Por favor, actualice todo el workspace" +
                " o bien seleccione el origen y destino del movido " +
                "y reintente la operation.");

            translations.Add(
                Name.MoveIgnoredSourceWasntSelected,
                "El ítem '{0}' no será movido porque no fue seleccionado aunque el destino del movido " +
                "'{1}' sí lo fue. " +
                "Por favor, actualice todo el workspace" +
                " o bien seleccione el origen y destino del" +
                " movido y reintente la operation.");

            translations.Add(
                Name.MoveItemAlreadyChanged,
                "El ítem no será movido porque se encuentra cambiado (checked-out, cambiado," +
                " borrado o movido) en el workspace: '{0}'. " +
                "Por favor, deshaga o confirme el cambio " +
                "local y reintente la operación.");

            // {0} is the destination path, as in the English MoveNotApplicable.
            translations.Add(
                Name.MoveNotApplicable,
                "El ítem no puede ser movido a '{0}'. Posiblemente," +
                " el path ya está en uso. " +
                "Por favor, descargue el ítem del workspace" +
                " y reintente la operación.");

            translations.Add(
                Name.UnloadItemAlreadyChanged,
                "El ítem no será borrado porque se encuentra cambiado (checked-out," +
                " cambiado, borrado o movido) en el workspace: '{0}'. " +
                "Por favor, deshaga o confirme el cambio " +
                "local y reintente la operación.");

            return translations;
        }

        /// <summary>
        /// Language code from the last SetLanguage call. Until then it is null, which the in-memory
        /// path treats as English.
        /// </summary>
        static string mLanguage;
        /// <summary>
        /// Cached translator for mLanguage. Null means it has not been built for the current
        /// setting, and GetTranslator fills it on demand.
        /// </summary>
        static LocalizationTranslator<Name> mTranslator;
    }
}
