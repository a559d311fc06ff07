/*
 * Builds the Spanish text table that maps each Name key to a user-facing message, prompt, label or
 * operation name. A single static method creates a new Dictionary, fills it with one Add call per
 * key in a straight run with no branches, and returns it; no state is shared or cached between
 * calls. Many values are composite format strings whose numbered placeholders must be filled by
 * whoever formats them, and a placeholder's position in the Spanish sentence does not have to
 * follow its index. Dictionary.Add rejects a key already present, so a repeated Name would throw
 * ArgumentException before the table is returned.
 */
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public partial class CommonTypesLocalization
    {
        /// <summary>
        /// Static, and private because it has no access modifier. It takes no input and has no
        /// conditions, so every call yields the same set of pairs in a new instance. A Name with no
        /// entry here is not in the result: the dictionary indexer then throws
        /// KeyNotFoundException, while TryGetValue returns false and leaves the out value null.
        /// </summary>
        static Dictionary<Name, string> GetSpanishTranslations()
        {
            // Starts at the default capacity and grows by reallocation as the several hundred
            // entries below are added. Key equality comes from the default equality comparer for
            // Name, because no comparer is passed to the constructor.
            Dictionary<Name, string> result = new Dictionary<Name, string>();
            // {0} takes the server identifier. Example: formatting with "repo01" gives "El
            // servidor repo01 no soporta administrar la allowlist desde el cliente." followed by
            // the advice to upgrade or edit the server configuration file.
            result.Add(Name.AccessTokensAdminAllowlistNotSupportedByServer, "El servidor {0} no soporta administrar la allowlist desde el cliente. Por favor, actualice el servidor o configure la allowlist a través de server.conf.");
            // Same shape as the allowlist entry above, with one server placeholder; here the only
            // advice is to upgrade the server, because the text offers no configuration
            // alternative.
            result.Add(Name.AccessTokensAdminListallNotSupportedByServer, "El servidor {0} no soporta listar los tókenes de acceso para todos los usuarios desde el cliente. Por favor, actualice el servidor.");
            // No placeholder. The single quotes around all are ordinary characters inside a C#
            // string and need no escaping, so they appear in the output as written.
            result.Add(Name.AccessTokensAllowedForAllUsers, "Los tókenes de acceso están habilitados para todos los usuarios. Para añadir usuarios y grupos específicos a la allowlist, primero quite al usuario especial 'all'.");
            // Two placeholders, each wrapped in single quotes in the sentence: {0} is the
            // requested lifetime and {1} the permitted maximum. Traced with "30d" and "7d": "El
            // tiempo de vida pedido de '30d' excede el máximo permitido de '7d'."
            result.Add(Name.AccessTokenLifetimeExceedsMaximum, "El tiempo de vida pedido de '{0}' excede el máximo permitido de '{1}'.");
            result.Add(Name.AccessTokensNotEnabled, "Los tókenes de acceso no están habilitados en este servidor. Si cree que es un error, por favor, contacte con el administrador del servidor de repositorios.");
            // Has no braces at all, so the text comes out unchanged whether it is shown directly
            // or passed through string.Format with no arguments. The same holds for every entry in
            // this table that has no placeholder.
            result.Add(Name.AccessTokensSeidNotPresentInAllowlist, "El usuario o grupo no está presente en la allowlist. Si considera que el usuario o grupo está obteniendo acceso a la funcionalidad de forma incorrecta, podría deberse a su pertenencia a un grupo. Por favor, revise detenidamente los usuarios y grupos incluidos en la allowlist.");
            result.Add(Name.AclNotFound, "Está trabajando con objetos desactualizados. Puede que su cliente o su espacio de trabajo este desactualizado, por favor actualicelo.");
            // {0} is the user name and appears once. The text explains that this command only
            // reactivates a user who was deactivated before, and that a user is otherwise
            // activated by signing in with that user's credentials.
            result.Add(Name.ActivateUserNotInLicenseList, "El usuario {0} no se puede activar. Para activar un usuario con este comando debe haber sido desactivado previamente. Para activar un usuario debe iniciar una sesión en Plastic SCM con las credenciales de este usuario.");
            result.Add(Name.AddMoveConflict, "Conflicto de añadido y borrado");
            // {0} is the rejected action name, quoted with single quotes so that an empty or
            // spaced value still shows its bounds, e.g. "foo" gives "La acción 'foo' no es válida
            // ...".
            result.Add(Name.AdminCmdReadonlyInvalidAction, "La acción '{0}' no es válida para el comando de administración readonly.");
            result.Add(Name.AdminCommandNotValid, "El comando de administración '{0}' no es válido.");
            // {0} is the item that is private or already checked out in the current workspace; the
            // one message covers both cases, so the reader cannot tell which applies from the text
            // alone.
            result.Add(Name.AlreadyCoInWkOrPrivate, "El item {0} es privado o ya está desprotegido en el espacio de trabajo actual.");
            result.Add(Name.AttAlreadyExists, "El atributo {0} ya existe.");
            result.Add(Name.AttNotFound, "No se ha encontrado el atributo especificado {0}.");
            result.Add(Name.AttrNotFound, "No se ha encontrado la realización del atributo especificada.");
            result.Add(Name.AvailableLdapTypes, "Tipos de servidor LDAP disponibles");
            // {0} is the organization name in single quotes. The text states only that the size
            // quota was reached; it carries no size figure.
            result.Add(Name.AzureMaxDbSize, "La organización '{0}' ha alcanzado su cuota de tamaño. Por favor contacte con soporte.");
            result.Add(Name.BackOpNoGuiControl, "Una operación en segundo plano quiso comunicar con la interfaz gráfica pero no se asignó ningún control con el que comunicar.");
            result.Add(Name.BadDomainSyntax, "El dominio especificado no es válido: {0}.");
            result.Add(Name.BadFormatSeidData, "Formato incorrecto de los datos en SEID: {0}.");
            result.Add(Name.BisyncWrongBranchName, "Nombre de rama incorrecto");
            result.Add(Name.BitmapTooBig, "No se ha podido exportar el diagrama actual, quizá sea demasiado grande. Pruebe a establecer un filtrado más restrictivo para obtener un diagrama más pequeño.");
            result.Add(Name.BrNotFound, "No se ha encontrado la rama especificada {0}.");
            // {0} is the name of the parent branch that no longer exists. The parenthesis asks a
            // user of a graphical view to refresh before retrying, because the list shown may
            // still include the missing parent.
            result.Add(Name.ParentBranchNotFound, "La rama padre {0} ya no existe. Trate de crear la rama de nuevo desde una rama padre valida (refresque la vista actual si está en una GUI).");
            // {0} names a parent branch that exists but has no head, which is a different case
            // from the missing parent in the entry just above; both ask for another parent to be
            // chosen.
            result.Add(Name.ParentBranchWithoutHead, "La rama padre {0} no es valida porque no tiene Head. Por favor cree la rama usando otra rama padre.");
            result.Add(Name.ShelveIsNotAValidBranchBase, "No se puede crear una rama desde un shelve.");
            result.Add(Name.BranchAlreadyExists, "La rama {0} ya existe.");
            // No placeholder. States the condition for refusing promotion, new changesets on the
            // parent since the base, and the remedy, a merge.
            result.Add(Name.BranchPromoteConflict, "No se puede promocionar la rama porque la rama padre tiene nuevos changesets desde la base. Es necesario hacer un merge.");
            result.Add(Name.BranchPromoteHasChildren, "No se puede promocionar la rama porque tiene ramas hijas.");
            result.Add(Name.BranchPromoteNoParent, "No se puede promocionar la rama porque no tiene rama padre.");
            result.Add(Name.CannotArchiveNotUploadedRevision, "La operación de archive no puede continuar ya que los datos solicitados no fueron confirmados en el blob storage aún. Por favor, espere unos segundos e inténtelo de nuevo.");
            // Each placeholder has its spec prefix written into the text (item:, cs:, br:), so
            // callers pass bare values. Traced with 17, 250 and "/main": "...el path del item:17
            // en el changeset cs:250 (br:/main): el changeset no ha sido replicado."
            result.Add(Name.CannotCheckSecurityPathInIncompleteCset, "No se puede comprobar la seguridad al no poder cargar el path del item:{0} en el changeset cs:{1} (br:{2}): el changeset no ha sido replicado. Por favor, replique el changeset especificado e inténtelo de nuevo.");
            result.Add(Name.CannotConnectRepserver, "No se pudo conectar al servidor {0}");
            result.Add(Name.CannotCreateIostatsFolder, "Error: no se pudo crear el directorio para las pruebas de disco. {0}");
            result.Add(Name.CannotCreateSymlink, "No se pudo crear el symlink.");
            // Six constant pieces joined with +, which the C# compiler folds into one string at
            // compile time. Each "\n" ends a line and the eight leading spaces of the next piece
            // become part of the text, so lines two to six come out indented. {0} is the symlink
            // path and {1} the target; the configuration element shown on the last line contains
            // angle brackets but no braces, so composite formatting leaves it untouched.
            result.Add(Name.CannotCreateWindowsSymlink, "No se pudo crear el symlink.\n"
                        + "        Ruta del symlink: {0}\n"
                        + "        Ruta del objetivo: {1}\n"
                        + "        Pista: active el 'Modo de programador' en Windows.\n"
                        + "        A) Escriba 'para desarrolladores' en la barra de búsqueda de Cortana, en la barra de tareas, y active interruptor del 'Modo de programador'.\n"
                        + "        B) Otra opción es desactivar la creación de symlinks completamente agregando lo siguiente a su fichero client.conf: <EnableSymlinkSupportOnWindows>no</EnableSymlinkSupportOnWindows>");
            // {0} is the path already occupied by another item; the xlink is refused because that
            // path is in use.
            result.Add(Name.CannotCreateXlink, "No puede crearse el xlink porque ya hay un ítem en la ruta especificada: {0}");
            result.Add(Name.CannotDecryptData, "El dato {0} está cifrado. Se necesita la información de cifrado para poder leerlo.");
            // cs: is written before {0}, so the caller passes the bare changeset number, e.g. 42
            // gives "cs:42". {1} takes the list of exclusive checkouts that block the deletion,
            // placed at the end after a colon.
            result.Add(Name.CannotDeleteChangesetItemsLocked, "El changeset cs:{0} no se puede borrar hasta que se liberen los siguientes checkouts exclusivos: {1}");
            // Paired with the next entry: both take {0} as source and {1} as destination in the
            // same order. Here the sentence names {1} as the changeset that was not replicated;
            // with 10 and 12 it reads "El changeset destino 12 no ha sido replicado".
            result.Add(Name.CannotDiffDstCsetNotComplete, "No se pueden mostrar diferencias entre el changeset {0} y el changeset {1}. El changeset destino {1} no ha sido replicado en este repositorio. Asegúrese de que también ha replicado la rama que contiene este changeset.");
            // Mirror of the entry above with the same two arguments, but the source {0} is named
            // as missing, so with 10 and 12 it reads "El changeset origen 10 no ha sido
            // replicado".
            result.Add(Name.CannotDiffSourceCsetNotComplete, "No se pueden mostrar diferencias entre el changeset {0} y el changeset {1}. El changeset origen {0} no ha sido replicado en este repositorio. Asegúrese de que también ha replicado la rama que contiene este changeset.");
            result.Add(Name.CannotEditXlink, "No se puede editar el xlink porque no hay un xlink cargado en la ruta especificada: {0}");
            // No placeholder. The parenthesis lists the three repository properties that may not
            // change on an xlink: name, server and the relative server option.
            result.Add(Name.CannotEditXlinkRepository, "No se puede editar el repositorio destino de un xlink (los cambios en el nombre, el servidor o en la opción relative server no están permitidos).");
            result.Add(Name.CannotEditXlinkType, "No se puede editar el tipo de xlink.");
            result.Add(Name.CannotEditXlinkWithChanges, "No se puede editar el xlink porque contiene checkouts.");
            // Both ends of the range carry the cs: prefix, so (5, 9, list) formats as "El rango
            // changeset cs:5 - cs:9 no se puede mover hasta que se liberen los siguientes
            // checkouts exclusivos: list".
            result.Add(Name.CannotMoveChangesetsItemsLocked, "El rango changeset cs:{0} - cs:{1} no se puede mover hasta que se liberen los siguientes checkouts exclusivos: {2}");
            // Counterpart of the earlier message about creating the disk-test folder. In both, {0}
            // follows the sentence after a period and carries further detail, so it should read as
            // a sentence of its own.
            result.Add(Name.CannotRemoveIostatsFolder, "Error: no se pudo borrar el directorio para las pruebas de disco. {0}");
            // {0} is the revision and {1} the repository. The text refers to archived content that
            // is not available on the server, as opposed to the purged case in the next entry.
            result.Add(Name.CannotRetrieveArchivedData, "No se puede obtener el contenido de la revisión {0} en el repositorio {1} porque fue archivada y su contenido no está disponible en el servidor.");
            // Same two arguments in the same order as the archived entry above; the text says the
            // content was purged and is no longer available.
            result.Add(Name.CannotRetrievePurgedData, "No se puede obtener el contenido de la revisión {0} en el repositorio {1} porque fue purgada y su contenido ya no está disponible.");
            result.Add(Name.CannotSaveDataNotCo, "Los datos sólo puede ser guardados en revisiones desprotegidas.");
            result.Add(Name.CannotUpdateAssigneeWithMultipleReviewers, "No se puede actualizar el assignee porque la review tiene más de un revisor.");
            // No placeholder. The partial update is refused because the repository has new
            // changes, so the text asks for no specific item.
            result.Add(Name.CannotUpdateWorkspaceOutOfDate, "No se puede actualizar parcialmente el workspace porque hay nuevos cambios en el repositorio.");
            // {0} is the added item, in single quotes. Undo is refused because the item contains
            // changes that were not added.
            result.Add(Name.CannotUndoAdded, "No puede deshacerse el añadido '{0}' porque contiene cambios no añadidos");
            result.Add(Name.CannotUndoCopied, "No puede deshacerse el copiado de un directorio con contenido");
            // Three placeholders: {0} the move source, {1} the move destination and {2} the path
            // that was deleted. Traced with "a", "b" and "b": "No puede deshacerse el movido desde
            // a a b porque b ha sido borrado".
            result.Add(Name.CannotUndoMoved, "No puede deshacerse el movido desde {0} a {1} porque {2} ha sido borrado");
            result.Add(Name.CannotUseProjectRepos, "Los repositorios de tipo Proyecto son solamente catálogos de repositorios tipo VCS, y no pueden almacenar datos. Por favor, utiliza un repositorio tipo VCS para almacenar tus datos.");
            // No placeholder. It tells the user the repository's hash algorithm needs a newer
            // client; the entry below adds that shelving is still possible.
            result.Add(Name.ClientVersionTooOldForHashAlgorithm, "Este repositorio usa un algoritmo de hash que requiere una versión más nueva del cliente. Por favor, actualice su cliente de Unity Version Control para acceder a este repositorio.");
            // Same situation as the entry above, with the added sentence that changes can still be
            // shelved even though check-in needs a newer client.
            result.Add(Name.ClientVersionTooOldForHashAlgorithmShelveChanges, "Este repositorio usa un algoritmo de hash que requiere una versión más nueva del cliente para hacer check-in. Sin embargo, puede hacer shelve de sus cambios. Por favor, actualice su cliente de Unity Version Control para acceder a este repositorio.");
            result.Add(Name.CantCheckSecurityRevisions, "No se pudo comprobar la seguridad de las revisiones.");
            // {0} is the item whose check-in would store data identical to what it already holds.
            result.Add(Name.CantCheckinSameData, "No se debería proteger el ítem {0} con los mismos datos.");
            // Paired with the next entry. A plain checkout fails here because exclusive checkouts
            // exist; the next one is the reverse case.
            result.Add(Name.CantCheckout, "No se puede hacer checkout porque ya existen checkouts exclusivos");
            // Reverse of the entry above: an exclusive checkout fails because ordinary checkouts
            // already exist on the item.
            result.Add(Name.CantCheckoutExclusive, "No se puede hacer checkout exclusivo porque ya existen checkouts");
            result.Add(Name.CantConnectServer, "No se pudo establecer conexión con el servidor");
            // {0} is the SID that could not be converted, shown inside parentheses so an empty
            // value appears as "()".
            result.Add(Name.CantConvertSid, "No se ha podido convertir el SID especificado ({0}).");
            // {0} is the directory that cannot be removed because it has pending checkouts.
            result.Add(Name.CantDeleteDirectoryWithCheckouts, "El directorio {0} no se puede eliminar porque tiene desprotecciones pendientes.");
            // Names the file through {0}; the next entry says the same thing with no placeholder
            // for when no file name is at hand.
            result.Add(Name.CantDiffBinaryFiles, "{0} no tiene un tipo de fichero soportado para mostrar diferencias.");
            result.Add(Name.CantDiffBinaryFilesGeneric, "El ítem seleccionado no tiene un tipo de fichero soportado para mostrar diferencias.");
            // {0} is the branch, {1} its id and {2} the repository, which closes the sentence in
            // parentheses.
            result.Add(Name.CantFindParentBranch, "No se puede encontrar el padre de la rama {0} con el id {1} (repositorio {2})");
            result.Add(Name.CantLabelCheckedoutRevision, "No se puede etiquetar una revisión desprotegida.");
            // {0} follows "Etiqueta" after a period, so the label name closes the message as a
            // short sentence of its own.
            result.Add(Name.CantLabelRevisionWithChangesetlabel, "No se puede etiquetar una revisión con una etiqueta de tipo changeset. Etiqueta {0}.");
            // No placeholder. The text puts the blame on the workspace selector, the usual cause
            // it names for the root item failing to load.
            result.Add(Name.CantLoadRootItem, "No se pudo cargar el ítem raíz. Posiblemente, el selector del espacio de trabajo contenga errores.");
            result.Add(Name.CantLocateChangesetToMoveInDatabase, "No se puede mover el changeset {0} porque no existe en la base de datos.");
            // Same pattern as the move case on the line above: {0} is the changeset number that
            // could not be found in the database, here for deletion.
            result.Add(Name.CantLocateChangesetToDeleteInDatabase, "No se puede borrar el changeset {0} porque no existe en la base de datos.");
            // {0} is the source changeset missing from the database; the next two entries cover
            // the destination side.
            result.Add(Name.CantLocateMergeSourceChangesetInDatabase, "No se puede calcular el merge porque el changeset de origen {0} no existe en la base de datos.");
            result.Add(Name.CantLocateMergeDestinationChangesetInDatabase, "No se puede calcular el merge porque el changeset de destino {0} no existe en la base de datos.");
            // Extends the destination-changeset message above with an indented second line that
            // advises updating the workspace and retrying; {0} means the same in both.
            result.Add(Name.CantLocateMergeDestinationChangesetInDatabaseTryUpdateWk, "No se puede calcular el merge porque el changeset de destino {0} no existe en la base de datos.\n"
                        + "        Actualice su espacio de trabajo y reintente la operación de merge.");
            result.Add(Name.CantLocateObjectInRep, "No se ha podido encontrar el objeto {0} en el repositorio.");
            // {0} is the item for which the server found no parent revision to check out from.
            result.Add(Name.CantLocateParentRevisionForItem, "El servidor no ha podido encontrar un padre para desproteger {0}.");
            result.Add(Name.CantLocateRevisionForItem, "El selector no ha podido encontrar una revisión para el ítem {0}.");
            // Same as the entry above plus the clause that the item will not be restored; {0} is
            // the item in both.
            result.Add(Name.CantLocateRevisionForItemNotRestore, "El selector no ha podido encontrar una revisión para el ítem {0}, no será recuperado.");
            result.Add(Name.CantLocateSelectorForItem, "El selector no ha podido encontrar un selector adecuado para el ítem {0}.");
            // {0} is the item and {1} the location that already holds it. The message tells the
            // user to delete the item and repeat, because controlled items are not overwritten.
            result.Add(Name.CantOverwriteControlledItems, "El ítem {0} ya existe en {1}. No se pueden sobrescribir elementos bajo el control de versiones. Borre el ítem y repita la operación.");
            // {0} is the file path in single quotes. The text offers two likely causes: missing
            // write permission, or the need to run as administrator.
            result.Add(Name.CantReadOrCreateFile, "No se pudo leer o escribir el fichero: '{0}'. Compruebe si tiene permisos de escritura o si necesita ser usuario administrador.");
            // No placeholder. A branch that owns changesets cannot be removed; the next entry
            // covers child branches.
            result.Add(Name.CantRemoveBranchWithChangesets, "No se puede eliminar la rama porque posee changesets.");
            result.Add(Name.CantRemoveBranchWithChildBranches, "No se puede eliminar la rama porque posee ramas hijas.");
            result.Add(Name.CantRemoveCheckedOut, "No se puede borrar {0} porque está desprotegido.");
            result.Add(Name.CantRestoreInDifferentRep, "No se puede restaurar un ítem de un repositorio diferente.");
            // {0} is the source repository and {1} the restore target; the restore is refused
            // because it would change the repository hierarchy.
            result.Add(Name.CantRestoreRepositoryWithDifferentHierarchy, "No se puede restaurar el repository '{0}' a '{1}'. No se permite cambiar la jerarquía de repositorios en el momento de restaurar.");
            result.Add(Name.CantRetrieveSymlinkTarget, "No se pudo obtener el destino de enlace simbólico para {0}");
            // {0} is the workspace and {1} the location, each in single quotes.
            result.Add(Name.CantRetrieveWktree, "No se pudo obtener el tree de workspace de '{0}' en '{1}'");
            result.Add(Name.CantRevertRootItem, "La operación de revert no está disponile para el ítem raiz.");
            result.Add(Name.CantSetAclItemsRevs, "No se pudo establecer la ACL para revisiones o para ítems");
            result.Add(Name.CantSetDirType, "No se puede establecer un fichero como 'directorio'.");
            result.Add(Name.CantSpecifyABranchBaseForMainBranch, "No se puede fijar una base para la rama 'main' de un repositorio.");
            // {0} is the branch proposed as base and {1} the branch being based. Using {0} would
            // create a cycle in the branch hierarchy, which is why the text asks to check it.
            result.Add(Name.CantSpecifyBranchAsBaseForBranch, "La rama {0} no puede fijarse como base para la rama {1} porque se crearía una relación cíclica. Compruebe la jerarquía de ramas.");
            result.Add(Name.CantSpecifyBranchBaseOnSameBranch, "La base de una rama no puede ser ella misma.");
            // {0} is the changeset refused as base because it sits on the same branch as the one
            // being based.
            result.Add(Name.CantSpecifyChangesetBaseOnSameBranch, "No se puede fijar el changeset {0} como base porque pertenece a la misma rama.");
            // Changeset form of the branch cycle message above: {0} is the changeset and {1} the
            // branch it would become the base of.
            result.Add(Name.CantSpecifyCsetAsBaseForBranch, "El changeset {0} no se puede fijar como base de la rama {1} porque se crearía una relación cíclica. Compruebe la jerarquía de ramas.");
            // {0} comes after a period and before the final one, so the argument stands as its own
            // sentence, e.g. "x" gives "... smart branch. x."
            result.Add(Name.CantSpecifyrevnoWithsmartbranch, "No se puede usar una regla 'revno' con una regla de smart branch. {0}.");
            // Same layout as the entry above: {0} comes after the refusal, framed by periods.
            result.Add(Name.CantUseRegularlabelAsSmartbranchStartingpoint, "No se puede usar una etiqueta convencional como punto de partida de una smart branch. {0}.");
            // Short title with no placeholder and no final period, like the other conflict titles
            // in this table (cyclic move, divergent move and evil twin).
            result.Add(Name.ChangeDeleteConflict, "Conflicto de cambiado y borrado");
            // {0} is the change being selected and {1} the change it depends on, which must be
            // selected too. With "A" and "B": "Para seleccionar el cambio 'A' el cambio 'B' debe
            // ser seleccionado también."
            result.Add(Name.ChangeMustBeSelected, "Para seleccionar el cambio '{0}' el cambio '{1}' debe ser seleccionado también.");
            result.Add(Name.ChangepasswordCommandNotAvailable, "Este comando solamente está disponible en modo de configuración de usuarios por usuario/contraseña.");
            // Longer form of the entry above, adding that the server is not configured for
            // user/password mode either; neither entry has a placeholder.
            result.Add(Name.ChangepasswordCommandNotAvailableOnServer, "Este comando solamente está disponible en modo de configuración de usuarios por usuario/contraseña y el servidor Plastic SCM no está configurado para utilizar el modo de usuarios por usuario/contraseña.");
            result.Add(Name.ChangesetAlreadyExists, "El changeset {0} especificado ya existe.");
            result.Add(Name.ChangesetDoesntexist, "El changeset {0} especificado no existe.");
            result.Add(Name.ShelveDoesntexist, "El shelve {0} especificado no existe.");
            // {0} is the input that failed to parse as a number, shown so the user sees exactly
            // what was rejected.
            result.Add(Name.ChangesetIsNotANumber, "El bloque de cambios especificado no es un número: {0}.");
            result.Add(Name.ChangesetMoveDstBranchNotEmpty, "La rama destino no está vacía.");
            // {0} is the revision that has to be checked out in repository {1} before it can be
            // checked in.
            result.Add(Name.CheckinRevNoCo, "La revisión {0} debe estar desprotegida en el repositorio {1} para poder protegerla.");
            // Three constant pieces folded into one string. cs: is written before {1}, so the
            // workspace changeset is passed bare; {0} is the item in single quotes. The indented
            // lines explain that the item was likely cloaked during update and ask for a retry
            // without it.
            result.Add(Name.CheckinNotLoadedItem, "El ítem '{0}' no se encuentra en el changeset al que apunta el workspace (cs:{1}).\n"
                        + "        Probablemente estaba cloaked cuando se actualizo el workspace, por lo que no se descargó.\n"
                        + "        Por favor reintente la operación de check-in sin incluir el elemento, después actualice el workspace para arreglar cualquier inconsistencia.");
            // Prompt asking for a number to be typed; it and the two prompts below expect numeric
            // input, matched against a list shown with them.
            result.Add(Name.ChooseLanguage, "Seleccione un idioma (teclee un número).");
            result.Add(Name.ChooseType, "Seleccione su tipo de servidor (teclee un número)");
            result.Add(Name.ChooseWorkingMode, "Seleccione un modo (teclee un número)");
            // No placeholder. An internal transfer error stopped the check-in, and the text asks
            // for a retry.
            result.Add(Name.CiMissingRevisionData, "La operación de checkin no se pudo completar porque ocurrió un error interno transfiriendo los datos. Por favor, reintente la operación de checkin.");
            result.Add(Name.ClientCallcontextNotavailable, "El contexto de invocación del cliente no está disponible. Se aborta la llamada.");
            // {0} is the client version and {1} the server version, each in parentheses. With
            // "7.0" and "8.0": "La versión del cliente (7.0) no es la misma que la versión del
            // servidor (8.0). Actualice su cliente."
            result.Add(Name.ClientVersionDoesntMatch, "La versión del cliente ({0}) no es la misma que la versión del servidor ({1}). Actualice su cliente.");
            // {0} opens the message and is followed by a period, so the caller's text becomes the
            // first sentence; e.g. "Timeout" yields "Timeout. El cliente ..." and then the notice
            // that the client will close.
            result.Add(Name.ClientWillClose, "{0}. El cliente de Unity VCS no puede continuar y se cerrará.");
            // No placeholder. The text names a wrong local clock as the likely cause of the
            // authentication failure and asks for it to be corrected.
            result.Add(Name.CloudForbiddenError, "Los datos no pueden ser leídos/escritos de Unity VCS Cloud. Hubo un problema con la autenticación. Probablemente la fecha local (de su cliente o servidor) sea incorrecta. Corríjala para arreglar el problema.");
            // {0} is the source and {1} the destination of the refused move; the next two entries
            // give the specific reasons of same path and subfolder.
            result.Add(Name.CmdCantMove, "No se puede mover {0} a {1}.");
            result.Add(Name.CmdCantMoveSamePath, "No se puede mover {0}. La ruta especificada es la misma que la original. Por favor, especifique una ruta diferente.");
            // {0} source, {1} destination. The move is refused because the destination directory
            // lies inside the source, which would place a folder inside itself.
            result.Add(Name.CmdCantMoveDstIsSubfolderSrc, "No se puede mover {0} a {1}. El directorio destino es un subdirectorio del directorio origen.");
            result.Add(Name.CmdDirPrivate, "No se puede mover el ítem. {0} es un directorio privado.");
            result.Add(Name.CmdErrorGetrepositoryserver, "No se ha podido conectar al servidor {0}.");
            // Ends with a space after the period, so text appended to this message is separated
            // from it by one space.
            result.Add(Name.CmdErrorItemInCi, "No se pudo deshacer los cambios para el elemento {0}, se encuenta en CI. ");
            result.Add(Name.CmdErrorPrivateItem, "No se puede realizar la operación porque el item {0} es privado.");
            result.Add(Name.CmdErrorPrivatePath, "No se puede realizar la operación. La ruta actual es privada.");
            result.Add(Name.CmdGenericItemdoesnotexist, "El ítem {0} no existe.");
            // Same Spanish text as DoesNotExist further down. Dictionary values may repeat freely;
            // only keys must be distinct.
            result.Add(Name.CmdItemDoesNotExist, "{0} no existe.");
            result.Add(Name.CommentOutOfDate, "El comentario de la review que está tratando de editar ya no existe. Por favor, actualice los comentarios de la review.");
            // {0} is the current length and {1} the permitted maximum. Traced with 5200 and 4000:
            // "Su longitud actual es 5200, mientras que la máxima permitido es 4000".
            result.Add(Name.CommentTooLong, "El comentario introducido es demasiado largo. Su longitud actual es {0}, mientras que la máxima permitido es {1}");
            result.Add(Name.CommitFailedAndRollback, "No se ha podido confirmar la operación, y se ha cancelado.");
            // No placeholder. The common ancestor is only computed between revisions of one item;
            // the next entry rejects the case of a single revision.
            result.Add(Name.CommonAncestorSameItem, "El Antecesor Común sólo se puede calcular entre revisiones del mismo ítem.");
            result.Add(Name.CommonAncestorSameRev, "No se puede calcular un antecesor común de la misma revisión.");
            result.Add(Name.ConfiguringLanguage, "Configurando el idioma. Estos son los idiomas disponibles.");
            // Progress line for the LDAP setup step; the ellipsis after a space marks an operation
            // still running rather than a finished one.
            result.Add(Name.ConfiguringLdap, "Configurando la conexión con LDAP ...");
            result.Add(Name.ConfiguringUp, "Configurando usuario y contraseña ...");
            result.Add(Name.ConfiguringWorkingMode, "Configurando el modo de seguridad/usuarios. Éstos son los modos disponibles.");
            // {0} is the error returned by the conflict resolution, placed at the end after a
            // colon, so the text reads as the explanation followed by the detail.
            result.Add(Name.ConflictCannotBeApplied, "La resolución del conflicto no puede aplicarse porque depende de la resolución de otros conflictos. Por favor, intente resolver los conflictos en otro orden. La resolución del conflicto devolvió el siguiente error: {0}");
            // {0} is the item in single quotes. Undoing its checkout also requires undoing the
            // checkout on its content.
            result.Add(Name.ContentMustBeUndoCheckedout, "Para deshacer la desprotección sobre '{0}' en su contenido debe ser deshecha también.");
            result.Add(Name.ControlInManager, "El control {0} ya se encuentra en el gestor gráfico.");
            result.Add(Name.ControlNotPrepared, "El control no estaba preparado todavía. Inténtelo de nuevo.");
            // Opens with "Error grave:" to mark a fatal error. {0} is what could not be
            // instantiated, and the message has no advice for recovery.
            result.Add(Name.CouldGetInstanceOf, "Error grave: No se ha podido crear una instancia de {0}.");
            result.Add(Name.CouldntGetRepositoryFromPath, "No se ha podido obtener un repositorio desde {0}. Es posible que el ítem sea privado.");
            result.Add(Name.CouldntLoadAsm, "No se ha podido cargar el ensamblado {0}.");
            // {0} is the missing changeset, in parentheses. The text tells the user to undo
            // changes to return the workspace to a valid state.
            result.Add(Name.CsNotFound, "El changeset cargado en su workspace no ha sido encontrado ({0}). Es probable que alguien lo haya borrado. Debe deshacer sus cambios para volver a un estado válido.");
            result.Add(Name.CycleMoveConflict, "Conflicto de movido cíclico");
            // The table name DATABASEINFO stays in upper case and untranslated, since it names the
            // table the check refers to; the message holds the rule that the table has one row.
            result.Add(Name.DatabaseInfoMoreThanOneRow, "La tabla DATABASEINFO debería tener solamente una fila.");
            result.Add(Name.DeactivateUserNotInLicenseList, "El usuario {0} no es un usuario activo.");
            // Blob messages share one argument order: {0} revision, {1} segment, {2} repository.
            // With 31, 2 and "r": "No se pueden borrar los datos de la revisión 31 (segmento 2)
            // del repositorio r."
            result.Add(Name.DeleteBlobError, "No se pueden borrar los datos de la revisión {0} (segmento {1}) del repositorio {2}.");
            // Same three arguments and order as the delete entry above; only the verb changes to
            // getting the size.
            result.Add(Name.GetSizeBlobError, "No se puede obtener el tamaño de los datos de la revisión {0} (segmento {1}) del repositorio {2}.");
            result.Add(Name.DestNotFound, "No se ha encontrado el objeto destino.");
            // {0} is the destination item that already exists. Items are not overwritten, so the
            // move is stopped.
            result.Add(Name.DestinationAlreadyExist, "No se puede mover el ítem. El elemento destino {0} ya existe. No se pueden sobrescribir ítems.");
            result.Add(Name.DestinationDirectoryMustBeCheckedoutToMove, "Para mover {0} el directorio destino debe estar desprotegido.");
            // {0} is the move source and {1} its destination. The source cannot be checked in
            // unless the destination is checked in too.
            result.Add(Name.DestinationMustBeCheckedin, "El origen del movido '{0}' no puede ser protegido sin proteger también el destino '{1}'.");
            result.Add(Name.DirIdentical, "Los dos directorios son idénticos.");
            result.Add(Name.DirectoryAlreadyExists, "El directorio {0} ya existe.");
            result.Add(Name.DirectoryNotExist, "El directorio {0} no existe.");
            result.Add(Name.DivergentMoveConflict, "Conflicto de movido divergente");
            // Identical text to CmdItemDoesNotExist above; {0} is whatever object the caller
            // names.
            result.Add(Name.DoesNotExist, "{0} no existe.");
            result.Add(Name.DomainNotAvailable, "El controlador de dominio no está disponible.");
            result.Add(Name.DuplicatedArg, "Argumento duplicado: {0}.");
            result.Add(Name.ElementIsNotCi, "El ítem {0} no está protegido en el espacio de trabajo actual.");
            result.Add(Name.ElementIsNotCo, "El ítem {0} no está desprotegido en el espacio de trabajo actual.");
            // Language name written in Spanish, for a language choice list; the matching Spanish
            // entry is further down.
            result.Add(Name.English, "Inglés");
            // {0} is the database name and {1} the underlying error. The text points to the server
            // log file by its name, which stays untranslated.
            result.Add(Name.ErrorCantCreateDatabase, "No se ha podido crear la base de datos {0}. Compruebe el log del servidor (plastic.server.log). Error: {1}");
            // Five constant pieces with no leading indentation on the continuation lines. {0} is
            // the list of compatible versions and {1} the signature found, in single quotes. The
            // last two lines suggest regenerating the package with the version argument and give
            // the help command.
            result.Add(Name.ErrorCantImportInvalidPackage, "La versión del paquete de replicación es incompatible.\n"
                        + "Las versiones compatibles son: {0}\n"
                        + "La firma que se encontró es '{1}', que no se identifica con una versión conocida.\n"
                        + "Si el paquete de replica se generó utilizando el cliente, pruebe a generarlo de nuevo utilizando el argumento '--package-version'.\n"
                        + "Utilice 'cm pull --help' para más información.");
            result.Add(Name.ErrorCantReplicateSameRepository, "Error, no se puede replicar en un mismo repositorio.");
            // No placeholder. The base cannot be set because the parent branch has no changeset;
            // the text adds that the parent may not be a smart branch.
            result.Add(Name.ErrorCreatingBranchBaseNoCsetOnParentBranch, "No se pudo fijar la base de la rama porque la rama padre no tiene ningún changeset. Es posible que la rama padre no sea una smartbranch.");
            // {0} is the server and {1} the database error detail; this is the open-connection
            // counterpart of the create-database message above.
            result.Add(Name.ErrorDatabaseOpen, "El servidor {0} no pudo abrir una conexión con la base de datos. Compruebe el log del servidor (plastic.server.log). Error: {1}");
            result.Add(Name.ErrorExecutingQuery, "Se ha producido un error ejecutando la consulta {0}. {1}.");
            result.Add(Name.ErrorExecutingUpgradeCommand, "Error al ejecutar comando de actualización: {0}.");
            result.Add(Name.ErrorIncorrectRepserverspec, "La especificación de servidor no es correcta: {0}.");
            // {0} is the object id that is not a changeset and so cannot take a merge link.
            result.Add(Name.ErrorLinkingMergeNoChangeset, "Se está intentando aplicar un link de merge a un objeto que no es un changeset: ObjectId {0}.");
            // Interval-link variant of the entry above: {0} is the object id that is neither a
            // changeset nor an interval link.
            result.Add(Name.ErrorLinkingMergeNoLink, "Se está intentando aplicar un link de merge de invervalo a un objeto que no es changeset o un otro link de intervalo: ObjectId {0}.");
            result.Add(Name.ErrorNotValidTriggerType, "The tipo de trigger '{0}' no es válido para el servidor especificado.");
            result.Add(Name.ErrorOperation, "La operación {0} terminó con errores.");
            result.Add(Name.ErrorOwnerNull, "Error, el owner es nulo cuando se deja la caché.");
            // \" inside the literal produces a real double quote, so the two commands appear
            // quoted in the output. {0} is the configuration file and {1} the error, which closes
            // the message.
            result.Add(Name.ErrorServerconfighaserrors, "El fichero de configuración {0} contiene errores. El servidor Plastic no está configurado correctamente. Ejecute \"plasticd configure\" para configurar el servidor en modo texto o \"configureserver\" para lanzar el asistente de configuración del servidor en modo gráfico. El error es {1}.");
            // Same advice and escaped quotes as the entry above, for a missing configuration file;
            // only {0}, the file, is used.
            result.Add(Name.ErrorServerconfignotfound, "No se ha encontrado el fichero de configuración del servidor {0}. El Servidor Plastic no está configurado correctamente. Ejecute \"plasticd configure\" para configurar el servidor en modo texto o \"configureserver\" para lanzar el asistente de configuración del servidor modo gráfico.");
            result.Add(Name.ErrorSettingItemAttributes, "Error al fijar los atributos del elemento {0}: {1}");
            // br: is written before {0}, so the branch is passed without the prefix.
            result.Add(Name.ErrorSpecifiedBranchbasealreadyexists, "La base especificada para la rama br:{0} ya existe.");
            // Four placeholders; {0} and {1} are joined by a hyphen, so "x" and "y" appear as
            // "x-y", followed by {2} and {3} separated by spaces.
            result.Add(Name.ErrorTriggerException, "Error intentando ejecutar el trigger {0}-{1} {2} {3}.");
            // {0}-{1} is hyphen-joined as in the entry above, {2} sits in square brackets and {3}
            // after a period. Square brackets are not format syntax, so they print as written.
            result.Add(Name.ErrorTriggerResult, "El trigger {0}-{1} [{2}] devolvió un error. {3}.");
            // Upper-case label word with no placeholder, like the owner and not-grouped labels
            // elsewhere in this table.
            result.Add(Name.EverybodyKey, "TODOS");
            result.Add(Name.EvilTwinConflict, "Conflicto de gemelos malvados");
            result.Add(Name.FailConnectionRepServer, "No se ha podido conectar con el servidor {0}.");
            // {0} is the workspace and {1} the location, each in single quotes.
            result.Add(Name.FailedCreateWorkspace, "No se pudo create el workspace '{0}' en '{1}'");
            result.Add(Name.FetchWithNoDataNotSupported, "El servidor {0} no soporta réplica sin datos. Por favor, actualice el servidor.");
            result.Add(Name.FileAlreadyExists, "El fichero {0} ya existe.");
            result.Add(Name.FilesIdentical, "Las dos revisiones son idénticas.");
            result.Add(Name.FindSortingPaginationNotSupported, "El servidor {0} no soporta ordenación ni paginación. Por favor, actualice el servidor.");
            result.Add(Name.FipsCompliantServerEncryptionNoAllowed, "El servidor '{0}' requiere cifrado, pero no está permitido para servidores que cumplen FIPS. Por favor, contacte con support@helpdesk.example para más información.");
            // The option names --xml and --format stay as literal command-line text.
            result.Add(Name.FormatAndXmlModifiersIncompatible, "Los modificadores --xml y --format no son compatibles y no se pueden usar juntos.");
            // No placeholder. One message covers both check-in and shelve when local changes do
            // not apply to the server's current version.
            result.Add(Name.GameUiCheckinConflictsError, "La operación de checkin/shelve no puede ser completada porque algunos cambios locales no se pueden aplicar en la versión actual del servidor. Por favor, compruebe los conflictos entre sus cambios locales y la versión actual del servidor.");
            // {0} is the repository in single quotes that received new changes after the check-in
            // began; the text asks for a retry so those changes are taken into account.
            result.Add(Name.GameUiCiHeadOutOfDateError, "La operación de checkin no puede ser completada porque se han hecho nuevos cambios en repositorio '{0}' desde que empezó la operación. Por favor, vuelva a intentar la operación de checkin para que los nuevos cambios del servidor sean tenidos en cuenta.");
            // {0} is the xlink that could not be resolved; changes below it are refused.
            result.Add(Name.GameuiCiInsideUnresolvedXlinkNotAllowed, "El xlink '{0}' no pudo resolverse. Los cambios debajo de un xlink no resuelto no pueden protegerse.");
            // The whole message is the single argument, so formatting returns the caller's text
            // unchanged; TriggerErrorMsg further down follows the same pattern.
            result.Add(Name.GenericException, "{0}");
            result.Add(Name.GenericInvalidCredentials, "Las credenciales del usuario no son válidas.");
            result.Add(Name.GetClientContext, "No se pudieron cargar datos del usuario y la máquina clientes.");
            result.Add(Name.GetRevinfo, "No se ha podido cargar información de revisiones de {0}.");
            result.Add(Name.GitConnectionDoesntExist, "La conexión con Git no existe.");
            // {0} is the rejected URL in single quotes. The text states the accepted form: an
            // absolute URL with the http or https scheme.
            result.Add(Name.GitLfsUrlNotSupported, "La URL de Git LFS '{0}' en .lfsconfig no está soportada. Use una URL absoluta http o https.");
            // {0} is the server address in single quotes, refused because it is not permitted.
            result.Add(Name.GitServerAddressNotAllowed, "No se puede conectar con el servidor Git '{0}': su dirección no está permitida.");
            result.Add(Name.HideUnhideBranchNotSupported, "El servidor {0} no soporta ocultar / desocultar ramas. Por favor, actualice el servidor.");
            result.Add(Name.HydrateNotSupported, "El servidor {0} no soporta hidratar. Por favor, actualice el servidor.");
            // {0} is the client mode and {1} the server mode, each in parentheses, so a mismatch
            // shows both values side by side.
            result.Add(Name.IncompatibleAuthModes, "El modo de trabajo del cliente ({0}) no es el mismo que el del servidor ({1}).");
            result.Add(Name.IncorrectAttClientSpec, "El atributo especificado no es válido: {0}.");
            // Client-spec form with {0}; the next entry is the same wording with no placeholder
            // for when there is no spec text to show.
            result.Add(Name.IncorrectBrClientSpec, "La rama especificada no es válida: {0}.");
            result.Add(Name.IncorrectBrSpec, "La rama especificada no es válida.");
            result.Add(Name.IncorrectCsClientSpec, "El changeset especificado no es válido: {0}.");
            result.Add(Name.IncorrectLbClientSpec, "La etiqueta especificada no es válida: {0}.");
            result.Add(Name.IncorrectRepClientSpec, "El repositorio especificado no es válido: {0}.");
            // Generic spec error with no placeholder; Incorrectspec near the end takes {0} for the
            // offending spec.
            result.Add(Name.IncorrectSpec, "La especificación de objeto no es válida.");
            result.Add(Name.InvalidChildrenitemchangetype, "El parámetro 'type' debe ser un elemento de tipo 'ChildrenItemChangeType'.");
            result.Add(Name.InvalidConnectionEncoding, "La cadena de conexion de la BD contiene una codificación no valida o no contiene codificación alguna.");
            // {0} carries the server's own error text after the label "Error en servidor:".
            result.Add(Name.InvalidCredentials, "Directorio activo o LDAP: Nombre de usuario, contraseña o dominio no válidos. Error en servidor: {0}");
            result.Add(Name.InvalidCsetToLabel, "No se pudo etiquetar el changeset {0}");
            result.Add(Name.InvalidCulture, "No se puede fijar el idioma especificado. Se volverá al anterior.");
            result.Add(Name.InvalidDatabaseVersion, "Versión de la base de datos no válida: {0}.");
            result.Add(Name.InvalidDb, "El provider para {0} no está soportado en esta edición.");
            result.Add(Name.InvalidDiffchildtype, "El parámetro 'child' debe ser un elemento de tipo 'childType'.");
            result.Add(Name.InvalidDomain, "Directorio Activo: Dominio no válido: {0}.");
            result.Add(Name.InvalidEncoding, "La codificación especificada no es válida: {0}");
            result.Add(Name.InvalidHashAlgorithmType, "Tipo de algoritmo de hash no válido '{0}'.");
            // {0} is the hash length and {1} the algorithm name in single quotes;
            // InvalidHashAlgorithmType above takes only the algorithm.
            result.Add(Name.InvalidHashLength, "Longitud de hash {0} no válida para el algoritmo de hash '{1}'.");
            result.Add(Name.InvalidLanguage, "Idioma no válido: {0}.");
            result.Add(Name.InvalidLdapConfigData, "Parámetros incorrectos para LDAP en el fichero de configuración del cliente.");
            result.Add(Name.InvalidLdapType, "Tipo de servidor LDAP no válido: {0}.");
            // {0} is the module name. The text states the rule: the name may not be empty and may
            // not contain a slash.
            result.Add(Name.InvalidModuleName, "Nombre de módulo inválido {0}. No puede ser vacío ni contener /");
            // Ends with a space after the period, so a detail appended to this message is
            // separated from it by one space; InvalidValue below does the same.
            result.Add(Name.InvalidOption, "Opción no válida. ");
            result.Add(Name.InvalidOrganizationType, "Tipo de organización '{0}' no válido.");
            result.Add(Name.InvalidOs, "El Sistema Operativo no está soportado en esta edición.");
            result.Add(Name.InvalidParameter, "Parámetro no válido: {0}");
            // Three placeholders: the parameter and the two bounds. Traced with "count", 1 and 10:
            // "Error: el parámetro count debe ser un valor comprendido entre 1 y 10."
            result.Add(Name.InvalidParameterRange, "Error: el parámetro {0} debe ser un valor comprendido entre {1} y {2}.");
            result.Add(Name.InvalidRevisionType, "Tipo de revisión no válido: {0}.");
            result.Add(Name.InvalidServer, "Directorio Activo: El servidor {0} no es válido.");
            // {0} is the server text in single quotes. The square brackets in the accepted format
            // are literal and mark optional parts of the server string.
            result.Add(Name.InvalidServerFormat, "El servidor '{0}' tiene un formato no valido. El formato valido para el servidor es: [protocolo://][organizacion@]servidor");
            result.Add(Name.InvalidSname, "El valor de Sname no es válido.");
            result.Add(Name.InvalidUpConfigData, "Parámetros de usuario/contraseña incorrectos en el fichero de configuración del cliente.");
            result.Add(Name.InvalidValue, "Valor no válido. ");
            // No placeholder. The text points to the configuration file as the place where the
            // working mode is set.
            result.Add(Name.InvalidWorkingMode, "El modo de trabajo (seguridad y usuarios) no es válido. Revise el fichero de configuración.");
            result.Add(Name.InvalidWorkingModeConf, "Modo de seguridad/usuarios no válido: {0}.");
            // {0} is the invalid configuration mode with which the library was accessed.
            result.Add(Name.InvalidWorkingModeWinseid, "Se intentó acceder a la librería con un modo de configuración no válido: {0}.");
            result.Add(Name.IsnotFile, "{0} debe ser un fichero, no un directorio.");
            result.Add(Name.IsnotWk, "{0} no está en un espacio de trabajo.");
            // {0} is the item and {1} the path where it is already loaded in the tree.
            result.Add(Name.ItemAlreadyLoadedOnTree, "El ítem {0} ya esta cargado en el árbol en el path '{1}'.");
            // {0} is the item and {1} the last known path for it, in single quotes inside the
            // parenthesis.
            result.Add(Name.ItemCannotBeFoundOnTree, "El ítem {0} no se puede encontrar en el árbol (último path conocido para el ítem:'{1}').");
            // {0} is the item being moved and {1} the destination, which lies inside it;
            // RepCannotBeMovedInsideItself further down follows the same layout.
            result.Add(Name.ItemCannotBeMovedInsideItself, "El ítem '{0}' no se puede mover dentro de si mismo '{1}'.");
            result.Add(Name.ItemCantBeFoundOnDir, "El ítem {0} no se ha podido encontrar en el directorio.");
            result.Add(Name.ItemExists, "El ítem {0} ya existe.");
            result.Add(Name.ItemHandlerNotFound, "No se ha podido obtener 'ItemHandler' de {0}.");
            result.Add(Name.ItemIsnotInWk, "El ítem no está en un espacio de trabajo.");
            // Three placeholders: {0} the item and {1} and {2} the two paths where it is loaded,
            // in single quotes. The message asks for one entry to be removed.
            result.Add(Name.ItemLoadedTwiceOnTree, "El item {0} se carga 2 veces en las rutas '{1}' y '{2}'. Por favor, elimine una de las entradas.");
            // {0} is the file in single quotes. The text lists the recovery steps: undo changes,
            // update to the latest contents, then take the exclusive checkout.
            result.Add(Name.ItemLockOutOfDate, "No se pudo hacer checkout de '{0}' porque no tienes la última version. Necesitas deshacer tus cambios para poder actualizarte a los últimos contenidos y aplicar el checkout exclusivo. Si realmente necesitas conservar tus cambios, sálvalos manualmente en otra ubicación. Recuerda bloquear este fichero en el futuro antes de realizar cambios en él.");
            result.Add(Name.ItemMustBeUndoCheckedout, "No se puede deshacer '{0}' porque depende de '{1}'. Añada '{1}' a los argumentos y pruebe de nuevo.");
            result.Add(Name.ItemNotFound, "No se ha encontrado el ítem {0}.");
            result.Add(Name.ItemNotFoundInDirectory, "El ítem {0} no se ha podido encontrar en el directorio.");
            result.Add(Name.ItemNotFoundInTree, "El ítem {0} no se ha podido encontrar en el árbol. El nuevo árbol no puede ser construido.");
            result.Add(Name.ItemNotFoundOnVirtualAncestor, "No se ha podido encontrar el ítem {0} en el antecesor virtual.");
            result.Add(Name.ItemRevisionCantBeFoundOnCset, "El changeset seleccionado no contiene una revision del elemento.");
            // {1} appears twice: it names the branch holding the latest version and then the
            // branch to merge from or re-create from. {0} is the file and {2} the current branch.
            result.Add(Name.ItemSmartLockDifferentBranchOutOfDate, "No se pudo hacer checkout de '{0}' porque no tienes la última version de la rama '{1}'. Necesitas deshacer tus cambios y hacer merge de '{1}' o re-crear tu rama actual '{2}' de el último changeset de '{1}' y aplicar el checkout exclusivo. Si realmente necesitas conservar tus cambios, sálvalos manualmente en otra ubicación.");
            // {1}, the branch retaining the exclusive checkout, appears twice, and {2} is the
            // branch it must be merged into before the lock is released.
            result.Add(Name.ItemSmartLockRetainedOutOfDate, "No se pudo hacer checkout de '{0}' porque hay ya un checkout exclusivo retenido en la rama '{1}'. Sólo puedes hacer checkout de el fichero desde esa rama o bien cuando el checkout exclusivo sea liberado (rama '{1}' es mergeada en '{2}'). Si realmente necesitas conservar tus cambios, sálvalos manualmente en otra ubicación.");
            result.Add(Name.ItempathNotInWk, "La ruta del ítem no está en un espacio de trabajo: {0}.");
            // {0} is the list of items already under an exclusive checkout, placed after a colon.
            result.Add(Name.ItemsAlreadyLocked, "Ya existe un checkout exclusivo sobre los siguientes elementos: {0}");
            result.Add(Name.LabelDoesntexist, "La etiqueta {0} especificada no existe.");
            result.Add(Name.LbNotFound, "No se ha encontrado la etiqueta especificada.");
            result.Add(Name.LdapAccountLocked, "La cuenta para '{0}' está bloqueada. Por favor, pruebe de nuevo más tarde.");
            result.Add(Name.LdapDomain, "Dominio LDAP");
            result.Add(Name.LdapEmptyPassword, "El password proporcionado está vacío");
            result.Add(Name.LdapException, "Ocurrió un error en el servidor LDAP: {0}.");
            result.Add(Name.LdapPassword, "Contraseña LDAP");
            // Prompt label with the bracketed 389, the standard LDAP port number, shown as part of
            // the prompt text; it contains no placeholder.
            result.Add(Name.LdapPort, "Puerto LDAP [389]");
            result.Add(Name.LdapReconnectException, "Error al intentar conectar con el servidor LDAP {0}");
            result.Add(Name.LdapServer, "Servidor LDAP: {0}");
            result.Add(Name.LdapUser, "Nombre de usuario LDAP");
            // {0} is the expiry date text, followed by a period.
            result.Add(Name.LicenseDateExpired, "La licencia de evaluación expiró en la siguiente fecha:  {0}.");
            result.Add(Name.LicenseDaysExpired, "La licencia de evaluación limitada por días ha expirado.");
            result.Add(Name.LicenseNotFound, "El servidor Plastic SCM no puede trabajar sin archivo de licencia.");
            // No placeholder. States that an administrator disabled the auto-renewing license.
            result.Add(Name.LicenseRemotelyDisabled, "Su licencia de auto-renovación ha sido deshabilitada por un administrador. Por favor, contacte con support@helpdesk.example para más información.");
            // {0} is the license kind and {1} the edition it cannot be used with.
            result.Add(Name.LicenseVersionInvalid, "No se puede utilizar una licencia {0} con una edición {1} de Plastic SCM.");
            // {0} is the server. Listing locks per repository is needed for the smart lock
            // feature, which is why an upgrade is advised.
            result.Add(Name.ListLocksByRepNotSupported, "El servidor {0} no soporta listar locks por repositorio. Por favor, actualice el servidor para usar la funcionalidad de Smart Locks.");
            result.Add(Name.LkNotFound, "No se puede encontrar un enlace de tipo {0}.");
            result.Add(Name.LoadSpec, "No se ha podido cargar la especificación.");
            result.Add(Name.MergeBrNecessary, "No se puede realizar un merge si no se ha especificado una rama para las desprotecciones.");
            result.Add(Name.MergeDestRevNotCo, "La revisión destino de un merge ha de estar desprotegida.");
            result.Add(Name.MergeCouldNotCheckRules, "No se puede realizar el merge. El sistema de reglas de merge no está inicializado. Es un error inesperado. Contacte con soporte.");
            // {0} is the source branch that needs a successful review and {1} the destination
            // branch.
            result.Add(Name.MergeDidNotSatisfyRulesSrcBranchWasNotReviewed, "No se puede realizar el merge debido al sistema de reglas de merge. La rama origen '{0}' tiene que estar revisada con éxito antes de que se pueda hacer merge a '{1}'.");
            // Here {0} is the branch being integrated and {1} the target. The next two entries
            // reverse that: their {0} is the target branch.
            result.Add(Name.MergeDidNotSatisfyRulesNoMatch, "La configuración actual de reglas de merge no permite que la rama '{0}' se integre en '{1}'.");
            // {0} is the target branch, whose rule accepts merges from child branches only, and
            // {1} the source that is not a direct child.
            result.Add(Name.MergeDidNotSatisfyRulesNotFromChildren, "La configuración actual de reglas de merge únicamente permite merges a la rama '{0}' desde sus ramas hijas, y la rama '{1}' no es hija directa.");
            // {0} is the target, which accepts merges from its parent only, and {1} the branch
            // that is not that parent.
            result.Add(Name.MergeDidNotSatisfyRulesNotFromParent, "La configuración actual de reglas de merge sólo permite merges a '{0}' desde su rama madre, y la rama '{1}' no lo es.");
            // {0} is the source branch and {1} the target; the merge needs an open merge request
            // between them.
            result.Add(Name.MergeDidNotSatisfyRulesNoMergeRequest, "No se puede realizar el merge debido al sistema de reglas de merge. La rama '{0}' necesita una merge request abierta a '{1}'.");
            // No placeholder. Only a server administrator may bypass merge rules.
            result.Add(Name.MergeRulesBypassNotAllowed, "Es necesario ser administrador del servidor para saltarse las reglas de merge.");
            result.Add(Name.MergeDstMustBeCo, "El destino del merge no está desprotegido: ObjectId {0}.");
            // {0} is the changeset whose changes must be merged and {1} the changeset loaded in
            // the workspace. The text explains the conflict resolution required before retrying
            // the check-in.
            result.Add(Name.MergeNeeded, "Se necesitan combinar los cambios del changeset {0} con los cambios realizados sobre el changeset {1} (changeset cargado en su workspace) antes de continuar. Es necesario resolver los conflictos mezclando los contenidos de su workspace con los últimos contenidos de la rama en la que está actualmente trabajando. Después de eso, reintente la operación de protección.");
            result.Add(Name.MergeNotLocateDestRev, "No se ha podido localizar una revisión destino para la operación de merge.");
            result.Add(Name.MergeOpsCannotBeApplied, "La siguientes operaciones de merge no pueden ser aplicadas: {0}");
            // \" yields the quoted operation names. cs: and br: precede {0} and {1}, so changeset
            // 8 and branch "/main" read "cs:8 a la rama br:/main". The indented second line says a
            // merge from a workspace is needed to resolve the conflicts.
            result.Add(Name.MergeToFoundConflicts, "La operación de \"Merge - to\" no se puede ejecutar porque el merge desde el changeset cs:{0} a la rama br:{1} tiene conflictos.\n"
                        + "        Es necesario llevar a cabo una operación de \"Merge from\" desde un workspace para resolver dichos conflictos.");
            // Same arguments and layout as the entry above; the conflicts here are encrypted files
            // that cannot be resolved.
            result.Add(Name.MergeToFoundEncryptedConflicts, "La operación de \"Merge - to\" no se puede ejecutar porque el merge desde el changeset cs:{0} a la rama br:{1} tiene conflictos de fichero que no se puede resolver por estar encriptados.\n"
                        + "        Es necesario llevar a cabo una operación de \"Merge from\" desde un workspace para resolver dichos conflictos.");
            result.Add(Name.MergeTypeNotFound, "No fue encontrado el tipo de merge");
            // {0} is the locally modified item that blocks the update; the text suggests a merge
            // instead.
            result.Add(Name.MergeUpdateWithLocallyChanged, "El update no puede completarse porque existe conflicto con el item localmente modificado: {0}. Por favor, intente un merge.");
            result.Add(Name.MergeWithNotLoadedDestRev, "La revisión destino de un merge no puede aparecer como 'no cargada' (NL).");
            // {0} is the Genesis ID supplied, {1} the organization and {2} the ID already stored,
            // each in single quotes.
            result.Add(Name.MigratedOrganizationGenesisIdMismatch, "El Genesis ID '{0}' para la organización '{1}' no coincide con el existente '{2}'.");
            // No placeholder. The revision data lives in external storage that is not configured,
            // and the text says where to add that configuration.
            result.Add(Name.MissingExternalStorageConfiguration, "Los datos de la revisión están en un almacenamiento externo, pero no se ha definido ningún almacenamiento externo. Por favor, añada la configuración del almacenamiento externo en la configuración de base de datos del servidor.");
            result.Add(Name.MissingOrganization, "No se ha proporcionado ninguna organización. Es necesario trabajar contra una organización concreta.");
            result.Add(Name.MkAlreadyExists, "La etiqueta {0} ya existe.");
            result.Add(Name.MsgError, "Error: ");
            // {0} follows the sentence after a period, so any detail appended reads as a new
            // sentence.
            result.Add(Name.MsgNoSelector, "No hay ningún selector para este espacio de trabajo. {0}");
            result.Add(Name.NoApplicationToOpen, "No hay ninguna aplicación seleccionada para abrir {0}.");
            result.Add(Name.NoCoBrFound, "No se ha especificado una rama para las desprotecciones.");
            // {0} source changeset, {1} destination changeset, {2} repository;
            // MergeDstChangesNotAllowed near the end uses the same three in the same order.
            result.Add(Name.NoCommonAncestor, "No se puede llevar a cabo el merge desde el changeset origen {0} y el changeset destino {1} en el repositorio {2}. No se ha podido encontrar un ancestor común. Asegúrate que has replicado la rama que lo contiene.");
            result.Add(Name.NoCommonAncestorBasedOnId, "El cálculo del antecesor común solo se puede realizar con UserRevSpecs basadas en path.");
            result.Add(Name.NoContactRepInSelector, "No se ha podido acceder al repositorio especificado en el selector: {0}.");
            result.Add(Name.NoDataInDomain, "No se pueden buscar groupos en este dominio. Dominio no válido ({0}).");
            result.Add(Name.NoDatabaseConfiguration, "No hay configuración de base de datos para el proveedor solicitado: {0}.");
            result.Add(Name.NoDomainControllerInAdworkingmode, "No se ha podido encontrar un controlador de dominio para la sesión {0}. Posiblemente esta cuenta no está configurada para trabajar bajo un directorio activo. Cambie su configuración a LDAPWorkingMode para conectar con un directorio activo.");
            result.Add(Name.NoPreviousRevisionAvailable, "No hay revisión previa para el elemento indicado.");
            // Uses {0} and {2} but not {1}. Composite formatting needs an argument at every index
            // up to the highest one used, so formatting this needs at least three arguments, and
            // the second never appears in the output.
            result.Add(Name.NoRepForClientSpec, "No se ha podido encontrar el repositorio para el objeto '{0}'. El comando debe incluir una especificación de objeto completa (incluyendo el repositorio) como '{2}' o se tiene que ejecutar desde el interior de un espacio de trabajo.");
            result.Add(Name.NoRootRevision, "No se ha podido encontrar la revision raíz. Id: {0}.");
            result.Add(Name.NoRowsInQuery, "No se ha encontrado ningún valor para la consulta efectuada");
            result.Add(Name.NoSelectorOnWks, "El selector está vacío.");
            result.Add(Name.NoSuchObject, "No se ha podido obetener el objeto GoupInfoObject.");
            result.Add(Name.NoSuchUser, "No se ha encontrado el usuario: {0}.");
            result.Add(Name.NoWorkspaceSelected, "No hay ningún espacio de trabajo seleccionado.");
            // {0} is the item in single quotes that has no change in the current workspace.
            result.Add(Name.NotChangedInCurrentWorkspace, "El ítem '{0}' no está cambiado en el workspace actual.");
            // {0} is the test folder path, given after "Ruta:" at the end; the next entry puts its
            // path last in the same way.
            result.Add(Name.NotEmptyIostatsFolder, "Error: el directorio para las pruebas de disco no está vacío. Ruta: {0}");
            result.Add(Name.NotEnoughDiskSizeIostatsFolder, "Error: no existe espacio suficiente en disco para realizar la prueba. Por favor, utilice otro directorio o libere espacio en la unidad de disco. Ruta: {0}");
            // {0} is the group that is referenced but missing from the group list; the next entry
            // is the same check for users.
            result.Add(Name.NotFoundGroupInGroupList, "Se hace referencia al grupo '{0}' pero no se ha encontrado en la lista de grupos.");
            result.Add(Name.NotFoundUserInUserList, "Se hace referencia al usuario '{0}' pero no se ha encontrado en la lista de usuarios.");
            result.Add(Name.NotGroupedUsersKey, "USUARIOS SIN GRUPO");
            result.Add(Name.NotImplementedYet, "No implementado aún.");
            result.Add(Name.NotLoaded, "{0} no se puede cargar en el espacio de trabajo actual.");
            result.Add(Name.NotValidDirectoryconflicttype, "El parámetro 'type' debe ser un elemento de tipo 'DirectoryConflictType'.");
            result.Add(Name.NotValidFileconflictty, "El parámetro 'type' debe ser un elemento de tipo 'FileConflictType'.");
            result.Add(Name.NotValidQuery, "Consulta no válida.");
            // \" yields literal double quotes around the type name and the method name in the
            // output.
            result.Add(Name.NotValidSpecializedtype, "El tipo \"remove\" no es un tipo válido para el método \"EspecializeType\".");
            result.Add(Name.NullPath, "La ruta no puede ser nula.");
            result.Add(Name.NullRevInfoNoSelector, "No se ha podido obtener una revisión del ítem raíz. Posiblemente esté trabajando con un selector vacío.");
            result.Add(Name.ObjectLocked, "El objeto está actualmente bloqueado. Pruebe más adelante. {0}.");
            // {1} appears before {0}: {0} is the workspace and {1} the operation. Traced with
            // "ws1" and "x": "La operación de x en curso mantiene bloqueado el espacio de trabajo
            // 'ws1'."
            result.Add(Name.WorkspaceLocked, "La operación de {1} en curso mantiene bloqueado el espacio de trabajo '{0}'. Por favor, espere a que la operación termine.");
            result.Add(Name.ObjectWithoutGuid, "El GUID para el objeto {0} no ha sido encontrado.");
            // No placeholder. OpenID authentication has not finished; the next entry is the SAML
            // counterpart.
            result.Add(Name.OidcStateAuthenticationPending, "La autenticación OpenID no ha finalizado.");
            result.Add(Name.SamlStateAuthenticationPending, "La autenticación SAML no ha finalizado.");
            // Admin-only messages from here on share the same pattern: no placeholder, and each
            // names one action reserved for the server administrator.
            result.Add(Name.OnlyAdminCanAcceptCert, "Es necesario ser administrador del servidor para aceptar un certificado en el servidor.");
            result.Add(Name.OnlyAdminCanExecuteAdminCommand, "Es necesario ser administrador del servidor para ejecutar un comando de administración.");
            result.Add(Name.OnlyAdminCanFetchWithNoData, "Únicamente el administrador del servidor puede realizar una importación sin datos.");
            result.Add(Name.OnlyAdminCanCreateRemoveLocks, "Únicamente el administrador puede crear o eliminar checkout exclusivos.");
            result.Add(Name.OnlyAdminCanRenewLicense, "Únicamente el administrador del servidor puede renovar la licencia.");
            result.Add(Name.OnlyAdminCanSetServerEncryption, "Únicamente el administrador del servidor puede configurar el cifrado para un servidor.");
            result.Add(Name.OperationCanceled, "Operación cancelada por el usuario.");
            result.Add(Name.OperationNotApplicableToWorkspaces, "Esta operación no es aplicable a espacios de trabajo.");
            // {0} is the organization name in single quotes.
            result.Add(Name.OrganizationAlreadyExists, "La organización '{0}' ya existe.");
            result.Add(Name.OrganizationDbCannotBeCreated, "La BD '{0}' para la organización '{1}' no se ha podido crear. Por favor inténtelo de nuevo más tarde. Si el problema persiste, por favor contacte con soporte.");
            result.Add(Name.OrganizationDoesNotExist, "La organization '{0}' no existe.");
            result.Add(Name.OrganizationIsDisabled, "La organization '{0}' está deshabilitada. Por favor, actívala desde tu tablero en portal.example. No dudes en contactar con nosotros en support@helpdesk.example si tienes preguntas.");
            result.Add(Name.OrganizationIsDeleting, "La organization '{0}' ya no está disponible. No dudes en contactar con nosotros en support@helpdesk.example si tienes preguntas.");
            result.Add(Name.OrganizationIsMissing, "Falta indicar una organización. No se encontró organización en la llamada.");
            result.Add(Name.OrganizationIsMigrating, "Estamos actualizando la organización '{0}' a una nueva versión. Este proceso puede durar varias horas. Por favor, inténtalo de nuevo más tarde. Para más información, contacta con nosotros en support@helpdesk.example.");
            // {0} is the status and {1} the organization, each in single quotes.
            result.Add(Name.OrganizationInvalidStatus, "Estado no válido '{0}' en la organización '{1}'.");
            result.Add(Name.OrganizationMembersEmpty, "No fue posible recuperar la información de autenticación Cloud. Por favor, inténtalo de nuevo más tarde. Contacta con nosotros en support@helpdesk.example si el problema persiste.");
            // {0} is the organization ID, written without quotes.
            result.Add(Name.OrganizationWithIdDoesNotExist, "La organización con ID {0} no existe.");
            // {0} is the organizations file that could not be found, in single quotes.
            result.Add(Name.OrganizationsFileNotFound, "No se puede utilizar organizaciones, no se encontró el fichero '{0}'.");
            // {0} is the count of orphan folders found; the text says only one, the root, was
            // expected. With 3: "3 directorios huérfanos detectados en el tree."
            result.Add(Name.OrphanFoldersDetected, "{0} directorios huérfanos detectados en el tree. Solamente ser esperaba uno (la raíz).");
            result.Add(Name.OrphanTransaction, "Una operación previa no fue terminada correctamente. Por favor, intentelo de nuevo.");
            // Upper-case label with no placeholder, matching the other key labels in the table.
            result.Add(Name.OwnerKey, "PROPIETARIO");
            // {0} is the parameter that was either missing or invalid; the message does not say
            // which.
            result.Add(Name.ParameterNotPresent, "El parámetro {0} no se ha especificado o no es válido.");
            // {0} is the parent directory that must be checked out and {1} the item being added.
            result.Add(Name.ParentCo, "El directorio padre {0} debe estar desprotegido para añadir {1}.");
            result.Add(Name.ParentCoToRemove, "Para borrar {0} el directorio padre debe estar desprotegido.");
            result.Add(Name.ParentCoToRestore, "El directorio padre {0} debe estar desprotegido para restaurar {1}.");
            result.Add(Name.ParentDirectoryMustBeCheckedoutToMove, "Para mover {0} el directorio padre debe estar desprotegido.");
            // {0} is the item that cannot be added and {1} the parent that could not be loaded.
            result.Add(Name.ParentNotInRep, "El ítem {0} no se puede añadir al repositorio porque no se puede cargar su padre {1}.");
            result.Add(Name.ParentRepositoryDoesNotExist, "El módulo no se puede crear porque el repositorio padre no existe.");
            // Five pieces folded into one string; "\n" pieces on their own produce blank lines
            // between paragraphs. The middle paragraph states the identity rule: a secured path is
            // identified by path plus tag, or by its branch list when it has no tag. The four
            // variants differ by create or update and by branches or tag.
            result.Add(Name.PathAlreadyExistsBranchesCreate, "No se puede crear la ruta segura. Ya existe otra ruta segura (sin etiqueta) que se aplica a las mismas ramas.\n"
                        + "\n"
                        + "        Una ruta segura se identifica unívocamente por su ruta y su etiqueta, o por su lista de ramas en caso que no exista etiqueta.\n"
                        + "\n"
                        + "        Por favor, modifique la lista de ramas de la ruta segura que intenta crear, o bien modifique la ruta segura equivalente existente en el sistema.");
            // Update variant of the branches message above: same identity rule, but the advice is
            // to use a different tag name.
            result.Add(Name.PathAlreadyExistsBranchesUpdate, "No se puede actualizar la ruta segura. Ya existe otra ruta segura (sin etiqueta) que se aplica a las mismas ramas.\n"
                        + "\n"
                        + "        Una ruta segura se identifica unívocamente por su ruta y su etiqueta, o por su lista de ramas en caso que no exista etiqueta.\n"
                        + "\n"
                        + "        Por favor, use un nombre de etiqueta diferente para la ruta segura que intenta actualizar.");
            // Tag variant for creation: the clash is another secured path with the same tag, and
            // the advice is to change the tag.
            result.Add(Name.PathAlreadyExistsTagCreate, "No se puede crear la ruta segura. Ya existe otra ruta segura con la misma etiqueta.\n"
                        + "\n"
                        + "        Una ruta segura se identifica unívocamente por su ruta y su etiqueta, o por su lista de ramas en caso que no exista etiqueta.\n"
                        + "          \n"
                        + "        Por favor, modifique la etiqueta de la ruta segura que intenta crear.");
            // Tag variant for update; its closing advice matches the branches update variant.
            result.Add(Name.PathAlreadyExistsTagUpdate, "No se puede actualizar la ruta segura. Ya existe otra ruta segura con la misma etiqueta.\n"
                        + "\n"
                        + "        Una ruta segura se identifica unívocamente por su ruta y su etiqueta, o por su lista de ramas en caso que no exista etiqueta.\n"
                        + "\n"
                        + "        Por favor, use un nombre de etiqueta diferente para la ruta segura que intenta actualizar.");
            // {0} is the xlinked repository whose path permission dialog should be used instead.
            result.Add(Name.PathNotInRep, "La ruta segura no puede ser creada. La ruta está debajo de un xlink. Usa el diálogo de permisos de ruta del repositorio xlinkado: {0}.");
            // {0} is the spec that matched several secured paths. The literal forms 'path#tag' and
            // '--branches=list_of_branches' show the two complete ways to write it.
            result.Add(Name.PathSpecMultipleMatches, "La especificación del ruta segura:{0} coincide con múltiples instancias. Por favor, escriba una especificación completa ( 'path#tag' o bien 'path' con el argumento: '--branches=list_of_branches'");
            result.Add(Name.ProblemLoadingExtension, "Ocurrió un problema al cargar una extensión.");
            // No placeholder. The likely cause given is missing permissions on some paths, and the
            // server log is named for details.
            result.Add(Name.PrunedMergeLocalChgsCannotBeApplied, "El merge no se puede realizar porque algunos cambios locales no se pueden procesar. Probablemente no tiene permisos suficientes en algunas de las rutas involucradas. Para más información consulte el log del servidor.");
            result.Add(Name.PrunedDiffNotAllowed, "No tiene permisos para ver todas las diferencias. La operación actual necesita leer todas para poder continuar. Por favor, revise sus permisos de path e inténtelo de nuevo más tarde.");
            result.Add(Name.PrunedDiffLocalChgsCannotBeApplied, "El diff con cambios locales no se puedo calcular porque algunos cambios locales no se pueden procesar. Probablemente no tiene permisos suficientes en algunas de las rutas involucradas. Para más información consulte el log del servidor.");
            // {0} is the path in single quotes and cs: precedes {1}, so the changeset is passed
            // without the prefix.
            result.Add(Name.PrunedTreeNotAllowed, "No tiene permisos para leer todo el contenido bajo la ruta '{0}' en el cs:{1}. La operación actual necesita leer el contenido completo para poder continuar. Por favor, revise sus permisos de path e inténtelo de nuevo más tarde.");
            result.Add(Name.PurgeCanOnlyBeExecutedByItsOwner, "Sólo el autor puede ejecutar la purga.");
            // Differs from the entry above: deletion is allowed to the author and also the
            // administrator, while execution is allowed to the author alone.
            result.Add(Name.PurgeCanOnlyBeDeletedByItsOwner, "Sólo el autor y el administrador pueden borrar la purga.");
            result.Add(Name.PushAllNotAllowedWithMissingData, "No se puede hacer push del repositorio, porque faltan datos en algunas ramas (que probablemente fueron replicadas con --nodata). Por favor, hidrate las ramas sin datos y vuelva a intentarlo (revise la ayuda de cm replicate hydrate).");
            // {0} is the branch in single quotes. The parenthesis refers to the help text of the
            // hydrate command as the remedy.
            result.Add(Name.PushBrNotAllowedWithMissingData, "No se puede hacer push de la rama '{0}' porque le faltan datos (posiblemente fue replicada con --nodata). Por favor, hidrate la rama y vuelva a intentarlo (mire la ayuda de cm replicate hydrate).");
            result.Add(Name.ReadBlobError, "No se pueden leer los datos de la revisión {0} (segmento {1}) del repositorio {2}.");
            result.Add(Name.RenameModuleDifferentRep, "No se puede renombrar este módulo a un repositorio differente, ya que fue creado en un servidor anterior a la versión 11.0.16.8860.");
            // Two pieces; the indented second line gives the expected 'repo/modulo' form with an
            // example.
            result.Add(Name.RenameModuleWithoutModuleName, "Es necesario especificar un nombre de módulo para renombrar este módulo, ya que fue creado en un servidor anterior a la versión 11.0.16.8860.\n"
                        + "        Los nombres de módulo siguen la forma 'repo/modulo'.Ejemplo: default / module2.");
            // {0} is the repository and {1} the server where it already exists; WkAlreadyExists
            // near the end has the same layout for workspaces.
            result.Add(Name.RepAlreadyExists, "El repositorio {0} ya existe en el servidor {1}.");
            result.Add(Name.RepCannotBeMovedInsideItself, "El repositorio '{0}' no se puede mover dentro de si mismo '{1}'.");
            // {0} is the repository. The text suggests the client holds old metadata after the
            // repository was removed.
            result.Add(Name.RepDoesntExist, "El repositorio {0} no existe. Probablemente haya sido eliminado y este trabajando con metadatos antiguos en el cliente.");
            result.Add(Name.RepDoesntHaveRootItem, "Error grave: El repositorio no contiene un ítem raíz.");
            result.Add(Name.RepNeeded, "El path actual no está dentro de un workspace. Por favor, especifique un repositorio mediante la opción --repository.");
            result.Add(Name.RepNotFound, "No se ha podido encontrar el repositorio: {0}.");
            result.Add(Name.RepNotMatched, "Ningún repositorio coincide con la expresión: {0}.");
            result.Add(Name.RepdbDoesntExist, "La base de datos del repositorio {0} no existe en el sistema gestor de base de datos.");
            // {0} is the database name whose id part is not numeric.
            result.Add(Name.RepdbIdIncorrect, "El id especificado en el nombre de base de datos de repositorio {0} no es correcto. Debería ser un número.");
            // {0} is the database name and {1} the prefix it should start with.
            result.Add(Name.RepdbNameIncorrect, "La base de datos especificada {0} no tiene un nombre correcto para el sistema. Debería empezar por {1}.");
            result.Add(Name.ReplicationBrCantbelinked, "La rama {0} (id:{1}) no se puede enlazar. Abortando.");
            // Four placeholders: {0} parent branch, {1} branch, then {2} id and {3} guid inside
            // the parenthesis.
            result.Add(Name.ReplicationBrParentCantbelinked, "La rama padre {0} de la rama {1} (id:{2} guid:{3}) no se puede enlazar. Abortando.");
            // {0} is the changeset named as replication start point, in parentheses. Like the
            // replication entries around it, the text ends with "Abortando."
            result.Add(Name.ReplicationChangesetdoesntexist, "El changeset ({0}) especificado para ser usado como punto de partida de la replicación no existe. Abortando.");
            result.Add(Name.ReplicationCsetBranchCantbelinked, "La rama {0} del changeset {1} (guid:{2}) no se puede enlazar. Abortando.");
            result.Add(Name.ReplicationCsetCantbelinked, "El changeset {0} no se puede enlazar. Abortando.");
            result.Add(Name.ReplicationCsetParentCantbelinked, "El changeset padre {0} del changeset {1} (guid:{2}) no se puede enlazar. Abortando.");
            result.Add(Name.ReplicationCsetRootrevCantbelinked, "La revisión raíz {0}  del changeset {1} (guid:{2}) no se puede enlazar. Abortando.");
            // {0} is the specific error detail in single quotes at the end.
            result.Add(Name.ReplicationDataCorrupted, "Los datos de la replicación están corruptos y la operación no se puede completar. El error especifico es: '{0}'.");
            result.Add(Name.ReplicationDataEof, "No se pudo leer más datos: fin de fichero.");
            result.Add(Name.ReplicationDirRevCantbelinked, "La revision del direcotio {0} no se puede enlazar. Abortando.");
            result.Add(Name.ReplicationErrorTryingtosetupauthdatafromfileFiledoesntexist, "Error intentando fijar el modo de autentificación desde un fichero. El fichero {0} no existe.");
            result.Add(Name.ReplicationErrorTryingtosetupauthdatafromfileNodata, "Error intentando fijar el modo de autentificación desde un fichero. No hay datos en el fichero {0}.");
            result.Add(Name.ReplicationErrorWrongauthmode, "Error, se ha especificado un modo de autenficación incorrecto. {0}.");
            // {0} is the line number in the name translation table where the bad entry was found.
            result.Add(Name.ReplicationErrorWrongentryintranslationtable, "Error en la tabla de traducción de nombres en la línea {0}.");
            result.Add(Name.ReplicationItemCantbelinked, "El ítem {0} (id:{1}) no se puede enlazar. Abortando.");
            result.Add(Name.ReplicationLabelCantbelinked, "La etiqueta {0} (id:{1}) no se puede enlazar. Abortando.");
            result.Add(Name.ReplicationLinkCantbelinked, "El enlace {0} (id:{1}) no se puede enlazar. Abortando.");
            // {0} is the original branch name and {1} the name it was stored under because the
            // original was taken with a different ID.
            result.Add(Name.ReplicationMsgBranchRenamed, "La rama {0} ya existía con un ID diferente, se ha introducido con el nombre {1}");
            // Label form of the entry above, with the same two arguments in the same order.
            result.Add(Name.ReplicationMsgLabelRenamed, "La etiqueta {0} ya existía con un ID diferente, se ha introducido con el nombre {1}");
            result.Add(Name.ReplicationParentbranchdoesntexist, "El padre de la rama a clonar {0} ({1}) no existe. Abortando.");
            // {0} changeset, {1} revision, {2} guid: the revision-side linking messages on this
            // and the next two lines share that layout.
            result.Add(Name.ReplicationRevCsetCantbelinked, "El changeset {0} de la revision {1} (guid:{2}) no se puede enlazar. Abortando.");
            result.Add(Name.ReplicationRevItemCantbelinked, "El ítem {0} de la revision {1} (guid:{2}) no se puede enlazar. Abortando.");
            result.Add(Name.ReplicationRevParentCantbelinked, "La revisión padre {0} de la revision {1} (guid:{2}) no se puede enlazar. Abortando.");
            result.Add(Name.RepositoriesDontMatch, "Se han especificado repositorios diferentes.");
            result.Add(Name.RepositoryWasntUpgradedCorrectly, "El repositorio {0} no se ha podido actualizar correctamente durante el arranque del sistema. No podrá usarse hasta que el problema se resuelva.");
            // No placeholder. The check is that the path or changeset spec and the label spec name
            // the same repository.
            result.Add(Name.RepspecsDontMatch, "La ruta o especificación de changeset y la de la etiqueta no se refieren al mismo repositorio.");
            result.Add(Name.RequestWkNotFound, "No se ha podido encontrar el espacio de trabajo especificado.");
            result.Add(Name.ResolvespecItemNotFound, "No se ha encontrado el ítem {0} al resolver la especificación.");
            result.Add(Name.RestoreItemidAlreadyExists, "Ese ítem ya existe en esa ruta. No es necesario recuperar el ítem.");
            // No placeholder. Another item already has the name at that path, so the user is asked
            // for a new name.
            result.Add(Name.RestoreItemnameAlreadyExists, "Exite otro ítem con ese mismo nombre en esa ruta. Seleccione un nuevo nombre para el ítem.");
            result.Add(Name.RevIsNotANumber, "La revisión especificada no es un número: {0}.");
            result.Add(Name.RevNoCreated, "No se puede crear una revisión nueva {0}.");
            result.Add(Name.RevNotCreatedForCopy, "No se ha podido crear una revisión nueva para la operación de copia.");
            result.Add(Name.RevNotFoundInRep, "No se ha encontrado la revisión {0} en el repositorio {1}.");
            result.Add(Name.RevisionCantBeFound, "No se ha podido encontrar la revisión {0}.");
            // Four placeholders: {0} revision, {1} changeset, and {2} and {3} the two paths in
            // single quotes.
            result.Add(Name.RevisionLoadedTwiceOnTree, "La revision {0} se carga 2 veces en el changeset {1}, en las rutas '{2}' y '{3}'. Por favor, contacten con soporte.");
            result.Add(Name.RevisionNotCo, "La revisión {0} no está desprotegida.");
            result.Add(Name.RevisionToReloadNotFound, "No fue encontrada la revisión a cargar");
            result.Add(Name.ReviewerGroupMemberStatusUpdateNotSupported, "El servidor {0} no soporta cambiar el estado de la revisión para usuarios que no estén en la lista de revisores. Por favor, añádase a la lista de revisores o actualice el servidor.");
            result.Add(Name.RevtreeNoRevsToShow, "No se puede mostrar el árbol de revisiones para el ítem {0}.");
            // {1} and {2} appear before {0}: {1} is the name given, {2} the pre-migration name and
            // {0} the Genesis Org ID. Formatting needs all three arguments in that index order.
            result.Add(Name.RollbackMigratedOrganizationNameMismatch, "El nombre de organización especificado '{1}' no corresponde con el nombre previo a la migración '{2}' para el Genesis Org ID '{0}'.");
            result.Add(Name.RollbackMigratedOrganizationInvalid, "La migración de la organización Unity '{0}' no se puede volver atrás, no fue migrada anteriormente.");
            // {0} is the number of root items found; the text states the rule that the root must
            // be unique. With 2: "Se han encontrado 2 elementos raíz."
            result.Add(Name.RootitemNumLocated, "El ítem raíz debe de ser único en el repositorio. Se han encontrado {0} elementos raíz.");
            result.Add(Name.SaveBeforeAdd, "Es necesario guardarlo antes de poder añadirlo a Plastic.");
            // Four placeholders ({0} component, {1} server kind, {2} current version, {3} required
            // version) and a trailing space after the final period.
            result.Add(Name.ScriptVersionNotValid, "La versión de {0} del servidor de {1} es la {2}. Por favor, actualicelo a la versión {3}. ");
            // {0} is the move source and {1} the destination, each in single quotes; the move is
            // refused because user permissions differ between the two paths.
            result.Add(Name.SecuredPathMovedCollission, "El movido desde '{0}' a '{1}' no se puede realizar porque los permisos del usuario en la ruta origen y en la ruta destino son diferentes.");
            // {0} is the token in single quotes; the message covers both a missing token and one
            // owned by someone else.
            result.Add(Name.SecurityAccessTokenDoesNotExist, "El token de acceso '{0}' no existe o no le pertenece.");
            result.Add(Name.SecurityAccessTokenExpired, "El token de acceso '{0}' expiró.");
            result.Add(Name.SecurityCantActivateUser, "No tiene permisos para activar el usuario {0}. Para poder activar usuarios debe ser administrador del servidor de repositorios.");
            result.Add(Name.SecurityCantArchive, "No tiene permisos para archivar revisiones. Para poder archivar revisiones debe ser administrador del servidor de repositorios.");
            result.Add(Name.SecurityCantCreateAccessToken, "No tiene permisos para crear tókenes de acceso. Si cree que es un error por favor contacte con el administrador del servidor de repositorios.");
            result.Add(Name.SecurityCantDeactivateUser, "No tiene permisos para desactivar el usuario {0}. Para poder desactivar usuarios debe ser administrador del servidor de repositorios.");
            result.Add(Name.SecurityCantInheritItself, "Un objeto no puede heredar los permisos de sí mismo. Recursividad detectada.");
            result.Add(Name.SecurityCantMergeChange, "No tiene permisos para realizar el merge. No tiene permiso de lectura para algunos cambios en el contribuidor de origen.");
            // Only a reviewer or the repository server administrator may update the review status;
            // CannotUpdateReviewStatus at the end gives a shorter form naming only reviewers.
            result.Add(Name.SecurityCantUpdateReviewStatus, "No tiene permisos para actualizar el estado de la review. Sólo un revisor o el administrador del servidor de repositorios puede actualizar el estado.");
            result.Add(Name.SecurityCantRevealAccessToken, "No tiene permisos para revelar tókenes de acceso. Si cree que es un error por favor contacte con el administrador del servidor de repositorios.");
            result.Add(Name.SecurityCantRunExecquery, "Sólo los administradores pueden ejecutar 'execquery'. No es un administrador y por tanto no puede ejecutar 'execquery'.");
            // {0} is the user identifier that could not be translated.
            result.Add(Name.SecurityIdUnknown, "El identificador de usuario {0} es desconocido y no se puede traducir.");
            result.Add(Name.SecurityIncompatibleObjects, "Los objetos que ha especificado no son compatibles. Uno no puede heredar del otro.");
            result.Add(Name.SecurityInvalidPassword, "Contraseña incorrecta. Revise su configuración de usuario/contraseña.");
            result.Add(Name.SecurityTokenExpired, "El token de autenticación ha expirado. Usuario: {0}.");
            result.Add(Name.SecurityNewParentInheritsFromChild, "El objeto que ha especificado ya hereda su seguridad del objeto destino. Recursividad detectada.");
            result.Add(Name.SecurityNoPermForOperation, "No hay permiso para realizar la operación {0}.");
            // {0} is the permission name and {1} the path; the next entry has the same order for a
            // repository.
            result.Add(Name.SecurityNoPermForPathOperation, "No tiene permiso {0} en el path {1}.");
            result.Add(Name.SecurityNoPermForRepoOperation, "No tiene permiso {0} en el repositorio {1}.");
            // {0} is the secured path the user may not create in the given repository and
            // branches.
            result.Add(Name.SecurityNoPermToCreateSuchSecuredPath, "No tiene permiso para crear el 'secured path' {0} en el repositorio y ramas especificadas.");
            result.Add(Name.SecurityObjectDoesntHaveAcl, "El objeto no tiene una ACL. Inténtelo en el objeto padre.");
            // No placeholder. An inherited SEID cannot be removed from this ACL; the next entry
            // tells the user to check whether it is inherited.
            result.Add(Name.SecuritySeidIsInherited, "El SEID es heredado, no se puede eliminar de esta ACL.");
            result.Add(Name.SecuritySeidNotInAclCantRemove, "El SEID especificado no está en la ACL del objeto. Compruebe si es heredado.");
            // {0} is the user or group in single quotes. The text warns that names are case
            // sensitive, which explains mismatches that look identical.
            result.Add(Name.SecurityUserGroupUnknown, "Usuario o grupo desconocido: '{0}'. Compruebe que la información introducida es correcta. Los nombres de usuario o grupo distinguen entre mayúsculas y minúsculas.");
            // {0} is the user whose license was deactivated; the text asks for reactivation before
            // retrying.
            result.Add(Name.SecurityUserInactive, "El usuario {0} aparece como usuario inactivo porque se ha desactivado su licencia. Actívela e inténtelo la operación de nuevo.");
            result.Add(Name.SecurityUserUnknown, "Usuario desconocido: '{0}'. Compruebe sus credenciales actuales. Tenga en cuenta que los nombres de usuario o grupo distinguen entre mayúsculas y minúsculas.");
            result.Add(Name.SecurityGroupUnknown, "Grupo desconocido: '{0}'. Compruebe que la información introducida es correcta. Los nombres de grupo distinguen entre mayúsculas y minúsculas.");
            result.Add(Name.SelFewInfo, "El selector actual no contiene suficiente información para poder proteger el ítem {0}.");
            // Differs from the entry above: there the selector lacks data to check in, here it
            // selects no revision at all; {0} is the item in both.
            result.Add(Name.SelFewInfo2, "Con el selector actual no se puede seleccionar ninguna revisión para el ítem {0}.");
            result.Add(Name.SelNotHaveCo, "El selector actual no posee una rama para la desprotección del ítem {0}.");
            result.Add(Name.SelectorhandlerNoWkMatchRequest, "SelectorHandler: Ningún espacio de trabajo cumple el criterio especificado.");
            result.Add(Name.SelectorhandlerNoWkidMatch, "SelectorHandler: No hay espacios de trabajo para id {0}.");
            result.Add(Name.ServerEncryptionAlreadyDefined, "No se puede configurar el cifrado para el servidor '{0}' porque ya tiene un cifrado configurado.");
            // \" yields the quoted permission label, and {0} is the server in single quotes; the
            // text explains how the encryption key will be requested.
            result.Add(Name.ServerEncryptionNeeded, "El servidor '{0}' requiere encriptación, pero tu servidor no está configurado con la clave de encriptación necesaria. Si estás usando tu servidor local, asegúrate de ser el administrador del servidor (propietario, en  \"Permisos\"); intenta la operación de nuevo y Plastic te pedirá la clave de encriptación. En otro caso, pregunta a tu administrador o busca 'Encrypt all data' en la doc online.");
            // {1} appears before {0}: {1} is the encryption key label and {0} the server, each in
            // single quotes.
            result.Add(Name.ServerEncryptionWrongKey, "La clave del cifrado '{1}' para el servidor '{0}' no puede leerse. Para más información consulta el log del servidor.");
            result.Add(Name.ServiceNotInitialized, "La operación de Plastic SCM no está disponible todavía. El servidor está arrancando o ejecutando actividades de mantenimiento.");
            result.Add(Name.SetRepositoryHashingAlgorithmNotSupportedByServer, "El servidor {0} no soporta configurar el algoritmo de hash por repositorio. Esta operación requiere una versión más reciente del servidor de Unity Version Control.");
            result.Add(Name.ShellParserQuoteError, "Error en los argumentos del comando. Compruebe las comillas: {0}");
            result.Add(Name.SizelimitExceeded, "Una consulta LDAP ha excedido el número máximo permitido de objetos para una búsqueda simple. Deberá configurar su servidor LDAP para aumetar este valor.");
            result.Add(Name.SotSpecDoesNotExist, "El objeto {0} no existe.");
            result.Add(Name.SourceSameAsDest, "El ítem se esta moviendo al mismo directorio en el que ya está. No se lleva a cabo la operación.");
            result.Add(Name.Spanish, "Español");
            result.Add(Name.SrcNotFound, "No se ha encontrado el objeto origen.");
            result.Add(Name.SwitchSelectorErrorInvalidRule, "Regla de switch to branch/label/changeset incorrecta");
            result.Add(Name.SyncAttributeUnparseable, "El atributo de repositorio de git sync no puede ser parseado correctamente.");
            // {0} is the changeset or list of changesets whose parent was not replicated; the text
            // says they and their descendants cannot be synchronized.
            result.Add(Name.SyncMissingParentChangeset, "El changeset padre del changeset(s) {0} no ha sido replicado en este repositorio. Este changeset y sus descendientes no pueden ser sincronizados. Por favor excluya las ramas involucradas o replique los changesets que faltan.");
            // Four placeholders in two pairs, "{0} - {1}" and "{2} - {3}", one pair for each
            // originally synchronized repository.
            result.Add(Name.SyncReplicaDifferentSources, "La replica no puede comenzar porque los dos repositorios fueron sincronizados con git (o replicados de repositorios sincronizados originalmente). Sólo un repositorio puede ser sincronizado con git a la vez. Los repositorios originalmente sincronizados son '{0} - {1}' y '{2} - {3}'. Por favor, contacte con soporte para más información.");
            result.Add(Name.TaskUrlNotValid, "No se ha encontrado el script {0} o su versión no es compatible.");
            result.Add(Name.TestConnectionNotAvailable, "La prueba de conexión no está disponible. Posiblemente el servidor y el cliente no están configurados en el mismo modo.");
            result.Add(Name.TooManyFailedAuthenticationAttempts, "Demasiados intentos de autenticación fallidos. Inténtelo de nuevo más tarde.");
            // {0} is the duplicated child and {1} the parent, each in square brackets, which print
            // as written.
            result.Add(Name.TreeCantAddDuplicatedName, "No se puede añadir una entrada con el mismo nombre. Hijo duplicado [{0}]. Padre [{1}]");
            result.Add(Name.TriggerErrorMsg, "{0}");
            // {0}-{1} is hyphen-joined as in the trigger error messages above; the position is
            // already taken for that type.
            result.Add(Name.TriggerInvalidPosition, "La posición especificada ya existe para el tipo {0}-{1}.");
            result.Add(Name.TriggerNotExists, "El trigger especificado no existe.");
            // Starts with a space, so when appended to other text it is separated by one space.
            // {0} is the item and {1} and {2} the two paths in single quotes.
            result.Add(Name.TryingToLockTwice, " No se puede hacer lock exclusivo del mismo ítem ({0}) desde rutas diferentes '{1}' y '{2}'.");
            // \" yields double quotes around {0}, so the caller's error text appears quoted.
            result.Add(Name.UnexpectedError, "Se ha producido un error no esperado \"{0}\". Para más información consulta el log del servidor.");
            result.Add(Name.UnexpectedUnknownErrorOnServer, "Se ha producido un error no esperado en el servidor. Por favor, para más información compruebe el log del servidor.");
            // {0} sits inside the address written in the text, so the value becomes part of the
            // link. The four organization-policy entries on this and the next three lines share
            // that layout.
            result.Add(Name.UnityOrgPermissionsInheritanceChangesNotAllowed, "No se permiten cambios en la herencia de permisos en Organizaciones Unity. Para gestionar el control de acceso en su organización, abra https://console.example/home/organizations/{0}/projects/default/devops/overview en su navegador.");
            result.Add(Name.UnityOrgPermissionsOverrideNotAllowed, "No se permite la anulación de permisos en Organizaciones Unity. Para gestionar el control de acceso en su organización, abra https://console.example/home/organizations/{0}/projects/default/devops/overview en su navegador.");
            result.Add(Name.UnityOrgProjectRepOperationNotAllowed, "La gestión de Proyectos en Organizaciones Unity debe hacerse en el Cloud Dashboard. Por favor, abra https://console.example/home/organizations/{0}/projects/default/devops/overview en su navegador para continuar.");
            result.Add(Name.UnityOrgSecurityOperationNotAllowed, "Esta operación de seguridad no está permitida en Organizaciones Unity para el objeto seleccionado. Para gestionar el control de acceso en su organización, abra https://console.example/home/organizations/{0}/projects/default/devops/overview en su navegador.");
            // {0} is the unknown algorithm name in single quotes, without a final period.
            result.Add(Name.UnknownHashAlgorithmType, "Algoritmo de hash desconocido '{0}'");
            result.Add(Name.UpCantAddGroupToItself, "Un grupo no puede ser miembro de sí mismo.");
            result.Add(Name.UpCantCreateNewGroupWithMembers, "No se puede crear un grupo nuevo con miembros.");
            // {0} is the corrupt group data in single quotes; the next entry is the same for user
            // data.
            result.Add(Name.UpCorruptGroupInfo, "Información de grupo corrupta: '{0}'.");
            result.Add(Name.UpCorruptUserInfo, "Información de usuario corrupta: '{0}'.");
            // {0} is the containing group and {1} the member. The "Already" and "Doesnt" entries
            // here share that order for groups and users.
            result.Add(Name.UpGroupAlreadyContainsGroup, "El grupo '{0}' ya contiene al grupo '{1}'.");
            result.Add(Name.UpGroupAlreadyContainsUser, "El grupo '{0}' ya contiene al usuario '{1}'.");
            result.Add(Name.UpGroupAlreadyExists, "El grupo '{0}' ya existe.");
            result.Add(Name.UpGroupDoesntContainsGroup, "El grupo '{0}' no contiene al grupo '{1}'.");
            result.Add(Name.UpGroupDoesntContainsUser, "El grupo '{0}' no contiene al usuario '{1}'.");
            result.Add(Name.UpGroupNotExists, "El grupo '{0}' no existe.");
            // No placeholder. It does not say whether the user name or the password is wrong.
            result.Add(Name.UpInvalidCredentials, "Las credenciales no son válidas, nombre de usuario o password no válidos.");
            result.Add(Name.UpInvalidGroupname, "Nombre de grupo no válido '{0}'.");
            result.Add(Name.UpInvalidPassword, "Contraseña incorrecta.");
            result.Add(Name.UpInvalidUsername, "Nombre de usuario no válido '{0}'.");
            // Field label for a prompt, without a placeholder; the user name label appears a few
            // lines below.
            result.Add(Name.UpPassword, "Constraseña");
            result.Add(Name.UpUserAlreadyExists, "El usuario '{0}' ya existe.");
            result.Add(Name.UpUserNotExists, "El usuario '{0}' no existe.");
            result.Add(Name.UpUsername, "Usuario");
            // {0} is the object whose revision info failed to load. The text lists three likely
            // causes: missing object, missing label on the item, or missing read or view
            // permission.
            result.Add(Name.UpdateGetRevinfo, "No se ha podido cargar información de revisiones de {0}. Probablemente, está haciendo referencia a un ítem/rama/etiqueta que no existe. También puede que este ítem no está etiquetado con la etiqueta seleccionada o no tenga permiso de read/view.");
            // No placeholder. Covers a workspace pointing at any of four object kinds that no
            // longer exist.
            result.Add(Name.UpdateToLatestNotValidCurrentBranch, "Su espacio de trabajo apunta a una rama, etiqueta, changeset o shelve que ya no existe. Es posible que otro usuario haya borrado dicho objeto. Por favor, cambie su espacio de trabajo para que apunte a una rama, etiqueta, changeset o shelve existente.");
            result.Add(Name.UpgradeMoreOneRep, "Se ha detectado más de un servidor de repositorios en el selector. Este escenario no está soportado por el sistema de actualización de workspaces.");
            result.Add(Name.UpgradeRunManualUpdate, "Workspace Upgrade: No se pudo encontrar el directorio raíz en los datos previos. Por favor, ejecute la operación obtener para este workspace.");
            // {0} is the server; this and the next three entries each name a minimum server
            // version in the text itself.
            result.Add(Name.UpgradeServerForNewCodeReviewError, "El servidor {0} no soporta el nuevo sistema de code review. Por favor, actualice el servidor a la versión 8.0.16.3691 o superior.");
            result.Add(Name.UpgradeServerTo1101610042ForMergeRequestError, "El servidor {0} no soporta las merge requests. Por favor, actualice el servidor a la versión 11.0.16.10042 o superior.");
            result.Add(Name.UpgradeServerTo110168321ForNewCodeReviewError, "El servidor {0} no soporta el nuevo sistema de code review. Por favor, actualice el servidor a la versión 11.0.16.8321 o superior.");
            result.Add(Name.UpgradeServerTo110168767ForNewCodeReviewError, "El servidor {0} no soporta el nuevo sistema de code review. Por favor, actualice el servidor a la versión 11.0.16.8767 o superior.");
            result.Add(Name.UserAlreadyActivated, "El usuario {0} ya ha sido activado.");
            result.Add(Name.UserAlreadyDeactivated, "El usuario {0} ya ha sido desactivado.");
            result.Add(Name.UserLimitExceeded, "El número máximo de usuarios para esta edición ha sido excedido.");
            result.Add(Name.UserPassProviderConfigMissing, "No se han configurado el usuario y password. Por favor, utilice el asistente de configuración para fijarlos.");
            // No placeholder. Reported when the system's users cannot be obtained.
            result.Add(Name.UsersCannotObtained, "No se han podido obtener los usaurios del sistema.");
            result.Add(Name.UsersExceeded, "Se ha excedido el número máximo de usuarios con licencia.");
            result.Add(Name.UvcsConnectionDoesntExist, "La conexión con UVCS no existe.");
            result.Add(Name.VcsConnectionCannotBeRetrieved, "No se ha podido obtener la información de la conexión de VCS {0}.");
            result.Add(Name.VcsConnectionNotFound, "La conexión de VCS {0} no existe.");
            result.Add(Name.VcsConnectionTokenCannotBeDecrypted, "No se ha podido descifrar el token de la conexión de VCS {0}.");
            result.Add(Name.VcsConnectionTokenNotAvailable, "La conexión de VCS {0} no puede proporcionar una credencial.");
            result.Add(Name.VcsRepositoryInUnityOrgMustBeUnderProject, "Los repositories deben crearse bajo un proyecto en organizaciones Unity.");
            result.Add(Name.ViewUnknown, "Tipo de vista desconocido: {0}");
            result.Add(Name.WithoutMergeInfo, "El elemento 'DirectoryChanges' no tiene información adicional para realizar el merge.");
            result.Add(Name.WkAlreadyExists, "El espacio de trabajo {0} ya existe en el servidor {1}.");
            // {0} workspace, {1} server and {2} the user who owns the existing workspace.
            result.Add(Name.WkAlreadyExistsForUser, "El espacio de trabajo {0} ya existe en el servidor {1} para el usuario {2}.");
            result.Add(Name.WkContainsOtherWk, "El espacio de trabajo {0} en {1} contiene el espacio de trabajo {2}.");
            // Four placeholders: {0} workspace, {1} location, {2} the contained workspace and {3}
            // its user.
            result.Add(Name.WkContainsOtherWkOfUser, "El espacio de trabajo {0} en {1} contiene el espacio de trabajo {2} del usuario {3}.");
            result.Add(Name.WkDoesntExist, "El espacio de trabajo {0} no existe.");
            // {0} is the workspace metadata file in parentheses; the text asks for a workspace
            // update.
            result.Add(Name.WktreeCorrupt, "El fichero de metadatos del workspace ({0}) está corrupto. Por favor, actualize el workspace.");
            result.Add(Name.WorkbenchChangedWhileUpdating, "No se puede actualizar el workbench '{0}' porque cambió continuamente mientras la actualización estaba en curso. Inténtalo de nuevo.");
            // {0} is the workbench and {1} the branch. Publishing is refused because the branch is
            // in use and does not end at the workbench's last publication.
            result.Add(Name.WorkbenchPublishBranchInUse, "No se puede publicar el workbench '{0}' en la rama '{1}' porque la rama está en uso y no termina en la última publicación del workbench. Elige otro nombre de rama e inténtalo de nuevo.");
            result.Add(Name.WorkbenchPublishFoundConflicts, "No se puede publicar el workbench '{0}' porque la rama '{1}' tiene cambios nuevos desde la última actualización. Actualiza el workbench, o publica en una rama nueva, e inténtalo de nuevo.");
            result.Add(Name.WorkbenchUpdateCannotMerge, "No se puede actualizar el workbench '{0}' porque los cambios no se pueden combinar ({1}).");
            result.Add(Name.WorkbenchUpdateCannotSolveConflicts, "No se puede actualizar el workbench '{0}' porque algunos de los conflictos entre los cambios entrantes y los cambios del workbench no se pueden resolver automáticamente.");
            result.Add(Name.WorkbenchUpdateFoundConflicts, "No se puede actualizar el workbench '{0}' porque los cambios entrantes tienen conflictos con los cambios del workbench. Elige cómo resolver los conflictos e inténtalo de nuevo.");
            result.Add(Name.WorkbenchUpdatePublishNotFound, "No se puede actualizar el workbench '{0}' porque su última publicación ({1}) ya no existe.");
            // {0} workbench, {1} last publication in parentheses, {2} the branch it must be merged
            // into. The text warns that updating while discarding the publication drops unmerged
            // published changes.
            result.Add(Name.WorkbenchUpdatePublishNotMerged, "No se puede actualizar el workbench '{0}' porque su última publicación ({1}) todavía no está combinada en '{2}'. Combina la publicación e inténtalo de nuevo, o actualiza descartando la publicación pendiente: se descartarán los cambios publicados no combinados.");
            result.Add(Name.WorkingModeDoesNotSupportUserPasswd, "El modo {0} no soporta configuración con usuario y password.");
            // The three valid modes are listed as literal words at the end of the text.
            result.Add(Name.WorkingModeNotInicialized, "Modo de trabajo con usuarios no inicializado. Debe ser uno de los siguientes: Name, Name+Id o LDAP.");
            result.Add(Name.WorkingModeNotSupported, "La configuración de usuarios {0} no está soportada en esta plataforma.");
            result.Add(Name.WorkspaceCheckinGateCheckFailed, "El estado del proyecto ha cambiado desde la última validación. El contenido no se puede publicar.");
            result.Add(Name.WorkspaceNameAlreadyInUse, "El nombre del espacio de trabajo '{0}' ya está en uso.");
            result.Add(Name.WorkspaceNoContentToPublish, "No hay contenido para publicar.");
            result.Add(Name.WorkspaceNotProperlyLinked, "El workspace no está correctamente vinculado.");
            result.Add(Name.WorkspaceRepAlreadyShared, "El espacio de trabajo '{0}' ya está compartido.");
            // {0} is the workspace locked by another concurrent operation, in single quotes.
            result.Add(Name.WorkspaceRepAlreadyLocked, "El espacio de trabajo '{0}' ya está bloqueado por otra operación concurrente.");
            // {0} is the workspace and {1} the user it is not shared with.
            result.Add(Name.WorkspaceShareNotFound, "El espacio de trabajo '{0}' no está compartido con el usuario '{1}'.");
            result.Add(Name.WorkspaceUvcsConnectionAlreadyExists, "La conexión UVCS '{0}' ya existe.");
            result.Add(Name.WorkspaceUvcsConnectionDoesntExist, "La conexión UVCS '{0}' no existe.");
            // {0} is the connection name and {1} and {2} the local and server ids; a mismatch
            // means the server has newer changes.
            result.Add(Name.WorkspaceUvcsConnectionMetadataOutOfDate, "No se pueden actualizar los metadatos de la conexión UVCS '{0}' porque hay nuevos cambios en el servidor (local id:{1}, server id:{2}).");
            result.Add(Name.WriteBlobError, "No se pueden escribir los datos de la revisión {0} (segmento {1}) en el repositorio {2}.");
            // Four pieces folded into one string; cs: precedes {1}, and {0} is the file. The
            // indented lines give a likely cause and the steps: undo, update, check in again.
            result.Add(Name.WrongParentInCheckin, "El fichero {0} no tiene el contenido que se espera respecto al changeset al que apunta el workspace (cs:{1}).\n"
                        + "        Probablemente se cambió el workspace a una rama distinta, pero el fichero tenía cambios locales, por lo que no se actualizó.\n"
                        + "        Unity VCS no puede hacer checkin del fichero porque sobrescribiría cambios de manera incorrecta.\n"
                        + "        Puede deshacer los cambios en el fichero, actualizarlo, y después tratar de hacerle checkin de nuevo.");
            // {0} is the file and {1} the parse error, which ends the message.
            result.Add(Name.XmlFileCorrupt, "El fichero {0} contiene errores y no puede usarse su configuración. Por favor, revise sus contenidos. Error: {1}");

            // {0} source changeset, {1} destination, {2} repository, the same order as
            // NoCommonAncestor above; the merge is refused because changes in the destination are
            // not allowed.
            result.Add(Name.MergeDstChangesNotAllowed, "No se puede llevar a cabo el merge desde el changeset origen {0} y el changeset destino {1} en el repositorio {2} porque hay cambios en el destino y estos no están permitidos.");
            result.Add(Name.FindAttrNotExist, "El tipo de objeto '{0}' no es válido en la consulta realizada.");
            // {1}, the field name, appears twice, which composite formatting allows. \" wraps {2},
            // the query, in double quotes; {0} is the rejected value and {3} the field type.
            // Traced with "x", "size", "q" and "int": "El valor 'x' no es válido para el campo
            // 'size' en la consulta "q". El campo 'size' es de tipo 'int'."
            result.Add(Name.FindAttrTypeWrong, "El valor '{0}' no es válido para el campo '{1}' en la consulta \"{2}\". El campo '{1}' es de tipo '{3}'.");
            // Same first three arguments as the entry above; {3} is here the list of accepted
            // values, after a colon.
            result.Add(Name.FindAttrTypeWrongValue, "El valor '{0}' no es válido para el campo '{1}' en la consulta \"{2}\". El campo '{1}' admite un valor de los siguientes: {3}");
            result.Add(Name.Incorrectspec, "Especificación de objeto incorrecta: {0}");
            result.Add(Name.NotValidCmPath, "La ruta especificada: {0} no es una ruta de servidor válida.");
            // {0} is the object type and {1} the field it cannot be sorted by.
            result.Add(Name.FindOrderbyNotValid, "El tipo de objeto {0} no pueder ordenar por {1}.");
            result.Add(Name.FindTypeNotExists, "El tipo de objeto {0} no existe");
            // No placeholder. States the rule that a guid list condition must be the only
            // condition in the query.
            result.Add(Name.FindListGuidConditionIsNotAlone, "La condición de la lista de guids no es compatible con ninguna otra condición. Esta condición sólo puede usarse si es la única condición.");
            result.Add(Name.FindParserError, "Error en la consulta: {0}");
            result.Add(Name.FindParserNullError, "La consulta especificada contiene errores");
            // No placeholder. A package cannot be built from a repository with missing data until
            // it is hydrated.
            result.Add(Name.ErrorPackageFromNodataRepo, "No se puede crear un paquete de replicación de un repositorio al que le faltan datos (datos replicados con la opción --nodata). Primero hay que hacer un hidrate en el repositorio origen.");
            result.Add(Name.ParentCommentOutDate, "El comentario que está tratando de responser ya no existe. Por favor actualice los comentarios de su review.");

            // operation descriptions
            result.Add(Name.NoneOperationName, "sin especificar");
            // Lower-case operation names, written to sit inside a sentence; some stay in their
            // English form while others are translated.
            result.Add(Name.AddOperationName, "añadir");
            result.Add(Name.CheckinOperationName, "checkin");
            result.Add(Name.CheckoutOperationName, "checkout");
            result.Add(Name.CopyOperationName, "copiar");
            result.Add(Name.MergeOperationName, "merge");
            result.Add(Name.MoveOperationName, "mover");
            result.Add(Name.RebaseOperationName, "rebase");
            result.Add(Name.RevertOperationName, "revertir");
            result.Add(Name.StatusOperationName, "estado");
            result.Add(Name.TestOperationName, "prueba");
            result.Add(Name.UndeleteOperationName, "recuperar");
            result.Add(Name.UndoOperationName, "undo");
            // Two different keys here begin with the same word: this one is the bare verb, and the
            // next adds "metadatos" to tell them apart.
            result.Add(Name.UpdateOperationName, "actualizar");
            result.Add(Name.UpgradeOperationName, "actualizar metadatos");

            // {0} is the branch in single quotes; the text asks to switch to another branch
            // because this one has no head.
            result.Add(Name.BranchWithNoHead, "La rama '{0}' no es válida porque no tiene un Head. Es necesario cambiar a otra rama.");
            // {1} appears before {0}: {0} is the branch and {1} its head. Traced with "main" and
            // 9: "El Head 9 de la rama 'main' ya no es válido."
            result.Add(Name.BranchHeadNotFound, "El Head {1} de la rama '{0}' ya no es válido. Probablemente fue borrado. Es necesario actualizar el espacio de trabajo.");
            // {0} is the database under backup; only reads are allowed while the backup runs.
            result.Add(Name.BackupInProgress, "El backup de la base de datos {0} está en progreso. Solo están permitidas operaciones de lectura en ella.");
            result.Add(Name.OrganizationReadonlyEnabled, "La organización '{0}' está en modo de solo lectura. Solo están permitidas operaciones de lectura en sus repositorios o configuración.");
            // {0} is the organization; {1} is placed after "Más información disponible en:" at the
            // end.
            result.Add(Name.OrganizationReadonlyEnabledUgoLimitExceeded, "La organización '{0}' ha superado el almacenamiento gratuito disponible y ahora está en modo de solo lectura. Solo están permitidas operaciones de lectura en sus repositorios o configuración. Por favor contacte con un administrador de su organización para actualizar su subscripción y poder continuar trabajando con Unity Version Control. Más información disponible en: {1}.");
            // No placeholder, unlike the organization form above; read-only applies here to the
            // whole server.
            result.Add(Name.ServerReadonlyEnabled, "El servidor está en modo de solo lectura. Solo están permitidas operaciones de lectura en sus repositorios o configuración.");
            result.Add(Name.OrganizationMigratedError, "La organizacion '{0}' fue migrada a otro servidor.");
            result.Add(Name.InvalidServerCertificateError, "El certificado del servidor no es válido.");
            result.Add(Name.DeleteChangesetNotAllowedOnGitSyncRep, "No se puede borrar un changeset en un repositorio sincronizado con Git.");
            result.Add(Name.MoveChangesetNotAllowedOnGitSyncRep, "No se puede mover un changeset en un repositorio sincronizado con Git.");
            result.Add(Name.CloudProviderTokenRequired, "Este servidor solo permite autenticación basada en tokens");
            // {0} is the organization and {1} the authentication type. The next entry reverses
            // that order, so arguments must follow each entry's own indices.
            result.Add(Name.CloudProviderProviderRequired, "La organización '{0}' no permite la autenticación de tipo '{1}'");
            // {0} is the authentication type and {1} the organization, the reverse of the entry
            // above.
            result.Add(Name.CloudProviderMissingProvider, "No se pudo encontrar una forma de renovar autenticación de tipo '{0}' para la organización '{1}'");
            result.Add(Name.CloudProviderInvalidTokenVersionDetected, "Versión de token incorrecta para conectarse a la organización '{0}'");
            result.Add(Name.FetchAllDeletedRevisionsError, "No se pudo replicar el repositorio, porque se borró algún changeset mientras se replicaba. Por favor inténtelo de nuevo.");
            // {0} is the branch in single quotes; the whole-repository form on the line above has
            // no placeholder.
            result.Add(Name.FetchBrDeletedRevisionsError, "No se pudo replicar la rama '{0}', porque se borró alguno de sus changesets mientras replicaba. Por favor inténtelo de nuevo.");
            result.Add(Name.MoveChangesetZeroNotAllowed, "No se puede mover changeset zero.");
            // {0} is the version text in single quotes; the next entry takes a numeric version ID
            // in the same position.
            result.Add(Name.UnknownReplicationPackageVersionString, "Versión de paquete de replicación '{0}' desconocido");
            result.Add(Name.UnknownReplicationPackageVersionNumber, "ID de versión de paquete de replicación '{0}' desconocido");
            result.Add(Name.CannotUpdateReviewStatus, "Sólo los revisores pueden cambiar el estado de la review.");
            // Returns the new dictionary. The method keeps no reference to it, so the caller owns
            // it and later changes affect only that instance.
            return result;
        }
    }
}
