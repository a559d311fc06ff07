/*
 * Gives callers typed access to a remote tracker service through WCF: each operation appears as an
 * explicit implementation of the TrackerWebService contract, which hands a request wrapper to the
 * channel from ClientBase, plus a public overload that takes plain arguments. The public overloads
 * fill a new request object field by field, then cast this to the contract so the call lands on
 * the explicit member rather than on themselves. Synchronous overloads pull the single *Return
 * value out of the response wrapper. Asynchronous ones return the Task of the whole wrapper and
 * leave unwrapping to the caller. No state is kept here beyond what ClientBase holds, and no
 * exception from the channel is caught.
 */
namespace PolarionPlug.TrackerApi
{


    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService
    {
        /// <summary>
        /// Explicit contract member: it is reachable only through a TrackerWebService reference,
        /// and the Advanced attribute hides it from default editor completion, so ordinary callers
        /// see the argument-based overload below. It passes the wrapper straight to Channel, which
        /// ClientBase opens on first use. A SOAP fault or transport error surfaces as an exception
        /// or a faulted Task from this call.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getFilteredEnumOptionsForKeyResponse> TrackerWebService.getFilteredEnumOptionsForKeyAsync(getFilteredEnumOptionsForKeyRequest request)
        {
            return base.Channel.getFilteredEnumOptionsForKeyAsync(request);
        }
        
        /// <summary>
        /// The Task resolves to the full getFilteredEnumOptionsForKeyResponse, not to the options
        /// themselves, so callers await it and read the result field from the wrapper. uri, key and
        /// filter are copied into the request exactly as given, with no trimming or null checks, so
        /// a null argument is serialized as null and handled by the service.
        /// </summary>
        public global::System.Threading.Tasks.Task<getFilteredEnumOptionsForKeyResponse> getFilteredEnumOptionsForKeyAsync(string uri, string key, string filter)
        {
            getFilteredEnumOptionsForKeyRequest inValue = new getFilteredEnumOptionsForKeyRequest();
            inValue.uri = uri;
            inValue.key = key;
            inValue.filter = filter;
            // The cast to the contract routes the call to the explicit member above. Calling
            // getFilteredEnumOptionsForKeyAsync(inValue) on this without the cast would only see
            // the public string overloads, none of which takes a request object, so it would not
            // compile.
            return ((TrackerWebService)(this)).getFilteredEnumOptionsForKeyAsync(inValue);
        }
        
        /// <summary>
        /// Blocking explicit member: the calling thread waits until the channel returns the
        /// response wrapper or throws. Keep that in mind on a UI thread; the Async pair below
        /// avoids the wait.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getFolderResponse TrackerWebService.getFolder(getFolderRequest request)
        {
            return base.Channel.getFolder(request);
        }
        
        /// <summary>
        /// Looks up one folder by project id and folder name and returns only the Folder inside the
        /// response. This method adds no check for a missing folder, so whatever the service puts
        /// in getFolderReturn, including null, reaches the caller unchanged.
        /// </summary>
        public Folder getFolder(string projectId, string folderName)
        {
            getFolderRequest inValue = new getFolderRequest();
            inValue.projectId = projectId;
            inValue.folderName = folderName;
            // Two steps happen on this line: the cast selects the explicit member, and the
            // .getFolderReturn access unwraps the single value so callers get a Folder instead of
            // the message type.
            return ((TrackerWebService)(this)).getFolder(inValue).getFolderReturn;
        }
        
        /// <summary>
        /// The Task comes from the channel and is returned without await, so it completes or faults
        /// exactly as the channel's Task does, and no continuation runs on this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getFolderResponse> TrackerWebService.getFolderAsync(getFolderRequest request)
        {
            return base.Channel.getFolderAsync(request);
        }
        
        /// <summary>
        /// Unlike the synchronous getFolder, this returns Task&lt;getFolderResponse&gt;; callers
        /// await it and read getFolderReturn themselves. The two overloads fill the same two
        /// fields, projectId and folderName, and must keep doing so, or the two forms would send
        /// different requests for the same arguments.
        /// </summary>
        public global::System.Threading.Tasks.Task<getFolderResponse> getFolderAsync(string projectId, string folderName)
        {
            getFolderRequest inValue = new getFolderRequest();
            inValue.projectId = projectId;
            inValue.folderName = folderName;
            return ((TrackerWebService)(this)).getFolderAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for the URI-based folder lookup; the wrapper passes through
        /// unchanged.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getFolderForURIResponse TrackerWebService.getFolderForURI(getFolderForURIRequest request)
        {
            return base.Channel.getFolderForURI(request);
        }
        
        /// <summary>
        /// Resolves a folder from an object URI instead of a project and name. objectURI is the
        /// only request field set, and the result is unwrapped from getFolderForURIReturn.
        /// </summary>
        public Folder getFolderForURI(string objectURI)
        {
            getFolderForURIRequest inValue = new getFolderForURIRequest();
            inValue.objectURI = objectURI;
            return ((TrackerWebService)(this)).getFolderForURI(inValue).getFolderForURIReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder; the channel's Task is handed back as is.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getFolderForURIResponse> TrackerWebService.getFolderForURIAsync(getFolderForURIRequest request)
        {
            return base.Channel.getFolderForURIAsync(request);
        }
        
        /// <summary>
        /// Same request as the synchronous getFolderForURI, but the caller receives the whole
        /// getFolderForURIResponse once the Task completes and must read getFolderForURIReturn from
        /// it.
        /// </summary>
        public global::System.Threading.Tasks.Task<getFolderForURIResponse> getFolderForURIAsync(string objectURI)
        {
            getFolderForURIRequest inValue = new getFolderForURIRequest();
            inValue.objectURI = objectURI;
            return ((TrackerWebService)(this)).getFolderForURIAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for listing folders; returns the wrapper whose getFoldersReturn holds
        /// the array.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getFoldersResponse TrackerWebService.getFolders(getFoldersRequest request)
        {
            return base.Channel.getFolders(request);
        }
        
        /// <summary>
        /// Returns the Folder array from getFoldersReturn as deserialized. No null is replaced with
        /// an empty array here, so callers that iterate the result should handle a null as well as
        /// zero elements.
        /// </summary>
        public Folder[] getFolders(string projectId)
        {
            getFoldersRequest inValue = new getFoldersRequest();
            inValue.projectId = projectId;
            return ((TrackerWebService)(this)).getFolders(inValue).getFoldersReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the folder list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getFoldersResponse> TrackerWebService.getFoldersAsync(getFoldersRequest request)
        {
            return base.Channel.getFoldersAsync(request);
        }
        
        /// <summary>
        /// Only projectId is set on the request. The Task yields the response wrapper, from which
        /// the caller reads getFoldersReturn, and the same null-or-empty caution as the synchronous
        /// form applies.
        /// </summary>
        public global::System.Threading.Tasks.Task<getFoldersResponse> getFoldersAsync(string projectId)
        {
            getFoldersRequest inValue = new getFoldersRequest();
            inValue.projectId = projectId;
            return ((TrackerWebService)(this)).getFoldersAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder; the response carries the workflow action in
        /// getInitialWorkflowActionReturn.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getInitialWorkflowActionResponse TrackerWebService.getInitialWorkflowAction(getInitialWorkflowActionRequest request)
        {
            return base.Channel.getInitialWorkflowAction(request);
        }
        
        /// <summary>
        /// Keyed by a single work item URI. The WorkflowAction comes back unwrapped, and no check
        /// is made on it, so a null from the service is passed to the caller.
        /// </summary>
        public WorkflowAction getInitialWorkflowAction(string workitemURI)
        {
            getInitialWorkflowActionRequest inValue = new getInitialWorkflowActionRequest();
            inValue.workitemURI = workitemURI;
            return ((TrackerWebService)(this)).getInitialWorkflowAction(inValue).getInitialWorkflowActionReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder; the returned Task faults if the channel call fails.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getInitialWorkflowActionResponse> TrackerWebService.getInitialWorkflowActionAsync(getInitialWorkflowActionRequest request)
        {
            return base.Channel.getInitialWorkflowActionAsync(request);
        }
        
        /// <summary>
        /// Builds the same single-field request as the synchronous form and returns the Task of the
        /// whole getInitialWorkflowActionResponse.
        /// </summary>
        public global::System.Threading.Tasks.Task<getInitialWorkflowActionResponse> getInitialWorkflowActionAsync(string workitemURI)
        {
            getInitialWorkflowActionRequest inValue = new getInitialWorkflowActionRequest();
            inValue.workitemURI = workitemURI;
            return ((TrackerWebService)(this)).getInitialWorkflowActionAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for the project-and-type variant of the initial workflow action
        /// lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getInitialWorkflowActionForProjectAndTypeResponse TrackerWebService.getInitialWorkflowActionForProjectAndType(getInitialWorkflowActionForProjectAndTypeRequest request)
        {
            return base.Channel.getInitialWorkflowActionForProjectAndType(request);
        }
        
        /// <summary>
        /// Takes a project id and a work item type given as an EnumOptionId rather than a work item
        /// URI. wiType is placed on the request as the object the caller passed, so a null type
        /// reaches the service as null.
        /// </summary>
        public WorkflowAction getInitialWorkflowActionForProjectAndType(string projectId, EnumOptionId wiType)
        {
            getInitialWorkflowActionForProjectAndTypeRequest inValue = new getInitialWorkflowActionForProjectAndTypeRequest();
            inValue.projectId = projectId;
            inValue.wiType = wiType;
            return ((TrackerWebService)(this)).getInitialWorkflowActionForProjectAndType(inValue).getInitialWorkflowActionForProjectAndTypeReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the project-and-type lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getInitialWorkflowActionForProjectAndTypeResponse> TrackerWebService.getInitialWorkflowActionForProjectAndTypeAsync(getInitialWorkflowActionForProjectAndTypeRequest request)
        {
            return base.Channel.getInitialWorkflowActionForProjectAndTypeAsync(request);
        }
        
        /// <summary>
        /// The parameters and the fields they fill match the synchronous overload one for one,
        /// projectId then wiType. The caller unwraps
        /// getInitialWorkflowActionForProjectAndTypeReturn after awaiting.
        /// </summary>
        public global::System.Threading.Tasks.Task<getInitialWorkflowActionForProjectAndTypeResponse> getInitialWorkflowActionForProjectAndTypeAsync(string projectId, EnumOptionId wiType)
        {
            getInitialWorkflowActionForProjectAndTypeRequest inValue = new getInitialWorkflowActionForProjectAndTypeRequest();
            inValue.projectId = projectId;
            inValue.wiType = wiType;
            return ((TrackerWebService)(this)).getInitialWorkflowActionForProjectAndTypeAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for one language definition.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getLanguageDefinitionResponse TrackerWebService.getLanguageDefinition(getLanguageDefinitionRequest request)
        {
            return base.Channel.getLanguageDefinition(request);
        }
        
        /// <summary>
        /// Fetches a single LanguageDefinition for the given project and language string. The
        /// language value is sent verbatim; this method applies no normalization or validation to
        /// it.
        /// </summary>
        public LanguageDefinition getLanguageDefinition(string projectId, string language)
        {
            getLanguageDefinitionRequest inValue = new getLanguageDefinitionRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            return ((TrackerWebService)(this)).getLanguageDefinition(inValue).getLanguageDefinitionReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder; no await, so the channel's Task is the caller's Task.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getLanguageDefinitionResponse> TrackerWebService.getLanguageDefinitionAsync(getLanguageDefinitionRequest request)
        {
            return base.Channel.getLanguageDefinitionAsync(request);
        }
        
        /// <summary>
        /// Fills projectId and language exactly as the synchronous form does and returns the Task
        /// of the full getLanguageDefinitionResponse.
        /// </summary>
        public global::System.Threading.Tasks.Task<getLanguageDefinitionResponse> getLanguageDefinitionAsync(string projectId, string language)
        {
            getLanguageDefinitionRequest inValue = new getLanguageDefinitionRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            return ((TrackerWebService)(this)).getLanguageDefinitionAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for the list of language definitions of a project.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getLanguageDefinitionsResponse TrackerWebService.getLanguageDefinitions(getLanguageDefinitionsRequest request)
        {
            return base.Channel.getLanguageDefinitions(request);
        }
        
        /// <summary>
        /// Returns the LanguageDefinition array from getLanguageDefinitionsReturn without copying
        /// or filtering it here. A null array is not replaced, so callers should allow for it.
        /// </summary>
        public LanguageDefinition[] getLanguageDefinitions(string projectId)
        {
            getLanguageDefinitionsRequest inValue = new getLanguageDefinitionsRequest();
            inValue.projectId = projectId;
            return ((TrackerWebService)(this)).getLanguageDefinitions(inValue).getLanguageDefinitionsReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the language definition list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getLanguageDefinitionsResponse> TrackerWebService.getLanguageDefinitionsAsync(getLanguageDefinitionsRequest request)
        {
            return base.Channel.getLanguageDefinitionsAsync(request);
        }
        
        /// <summary>
        /// The caller reads getLanguageDefinitionsReturn from the awaited response wrapper.
        /// </summary>
        public global::System.Threading.Tasks.Task<getLanguageDefinitionsResponse> getLanguageDefinitionsAsync(string projectId)
        {
            getLanguageDefinitionsRequest inValue = new getLanguageDefinitionsRequest();
            inValue.projectId = projectId;
            return ((TrackerWebService)(this)).getLanguageDefinitionsAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder; the linked resources arrive in getLinkedResourcesReturn.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getLinkedResourcesResponse TrackerWebService.getLinkedResources(getLinkedResourcesRequest request)
        {
            return base.Channel.getLinkedResources(request);
        }
        
        /// <summary>
        /// Lists linked resources for one work item URI and returns the array as received, possibly
        /// null or empty.
        /// </summary>
        public LinkedResource[] getLinkedResources(string workitemURI)
        {
            getLinkedResourcesRequest inValue = new getLinkedResourcesRequest();
            inValue.workitemURI = workitemURI;
            return ((TrackerWebService)(this)).getLinkedResources(inValue).getLinkedResourcesReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for linked resources.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getLinkedResourcesResponse> TrackerWebService.getLinkedResourcesAsync(getLinkedResourcesRequest request)
        {
            return base.Channel.getLinkedResourcesAsync(request);
        }
        
        /// <summary>
        /// Same single-field request as the synchronous form; the Task yields the whole
        /// getLinkedResourcesResponse.
        /// </summary>
        public global::System.Threading.Tasks.Task<getLinkedResourcesResponse> getLinkedResourcesAsync(string workitemURI)
        {
            getLinkedResourcesRequest inValue = new getLinkedResourcesRequest();
            inValue.workitemURI = workitemURI;
            return ((TrackerWebService)(this)).getLinkedResourcesAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for a work item description in a given language.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getLocalizedWorkItemDescriptionResponse TrackerWebService.getLocalizedWorkItemDescription(getLocalizedWorkItemDescriptionRequest request)
        {
            return base.Channel.getLocalizedWorkItemDescription(request);
        }
        
        /// <summary>
        /// Returns a Text object rather than a plain string, so callers read its members for the
        /// content. uri and language go on the request in that order, and the result is unwrapped
        /// from getLocalizedWorkItemDescriptionReturn.
        /// </summary>
        public Text getLocalizedWorkItemDescription(string uri, string language)
        {
            getLocalizedWorkItemDescriptionRequest inValue = new getLocalizedWorkItemDescriptionRequest();
            inValue.uri = uri;
            inValue.language = language;
            return ((TrackerWebService)(this)).getLocalizedWorkItemDescription(inValue).getLocalizedWorkItemDescriptionReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the localized description.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionResponse> TrackerWebService.getLocalizedWorkItemDescriptionAsync(getLocalizedWorkItemDescriptionRequest request)
        {
            return base.Channel.getLocalizedWorkItemDescriptionAsync(request);
        }
        
        /// <summary>
        /// Callers await this and take getLocalizedWorkItemDescriptionReturn from the response
        /// wrapper.
        /// </summary>
        public global::System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionResponse> getLocalizedWorkItemDescriptionAsync(string uri, string language)
        {
            getLocalizedWorkItemDescriptionRequest inValue = new getLocalizedWorkItemDescriptionRequest();
            inValue.uri = uri;
            inValue.language = language;
            return ((TrackerWebService)(this)).getLocalizedWorkItemDescriptionAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder; this field variant is keyed by project and type, not by a work item.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getLocalizedWorkItemDescriptionFieldResponse TrackerWebService.getLocalizedWorkItemDescriptionField(getLocalizedWorkItemDescriptionFieldRequest request)
        {
            return base.Channel.getLocalizedWorkItemDescriptionField(request);
        }
        
        /// <summary>
        /// Takes project id, language and a work item type and returns a plain string. The three
        /// arguments map one to one onto projectId, language and type on the request.
        /// </summary>
        public string getLocalizedWorkItemDescriptionField(string projectId, string language, EnumOptionId type)
        {
            getLocalizedWorkItemDescriptionFieldRequest inValue = new getLocalizedWorkItemDescriptionFieldRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            inValue.type = type;
            return ((TrackerWebService)(this)).getLocalizedWorkItemDescriptionField(inValue).getLocalizedWorkItemDescriptionFieldReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the description field lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionFieldResponse> TrackerWebService.getLocalizedWorkItemDescriptionFieldAsync(getLocalizedWorkItemDescriptionFieldRequest request)
        {
            return base.Channel.getLocalizedWorkItemDescriptionFieldAsync(request);
        }
        
        /// <summary>
        /// Mirrors the synchronous overload field for field; the string arrives inside
        /// getLocalizedWorkItemDescriptionFieldResponse.
        /// </summary>
        public global::System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionFieldResponse> getLocalizedWorkItemDescriptionFieldAsync(string projectId, string language, EnumOptionId type)
        {
            getLocalizedWorkItemDescriptionFieldRequest inValue = new getLocalizedWorkItemDescriptionFieldRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            inValue.type = type;
            return ((TrackerWebService)(this)).getLocalizedWorkItemDescriptionFieldAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for a work item title in a given language.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getLocalizedWorkItemTitleResponse TrackerWebService.getLocalizedWorkItemTitle(getLocalizedWorkItemTitleRequest request)
        {
            return base.Channel.getLocalizedWorkItemTitle(request);
        }
        
        /// <summary>
        /// Unlike the description lookup, this returns the title as a plain string taken from
        /// getLocalizedWorkItemTitleReturn.
        /// </summary>
        public string getLocalizedWorkItemTitle(string uri, string language)
        {
            getLocalizedWorkItemTitleRequest inValue = new getLocalizedWorkItemTitleRequest();
            inValue.uri = uri;
            inValue.language = language;
            return ((TrackerWebService)(this)).getLocalizedWorkItemTitle(inValue).getLocalizedWorkItemTitleReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the localized title.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getLocalizedWorkItemTitleResponse> TrackerWebService.getLocalizedWorkItemTitleAsync(getLocalizedWorkItemTitleRequest request)
        {
            return base.Channel.getLocalizedWorkItemTitleAsync(request);
        }
        
        /// <summary>
        /// The Task yields getLocalizedWorkItemTitleResponse; callers read the string from it.
        /// </summary>
        public global::System.Threading.Tasks.Task<getLocalizedWorkItemTitleResponse> getLocalizedWorkItemTitleAsync(string uri, string language)
        {
            getLocalizedWorkItemTitleRequest inValue = new getLocalizedWorkItemTitleRequest();
            inValue.uri = uri;
            inValue.language = language;
            return ((TrackerWebService)(this)).getLocalizedWorkItemTitleAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for the title field lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getLocalizedWorkItemTitleFieldResponse TrackerWebService.getLocalizedWorkItemTitleField(getLocalizedWorkItemTitleFieldRequest request)
        {
            return base.Channel.getLocalizedWorkItemTitleField(request);
        }
        
        /// <summary>
        /// Same argument shape as getLocalizedWorkItemDescriptionField, projectId, language and
        /// type, but it asks the title operation of the contract.
        /// </summary>
        public string getLocalizedWorkItemTitleField(string projectId, string language, EnumOptionId type)
        {
            getLocalizedWorkItemTitleFieldRequest inValue = new getLocalizedWorkItemTitleFieldRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            inValue.type = type;
            return ((TrackerWebService)(this)).getLocalizedWorkItemTitleField(inValue).getLocalizedWorkItemTitleFieldReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the title field lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getLocalizedWorkItemTitleFieldResponse> TrackerWebService.getLocalizedWorkItemTitleFieldAsync(getLocalizedWorkItemTitleFieldRequest request)
        {
            return base.Channel.getLocalizedWorkItemTitleFieldAsync(request);
        }
        
        /// <summary>
        /// Builds the three-field request and returns the Task of the wrapper without unwrapping
        /// it.
        /// </summary>
        public global::System.Threading.Tasks.Task<getLocalizedWorkItemTitleFieldResponse> getLocalizedWorkItemTitleFieldAsync(string projectId, string language, EnumOptionId type)
        {
            getLocalizedWorkItemTitleFieldRequest inValue = new getLocalizedWorkItemTitleFieldRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            inValue.type = type;
            return ((TrackerWebService)(this)).getLocalizedWorkItemTitleFieldAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for looking a module up by location.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleByLocationResponse TrackerWebService.getModuleByLocation(getModuleByLocationRequest request)
        {
            return base.Channel.getModuleByLocation(request);
        }
        
        /// <summary>
        /// Resolves one Module from a project id and a location string and returns it unwrapped. No
        /// existence check is made here.
        /// </summary>
        public Module getModuleByLocation(string projectId, string location)
        {
            getModuleByLocationRequest inValue = new getModuleByLocationRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModuleByLocation(inValue).getModuleByLocationReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the location lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModuleByLocationResponse> TrackerWebService.getModuleByLocationAsync(getModuleByLocationRequest request)
        {
            return base.Channel.getModuleByLocationAsync(request);
        }
        
        /// <summary>
        /// Callers await this and read getModuleByLocationReturn from the response.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModuleByLocationResponse> getModuleByLocationAsync(string projectId, string location)
        {
            getModuleByLocationRequest inValue = new getModuleByLocationRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModuleByLocationAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for the location lookup that also carries a field list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleByLocationWithFieldsResponse TrackerWebService.getModuleByLocationWithFields(getModuleByLocationWithFieldsRequest request)
        {
            return base.Channel.getModuleByLocationWithFields(request);
        }
        
        /// <summary>
        /// Like getModuleByLocation, but also sets fields on the request. The array is placed on
        /// the request as passed, with no check for null or empty.
        /// </summary>
        public Module getModuleByLocationWithFields(string projectId, string location, string[] fields)
        {
            getModuleByLocationWithFieldsRequest inValue = new getModuleByLocationWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModuleByLocationWithFields(inValue).getModuleByLocationWithFieldsReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the location-with-fields lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModuleByLocationWithFieldsResponse> TrackerWebService.getModuleByLocationWithFieldsAsync(getModuleByLocationWithFieldsRequest request)
        {
            return base.Channel.getModuleByLocationWithFieldsAsync(request);
        }
        
        /// <summary>
        /// Sets the same three request fields as the synchronous form; if a caller changes the
        /// array after this call, what gets sent depends on when the channel serializes it, so pass
        /// an array that is not modified afterwards.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModuleByLocationWithFieldsResponse> getModuleByLocationWithFieldsAsync(string projectId, string location, string[] fields)
        {
            getModuleByLocationWithFieldsRequest inValue = new getModuleByLocationWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModuleByLocationWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for looking a module up by URI.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleByUriResponse TrackerWebService.getModuleByUri(getModuleByUriRequest request)
        {
            return base.Channel.getModuleByUri(request);
        }
        
        /// <summary>
        /// Resolves a Module from a single uri and returns it unwrapped from getModuleByUriReturn.
        /// </summary>
        public Module getModuleByUri(string uri)
        {
            getModuleByUriRequest inValue = new getModuleByUriRequest();
            inValue.uri = uri;
            return ((TrackerWebService)(this)).getModuleByUri(inValue).getModuleByUriReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the URI lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModuleByUriResponse> TrackerWebService.getModuleByUriAsync(getModuleByUriRequest request)
        {
            return base.Channel.getModuleByUriAsync(request);
        }
        
        /// <summary>
        /// The caller receives getModuleByUriResponse and unwraps the Module after awaiting.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModuleByUriResponse> getModuleByUriAsync(string uri)
        {
            getModuleByUriRequest inValue = new getModuleByUriRequest();
            inValue.uri = uri;
            return ((TrackerWebService)(this)).getModuleByUriAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for the URI lookup with a field list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleByUriWithFieldsResponse TrackerWebService.getModuleByUriWithFields(getModuleByUriWithFieldsRequest request)
        {
            return base.Channel.getModuleByUriWithFields(request);
        }
        
        /// <summary>
        /// Sends uri together with the fields array and returns the Module from
        /// getModuleByUriWithFieldsReturn.
        /// </summary>
        public Module getModuleByUriWithFields(string uri, string[] fields)
        {
            getModuleByUriWithFieldsRequest inValue = new getModuleByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModuleByUriWithFields(inValue).getModuleByUriWithFieldsReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the URI-with-fields lookup.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModuleByUriWithFieldsResponse> TrackerWebService.getModuleByUriWithFieldsAsync(getModuleByUriWithFieldsRequest request)
        {
            return base.Channel.getModuleByUriWithFieldsAsync(request);
        }
        
        /// <summary>
        /// Same two-field request as the synchronous overload; the Task yields the response
        /// wrapper.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModuleByUriWithFieldsResponse> getModuleByUriWithFieldsAsync(string uri, string[] fields)
        {
            getModuleByUriWithFieldsRequest inValue = new getModuleByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModuleByUriWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder; the result is a list of module URIs, not module objects.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleUrisResponse TrackerWebService.getModuleUris(getModuleUrisRequest request)
        {
            return base.Channel.getModuleUris(request);
        }
        
        /// <summary>
        /// Returns the string array of URIs for the given project and location, as received from
        /// the service and possibly null.
        /// </summary>
        public string[] getModuleUris(string projectId, string location)
        {
            getModuleUrisRequest inValue = new getModuleUrisRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModuleUris(inValue).getModuleUrisReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the module URI list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModuleUrisResponse> TrackerWebService.getModuleUrisAsync(getModuleUrisRequest request)
        {
            return base.Channel.getModuleUrisAsync(request);
        }
        
        /// <summary>
        /// Callers await this and read getModuleUrisReturn for the array.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModuleUrisResponse> getModuleUrisAsync(string projectId, string location)
        {
            getModuleUrisRequest inValue = new getModuleUrisRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModuleUrisAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for work item URIs inside a module.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleWorkItemUrisResponse TrackerWebService.getModuleWorkItemUris(getModuleWorkItemUrisRequest request)
        {
            return base.Channel.getModuleWorkItemUris(request);
        }
        
        /// <summary>
        /// Sends the module URI, a parent work item URI and the deep flag and returns the URI
        /// strings. deep is passed through as given; how it changes the result is decided by the
        /// service, not here.
        /// </summary>
        public string[] getModuleWorkItemUris(string moduleURI, string parentWorkItemURI, bool deep)
        {
            getModuleWorkItemUrisRequest inValue = new getModuleWorkItemUrisRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.deep = deep;
            return ((TrackerWebService)(this)).getModuleWorkItemUris(inValue).getModuleWorkItemUrisReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the module work item URI list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModuleWorkItemUrisResponse> TrackerWebService.getModuleWorkItemUrisAsync(getModuleWorkItemUrisRequest request)
        {
            return base.Channel.getModuleWorkItemUrisAsync(request);
        }
        
        /// <summary>
        /// Fills moduleURI, parentWorkItemURI and deep in the same order as the synchronous form
        /// and returns the Task of the wrapper.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModuleWorkItemUrisResponse> getModuleWorkItemUrisAsync(string moduleURI, string parentWorkItemURI, bool deep)
        {
            getModuleWorkItemUrisRequest inValue = new getModuleWorkItemUrisRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.deep = deep;
            return ((TrackerWebService)(this)).getModuleWorkItemUrisAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for work items inside a module.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleWorkItemsResponse TrackerWebService.getModuleWorkItems(getModuleWorkItemsRequest request)
        {
            return base.Channel.getModuleWorkItems(request);
        }
        
        /// <summary>
        /// Takes the same three arguments as getModuleWorkItemUris plus a fields array, and returns
        /// WorkItem objects instead of URI strings. The array from getModuleWorkItemsReturn is
        /// returned as received.
        /// </summary>
        public WorkItem[] getModuleWorkItems(string moduleURI, string parentWorkItemURI, bool deep, string[] fields)
        {
            getModuleWorkItemsRequest inValue = new getModuleWorkItemsRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.deep = deep;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModuleWorkItems(inValue).getModuleWorkItemsReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for module work items.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModuleWorkItemsResponse> TrackerWebService.getModuleWorkItemsAsync(getModuleWorkItemsRequest request)
        {
            return base.Channel.getModuleWorkItemsAsync(request);
        }
        
        /// <summary>
        /// All four request fields are set before the call; callers read getModuleWorkItemsReturn
        /// from the awaited response.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModuleWorkItemsResponse> getModuleWorkItemsAsync(string moduleURI, string parentWorkItemURI, bool deep, string[] fields)
        {
            getModuleWorkItemsRequest inValue = new getModuleWorkItemsRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.deep = deep;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModuleWorkItemsAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for modules at a location.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModulesResponse TrackerWebService.getModules(getModulesRequest request)
        {
            return base.Channel.getModules(request);
        }
        
        /// <summary>
        /// Returns the Module array for a project and location without filtering it; null is not
        /// replaced with an empty array.
        /// </summary>
        public Module[] getModules(string projectId, string location)
        {
            getModulesRequest inValue = new getModulesRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModules(inValue).getModulesReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the module list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModulesResponse> TrackerWebService.getModulesAsync(getModulesRequest request)
        {
            return base.Channel.getModulesAsync(request);
        }
        
        /// <summary>
        /// The Task yields getModulesResponse; callers unwrap getModulesReturn themselves.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModulesResponse> getModulesAsync(string projectId, string location)
        {
            getModulesRequest inValue = new getModulesRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModulesAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder; the result is a list of strings, not Module objects.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModulesSubFoldersResponse TrackerWebService.getModulesSubFolders(getModulesSubFoldersRequest request)
        {
            return base.Channel.getModulesSubFolders(request);
        }
        
        /// <summary>
        /// Same project-and-location request shape as getModules, but the response field
        /// getModulesSubFoldersReturn holds a string array.
        /// </summary>
        public string[] getModulesSubFolders(string projectId, string location)
        {
            getModulesSubFoldersRequest inValue = new getModulesSubFoldersRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModulesSubFolders(inValue).getModulesSubFoldersReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the subfolder list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModulesSubFoldersResponse> TrackerWebService.getModulesSubFoldersAsync(getModulesSubFoldersRequest request)
        {
            return base.Channel.getModulesSubFoldersAsync(request);
        }
        
        /// <summary>
        /// Mirrors the synchronous overload and returns the Task of the wrapper.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModulesSubFoldersResponse> getModulesSubFoldersAsync(string projectId, string location)
        {
            getModulesSubFoldersRequest inValue = new getModulesSubFoldersRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModulesSubFoldersAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for the module list with a field list.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getModulesWithFieldsResponse TrackerWebService.getModulesWithFields(getModulesWithFieldsRequest request)
        {
            return base.Channel.getModulesWithFields(request);
        }
        
        /// <summary>
        /// Adds the fields array to the getModules request shape and returns the Module array from
        /// getModulesWithFieldsReturn.
        /// </summary>
        public Module[] getModulesWithFields(string projectId, string location, string[] fields)
        {
            getModulesWithFieldsRequest inValue = new getModulesWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModulesWithFields(inValue).getModulesWithFieldsReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the module list with fields.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getModulesWithFieldsResponse> TrackerWebService.getModulesWithFieldsAsync(getModulesWithFieldsRequest request)
        {
            return base.Channel.getModulesWithFieldsAsync(request);
        }
        
        /// <summary>
        /// Sets projectId, location and fields, then returns the channel's Task unchanged.
        /// </summary>
        public global::System.Threading.Tasks.Task<getModulesWithFieldsResponse> getModulesWithFieldsAsync(string projectId, string location, string[] fields)
        {
            getModulesWithFieldsRequest inValue = new getModulesWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModulesWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for an operation whose request carries no data.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getOneDayLengthResponse TrackerWebService.getOneDayLength(getOneDayLengthRequest request)
        {
            return base.Channel.getOneDayLength(request);
        }
        
        /// <summary>
        /// The request is created empty because the operation takes no arguments, yet an instance
        /// is still needed, since the contract member expects a request object. The long is
        /// returned raw; no unit conversion is done here.
        /// </summary>
        public long getOneDayLength()
        {
            getOneDayLengthRequest inValue = new getOneDayLengthRequest();
            return ((TrackerWebService)(this)).getOneDayLength(inValue).getOneDayLengthReturn;
        }
        
        /// <summary>
        /// Asynchronous forwarder for the argument-free operation.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<getOneDayLengthResponse> TrackerWebService.getOneDayLengthAsync(getOneDayLengthRequest request)
        {
            return base.Channel.getOneDayLengthAsync(request);
        }
        
        /// <summary>
        /// Same empty request as the synchronous form; callers read getOneDayLengthReturn from the
        /// awaited response.
        /// </summary>
        public global::System.Threading.Tasks.Task<getOneDayLengthResponse> getOneDayLengthAsync()
        {
            getOneDayLengthRequest inValue = new getOneDayLengthRequest();
            return ((TrackerWebService)(this)).getOneDayLengthAsync(inValue);
        }
        
        /// <summary>
        /// Blocking forwarder for fetching a revision from a named repository.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        getRevisionResponse TrackerWebService.getRevision(getRevisionRequest request)
        {
            return base.Channel.getRevision(request);
        }
        
        /// <summary>
        /// Takes a repository name and a revision id and returns the Revision unwrapped from
        /// getRevisionReturn. Both strings are sent as given, and a null result from the service is
        /// not checked here.
        /// </summary>
        public Revision getRevision(string repositoryName, string revisionId)
        {
            getRevisionRequest inValue = new getRevisionRequest();
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            return ((TrackerWebService)(this)).getRevision(inValue).getRevisionReturn;
        }
    }
}
