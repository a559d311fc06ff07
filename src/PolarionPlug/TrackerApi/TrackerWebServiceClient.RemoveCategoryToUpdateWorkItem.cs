/*
 * Sends tracker web service requests that remove links, categories and planning constraints, reset
 * workflows, reuse documents and modules, and set or update comments, fields, attachments,
 * baselines, modules and work items. Each operation is reached through four members. An explicit
 * interface member passes a request wrapper to the ClientBase channel. A public overload builds
 * that wrapper from plain arguments and returns the reply's field when the reply has one. An async
 * pair does the same but returns the whole reply wrapper inside a Task. Every call goes through
 * the one channel owned by this client instance, which OpenAsync and CloseAsync open and close.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace PolarionPlug.TrackerApi
{
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService
    {

        /// <summary>
        /// Explicit implementation of the contract member, reachable only through a
        /// TrackerWebService reference, which is why the public overload casts this to the
        /// interface. The attribute keeps it out of default code completion. It hands the prepared
        /// request to base.Channel, the proxy ClientBase creates for the contract, and returns the
        /// reply wrapper untouched, so any exception raised by the channel reaches the caller
        /// unchanged.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        removeCategoryResponse TrackerWebService.removeCategory(removeCategoryRequest request)
        {
            return base.Channel.removeCategory(request);
        }

        /// <summary>
        /// Builds the request wrapper from its two arguments and returns the reply's
        /// removeCategoryReturn flag. For example, removeCategory("wi-1", "cat-a") sends a request
        /// with workitemURI "wi-1" and categoryId "cat-a", then returns whatever bool the service
        /// put in the reply. No argument is checked here, so a null string is placed in the request
        /// as it is, and any rejection has to come from the service.
        /// </summary>
        public bool removeCategory(string workitemURI, string categoryId)
        {
            // A new request object is made for every call, so two calls running at the same time
            // on this client never share request state.
            removeCategoryRequest inValue = new removeCategoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.categoryId = categoryId;
            // The cast is required. The wrapper-taking member is implemented explicitly, so this
            // call would not bind on the class type. Through the interface it reaches the explicit
            // member above and from there the channel.
            removeCategoryResponse retVal = ((TrackerWebService)(this)).removeCategory(inValue);
            // The flag is passed back as received; this method gives true or false no meaning of
            // its own.
            return retVal.removeCategoryReturn;
        }

        /// <summary>
        /// Task-returning twin of the explicit member. It returns the channel's Task directly, so
        /// that Task completes with the reply wrapper or faults with the channel's exception.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeCategoryResponse> TrackerWebService.removeCategoryAsync(removeCategoryRequest request)
        {
            return base.Channel.removeCategoryAsync(request);
        }

        /// <summary>
        /// Unlike the blocking overload, this returns the whole removeCategoryResponse, so a caller
        /// awaiting it must read removeCategoryReturn itself. Nothing is awaited here; the Task
        /// from the interface call is passed through unchanged.
        /// </summary>
        public System.Threading.Tasks.Task<removeCategoryResponse> removeCategoryAsync(string workitemURI, string categoryId)
        {
            removeCategoryRequest inValue = new removeCategoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.categoryId = categoryId;
            return ((TrackerWebService)(this)).removeCategoryAsync(inValue);
        }

        /// <summary>
        /// Same forwarding as the other explicit members, here for the request that carries a
        /// repository name as well as a revision.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        removeExternalLinkedRevisionResponse TrackerWebService.removeExternalLinkedRevision(removeExternalLinkedRevisionRequest request)
        {
            return base.Channel.removeExternalLinkedRevision(request);
        }

        /// <summary>
        /// Fills workitemURI, repositoryName and revisionId in parameter order. All three are
        /// strings, so swapping repositoryName and revisionId at a call site still compiles and
        /// sends the values in the wrong fields. For instance, ("wi-1", "repo", "r42") yields
        /// repositoryName "repo" and revisionId "r42".
        /// </summary>
        public bool removeExternalLinkedRevision(string workitemURI, string repositoryName, string revisionId)
        {
            removeExternalLinkedRevisionRequest inValue = new removeExternalLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            removeExternalLinkedRevisionResponse retVal = ((TrackerWebService)(this)).removeExternalLinkedRevision(inValue);
            return retVal.removeExternalLinkedRevisionReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeExternalLinkedRevisionResponse> TrackerWebService.removeExternalLinkedRevisionAsync(removeExternalLinkedRevisionRequest request)
        {
            return base.Channel.removeExternalLinkedRevisionAsync(request);
        }

        /// <summary>
        /// Returns the raw reply wrapper. To get the flag the blocking overload returns, read
        /// removeExternalLinkedRevisionReturn from the awaited result.
        /// </summary>
        public System.Threading.Tasks.Task<removeExternalLinkedRevisionResponse> removeExternalLinkedRevisionAsync(string workitemURI, string repositoryName, string revisionId)
        {
            removeExternalLinkedRevisionRequest inValue = new removeExternalLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            return ((TrackerWebService)(this)).removeExternalLinkedRevisionAsync(inValue);
        }

        /// <summary>
        /// Passes the request, including its EnumOptionId role, to the channel as is. The role is
        /// sent with the request and is not looked up or resolved on the client side.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        removeExternallyLinkedItemResponse TrackerWebService.removeExternallyLinkedItem(removeExternallyLinkedItemRequest request)
        {
            return base.Channel.removeExternallyLinkedItem(request);
        }

        /// <summary>
        /// The role argument is sent with the two work item URIs. The method does not test role for
        /// null or compare it with any known value; it only assigns it to the request.
        /// </summary>
        public bool removeExternallyLinkedItem(string workitemURI, string linkedExternalWorkitemURI, EnumOptionId role)
        {
            removeExternallyLinkedItemRequest inValue = new removeExternallyLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedExternalWorkitemURI = linkedExternalWorkitemURI;
            inValue.role = role;
            removeExternallyLinkedItemResponse retVal = ((TrackerWebService)(this)).removeExternallyLinkedItem(inValue);
            return retVal.removeExternallyLinkedItemReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeExternallyLinkedItemResponse> TrackerWebService.removeExternallyLinkedItemAsync(removeExternallyLinkedItemRequest request)
        {
            return base.Channel.removeExternallyLinkedItemAsync(request);
        }

        /// <summary>
        /// Carries the same three fields as the blocking overload. The awaited
        /// removeExternallyLinkedItemResponse holds removeExternallyLinkedItemReturn.
        /// </summary>
        public System.Threading.Tasks.Task<removeExternallyLinkedItemResponse> removeExternallyLinkedItemAsync(string workitemURI, string linkedExternalWorkitemURI, EnumOptionId role)
        {
            removeExternallyLinkedItemRequest inValue = new removeExternallyLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedExternalWorkitemURI = linkedExternalWorkitemURI;
            inValue.role = role;
            return ((TrackerWebService)(this)).removeExternallyLinkedItemAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        removeHyperlinkResponse TrackerWebService.removeHyperlink(removeHyperlinkRequest request)
        {
            return base.Channel.removeHyperlink(request);
        }

        /// <summary>
        /// Sends workitemURI and url, then returns removeHyperlinkReturn. The url is a plain string
        /// that is neither parsed nor normalised here, so the service receives exactly the text
        /// given.
        /// </summary>
        public bool removeHyperlink(string workitemURI, string url)
        {
            removeHyperlinkRequest inValue = new removeHyperlinkRequest();
            inValue.workitemURI = workitemURI;
            inValue.url = url;
            removeHyperlinkResponse retVal = ((TrackerWebService)(this)).removeHyperlink(inValue);
            return retVal.removeHyperlinkReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeHyperlinkResponse> TrackerWebService.removeHyperlinkAsync(removeHyperlinkRequest request)
        {
            return base.Channel.removeHyperlinkAsync(request);
        }

        /// <summary>
        /// Builds the same two-field request, but leaves unwrapping removeHyperlinkReturn to
        /// whoever awaits the Task.
        /// </summary>
        public System.Threading.Tasks.Task<removeHyperlinkResponse> removeHyperlinkAsync(string workitemURI, string url)
        {
            removeHyperlinkRequest inValue = new removeHyperlinkRequest();
            inValue.workitemURI = workitemURI;
            inValue.url = url;
            return ((TrackerWebService)(this)).removeHyperlinkAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        removeLinkedItemResponse TrackerWebService.removeLinkedItem(removeLinkedItemRequest request)
        {
            return base.Channel.removeLinkedItem(request);
        }

        /// <summary>
        /// Same shape as removeExternallyLinkedItem, with linkedItemURI in place of the external
        /// URI. The two requests are separate types, so calling the wrong method places the URI in
        /// a different request field.
        /// </summary>
        public bool removeLinkedItem(string workitemURI, string linkedItemURI, EnumOptionId role)
        {
            removeLinkedItemRequest inValue = new removeLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedItemURI = linkedItemURI;
            inValue.role = role;
            removeLinkedItemResponse retVal = ((TrackerWebService)(this)).removeLinkedItem(inValue);
            return retVal.removeLinkedItemReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeLinkedItemResponse> TrackerWebService.removeLinkedItemAsync(removeLinkedItemRequest request)
        {
            return base.Channel.removeLinkedItemAsync(request);
        }

        /// <summary>
        /// Async form with the same three fields; the awaited reply wrapper carries
        /// removeLinkedItemReturn.
        /// </summary>
        public System.Threading.Tasks.Task<removeLinkedItemResponse> removeLinkedItemAsync(string workitemURI, string linkedItemURI, EnumOptionId role)
        {
            removeLinkedItemRequest inValue = new removeLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedItemURI = linkedItemURI;
            inValue.role = role;
            return ((TrackerWebService)(this)).removeLinkedItemAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        removeLinkedRevisionResponse TrackerWebService.removeLinkedRevision(removeLinkedRevisionRequest request)
        {
            return base.Channel.removeLinkedRevision(request);
        }

        /// <summary>
        /// Takes only workitemURI and revisionId. Unlike removeExternalLinkedRevision, this request
        /// has no repositoryName.
        /// </summary>
        public bool removeLinkedRevision(string workitemURI, string revisionId)
        {
            removeLinkedRevisionRequest inValue = new removeLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.revisionId = revisionId;
            removeLinkedRevisionResponse retVal = ((TrackerWebService)(this)).removeLinkedRevision(inValue);
            return retVal.removeLinkedRevisionReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeLinkedRevisionResponse> TrackerWebService.removeLinkedRevisionAsync(removeLinkedRevisionRequest request)
        {
            return base.Channel.removeLinkedRevisionAsync(request);
        }

        /// <summary>
        /// The async form builds the same two-field request and returns the unread reply wrapper.
        /// </summary>
        public System.Threading.Tasks.Task<removeLinkedRevisionResponse> removeLinkedRevisionAsync(string workitemURI, string revisionId)
        {
            removeLinkedRevisionRequest inValue = new removeLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.revisionId = revisionId;
            return ((TrackerWebService)(this)).removeLinkedRevisionAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        removePlaningConstraintResponse TrackerWebService.removePlaningConstraint(removePlaningConstraintRequest request)
        {
            return base.Channel.removePlaningConstraint(request);
        }

        /// <summary>
        /// Sends the work item URI, a date and a constraint option, then returns
        /// removePlaningConstraintReturn.
        /// </summary>
        public bool removePlaningConstraint(string workitemURI, System.DateTime date, EnumOptionId constraint)
        {
            removePlaningConstraintRequest inValue = new removePlaningConstraintRequest();
            inValue.workitemURI = workitemURI;
            // DateTime is a value type and cannot be null. A default(DateTime) left in an unset
            // variable is therefore still assigned here as a real date, and its Kind goes along
            // with the value.
            inValue.date = date;
            inValue.constraint = constraint;
            removePlaningConstraintResponse retVal = ((TrackerWebService)(this)).removePlaningConstraint(inValue);
            return retVal.removePlaningConstraintReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removePlaningConstraintResponse> TrackerWebService.removePlaningConstraintAsync(removePlaningConstraintRequest request)
        {
            return base.Channel.removePlaningConstraintAsync(request);
        }

        /// <summary>
        /// Async form with the same date and constraint fields; read removePlaningConstraintReturn
        /// from the awaited reply.
        /// </summary>
        public System.Threading.Tasks.Task<removePlaningConstraintResponse> removePlaningConstraintAsync(string workitemURI, System.DateTime date, EnumOptionId constraint)
        {
            removePlaningConstraintRequest inValue = new removePlaningConstraintRequest();
            inValue.workitemURI = workitemURI;
            inValue.date = date;
            inValue.constraint = constraint;
            return ((TrackerWebService)(this)).removePlaningConstraintAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        resetWorkflowResponse TrackerWebService.resetWorkflow(resetWorkflowRequest request)
        {
            return base.Channel.resetWorkflow(request);
        }

        /// <summary>
        /// Returns nothing. The reply wrapper is not read for any value, so success means only that
        /// the call came back without an exception.
        /// </summary>
        public void resetWorkflow(string workflowObjectURI)
        {
            resetWorkflowRequest inValue = new resetWorkflowRequest();
            inValue.workflowObjectURI = workflowObjectURI;
            resetWorkflowResponse retVal = ((TrackerWebService)(this)).resetWorkflow(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<resetWorkflowResponse> TrackerWebService.resetWorkflowAsync(resetWorkflowRequest request)
        {
            return base.Channel.resetWorkflowAsync(request);
        }

        /// <summary>
        /// The blocking overload reads no value from this reply. Awaiting the Task is still how a
        /// caller learns that the reset finished or failed.
        /// </summary>
        public System.Threading.Tasks.Task<resetWorkflowResponse> resetWorkflowAsync(string workflowObjectURI)
        {
            resetWorkflowRequest inValue = new resetWorkflowRequest();
            inValue.workflowObjectURI = workflowObjectURI;
            return ((TrackerWebService)(this)).resetWorkflowAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        reuseDocumentResponse TrackerWebService.reuseDocument(reuseDocumentRequest request)
        {
            return base.Channel.reuseDocument(request);
        }

        /// <summary>
        /// Packs all eight arguments into one request and returns the reuseDocumentReturn string
        /// from the reply. Parameter order matters: sourceURI, targetProjectId, targetLocation,
        /// targetName and targetTitle are all strings, so a call that swaps two of them compiles
        /// and sends them in the wrong fields.
        /// </summary>
        public string reuseDocument(string sourceURI, string targetProjectId, string targetLocation, string targetName, string targetTitle, bool updateTitleInDocument, EnumOptionId linkRole, string[] derivedFields)
        {
            reuseDocumentRequest inValue = new reuseDocumentRequest();
            inValue.sourceURI = sourceURI;
            inValue.targetProjectId = targetProjectId;
            inValue.targetLocation = targetLocation;
            inValue.targetName = targetName;
            inValue.targetTitle = targetTitle;
            inValue.updateTitleInDocument = updateTitleInDocument;
            inValue.linkRole = linkRole;
            // derivedFields is assigned as given. A null array and an empty array are different
            // values in the request, so the caller decides which one is sent.
            inValue.derivedFields = derivedFields;
            reuseDocumentResponse retVal = ((TrackerWebService)(this)).reuseDocument(inValue);
            return retVal.reuseDocumentReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<reuseDocumentResponse> TrackerWebService.reuseDocumentAsync(reuseDocumentRequest request)
        {
            return base.Channel.reuseDocumentAsync(request);
        }

        /// <summary>
        /// Same eight fields as the blocking overload. Read reuseDocumentReturn from the awaited
        /// reply to get the string.
        /// </summary>
        public System.Threading.Tasks.Task<reuseDocumentResponse> reuseDocumentAsync(string sourceURI, string targetProjectId, string targetLocation, string targetName, string targetTitle, bool updateTitleInDocument, EnumOptionId linkRole, string[] derivedFields)
        {
            reuseDocumentRequest inValue = new reuseDocumentRequest();
            inValue.sourceURI = sourceURI;
            inValue.targetProjectId = targetProjectId;
            inValue.targetLocation = targetLocation;
            inValue.targetName = targetName;
            inValue.targetTitle = targetTitle;
            inValue.updateTitleInDocument = updateTitleInDocument;
            inValue.linkRole = linkRole;
            inValue.derivedFields = derivedFields;
            return ((TrackerWebService)(this)).reuseDocumentAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        reuseModuleResponse TrackerWebService.reuseModule(reuseModuleRequest request)
        {
            return base.Channel.reuseModule(request);
        }

        /// <summary>
        /// Differs from reuseDocument: it takes fields and exceptFields as well as derivedFields,
        /// and has no targetTitle or updateTitleInDocument. The three string arrays sit next to
        /// each other, so their order at the call site decides which list becomes fields,
        /// exceptFields or derivedFields.
        /// </summary>
        public string reuseModule(string sourceURI, string targetProjectId, string targetLocation, string targetName, EnumOptionId linkRole, string[] fields, string[] exceptFields, string[] derivedFields)
        {
            reuseModuleRequest inValue = new reuseModuleRequest();
            inValue.sourceURI = sourceURI;
            inValue.targetProjectId = targetProjectId;
            inValue.targetLocation = targetLocation;
            inValue.targetName = targetName;
            inValue.linkRole = linkRole;
            inValue.fields = fields;
            inValue.exceptFields = exceptFields;
            inValue.derivedFields = derivedFields;
            reuseModuleResponse retVal = ((TrackerWebService)(this)).reuseModule(inValue);
            // This returns the reply's reuseModuleReturn string; nothing else from the reply is
            // kept.
            return retVal.reuseModuleReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<reuseModuleResponse> TrackerWebService.reuseModuleAsync(reuseModuleRequest request)
        {
            return base.Channel.reuseModuleAsync(request);
        }

        /// <summary>
        /// The async form fills the same eight fields and leaves reuseModuleReturn inside the reply
        /// wrapper.
        /// </summary>
        public System.Threading.Tasks.Task<reuseModuleResponse> reuseModuleAsync(string sourceURI, string targetProjectId, string targetLocation, string targetName, EnumOptionId linkRole, string[] fields, string[] exceptFields, string[] derivedFields)
        {
            reuseModuleRequest inValue = new reuseModuleRequest();
            inValue.sourceURI = sourceURI;
            inValue.targetProjectId = targetProjectId;
            inValue.targetLocation = targetLocation;
            inValue.targetName = targetName;
            inValue.linkRole = linkRole;
            inValue.fields = fields;
            inValue.exceptFields = exceptFields;
            inValue.derivedFields = derivedFields;
            return ((TrackerWebService)(this)).reuseModuleAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        setCommentTagsResponse TrackerWebService.setCommentTags(setCommentTagsRequest request)
        {
            return base.Channel.setCommentTags(request);
        }

        /// <summary>
        /// Sends the whole tags array for one comment in a single request. The method does not
        /// combine it with the comment's existing tags; it sends only what it is given.
        /// </summary>
        public void setCommentTags(string commentURI, EnumOptionId[] tags)
        {
            setCommentTagsRequest inValue = new setCommentTagsRequest();
            inValue.commentURI = commentURI;
            inValue.tags = tags;
            setCommentTagsResponse retVal = ((TrackerWebService)(this)).setCommentTags(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setCommentTagsResponse> TrackerWebService.setCommentTagsAsync(setCommentTagsRequest request)
        {
            return base.Channel.setCommentTagsAsync(request);
        }

        public System.Threading.Tasks.Task<setCommentTagsResponse> setCommentTagsAsync(string commentURI, EnumOptionId[] tags)
        {
            setCommentTagsRequest inValue = new setCommentTagsRequest();
            inValue.commentURI = commentURI;
            inValue.tags = tags;
            return ((TrackerWebService)(this)).setCommentTagsAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        setCustomFieldResponse TrackerWebService.setCustomField(setCustomFieldRequest request)
        {
            return base.Channel.setCustomField(request);
        }

        /// <summary>
        /// The CustomField object is sent whole, so the request carries whatever its properties
        /// hold when the call serialises it. Set every needed property before calling.
        /// </summary>
        public void setCustomField(PolarionPlug.TrackerApi.CustomField customField)
        {
            setCustomFieldRequest inValue = new setCustomFieldRequest();
            inValue.customField = customField;
            setCustomFieldResponse retVal = ((TrackerWebService)(this)).setCustomField(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setCustomFieldResponse> TrackerWebService.setCustomFieldAsync(setCustomFieldRequest request)
        {
            return base.Channel.setCustomFieldAsync(request);
        }

        /// <summary>
        /// Async form of the same call; the caller must not change customField until the Task
        /// completes, because the request refers to that same object.
        /// </summary>
        public System.Threading.Tasks.Task<setCustomFieldResponse> setCustomFieldAsync(PolarionPlug.TrackerApi.CustomField customField)
        {
            setCustomFieldRequest inValue = new setCustomFieldRequest();
            inValue.customField = customField;
            return ((TrackerWebService)(this)).setCustomFieldAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        setFieldsNullResponse TrackerWebService.setFieldsNull(setFieldsNullRequest request)
        {
            return base.Channel.setFieldsNull(request);
        }

        /// <summary>
        /// Sends field names as strings together with the work item URI. Names are not checked on
        /// the client side, so a misspelt field name is not caught here.
        /// </summary>
        public void setFieldsNull(string workitemURI, string[] fields)
        {
            setFieldsNullRequest inValue = new setFieldsNullRequest();
            inValue.workitemURI = workitemURI;
            inValue.fields = fields;
            setFieldsNullResponse retVal = ((TrackerWebService)(this)).setFieldsNull(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setFieldsNullResponse> TrackerWebService.setFieldsNullAsync(setFieldsNullRequest request)
        {
            return base.Channel.setFieldsNullAsync(request);
        }

        /// <summary>
        /// The fields array passed to this async form is the one the request uses, so it should not
        /// be changed while the Task is running.
        /// </summary>
        public System.Threading.Tasks.Task<setFieldsNullResponse> setFieldsNullAsync(string workitemURI, string[] fields)
        {
            setFieldsNullRequest inValue = new setFieldsNullRequest();
            inValue.workitemURI = workitemURI;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).setFieldsNullAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        setLocalizedWorkItemDescriptionResponse TrackerWebService.setLocalizedWorkItemDescription(setLocalizedWorkItemDescriptionRequest request)
        {
            return base.Channel.setLocalizedWorkItemDescription(request);
        }

        /// <summary>
        /// uri, language and description go into the request as given. Here description is a Text
        /// object, not a plain string like the title passed to setLocalizedWorkItemTitle.
        /// </summary>
        public void setLocalizedWorkItemDescription(string uri, string language, PolarionPlug.TrackerApi.Text description)
        {
            setLocalizedWorkItemDescriptionRequest inValue = new setLocalizedWorkItemDescriptionRequest();
            inValue.uri = uri;
            inValue.language = language;
            inValue.description = description;
            setLocalizedWorkItemDescriptionResponse retVal = ((TrackerWebService)(this)).setLocalizedWorkItemDescription(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setLocalizedWorkItemDescriptionResponse> TrackerWebService.setLocalizedWorkItemDescriptionAsync(setLocalizedWorkItemDescriptionRequest request)
        {
            return base.Channel.setLocalizedWorkItemDescriptionAsync(request);
        }

        public System.Threading.Tasks.Task<setLocalizedWorkItemDescriptionResponse> setLocalizedWorkItemDescriptionAsync(string uri, string language, PolarionPlug.TrackerApi.Text description)
        {
            setLocalizedWorkItemDescriptionRequest inValue = new setLocalizedWorkItemDescriptionRequest();
            inValue.uri = uri;
            inValue.language = language;
            inValue.description = description;
            return ((TrackerWebService)(this)).setLocalizedWorkItemDescriptionAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        setLocalizedWorkItemTitleResponse TrackerWebService.setLocalizedWorkItemTitle(setLocalizedWorkItemTitleRequest request)
        {
            return base.Channel.setLocalizedWorkItemTitle(request);
        }

        /// <summary>
        /// Same three-field pattern as the description setter, but title is a plain string.
        /// </summary>
        public void setLocalizedWorkItemTitle(string uri, string language, string title)
        {
            setLocalizedWorkItemTitleRequest inValue = new setLocalizedWorkItemTitleRequest();
            inValue.uri = uri;
            inValue.language = language;
            inValue.title = title;
            setLocalizedWorkItemTitleResponse retVal = ((TrackerWebService)(this)).setLocalizedWorkItemTitle(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setLocalizedWorkItemTitleResponse> TrackerWebService.setLocalizedWorkItemTitleAsync(setLocalizedWorkItemTitleRequest request)
        {
            return base.Channel.setLocalizedWorkItemTitleAsync(request);
        }

        /// <summary>
        /// Async form; the Task's reply wrapper is not read by the blocking overload either, so
        /// awaiting it only reports completion or failure.
        /// </summary>
        public System.Threading.Tasks.Task<setLocalizedWorkItemTitleResponse> setLocalizedWorkItemTitleAsync(string uri, string language, string title)
        {
            setLocalizedWorkItemTitleRequest inValue = new setLocalizedWorkItemTitleRequest();
            inValue.uri = uri;
            inValue.language = language;
            inValue.title = title;
            return ((TrackerWebService)(this)).setLocalizedWorkItemTitleAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        setResolvedCommentResponse TrackerWebService.setResolvedComment(setResolvedCommentRequest request)
        {
            return base.Channel.setResolvedComment(request);
        }

        /// <summary>
        /// resolved is a plain bool, so this one method sets the flag or clears it. Passing false
        /// puts false in the request; it is not skipped.
        /// </summary>
        public void setResolvedComment(string commentURI, bool resolved)
        {
            setResolvedCommentRequest inValue = new setResolvedCommentRequest();
            inValue.commentURI = commentURI;
            inValue.resolved = resolved;
            setResolvedCommentResponse retVal = ((TrackerWebService)(this)).setResolvedComment(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setResolvedCommentResponse> TrackerWebService.setResolvedCommentAsync(setResolvedCommentRequest request)
        {
            return base.Channel.setResolvedCommentAsync(request);
        }

        public System.Threading.Tasks.Task<setResolvedCommentResponse> setResolvedCommentAsync(string commentURI, bool resolved)
        {
            setResolvedCommentRequest inValue = new setResolvedCommentRequest();
            inValue.commentURI = commentURI;
            inValue.resolved = resolved;
            return ((TrackerWebService)(this)).setResolvedCommentAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        updateAttachmentResponse TrackerWebService.updateAttachment(updateAttachmentRequest request)
        {
            return base.Channel.updateAttachment(request);
        }

        /// <summary>
        /// The data byte array is assigned to the request and goes out in the same message as the
        /// other four fields. The whole attachment is therefore held in memory and sent at once, so
        /// a large file makes a single large request.
        /// </summary>
        public void updateAttachment(string workitemURI, string id, string fileName, string title, byte[] data)
        {
            updateAttachmentRequest inValue = new updateAttachmentRequest();
            inValue.workitemURI = workitemURI;
            inValue.id = id;
            inValue.fileName = fileName;
            inValue.title = title;
            inValue.data = data;
            updateAttachmentResponse retVal = ((TrackerWebService)(this)).updateAttachment(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<updateAttachmentResponse> TrackerWebService.updateAttachmentAsync(updateAttachmentRequest request)
        {
            return base.Channel.updateAttachmentAsync(request);
        }

        /// <summary>
        /// The async form holds a reference to the same data array until the Task completes, so the
        /// buffer should not be reused or cleared before then.
        /// </summary>
        public System.Threading.Tasks.Task<updateAttachmentResponse> updateAttachmentAsync(string workitemURI, string id, string fileName, string title, byte[] data)
        {
            updateAttachmentRequest inValue = new updateAttachmentRequest();
            inValue.workitemURI = workitemURI;
            inValue.id = id;
            inValue.fileName = fileName;
            inValue.title = title;
            inValue.data = data;
            return ((TrackerWebService)(this)).updateAttachmentAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        updateBaselineResponse TrackerWebService.updateBaseline(updateBaselineRequest request)
        {
            return base.Channel.updateBaseline(request);
        }

        /// <summary>
        /// Sends the Baseline object whole in one request; the call returns nothing, so an
        /// exception is the only failure signal.
        /// </summary>
        public void updateBaseline(PolarionPlug.TrackerApi.Baseline baseline)
        {
            updateBaselineRequest inValue = new updateBaselineRequest();
            inValue.baseline = baseline;
            updateBaselineResponse retVal = ((TrackerWebService)(this)).updateBaseline(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<updateBaselineResponse> TrackerWebService.updateBaselineAsync(updateBaselineRequest request)
        {
            return base.Channel.updateBaselineAsync(request);
        }

        public System.Threading.Tasks.Task<updateBaselineResponse> updateBaselineAsync(PolarionPlug.TrackerApi.Baseline baseline)
        {
            updateBaselineRequest inValue = new updateBaselineRequest();
            inValue.baseline = baseline;
            return ((TrackerWebService)(this)).updateBaselineAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        updateDerivedDocumentResponse TrackerWebService.updateDerivedDocument(updateDerivedDocumentRequest request)
        {
            return base.Channel.updateDerivedDocument(request);
        }

        /// <summary>
        /// documentURI, revision and autoSuspect are placed in the request with no checks; revision
        /// is a string, and autoSuspect is a bool that is always assigned.
        /// </summary>
        public void updateDerivedDocument(string documentURI, string revision, bool autoSuspect)
        {
            updateDerivedDocumentRequest inValue = new updateDerivedDocumentRequest();
            inValue.documentURI = documentURI;
            inValue.revision = revision;
            inValue.autoSuspect = autoSuspect;
            updateDerivedDocumentResponse retVal = ((TrackerWebService)(this)).updateDerivedDocument(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<updateDerivedDocumentResponse> TrackerWebService.updateDerivedDocumentAsync(updateDerivedDocumentRequest request)
        {
            return base.Channel.updateDerivedDocumentAsync(request);
        }

        public System.Threading.Tasks.Task<updateDerivedDocumentResponse> updateDerivedDocumentAsync(string documentURI, string revision, bool autoSuspect)
        {
            updateDerivedDocumentRequest inValue = new updateDerivedDocumentRequest();
            inValue.documentURI = documentURI;
            inValue.revision = revision;
            inValue.autoSuspect = autoSuspect;
            return ((TrackerWebService)(this)).updateDerivedDocumentAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        updateDerivedModuleResponse TrackerWebService.updateDerivedModule(updateDerivedModuleRequest request)
        {
            return base.Channel.updateDerivedModule(request);
        }

        /// <summary>
        /// Like updateDerivedDocument, but keyed by moduleURI and without the autoSuspect flag.
        /// </summary>
        public void updateDerivedModule(string moduleURI, string revision)
        {
            updateDerivedModuleRequest inValue = new updateDerivedModuleRequest();
            inValue.moduleURI = moduleURI;
            inValue.revision = revision;
            updateDerivedModuleResponse retVal = ((TrackerWebService)(this)).updateDerivedModule(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<updateDerivedModuleResponse> TrackerWebService.updateDerivedModuleAsync(updateDerivedModuleRequest request)
        {
            return base.Channel.updateDerivedModuleAsync(request);
        }

        public System.Threading.Tasks.Task<updateDerivedModuleResponse> updateDerivedModuleAsync(string moduleURI, string revision)
        {
            updateDerivedModuleRequest inValue = new updateDerivedModuleRequest();
            inValue.moduleURI = moduleURI;
            inValue.revision = revision;
            return ((TrackerWebService)(this)).updateDerivedModuleAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        updateModuleResponse TrackerWebService.updateModule(updateModuleRequest request)
        {
            return base.Channel.updateModule(request);
        }

        /// <summary>
        /// Sends the Module object whole. As with the other void update calls, returning normally
        /// is the only sign that the service accepted it.
        /// </summary>
        public void updateModule(PolarionPlug.TrackerApi.Module module)
        {
            updateModuleRequest inValue = new updateModuleRequest();
            inValue.module = module;
            updateModuleResponse retVal = ((TrackerWebService)(this)).updateModule(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<updateModuleResponse> TrackerWebService.updateModuleAsync(updateModuleRequest request)
        {
            return base.Channel.updateModuleAsync(request);
        }

        public System.Threading.Tasks.Task<updateModuleResponse> updateModuleAsync(PolarionPlug.TrackerApi.Module module)
        {
            updateModuleRequest inValue = new updateModuleRequest();
            inValue.module = module;
            return ((TrackerWebService)(this)).updateModuleAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        updateTitleHeadingInDocumentResponse TrackerWebService.updateTitleHeadingInDocument(updateTitleHeadingInDocumentRequest request)
        {
            return base.Channel.updateTitleHeadingInDocument(request);
        }

        /// <summary>
        /// One of the three calls here that return a string, along with reuseDocument and
        /// reuseModule. The reply's updateTitleHeadingInDocumentReturn is handed back as received.
        /// </summary>
        public string updateTitleHeadingInDocument(string documentURI, string title)
        {
            updateTitleHeadingInDocumentRequest inValue = new updateTitleHeadingInDocumentRequest();
            inValue.documentURI = documentURI;
            inValue.title = title;
            updateTitleHeadingInDocumentResponse retVal = ((TrackerWebService)(this)).updateTitleHeadingInDocument(inValue);
            return retVal.updateTitleHeadingInDocumentReturn;
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<updateTitleHeadingInDocumentResponse> TrackerWebService.updateTitleHeadingInDocumentAsync(updateTitleHeadingInDocumentRequest request)
        {
            return base.Channel.updateTitleHeadingInDocumentAsync(request);
        }

        /// <summary>
        /// Async form; read updateTitleHeadingInDocumentReturn from the awaited reply wrapper to
        /// get the string the blocking overload returns.
        /// </summary>
        public System.Threading.Tasks.Task<updateTitleHeadingInDocumentResponse> updateTitleHeadingInDocumentAsync(string documentURI, string title)
        {
            updateTitleHeadingInDocumentRequest inValue = new updateTitleHeadingInDocumentRequest();
            inValue.documentURI = documentURI;
            inValue.title = title;
            return ((TrackerWebService)(this)).updateTitleHeadingInDocumentAsync(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        updateWorkItemResponse TrackerWebService.updateWorkItem(updateWorkItemRequest request)
        {
            return base.Channel.updateWorkItem(request);
        }

        /// <summary>
        /// The content object is sent whole in one request. The call returns nothing, so an
        /// exception is the only failure signal this method gives.
        /// </summary>
        public void updateWorkItem(PolarionPlug.TrackerApi.WorkItem content)
        {
            updateWorkItemRequest inValue = new updateWorkItemRequest();
            inValue.content = content;
            updateWorkItemResponse retVal = ((TrackerWebService)(this)).updateWorkItem(inValue);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<updateWorkItemResponse> TrackerWebService.updateWorkItemAsync(updateWorkItemRequest request)
        {
            return base.Channel.updateWorkItemAsync(request);
        }

        /// <summary>
        /// The content object is referenced by the pending request, so it should stay unchanged
        /// until the Task completes.
        /// </summary>
        public System.Threading.Tasks.Task<updateWorkItemResponse> updateWorkItemAsync(PolarionPlug.TrackerApi.WorkItem content)
        {
            updateWorkItemRequest inValue = new updateWorkItemRequest();
            inValue.content = content;
            return ((TrackerWebService)(this)).updateWorkItemAsync(inValue);
        }

        /// <summary>
        /// Adapts the begin/end pair of ICommunicationObject into a Task with
        /// Task.Factory.FromAsync. BeginOpen starts opening with no callback or state, and EndOpen
        /// runs when it completes, which moves any open failure into the Task. The cast is needed
        /// because ClientBase implements these members explicitly. The method is virtual, so a
        /// subclass can replace how opening is done.
        /// </summary>
        public virtual System.Threading.Tasks.Task OpenAsync()
        {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new Action<IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }

        /// <summary>
        /// Same adaptation for closing. A closed communication object cannot be opened again, so
        /// calls on this client after CloseAsync completes fail. Await it only once no more
        /// operations on this instance are needed.
        /// </summary>
        public virtual System.Threading.Tasks.Task CloseAsync()
        {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new Action<IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
    }
}
