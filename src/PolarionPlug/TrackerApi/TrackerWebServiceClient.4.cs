namespace PolarionPlug.TrackerApi
{


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<PolarionPlug.TrackerApi.TrackerWebService>, PolarionPlug.TrackerApi.TrackerWebService {

        public PolarionPlug.TrackerApi.EnumOption[] getEnumOptionsForKey(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            PolarionPlug.TrackerApi.getEnumOptionsForKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForKey(inValue);
            return retVal.getEnumOptionsForKeyReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getEnumOptionsForKeyResponse> TrackerWebService.getEnumOptionsForKeyAsync(getEnumOptionsForKeyRequest request) {
            return base.Channel.getEnumOptionsForKeyAsync(request);
        }

        public System.Threading.Tasks.Task<getEnumOptionsForKeyResponse> getEnumOptionsForKeyAsync(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForKeyAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getEnumOptionsForKeyWithControlResponse TrackerWebService.getEnumOptionsForKeyWithControl(getEnumOptionsForKeyWithControlRequest request) {
            return base.Channel.getEnumOptionsForKeyWithControl(request);
        }

        public PolarionPlug.TrackerApi.EnumOption[] getEnumOptionsForKeyWithControl(string projectID, string key, string controlValue) {
            PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            inValue.controlValue = controlValue;
            PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForKeyWithControl(inValue);
            return retVal.getEnumOptionsForKeyWithControlReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getEnumOptionsForKeyWithControlResponse> TrackerWebService.getEnumOptionsForKeyWithControlAsync(getEnumOptionsForKeyWithControlRequest request) {
            return base.Channel.getEnumOptionsForKeyWithControlAsync(request);
        }

        public System.Threading.Tasks.Task<getEnumOptionsForKeyWithControlResponse> getEnumOptionsForKeyWithControlAsync(string projectID, string key, string controlValue) {
            PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            inValue.controlValue = controlValue;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForKeyWithControlAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFilteredEnumOptionsForKeyResponse TrackerWebService.getFilteredEnumOptionsForKey(getFilteredEnumOptionsForKeyRequest request) {
            return base.Channel.getFilteredEnumOptionsForKey(request);
        }

        public PolarionPlug.TrackerApi.EnumOption[] getFilteredEnumOptionsForKey(string uri, string key, string filter) {
            PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyRequest();
            inValue.uri = uri;
            inValue.key = key;
            inValue.filter = filter;
            PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFilteredEnumOptionsForKey(inValue);
            return retVal.getFilteredEnumOptionsForKeyReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFilteredEnumOptionsForKeyResponse> TrackerWebService.getFilteredEnumOptionsForKeyAsync(getFilteredEnumOptionsForKeyRequest request) {
            return base.Channel.getFilteredEnumOptionsForKeyAsync(request);
        }

        public System.Threading.Tasks.Task<getFilteredEnumOptionsForKeyResponse> getFilteredEnumOptionsForKeyAsync(string uri, string key, string filter) {
            PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyRequest();
            inValue.uri = uri;
            inValue.key = key;
            inValue.filter = filter;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFilteredEnumOptionsForKeyAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFolderResponse TrackerWebService.getFolder(getFolderRequest request) {
            return base.Channel.getFolder(request);
        }

        public PolarionPlug.TrackerApi.Folder getFolder(string projectId, string folderName) {
            PolarionPlug.TrackerApi.getFolderRequest inValue = new PolarionPlug.TrackerApi.getFolderRequest();
            inValue.projectId = projectId;
            inValue.folderName = folderName;
            PolarionPlug.TrackerApi.getFolderResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFolder(inValue);
            return retVal.getFolderReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFolderResponse> TrackerWebService.getFolderAsync(getFolderRequest request) {
            return base.Channel.getFolderAsync(request);
        }

        public System.Threading.Tasks.Task<getFolderResponse> getFolderAsync(string projectId, string folderName) {
            PolarionPlug.TrackerApi.getFolderRequest inValue = new PolarionPlug.TrackerApi.getFolderRequest();
            inValue.projectId = projectId;
            inValue.folderName = folderName;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFolderAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFolderForURIResponse TrackerWebService.getFolderForURI(getFolderForURIRequest request) {
            return base.Channel.getFolderForURI(request);
        }

        public PolarionPlug.TrackerApi.Folder getFolderForURI(string objectURI) {
            PolarionPlug.TrackerApi.getFolderForURIRequest inValue = new PolarionPlug.TrackerApi.getFolderForURIRequest();
            inValue.objectURI = objectURI;
            PolarionPlug.TrackerApi.getFolderForURIResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFolderForURI(inValue);
            return retVal.getFolderForURIReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFolderForURIResponse> TrackerWebService.getFolderForURIAsync(getFolderForURIRequest request) {
            return base.Channel.getFolderForURIAsync(request);
        }

        public System.Threading.Tasks.Task<getFolderForURIResponse> getFolderForURIAsync(string objectURI) {
            PolarionPlug.TrackerApi.getFolderForURIRequest inValue = new PolarionPlug.TrackerApi.getFolderForURIRequest();
            inValue.objectURI = objectURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFolderForURIAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFoldersResponse TrackerWebService.getFolders(getFoldersRequest request) {
            return base.Channel.getFolders(request);
        }

        public PolarionPlug.TrackerApi.Folder[] getFolders(string projectId) {
            PolarionPlug.TrackerApi.getFoldersRequest inValue = new PolarionPlug.TrackerApi.getFoldersRequest();
            inValue.projectId = projectId;
            PolarionPlug.TrackerApi.getFoldersResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFolders(inValue);
            return retVal.getFoldersReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFoldersResponse> TrackerWebService.getFoldersAsync(getFoldersRequest request) {
            return base.Channel.getFoldersAsync(request);
        }

        public System.Threading.Tasks.Task<getFoldersResponse> getFoldersAsync(string projectId) {
            PolarionPlug.TrackerApi.getFoldersRequest inValue = new PolarionPlug.TrackerApi.getFoldersRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFoldersAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getInitialWorkflowActionResponse TrackerWebService.getInitialWorkflowAction(getInitialWorkflowActionRequest request) {
            return base.Channel.getInitialWorkflowAction(request);
        }

        public PolarionPlug.TrackerApi.WorkflowAction getInitialWorkflowAction(string workitemURI) {
            PolarionPlug.TrackerApi.getInitialWorkflowActionRequest inValue = new PolarionPlug.TrackerApi.getInitialWorkflowActionRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getInitialWorkflowActionResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getInitialWorkflowAction(inValue);
            return retVal.getInitialWorkflowActionReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getInitialWorkflowActionResponse> TrackerWebService.getInitialWorkflowActionAsync(getInitialWorkflowActionRequest request) {
            return base.Channel.getInitialWorkflowActionAsync(request);
        }

        public System.Threading.Tasks.Task<getInitialWorkflowActionResponse> getInitialWorkflowActionAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getInitialWorkflowActionRequest inValue = new PolarionPlug.TrackerApi.getInitialWorkflowActionRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getInitialWorkflowActionAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getInitialWorkflowActionForProjectAndTypeResponse TrackerWebService.getInitialWorkflowActionForProjectAndType(getInitialWorkflowActionForProjectAndTypeRequest request) {
            return base.Channel.getInitialWorkflowActionForProjectAndType(request);
        }

        public PolarionPlug.TrackerApi.WorkflowAction getInitialWorkflowActionForProjectAndType(string projectId, EnumOptionId wiType) {
            PolarionPlug.TrackerApi.getInitialWorkflowActionForProjectAndTypeRequest inValue = new PolarionPlug.TrackerApi.getInitialWorkflowActionForProjectAndTypeRequest();
            inValue.projectId = projectId;
            inValue.wiType = wiType;
            PolarionPlug.TrackerApi.getInitialWorkflowActionForProjectAndTypeResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getInitialWorkflowActionForProjectAndType(inValue);
            return retVal.getInitialWorkflowActionForProjectAndTypeReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getInitialWorkflowActionForProjectAndTypeResponse> TrackerWebService.getInitialWorkflowActionForProjectAndTypeAsync(getInitialWorkflowActionForProjectAndTypeRequest request) {
            return base.Channel.getInitialWorkflowActionForProjectAndTypeAsync(request);
        }

        public System.Threading.Tasks.Task<getInitialWorkflowActionForProjectAndTypeResponse> getInitialWorkflowActionForProjectAndTypeAsync(string projectId, EnumOptionId wiType) {
            PolarionPlug.TrackerApi.getInitialWorkflowActionForProjectAndTypeRequest inValue = new PolarionPlug.TrackerApi.getInitialWorkflowActionForProjectAndTypeRequest();
            inValue.projectId = projectId;
            inValue.wiType = wiType;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getInitialWorkflowActionForProjectAndTypeAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getLanguageDefinitionResponse TrackerWebService.getLanguageDefinition(getLanguageDefinitionRequest request) {
            return base.Channel.getLanguageDefinition(request);
        }

        public PolarionPlug.TrackerApi.LanguageDefinition getLanguageDefinition(string projectId, string language) {
            PolarionPlug.TrackerApi.getLanguageDefinitionRequest inValue = new PolarionPlug.TrackerApi.getLanguageDefinitionRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            PolarionPlug.TrackerApi.getLanguageDefinitionResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLanguageDefinition(inValue);
            return retVal.getLanguageDefinitionReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getLanguageDefinitionResponse> TrackerWebService.getLanguageDefinitionAsync(getLanguageDefinitionRequest request) {
            return base.Channel.getLanguageDefinitionAsync(request);
        }

        public System.Threading.Tasks.Task<getLanguageDefinitionResponse> getLanguageDefinitionAsync(string projectId, string language) {
            PolarionPlug.TrackerApi.getLanguageDefinitionRequest inValue = new PolarionPlug.TrackerApi.getLanguageDefinitionRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLanguageDefinitionAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getLanguageDefinitionsResponse TrackerWebService.getLanguageDefinitions(getLanguageDefinitionsRequest request) {
            return base.Channel.getLanguageDefinitions(request);
        }

        public PolarionPlug.TrackerApi.LanguageDefinition[] getLanguageDefinitions(string projectId) {
            PolarionPlug.TrackerApi.getLanguageDefinitionsRequest inValue = new PolarionPlug.TrackerApi.getLanguageDefinitionsRequest();
            inValue.projectId = projectId;
            PolarionPlug.TrackerApi.getLanguageDefinitionsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLanguageDefinitions(inValue);
            return retVal.getLanguageDefinitionsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getLanguageDefinitionsResponse> TrackerWebService.getLanguageDefinitionsAsync(getLanguageDefinitionsRequest request) {
            return base.Channel.getLanguageDefinitionsAsync(request);
        }

        public System.Threading.Tasks.Task<getLanguageDefinitionsResponse> getLanguageDefinitionsAsync(string projectId) {
            PolarionPlug.TrackerApi.getLanguageDefinitionsRequest inValue = new PolarionPlug.TrackerApi.getLanguageDefinitionsRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLanguageDefinitionsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getLinkedResourcesResponse TrackerWebService.getLinkedResources(getLinkedResourcesRequest request) {
            return base.Channel.getLinkedResources(request);
        }

        public PolarionPlug.TrackerApi.LinkedResource[] getLinkedResources(string workitemURI) {
            PolarionPlug.TrackerApi.getLinkedResourcesRequest inValue = new PolarionPlug.TrackerApi.getLinkedResourcesRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getLinkedResourcesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLinkedResources(inValue);
            return retVal.getLinkedResourcesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getLinkedResourcesResponse> TrackerWebService.getLinkedResourcesAsync(getLinkedResourcesRequest request) {
            return base.Channel.getLinkedResourcesAsync(request);
        }

        public System.Threading.Tasks.Task<getLinkedResourcesResponse> getLinkedResourcesAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getLinkedResourcesRequest inValue = new PolarionPlug.TrackerApi.getLinkedResourcesRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLinkedResourcesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getLocalizedWorkItemDescriptionResponse TrackerWebService.getLocalizedWorkItemDescription(getLocalizedWorkItemDescriptionRequest request) {
            return base.Channel.getLocalizedWorkItemDescription(request);
        }

        public PolarionPlug.TrackerApi.Text getLocalizedWorkItemDescription(string uri, string language) {
            PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionRequest inValue = new PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionRequest();
            inValue.uri = uri;
            inValue.language = language;
            PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLocalizedWorkItemDescription(inValue);
            return retVal.getLocalizedWorkItemDescriptionReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionResponse> TrackerWebService.getLocalizedWorkItemDescriptionAsync(getLocalizedWorkItemDescriptionRequest request) {
            return base.Channel.getLocalizedWorkItemDescriptionAsync(request);
        }

        public System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionResponse> getLocalizedWorkItemDescriptionAsync(string uri, string language) {
            PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionRequest inValue = new PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionRequest();
            inValue.uri = uri;
            inValue.language = language;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLocalizedWorkItemDescriptionAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getLocalizedWorkItemDescriptionFieldResponse TrackerWebService.getLocalizedWorkItemDescriptionField(getLocalizedWorkItemDescriptionFieldRequest request) {
            return base.Channel.getLocalizedWorkItemDescriptionField(request);
        }

        public string getLocalizedWorkItemDescriptionField(string projectId, string language, PolarionPlug.TrackerApi.EnumOptionId type) {
            PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionFieldRequest inValue = new PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionFieldRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            inValue.type = type;
            PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionFieldResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLocalizedWorkItemDescriptionField(inValue);
            return retVal.getLocalizedWorkItemDescriptionFieldReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionFieldResponse> TrackerWebService.getLocalizedWorkItemDescriptionFieldAsync(getLocalizedWorkItemDescriptionFieldRequest request) {
            return base.Channel.getLocalizedWorkItemDescriptionFieldAsync(request);
        }

        public System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionFieldResponse> getLocalizedWorkItemDescriptionFieldAsync(string projectId, string language, PolarionPlug.TrackerApi.EnumOptionId type) {
            PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionFieldRequest inValue = new PolarionPlug.TrackerApi.getLocalizedWorkItemDescriptionFieldRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            inValue.type = type;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLocalizedWorkItemDescriptionFieldAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getLocalizedWorkItemTitleResponse TrackerWebService.getLocalizedWorkItemTitle(getLocalizedWorkItemTitleRequest request) {
            return base.Channel.getLocalizedWorkItemTitle(request);
        }

        public string getLocalizedWorkItemTitle(string uri, string language) {
            PolarionPlug.TrackerApi.getLocalizedWorkItemTitleRequest inValue = new PolarionPlug.TrackerApi.getLocalizedWorkItemTitleRequest();
            inValue.uri = uri;
            inValue.language = language;
            PolarionPlug.TrackerApi.getLocalizedWorkItemTitleResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLocalizedWorkItemTitle(inValue);
            return retVal.getLocalizedWorkItemTitleReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getLocalizedWorkItemTitleResponse> TrackerWebService.getLocalizedWorkItemTitleAsync(getLocalizedWorkItemTitleRequest request) {
            return base.Channel.getLocalizedWorkItemTitleAsync(request);
        }

        public System.Threading.Tasks.Task<getLocalizedWorkItemTitleResponse> getLocalizedWorkItemTitleAsync(string uri, string language) {
            PolarionPlug.TrackerApi.getLocalizedWorkItemTitleRequest inValue = new PolarionPlug.TrackerApi.getLocalizedWorkItemTitleRequest();
            inValue.uri = uri;
            inValue.language = language;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLocalizedWorkItemTitleAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getLocalizedWorkItemTitleFieldResponse TrackerWebService.getLocalizedWorkItemTitleField(getLocalizedWorkItemTitleFieldRequest request) {
            return base.Channel.getLocalizedWorkItemTitleField(request);
        }

        public string getLocalizedWorkItemTitleField(string projectId, string language, PolarionPlug.TrackerApi.EnumOptionId type) {
            PolarionPlug.TrackerApi.getLocalizedWorkItemTitleFieldRequest inValue = new PolarionPlug.TrackerApi.getLocalizedWorkItemTitleFieldRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            inValue.type = type;
            PolarionPlug.TrackerApi.getLocalizedWorkItemTitleFieldResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLocalizedWorkItemTitleField(inValue);
            return retVal.getLocalizedWorkItemTitleFieldReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getLocalizedWorkItemTitleFieldResponse> TrackerWebService.getLocalizedWorkItemTitleFieldAsync(getLocalizedWorkItemTitleFieldRequest request) {
            return base.Channel.getLocalizedWorkItemTitleFieldAsync(request);
        }

        public System.Threading.Tasks.Task<getLocalizedWorkItemTitleFieldResponse> getLocalizedWorkItemTitleFieldAsync(string projectId, string language, PolarionPlug.TrackerApi.EnumOptionId type) {
            PolarionPlug.TrackerApi.getLocalizedWorkItemTitleFieldRequest inValue = new PolarionPlug.TrackerApi.getLocalizedWorkItemTitleFieldRequest();
            inValue.projectId = projectId;
            inValue.language = language;
            inValue.type = type;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getLocalizedWorkItemTitleFieldAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleByLocationResponse TrackerWebService.getModuleByLocation(getModuleByLocationRequest request) {
            return base.Channel.getModuleByLocation(request);
        }

        public PolarionPlug.TrackerApi.Module getModuleByLocation(string projectId, string location) {
            PolarionPlug.TrackerApi.getModuleByLocationRequest inValue = new PolarionPlug.TrackerApi.getModuleByLocationRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            PolarionPlug.TrackerApi.getModuleByLocationResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleByLocation(inValue);
            return retVal.getModuleByLocationReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModuleByLocationResponse> TrackerWebService.getModuleByLocationAsync(getModuleByLocationRequest request) {
            return base.Channel.getModuleByLocationAsync(request);
        }

        public System.Threading.Tasks.Task<getModuleByLocationResponse> getModuleByLocationAsync(string projectId, string location) {
            PolarionPlug.TrackerApi.getModuleByLocationRequest inValue = new PolarionPlug.TrackerApi.getModuleByLocationRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleByLocationAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleByLocationWithFieldsResponse TrackerWebService.getModuleByLocationWithFields(getModuleByLocationWithFieldsRequest request) {
            return base.Channel.getModuleByLocationWithFields(request);
        }

        public PolarionPlug.TrackerApi.Module getModuleByLocationWithFields(string projectId, string location, string[] fields) {
            PolarionPlug.TrackerApi.getModuleByLocationWithFieldsRequest inValue = new PolarionPlug.TrackerApi.getModuleByLocationWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.fields = fields;
            PolarionPlug.TrackerApi.getModuleByLocationWithFieldsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleByLocationWithFields(inValue);
            return retVal.getModuleByLocationWithFieldsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModuleByLocationWithFieldsResponse> TrackerWebService.getModuleByLocationWithFieldsAsync(getModuleByLocationWithFieldsRequest request) {
            return base.Channel.getModuleByLocationWithFieldsAsync(request);
        }

        public System.Threading.Tasks.Task<getModuleByLocationWithFieldsResponse> getModuleByLocationWithFieldsAsync(string projectId, string location, string[] fields) {
            PolarionPlug.TrackerApi.getModuleByLocationWithFieldsRequest inValue = new PolarionPlug.TrackerApi.getModuleByLocationWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.fields = fields;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleByLocationWithFieldsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleByUriResponse TrackerWebService.getModuleByUri(getModuleByUriRequest request) {
            return base.Channel.getModuleByUri(request);
        }

        public PolarionPlug.TrackerApi.Module getModuleByUri(string uri) {
            PolarionPlug.TrackerApi.getModuleByUriRequest inValue = new PolarionPlug.TrackerApi.getModuleByUriRequest();
            inValue.uri = uri;
            PolarionPlug.TrackerApi.getModuleByUriResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleByUri(inValue);
            return retVal.getModuleByUriReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModuleByUriResponse> TrackerWebService.getModuleByUriAsync(getModuleByUriRequest request) {
            return base.Channel.getModuleByUriAsync(request);
        }

        public System.Threading.Tasks.Task<getModuleByUriResponse> getModuleByUriAsync(string uri) {
            PolarionPlug.TrackerApi.getModuleByUriRequest inValue = new PolarionPlug.TrackerApi.getModuleByUriRequest();
            inValue.uri = uri;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleByUriAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleByUriWithFieldsResponse TrackerWebService.getModuleByUriWithFields(getModuleByUriWithFieldsRequest request) {
            return base.Channel.getModuleByUriWithFields(request);
        }

        public PolarionPlug.TrackerApi.Module getModuleByUriWithFields(string uri, string[] fields) {
            PolarionPlug.TrackerApi.getModuleByUriWithFieldsRequest inValue = new PolarionPlug.TrackerApi.getModuleByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.fields = fields;
            PolarionPlug.TrackerApi.getModuleByUriWithFieldsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleByUriWithFields(inValue);
            return retVal.getModuleByUriWithFieldsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModuleByUriWithFieldsResponse> TrackerWebService.getModuleByUriWithFieldsAsync(getModuleByUriWithFieldsRequest request) {
            return base.Channel.getModuleByUriWithFieldsAsync(request);
        }

        public System.Threading.Tasks.Task<getModuleByUriWithFieldsResponse> getModuleByUriWithFieldsAsync(string uri, string[] fields) {
            PolarionPlug.TrackerApi.getModuleByUriWithFieldsRequest inValue = new PolarionPlug.TrackerApi.getModuleByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.fields = fields;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleByUriWithFieldsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleUrisResponse TrackerWebService.getModuleUris(getModuleUrisRequest request) {
            return base.Channel.getModuleUris(request);
        }

        public string[] getModuleUris(string projectId, string location) {
            PolarionPlug.TrackerApi.getModuleUrisRequest inValue = new PolarionPlug.TrackerApi.getModuleUrisRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            PolarionPlug.TrackerApi.getModuleUrisResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleUris(inValue);
            return retVal.getModuleUrisReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModuleUrisResponse> TrackerWebService.getModuleUrisAsync(getModuleUrisRequest request) {
            return base.Channel.getModuleUrisAsync(request);
        }

        public System.Threading.Tasks.Task<getModuleUrisResponse> getModuleUrisAsync(string projectId, string location) {
            PolarionPlug.TrackerApi.getModuleUrisRequest inValue = new PolarionPlug.TrackerApi.getModuleUrisRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleUrisAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleWorkItemUrisResponse TrackerWebService.getModuleWorkItemUris(getModuleWorkItemUrisRequest request) {
            return base.Channel.getModuleWorkItemUris(request);
        }

        public string[] getModuleWorkItemUris(string moduleURI, string parentWorkItemURI, bool deep) {
            PolarionPlug.TrackerApi.getModuleWorkItemUrisRequest inValue = new PolarionPlug.TrackerApi.getModuleWorkItemUrisRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.deep = deep;
            PolarionPlug.TrackerApi.getModuleWorkItemUrisResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleWorkItemUris(inValue);
            return retVal.getModuleWorkItemUrisReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModuleWorkItemUrisResponse> TrackerWebService.getModuleWorkItemUrisAsync(getModuleWorkItemUrisRequest request) {
            return base.Channel.getModuleWorkItemUrisAsync(request);
        }

        public System.Threading.Tasks.Task<getModuleWorkItemUrisResponse> getModuleWorkItemUrisAsync(string moduleURI, string parentWorkItemURI, bool deep) {
            PolarionPlug.TrackerApi.getModuleWorkItemUrisRequest inValue = new PolarionPlug.TrackerApi.getModuleWorkItemUrisRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.deep = deep;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleWorkItemUrisAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModuleWorkItemsResponse TrackerWebService.getModuleWorkItems(getModuleWorkItemsRequest request) {
            return base.Channel.getModuleWorkItems(request);
        }

        public PolarionPlug.TrackerApi.WorkItem[] getModuleWorkItems(string moduleURI, string parentWorkItemURI, bool deep, string[] fields) {
            PolarionPlug.TrackerApi.getModuleWorkItemsRequest inValue = new PolarionPlug.TrackerApi.getModuleWorkItemsRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.deep = deep;
            inValue.fields = fields;
            PolarionPlug.TrackerApi.getModuleWorkItemsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleWorkItems(inValue);
            return retVal.getModuleWorkItemsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModuleWorkItemsResponse> TrackerWebService.getModuleWorkItemsAsync(getModuleWorkItemsRequest request) {
            return base.Channel.getModuleWorkItemsAsync(request);
        }

        public System.Threading.Tasks.Task<getModuleWorkItemsResponse> getModuleWorkItemsAsync(string moduleURI, string parentWorkItemURI, bool deep, string[] fields) {
            PolarionPlug.TrackerApi.getModuleWorkItemsRequest inValue = new PolarionPlug.TrackerApi.getModuleWorkItemsRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.deep = deep;
            inValue.fields = fields;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModuleWorkItemsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModulesResponse TrackerWebService.getModules(getModulesRequest request) {
            return base.Channel.getModules(request);
        }

        public PolarionPlug.TrackerApi.Module[] getModules(string projectId, string location) {
            PolarionPlug.TrackerApi.getModulesRequest inValue = new PolarionPlug.TrackerApi.getModulesRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            PolarionPlug.TrackerApi.getModulesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getModules(inValue);
            return retVal.getModulesReturn;
        }
    }
}
