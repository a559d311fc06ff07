#pragma warning disable 1591

namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<PolarionPlug.TrackerApi.TrackerWebService>, PolarionPlug.TrackerApi.TrackerWebService {
        
        public PolarionPlug.TrackerApi.EnumOptionId[] getAvailableEnumOptionIdsForKey(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableEnumOptionIdsForKey(inValue);
            return retVal.getAvailableEnumOptionIdsForKeyReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getAvailableEnumOptionIdsForKeyAsync(PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest request) {
            return base.Channel.getAvailableEnumOptionIdsForKeyAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyResponse> getAvailableEnumOptionIdsForKeyAsync(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableEnumOptionIdsForKeyAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getBackLinkedWorkitemsResponse PolarionPlug.TrackerApi.TrackerWebService.getBackLinkedWorkitems(PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest request) {
            return base.Channel.getBackLinkedWorkitems(request);
        }
        
        public PolarionPlug.TrackerApi.LinkedWorkItem[] getBackLinkedWorkitems(string workitemURI) {
            PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest inValue = new PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getBackLinkedWorkitemsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getBackLinkedWorkitems(inValue);
            return retVal.getBackLinkedWorkitemsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getBackLinkedWorkitemsResponse> PolarionPlug.TrackerApi.TrackerWebService.getBackLinkedWorkitemsAsync(PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest request) {
            return base.Channel.getBackLinkedWorkitemsAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getBackLinkedWorkitemsResponse> getBackLinkedWorkitemsAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest inValue = new PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getBackLinkedWorkitemsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getCategoriesResponse PolarionPlug.TrackerApi.TrackerWebService.getCategories(PolarionPlug.TrackerApi.getCategoriesRequest request) {
            return base.Channel.getCategories(request);
        }
        
        public PolarionPlug.TrackerApi.Category[] getCategories(string projectId) {
            PolarionPlug.TrackerApi.getCategoriesRequest inValue = new PolarionPlug.TrackerApi.getCategoriesRequest();
            inValue.projectId = projectId;
            PolarionPlug.TrackerApi.getCategoriesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCategories(inValue);
            return retVal.getCategoriesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCategoriesResponse> PolarionPlug.TrackerApi.TrackerWebService.getCategoriesAsync(PolarionPlug.TrackerApi.getCategoriesRequest request) {
            return base.Channel.getCategoriesAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCategoriesResponse> getCategoriesAsync(string projectId) {
            PolarionPlug.TrackerApi.getCategoriesRequest inValue = new PolarionPlug.TrackerApi.getCategoriesRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCategoriesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getCustomFieldResponse PolarionPlug.TrackerApi.TrackerWebService.getCustomField(PolarionPlug.TrackerApi.getCustomFieldRequest request) {
            return base.Channel.getCustomField(request);
        }
        
        public PolarionPlug.TrackerApi.CustomField getCustomField(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getCustomFieldRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            PolarionPlug.TrackerApi.getCustomFieldResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomField(inValue);
            return retVal.getCustomFieldReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldResponse> PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldAsync(PolarionPlug.TrackerApi.getCustomFieldRequest request) {
            return base.Channel.getCustomFieldAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldResponse> getCustomFieldAsync(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getCustomFieldRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getCustomFieldKeysResponse PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldKeys(PolarionPlug.TrackerApi.getCustomFieldKeysRequest request) {
            return base.Channel.getCustomFieldKeys(request);
        }
        
        public string[] getCustomFieldKeys(string workitemURI) {
            PolarionPlug.TrackerApi.getCustomFieldKeysRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldKeysRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getCustomFieldKeysResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldKeys(inValue);
            return retVal.getCustomFieldKeysReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldKeysResponse> PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldKeysAsync(PolarionPlug.TrackerApi.getCustomFieldKeysRequest request) {
            return base.Channel.getCustomFieldKeysAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldKeysResponse> getCustomFieldKeysAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getCustomFieldKeysRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldKeysRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldKeysAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getCustomFieldTypeResponse PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldType(PolarionPlug.TrackerApi.getCustomFieldTypeRequest request) {
            return base.Channel.getCustomFieldType(request);
        }
        
        public PolarionPlug.TrackerApi.CustomFieldType getCustomFieldType(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getCustomFieldTypeRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldTypeRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            PolarionPlug.TrackerApi.getCustomFieldTypeResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldType(inValue);
            return retVal.getCustomFieldTypeReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldTypeResponse> PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldTypeAsync(PolarionPlug.TrackerApi.getCustomFieldTypeRequest request) {
            return base.Channel.getCustomFieldTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldTypeResponse> getCustomFieldTypeAsync(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getCustomFieldTypeRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldTypeRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldTypeAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getCustomFieldTypesResponse PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldTypes(PolarionPlug.TrackerApi.getCustomFieldTypesRequest request) {
            return base.Channel.getCustomFieldTypes(request);
        }
        
        public PolarionPlug.TrackerApi.CustomFieldType[] getCustomFieldTypes(string workitemURI) {
            PolarionPlug.TrackerApi.getCustomFieldTypesRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldTypesRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getCustomFieldTypesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldTypes(inValue);
            return retVal.getCustomFieldTypesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldTypesResponse> PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldTypesAsync(PolarionPlug.TrackerApi.getCustomFieldTypesRequest request) {
            return base.Channel.getCustomFieldTypesAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldTypesResponse> getCustomFieldTypesAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getCustomFieldTypesRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldTypesRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldTypesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDefaultLanguageDefinitionResponse PolarionPlug.TrackerApi.TrackerWebService.getDefaultLanguageDefinition(PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest request) {
            return base.Channel.getDefaultLanguageDefinition(request);
        }
        
        public PolarionPlug.TrackerApi.LanguageDefinition getDefaultLanguageDefinition(string projectId) {
            PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest inValue = new PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest();
            inValue.projectId = projectId;
            PolarionPlug.TrackerApi.getDefaultLanguageDefinitionResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefaultLanguageDefinition(inValue);
            return retVal.getDefaultLanguageDefinitionReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefaultLanguageDefinitionResponse> PolarionPlug.TrackerApi.TrackerWebService.getDefaultLanguageDefinitionAsync(PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest request) {
            return base.Channel.getDefaultLanguageDefinitionAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefaultLanguageDefinitionResponse> getDefaultLanguageDefinitionAsync(string projectId) {
            PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest inValue = new PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefaultLanguageDefinitionAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDefinedCustomFieldKeysResponse PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldKeys(PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest request) {
            return base.Channel.getDefinedCustomFieldKeys(request);
        }
        
        public string[] getDefinedCustomFieldKeys(string projectID, string typeID) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            PolarionPlug.TrackerApi.getDefinedCustomFieldKeysResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldKeys(inValue);
            return retVal.getDefinedCustomFieldKeysReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldKeysResponse> PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldKeysAsync(PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest request) {
            return base.Channel.getDefinedCustomFieldKeysAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldKeysResponse> getDefinedCustomFieldKeysAsync(string projectID, string typeID) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldKeysAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDefinedCustomFieldTypeResponse PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldType(PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest request) {
            return base.Channel.getDefinedCustomFieldType(request);
        }
        
        public PolarionPlug.TrackerApi.CustomFieldType getDefinedCustomFieldType(string projectID, string typeID, string key) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            inValue.key = key;
            PolarionPlug.TrackerApi.getDefinedCustomFieldTypeResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldType(inValue);
            return retVal.getDefinedCustomFieldTypeReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldTypeResponse> PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldTypeAsync(PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest request) {
            return base.Channel.getDefinedCustomFieldTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldTypeResponse> getDefinedCustomFieldTypeAsync(string projectID, string typeID, string key) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldTypeAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDefinedCustomFieldTypesResponse PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldTypes(PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest request) {
            return base.Channel.getDefinedCustomFieldTypes(request);
        }
        
        public PolarionPlug.TrackerApi.CustomFieldType[] getDefinedCustomFieldTypes(string projectID, string typeID) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            PolarionPlug.TrackerApi.getDefinedCustomFieldTypesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldTypes(inValue);
            return retVal.getDefinedCustomFieldTypesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldTypesResponse> PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldTypesAsync(PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest request) {
            return base.Channel.getDefinedCustomFieldTypesAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldTypesResponse> getDefinedCustomFieldTypesAsync(string projectID, string typeID) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldTypesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDocumentLocationsResponse PolarionPlug.TrackerApi.TrackerWebService.getDocumentLocations(PolarionPlug.TrackerApi.getDocumentLocationsRequest request) {
            return base.Channel.getDocumentLocations(request);
        }
        
        public string[] getDocumentLocations(string projectId) {
            PolarionPlug.TrackerApi.getDocumentLocationsRequest inValue = new PolarionPlug.TrackerApi.getDocumentLocationsRequest();
            inValue.projectId = projectId;
            PolarionPlug.TrackerApi.getDocumentLocationsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDocumentLocations(inValue);
            return retVal.getDocumentLocationsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDocumentLocationsResponse> PolarionPlug.TrackerApi.TrackerWebService.getDocumentLocationsAsync(PolarionPlug.TrackerApi.getDocumentLocationsRequest request) {
            return base.Channel.getDocumentLocationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDocumentLocationsResponse> getDocumentLocationsAsync(string projectId) {
            PolarionPlug.TrackerApi.getDocumentLocationsRequest inValue = new PolarionPlug.TrackerApi.getDocumentLocationsRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDocumentLocationsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDocumentSpacesResponse PolarionPlug.TrackerApi.TrackerWebService.getDocumentSpaces(PolarionPlug.TrackerApi.getDocumentSpacesRequest request) {
            return base.Channel.getDocumentSpaces(request);
        }
        
        public string[] getDocumentSpaces(string projectId) {
            PolarionPlug.TrackerApi.getDocumentSpacesRequest inValue = new PolarionPlug.TrackerApi.getDocumentSpacesRequest();
            inValue.projectId = projectId;
            PolarionPlug.TrackerApi.getDocumentSpacesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDocumentSpaces(inValue);
            return retVal.getDocumentSpacesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDocumentSpacesResponse> PolarionPlug.TrackerApi.TrackerWebService.getDocumentSpacesAsync(PolarionPlug.TrackerApi.getDocumentSpacesRequest request) {
            return base.Channel.getDocumentSpacesAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDocumentSpacesResponse> getDocumentSpacesAsync(string projectId) {
            PolarionPlug.TrackerApi.getDocumentSpacesRequest inValue = new PolarionPlug.TrackerApi.getDocumentSpacesRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDocumentSpacesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDurationHoursResponse PolarionPlug.TrackerApi.TrackerWebService.getDurationHours(PolarionPlug.TrackerApi.getDurationHoursRequest request) {
            return base.Channel.getDurationHours(request);
        }
        
        public float getDurationHours(string duration) {
            PolarionPlug.TrackerApi.getDurationHoursRequest inValue = new PolarionPlug.TrackerApi.getDurationHoursRequest();
            inValue.duration = duration;
            PolarionPlug.TrackerApi.getDurationHoursResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDurationHours(inValue);
            return retVal.getDurationHoursReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDurationHoursResponse> PolarionPlug.TrackerApi.TrackerWebService.getDurationHoursAsync(PolarionPlug.TrackerApi.getDurationHoursRequest request) {
            return base.Channel.getDurationHoursAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDurationHoursResponse> getDurationHoursAsync(string duration) {
            PolarionPlug.TrackerApi.getDurationHoursRequest inValue = new PolarionPlug.TrackerApi.getDurationHoursRequest();
            inValue.duration = duration;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDurationHoursAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumControlKeyForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumControlKeyForId(PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest request) {
            return base.Channel.getEnumControlKeyForId(request);
        }
        
        public string getEnumControlKeyForId(string projectID, string enumID) {
            PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            PolarionPlug.TrackerApi.getEnumControlKeyForIdResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumControlKeyForId(inValue);
            return retVal.getEnumControlKeyForIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumControlKeyForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumControlKeyForIdAsync(PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest request) {
            return base.Channel.getEnumControlKeyForIdAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumControlKeyForIdResponse> getEnumControlKeyForIdAsync(string projectID, string enumID) {
            PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumControlKeyForIdAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumControlKeyForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumControlKeyForKey(PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest request) {
            return base.Channel.getEnumControlKeyForKey(request);
        }
        
        public string getEnumControlKeyForKey(string projectID, string key) {
            PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            PolarionPlug.TrackerApi.getEnumControlKeyForKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumControlKeyForKey(inValue);
            return retVal.getEnumControlKeyForKeyReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumControlKeyForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumControlKeyForKeyAsync(PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest request) {
            return base.Channel.getEnumControlKeyForKeyAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumControlKeyForKeyResponse> getEnumControlKeyForKeyAsync(string projectID, string key) {
            PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumControlKeyForKeyAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionFromObjectUriForId(PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest request) {
            return base.Channel.getEnumOptionFromObjectUriForId(request);
        }
        
        public PolarionPlug.TrackerApi.EnumOption getEnumOptionFromObjectUriForId(string uri, string enumId) {
            PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest();
            inValue.uri = uri;
            inValue.enumId = enumId;
            PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionFromObjectUriForId(inValue);
            return retVal.getEnumOptionFromObjectUriForIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionFromObjectUriForIdAsync(PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest request) {
            return base.Channel.getEnumOptionFromObjectUriForIdAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdResponse> getEnumOptionFromObjectUriForIdAsync(string uri, string enumId) {
            PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest();
            inValue.uri = uri;
            inValue.enumId = enumId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionFromObjectUriForIdAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionFromObjectUriForKey(PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest request) {
            return base.Channel.getEnumOptionFromObjectUriForKey(request);
        }
        
        public PolarionPlug.TrackerApi.EnumOption getEnumOptionFromObjectUriForKey(string uri, string prototypeName, string key) {
            PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest();
            inValue.uri = uri;
            inValue.prototypeName = prototypeName;
            inValue.key = key;
            PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionFromObjectUriForKey(inValue);
            return retVal.getEnumOptionFromObjectUriForKeyReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionFromObjectUriForKeyAsync(PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest request) {
            return base.Channel.getEnumOptionFromObjectUriForKeyAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyResponse> getEnumOptionFromObjectUriForKeyAsync(string uri, string prototypeName, string key) {
            PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest();
            inValue.uri = uri;
            inValue.prototypeName = prototypeName;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionFromObjectUriForKeyAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumOptionWithEnumIdResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionWithEnumId(PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest request) {
            return base.Channel.getEnumOptionWithEnumId(request);
        }
        
        public PolarionPlug.TrackerApi.EnumOption getEnumOptionWithEnumId(string workitemURI, string enumID, PolarionPlug.TrackerApi.EnumOptionId id) {
            PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            inValue.id = id;
            PolarionPlug.TrackerApi.getEnumOptionWithEnumIdResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionWithEnumId(inValue);
            return retVal.getEnumOptionWithEnumIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionWithEnumIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionWithEnumIdAsync(PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest request) {
            return base.Channel.getEnumOptionWithEnumIdAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionWithEnumIdResponse> getEnumOptionWithEnumIdAsync(string workitemURI, string enumID, PolarionPlug.TrackerApi.EnumOptionId id) {
            PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            inValue.id = id;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionWithEnumIdAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumOptionWithKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionWithKey(PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest request) {
            return base.Channel.getEnumOptionWithKey(request);
        }
        
        public PolarionPlug.TrackerApi.EnumOption getEnumOptionWithKey(string workitemURI, string key, PolarionPlug.TrackerApi.EnumOptionId id) {
            PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            inValue.id = id;
            PolarionPlug.TrackerApi.getEnumOptionWithKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionWithKey(inValue);
            return retVal.getEnumOptionWithKeyReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionWithKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionWithKeyAsync(PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest request) {
            return base.Channel.getEnumOptionWithKeyAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionWithKeyResponse> getEnumOptionWithKeyAsync(string workitemURI, string key, PolarionPlug.TrackerApi.EnumOptionId id) {
            PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            inValue.id = id;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionWithKeyAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumOptionsForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForId(PolarionPlug.TrackerApi.getEnumOptionsForIdRequest request) {
            return base.Channel.getEnumOptionsForId(request);
        }
        
        public PolarionPlug.TrackerApi.EnumOption[] getEnumOptionsForId(string workitemURI, string enumID) {
            PolarionPlug.TrackerApi.getEnumOptionsForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            PolarionPlug.TrackerApi.getEnumOptionsForIdResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForId(inValue);
            return retVal.getEnumOptionsForIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForIdAsync(PolarionPlug.TrackerApi.getEnumOptionsForIdRequest request) {
            return base.Channel.getEnumOptionsForIdAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForIdResponse> getEnumOptionsForIdAsync(string workitemURI, string enumID) {
            PolarionPlug.TrackerApi.getEnumOptionsForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForIdAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForIdWithControl(PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest request) {
            return base.Channel.getEnumOptionsForIdWithControl(request);
        }
        
        public PolarionPlug.TrackerApi.EnumOption[] getEnumOptionsForIdWithControl(string projectID, string enumID, string controlValue) {
            PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            inValue.controlValue = controlValue;
            PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForIdWithControl(inValue);
            return retVal.getEnumOptionsForIdWithControlReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForIdWithControlAsync(PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest request) {
            return base.Channel.getEnumOptionsForIdWithControlAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlResponse> getEnumOptionsForIdWithControlAsync(string projectID, string enumID, string controlValue) {
            PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            inValue.controlValue = controlValue;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForIdWithControlAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumOptionsForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForKey(PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest request) {
            return base.Channel.getEnumOptionsForKey(request);
        }
    }
}
#pragma warning restore 1591
