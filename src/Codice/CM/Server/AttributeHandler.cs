/*
 * Handles attribute operations for a repository: creating, renaming and deleting attribute
 * definitions, setting and removing attribute values on objects, and reading them back. Each
 * method first reads the current state through DataQueryFactory and checks it against
 * InternalAttributes. It then writes through DataStoreFactory or the security object creator and
 * records an audit entry. Reads hide internal attributes by returning null or empty results.
 * Writes that target an internal attribute return without changing anything, while creating or
 * renaming to an internal name raises ATT_ALREADY_EXISTS.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class AttributeHandler : IChain, IServerAttributeHandler, ICmService
    {
        /// <summary>
        /// Stores dst only when the interface name is exactly IServerAttributeHandler and no
        /// handler is stored yet, so later calls never replace the first one; dst must implement
        /// that interface or the cast throws InvalidCastException.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IServerAttributeHandler" && mChained == null)
                mChained = (IServerAttributeHandler)dst;
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent calls set the flag once and any later
        /// call returns early.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;
            mbIsInitialized = true;
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        public AttributeInfo CreateAttribute(
            uint orgId,
            RepId repId,
            AttributeInfo attrInfo,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Both the GUID and the name are checked, and a clash with an internal attribute is
            // reported as already existing rather than as forbidden.
            if (InternalAttributes.IsInternal(attrInfo.GUID) ||
                InternalAttributes.IsInternal(attrInfo.Name))
            {
                throw new CmException(
                    "ATT_ALREADY_EXISTS",
                    attrInfo.Name);
            }

            // Names are unique within the repository, so an existing definition with this name
            // refuses the create with the same error.
            AttributeInfo existing = DataQueryFactory.Get().GetAttributeInfo(orgId, repId, attrInfo.Name);
            if (existing != null)
            {
                throw new CmException(
                    "ATT_ALREADY_EXISTS",
                    attrInfo.Name);
            }

            CreateImportAuthor.ForRepId(orgId, repId, user, author);

            // A fresh GUID is generated here, so attrInfo's GUID only feeds the internal check
            // above; the creator is author when given, otherwise the calling user.
            AttributeInfo attrInfoResult = SecurityManager.SecurityFactory.GetObjectCreator().CreateAttribute(
                orgId, repId, attrInfo.Name, attrInfo.Comment, Guid.NewGuid(), author ?? user, trId);

            Codice.Audit.Log.Write(
                Codice.Audit.Action.Modify, orgId, repId, user, clientMachine, "New attribute: '{0}' ({1})",
                attrInfoResult.Name, attrInfoResult.Id);

            return attrInfoResult;
        }

        public void DeleteAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Loaded before deletion so its name is still available for the audit line.
            AttributeInfo attr = DataQueryFactory.Get().GetAttributeInfo(orgId, repId, attributeId, trId);

            // An unknown id still reaches DeleteAttributeFull; only internal definitions are
            // skipped.
            if (attr != null && InternalAttributes.IsInternal(attr.GUID))
                return;

            DataStoreFactory.Get().DeleteAttributeFull(orgId, repId, attributeId);

            // No audit entry for an id without a definition, since there is no name to log.
            if (attr == null)
                return;
            Codice.Audit.Log.Write(
                Codice.Audit.Action.Delete, orgId, repId, user, clientMachine, "Attribute deleted: '{0}' ({1})",
                attr.Name, attributeId);
        }

        public void RenameAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (InternalAttributes.IsInternal(newName))
            {
                throw new CmException(
                    "ATT_ALREADY_EXISTS",
                    newName);
            }

            // Uniqueness is checked before loading the attribute, so renaming to a name in use
            // throws even when attributeId does not exist, and renaming to its own current name
            // throws too.
            AttributeInfo existing = DataQueryFactory.Get().GetAttributeInfo(orgId, repId, newName);
            if (existing != null)
            {
                throw new CmException(
                    "ATT_ALREADY_EXISTS",
                    newName);
            }

            AttributeInfo attr = DataQueryFactory.Get().GetAttributeInfo(orgId, repId, attributeId, trId);

            // A missing or internal attribute makes the rename a silent no-op.
            if (attr == null || InternalAttributes.IsInternal(attr.GUID))
                return;

            DataStoreFactory.Get().RenameAttribute(orgId, repId, attributeId, newName);

            Codice.Audit.Log.Write(
                Codice.Audit.Action.Modify, orgId, repId, user, clientMachine,
                "Attribute '{0}' renamed to '{1}' ({2})",
                attr.Name, newName, attributeId);
        }

        public void AddAttributesToObjects(
            uint orgId,
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Loaded once and shared by every per-object call below.
            AttributeInfo attribute = DataQueryFactory.Get().GetAttributeInfo(orgId, repId, attributeId, trId);
            if (attribute == null || InternalAttributes.IsInternal(attribute.GUID))
            {
                return;
            }

            // objectIds and attributeValues are paired by index, so attributeValues must be at
            // least as long as objectIds or the loop throws IndexOutOfRangeException.
            for (int i = 0; i < objectIds.Length; i++)
            {
                AddAttributeToObject(orgId, repId, attribute, objectIds[i], attributeValues[i],
                	author, trId, user, clientMachine);
            }
        }

        public void DeleteAttributeFromObject(
            uint orgId,
            RepId repId,
            long objectId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            AttributeRealizationInfo attrRealization = DataQueryFactory.Get().FindAttributeRealizationForObject(
                orgId, repId, attributeId, objectId);

            // A missing value throws before the internal check, so that check only applies to
            // values that exist.
            if (attrRealization == null)
                throw new CmException("ATTR_NOT_FOUND");

            AttributeInfo attrInfo = DataQueryFactory.Get().GetAttributeInfo(orgId, repId, attributeId, trId);

            // Removal still happens when the definition cannot be loaded; only the audit entry is
            // skipped then.
            if (attrInfo != null && InternalAttributes.IsInternal(attrInfo.GUID))
                return;

            DataStoreFactory.Get().RemoveAttributeRealization(orgId, repId, attrRealization.Id);
            if (attrInfo == null)
                return;

            Codice.Audit.Log.Write(
                Codice.Audit.Action.Delete, orgId, repId, user, clientMachine,
                "Attribute '{0}' ({1}) removed from object {2}. Value was '{3}'", attrInfo.Name, attrInfo.Id,
                attrRealization.SourceObject.Id, attrRealization.Value);
        }

        public AttributeInfo GetAttributeInfo(
            uint orgId,
            RepId repId,
            long attributeId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            AttributeInfo attrInfo = DataQueryFactory.Get().GetAttributeInfo(orgId, repId, attributeId, trId);
            // An internal definition gives null, the same result as an unknown id.
            return attrInfo != null && !InternalAttributes.IsInternal(attrInfo.GUID) ? attrInfo : null;
        }

        public IList GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            IList objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            List<long> objectIds = new List<long>(objIds.Count);

            // Each element must be a boxed long; the foreach cast throws InvalidCastException for
            // anything else, a boxed int included.
            foreach (long el in objIds)
                objectIds.Add(el);

            List<AttributeRealizationInfo> resultList =
                DataQueryFactory.Get().FindAttributeRealizationForObjects(orgId, repId, objectIds);

            // Walks backwards so RemoveAt does not shift indexes still to be visited; internal
            // values are matched by attribute name here, not GUID.
            for (int i = resultList.Count - 1; i >= 0; i--)
            {
                if (InternalAttributes.IsInternal(resultList[i].AttributeName))
                    resultList.RemoveAt(i);
            }

            return resultList;
        }

        public AttributeInfo GetAttributeInfoByName(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (InternalAttributes.IsInternal(attributeName))
                return null;
            return DataQueryFactory.Get().GetAttributeInfo(orgId, repId, attributeName);
        }

        public IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            string attribute,
            IList<long> objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Keeps one entry per requested object, e.g. three ids with an internal name give
            // [null, null, null].
            if (InternalAttributes.IsInternal(attribute))
                return Enumerable.Repeat<AttributeRealizationInfo>(
                    null,
                    objIds.Count).ToList();

            return DataQueryFactory.Get().FindAttributeRealizationForObjects(
                orgId, repId, attribute, new List<long>(objIds));
        }

        public IList GetValuesForAttribute(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // An internal name gives an empty list rather than null.
            if (InternalAttributes.IsInternal(attributeName))
                return new List<string>(0);
            return DataQueryFactory.Get().GetValuesForAttribute(orgId, repId, attributeName);
        }

        private static void AddAttributeToObject(
            uint orgId,
            RepId repId,
            AttributeInfo attribute,
            long objectId,
            string attributeValue,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // An existing value for this attribute on this object is overwritten and stamped with
            // the current server time; otherwise a new realization is created with author ?? user
            // as creator.
            AttributeRealizationInfo attrRealization =
                DataQueryFactory.Get().FindAttributeRealizationForObject(orgId, repId, attribute.Id, objectId);

            if (attrRealization != null)
            {
                DataStoreFactory.Get().UpdateAttributeRealization(
                    orgId, repId, attrRealization.Id, attributeValue, SystemDateTime.GetDateTime(), trId);

                Codice.Audit.Log.Write(
                    Codice.Audit.Action.Modify, orgId, repId, user, clientMachine,
                    "Attribute '{0}' ({1}) updated on object {2}. New value: {3}", attribute.Name, attribute.Id,
                    attrRealization.SourceObject.Id, attributeValue);
            }
            else
            {
                CreateImportAuthor.ForRepId(orgId, repId, user, author);

                SecurityManager.SecurityFactory.GetObjectCreator().CreateAttributeRealization(
                    orgId, repId, attribute.Id, objectId, attributeValue, author ?? user, trId);

                Codice.Audit.Log.Write(
                    Codice.Audit.Action.Modify, orgId, repId, user, clientMachine,
                    "Attribute '{0}' ({1}) added to object {2}. Value: {3}", attribute.Name, attribute.Id,
                    objectId, attributeValue);
            }
        }

        private IServerAttributeHandler mChained;
        private bool mbIsInitialized = false;

        private static readonly ILog mLog = LogManager.GetLogger(
            typeof(MarkerHandler));
    }
}
