/*
 * Exposes the TrackerWebService operations of a WCF client in two layers, usually as a sync and
 * async pair per operation. The lower layer is made of explicit interface implementations that
 * take a request wrapper and hand it straight to the ClientBase channel, which makes the remote
 * call. The upper layer is made of public methods that take plain arguments, copy them into a
 * fresh request wrapper, and route it back through the lower layer by casting this to the
 * interface. Sync methods return the response's single ...Return member, while async methods
 * return the task of the whole response.
 */
#pragma warning disable 1591

namespace PolarionPlug.TrackerApi {
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<PolarionPlug.TrackerApi.TrackerWebService>, PolarionPlug.TrackerApi.TrackerWebService {
        /// <summary>
        /// Wraps the work item URI in a getBackLinkedWorkitemsRequest and returns the
        /// interface-level task. That task resolves to the full response object, so after awaiting
        /// it the caller still has to read the return member itself.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getBackLinkedWorkitemsResponse> getBackLinkedWorkitemsAsync(string workitemURI) {
            // A new request object is built on every call, so concurrent calls on one client never
            // share or overwrite each other's request state.
            PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest inValue = new PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest();
            inValue.workitemURI = workitemURI;
            // The cast to TrackerWebService selects the overload that takes the request object. An
            // explicitly implemented member is only visible through an interface-typed reference,
            // so without the cast this call could not reach it.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getBackLinkedWorkitemsAsync(inValue);
        }

        /// <summary>
        /// EditorBrowsableState.Advanced lets editors that honour the attribute hide this
        /// request-object overload from default completion lists, which steers users to the
        /// plain-argument methods. It has no effect at run time.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getCategoriesResponse PolarionPlug.TrackerApi.TrackerWebService.getCategories(PolarionPlug.TrackerApi.getCategoriesRequest request) {
            // base.Channel is the proxy ClientBase builds from the configured endpoint and
            // binding, and this call waits for the reply. Nothing here catches exceptions, so
            // faults, timeouts and communication errors reach the caller unchanged.
            return base.Channel.getCategories(request);
        }

        /// <summary>
        /// Returns the categories of one project as an array. The project id is passed through as
        /// given, without any check here, so an empty or null id is sent to the service as it is.
        /// </summary>
        public PolarionPlug.TrackerApi.Category[] getCategories(string projectId) {
            PolarionPlug.TrackerApi.getCategoriesRequest inValue = new PolarionPlug.TrackerApi.getCategoriesRequest();
            inValue.projectId = projectId;
            // Runs the blocking call through the explicit forwarder and then reads
            // getCategoriesReturn off the response. The same array reference is handed back, not a
            // copy, and no further checks are made.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCategories(inValue).getCategoriesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCategoriesResponse> PolarionPlug.TrackerApi.TrackerWebService.getCategoriesAsync(PolarionPlug.TrackerApi.getCategoriesRequest request) {
            return base.Channel.getCategoriesAsync(request);
        }

        /// <summary>
        /// Unlike the sync getCategories, this task yields the getCategoriesResponse wrapper.
        /// Awaiting it and then reading getCategoriesReturn gives the same array the sync form
        /// would return for the same projectId.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCategoriesResponse> getCategoriesAsync(string projectId) {
            PolarionPlug.TrackerApi.getCategoriesRequest inValue = new PolarionPlug.TrackerApi.getCategoriesRequest();
            inValue.projectId = projectId;
            // Routing matches the sync form: the cast reaches the explicit async member, which
            // calls the channel. Both entry points therefore share one path to the service.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCategoriesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getCustomFieldResponse PolarionPlug.TrackerApi.TrackerWebService.getCustomField(PolarionPlug.TrackerApi.getCustomFieldRequest request) {
            // This is the only place the synchronous getCustomField call touches the channel. The
            // plain-argument overload below depends on it for both the request and the reply.
            return base.Channel.getCustomField(request);
        }

        /// <summary>
        /// Sends two values, the work item URI and the field key, and returns the single
        /// CustomField held in getCustomFieldReturn. Neither argument is checked before it is sent.
        /// </summary>
        public PolarionPlug.TrackerApi.CustomField getCustomField(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getCustomFieldRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            // The return member is read only after the explicit forwarder's blocking call has
            // completed. A failure inside that call therefore leaves this line unreached.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomField(inValue).getCustomFieldReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldResponse> PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldAsync(PolarionPlug.TrackerApi.getCustomFieldRequest request) {
            // No cancellation token or timeout is supplied here, so how long the returned task can
            // stay pending depends on the binding settings of the client.
            return base.Channel.getCustomFieldAsync(request);
        }

        /// <summary>
        /// Returns the task of the full getCustomFieldResponse. Awaiting it and reading
        /// getCustomFieldReturn matches what getCustomField returns for the same URI and key.
        /// </summary>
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

        /// <summary>
        /// Returns the custom field keys of one work item as a string array. The array is taken
        /// from getCustomFieldKeysReturn and passed on without being copied or filtered.
        /// </summary>
        public string[] getCustomFieldKeys(string workitemURI) {
            PolarionPlug.TrackerApi.getCustomFieldKeysRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldKeysRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldKeys(inValue).getCustomFieldKeysReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldKeysResponse> PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldKeysAsync(PolarionPlug.TrackerApi.getCustomFieldKeysRequest request) {
            return base.Channel.getCustomFieldKeysAsync(request);
        }

        /// <summary>
        /// The caller reads getCustomFieldKeysReturn from the awaited response to get the same
        /// string array the sync form returns.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldKeysResponse> getCustomFieldKeysAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getCustomFieldKeysRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldKeysRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldKeysAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getCustomFieldTypeResponse PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldType(PolarionPlug.TrackerApi.getCustomFieldTypeRequest request) {
            return base.Channel.getCustomFieldType(request);
        }

        /// <summary>
        /// Same two inputs as getCustomField, a work item URI and a key, but returns the
        /// CustomFieldType from getCustomFieldTypeReturn instead of the field itself.
        /// </summary>
        public PolarionPlug.TrackerApi.CustomFieldType getCustomFieldType(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getCustomFieldTypeRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldTypeRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldType(inValue).getCustomFieldTypeReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldTypeResponse> PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldTypeAsync(PolarionPlug.TrackerApi.getCustomFieldTypeRequest request) {
            return base.Channel.getCustomFieldTypeAsync(request);
        }

        /// <summary>
        /// Async pair of getCustomFieldType; the task yields the response wrapper, and the type
        /// object is in its getCustomFieldTypeReturn member.
        /// </summary>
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

        /// <summary>
        /// Takes only the work item URI and returns an array of CustomFieldType objects from
        /// getCustomFieldTypesReturn. This differs from getCustomFieldType, which needs a key and
        /// returns one object.
        /// </summary>
        public PolarionPlug.TrackerApi.CustomFieldType[] getCustomFieldTypes(string workitemURI) {
            PolarionPlug.TrackerApi.getCustomFieldTypesRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldTypesRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldTypes(inValue).getCustomFieldTypesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldTypesResponse> PolarionPlug.TrackerApi.TrackerWebService.getCustomFieldTypesAsync(PolarionPlug.TrackerApi.getCustomFieldTypesRequest request) {
            return base.Channel.getCustomFieldTypesAsync(request);
        }

        /// <summary>
        /// The awaited response carries the array in getCustomFieldTypesReturn; nothing is
        /// unwrapped here.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getCustomFieldTypesResponse> getCustomFieldTypesAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getCustomFieldTypesRequest inValue = new PolarionPlug.TrackerApi.getCustomFieldTypesRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getCustomFieldTypesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDefaultLanguageDefinitionResponse PolarionPlug.TrackerApi.TrackerWebService.getDefaultLanguageDefinition(PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest request) {
            return base.Channel.getDefaultLanguageDefinition(request);
        }

        /// <summary>
        /// Returns the LanguageDefinition from getDefaultLanguageDefinitionReturn for the given
        /// project id. The id is sent unchanged.
        /// </summary>
        public PolarionPlug.TrackerApi.LanguageDefinition getDefaultLanguageDefinition(string projectId) {
            PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest inValue = new PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefaultLanguageDefinition(inValue).getDefaultLanguageDefinitionReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefaultLanguageDefinitionResponse> PolarionPlug.TrackerApi.TrackerWebService.getDefaultLanguageDefinitionAsync(PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest request) {
            return base.Channel.getDefaultLanguageDefinitionAsync(request);
        }

        /// <summary>
        /// Builds the same request as the sync form but returns the task of the whole
        /// getDefaultLanguageDefinitionResponse.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefaultLanguageDefinitionResponse> getDefaultLanguageDefinitionAsync(string projectId) {
            PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest inValue = new PolarionPlug.TrackerApi.getDefaultLanguageDefinitionRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefaultLanguageDefinitionAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDefinedCustomFieldKeysResponse PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldKeys(PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest request) {
            return base.Channel.getDefinedCustomFieldKeys(request);
        }

        /// <summary>
        /// The arguments are copied into request fields spelled projectID and typeID, with a
        /// capital ID, unlike the projectId used by getCategories. Each request type's own field
        /// names have to be used exactly as they stand.
        /// </summary>
        public string[] getDefinedCustomFieldKeys(string projectID, string typeID) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            // Returns the string array from getDefinedCustomFieldKeysReturn, passed on as
            // received.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldKeys(inValue).getDefinedCustomFieldKeysReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldKeysResponse> PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldKeysAsync(PolarionPlug.TrackerApi.getDefinedCustomFieldKeysRequest request) {
            return base.Channel.getDefinedCustomFieldKeysAsync(request);
        }

        /// <summary>
        /// Sets the same two fields as the sync form in the same way; the caller awaits the task
        /// and reads getDefinedCustomFieldKeysReturn.
        /// </summary>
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

        /// <summary>
        /// Takes a project ID, a type ID and a key, and returns one CustomFieldType. All three
        /// values go into the request unchanged.
        /// </summary>
        public PolarionPlug.TrackerApi.CustomFieldType getDefinedCustomFieldType(string projectID, string typeID, string key) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldType(inValue).getDefinedCustomFieldTypeReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldTypeResponse> PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldTypeAsync(PolarionPlug.TrackerApi.getDefinedCustomFieldTypeRequest request) {
            return base.Channel.getDefinedCustomFieldTypeAsync(request);
        }

        /// <summary>
        /// The async pair fills the same three fields; the type object is in
        /// getDefinedCustomFieldTypeReturn of the awaited response.
        /// </summary>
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

        /// <summary>
        /// Drops the key from the previous method and returns every CustomFieldType the response
        /// lists for the project and type, as an array from getDefinedCustomFieldTypesReturn.
        /// </summary>
        public PolarionPlug.TrackerApi.CustomFieldType[] getDefinedCustomFieldTypes(string projectID, string typeID) {
            PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest inValue = new PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest();
            inValue.projectID = projectID;
            inValue.typeID = typeID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDefinedCustomFieldTypes(inValue).getDefinedCustomFieldTypesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDefinedCustomFieldTypesResponse> PolarionPlug.TrackerApi.TrackerWebService.getDefinedCustomFieldTypesAsync(PolarionPlug.TrackerApi.getDefinedCustomFieldTypesRequest request) {
            return base.Channel.getDefinedCustomFieldTypesAsync(request);
        }

        /// <summary>
        /// Returns the task of the full getDefinedCustomFieldTypesResponse; the array is read from
        /// it after awaiting.
        /// </summary>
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

        /// <summary>
        /// Returns the string array held in getDocumentLocationsReturn for one project. The
        /// projectId field here uses a lower-case d, as in getCategories.
        /// </summary>
        public string[] getDocumentLocations(string projectId) {
            PolarionPlug.TrackerApi.getDocumentLocationsRequest inValue = new PolarionPlug.TrackerApi.getDocumentLocationsRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDocumentLocations(inValue).getDocumentLocationsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDocumentLocationsResponse> PolarionPlug.TrackerApi.TrackerWebService.getDocumentLocationsAsync(PolarionPlug.TrackerApi.getDocumentLocationsRequest request) {
            return base.Channel.getDocumentLocationsAsync(request);
        }

        /// <summary>
        /// Async pair of getDocumentLocations; the task yields the wrapper, not the string array.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDocumentLocationsResponse> getDocumentLocationsAsync(string projectId) {
            PolarionPlug.TrackerApi.getDocumentLocationsRequest inValue = new PolarionPlug.TrackerApi.getDocumentLocationsRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDocumentLocationsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDocumentSpacesResponse PolarionPlug.TrackerApi.TrackerWebService.getDocumentSpaces(PolarionPlug.TrackerApi.getDocumentSpacesRequest request) {
            return base.Channel.getDocumentSpaces(request);
        }

        /// <summary>
        /// Same shape as getDocumentLocations: one project id in, and a string array read from
        /// getDocumentSpacesReturn out.
        /// </summary>
        public string[] getDocumentSpaces(string projectId) {
            PolarionPlug.TrackerApi.getDocumentSpacesRequest inValue = new PolarionPlug.TrackerApi.getDocumentSpacesRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDocumentSpaces(inValue).getDocumentSpacesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDocumentSpacesResponse> PolarionPlug.TrackerApi.TrackerWebService.getDocumentSpacesAsync(PolarionPlug.TrackerApi.getDocumentSpacesRequest request) {
            return base.Channel.getDocumentSpacesAsync(request);
        }

        /// <summary>
        /// The caller reads getDocumentSpacesReturn from the awaited response to get the array.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDocumentSpacesResponse> getDocumentSpacesAsync(string projectId) {
            PolarionPlug.TrackerApi.getDocumentSpacesRequest inValue = new PolarionPlug.TrackerApi.getDocumentSpacesRequest();
            inValue.projectId = projectId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDocumentSpacesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getDurationHoursResponse PolarionPlug.TrackerApi.TrackerWebService.getDurationHours(PolarionPlug.TrackerApi.getDurationHoursRequest request) {
            return base.Channel.getDurationHours(request);
        }

        /// <summary>
        /// The duration stays text on the client: it is sent as a string and not parsed here.
        /// Because the result is a float value, it is copied out of getDurationHoursReturn rather
        /// than shared.
        /// </summary>
        public float getDurationHours(string duration) {
            PolarionPlug.TrackerApi.getDurationHoursRequest inValue = new PolarionPlug.TrackerApi.getDurationHoursRequest();
            inValue.duration = duration;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDurationHours(inValue).getDurationHoursReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDurationHoursResponse> PolarionPlug.TrackerApi.TrackerWebService.getDurationHoursAsync(PolarionPlug.TrackerApi.getDurationHoursRequest request) {
            return base.Channel.getDurationHoursAsync(request);
        }

        /// <summary>
        /// The task yields getDurationHoursResponse, so the float has to be read from its
        /// getDurationHoursReturn member after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getDurationHoursResponse> getDurationHoursAsync(string duration) {
            PolarionPlug.TrackerApi.getDurationHoursRequest inValue = new PolarionPlug.TrackerApi.getDurationHoursRequest();
            inValue.duration = duration;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getDurationHoursAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumControlKeyForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumControlKeyForId(PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest request) {
            return base.Channel.getEnumControlKeyForId(request);
        }

        /// <summary>
        /// Returns a single string from getEnumControlKeyForIdReturn. It takes a project ID and an
        /// enum ID, both passed through unchanged.
        /// </summary>
        public string getEnumControlKeyForId(string projectID, string enumID) {
            PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumControlKeyForId(inValue).getEnumControlKeyForIdReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumControlKeyForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumControlKeyForIdAsync(PolarionPlug.TrackerApi.getEnumControlKeyForIdRequest request) {
            return base.Channel.getEnumControlKeyForIdAsync(request);
        }

        /// <summary>
        /// Async pair; the string result sits in getEnumControlKeyForIdReturn of the awaited
        /// response.
        /// </summary>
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

        /// <summary>
        /// Same shape as getEnumControlKeyForId, but the second argument goes into the request's
        /// key field instead of enumID.
        /// </summary>
        public string getEnumControlKeyForKey(string projectID, string key) {
            PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumControlKeyForKey(inValue).getEnumControlKeyForKeyReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumControlKeyForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumControlKeyForKeyAsync(PolarionPlug.TrackerApi.getEnumControlKeyForKeyRequest request) {
            return base.Channel.getEnumControlKeyForKeyAsync(request);
        }

        /// <summary>
        /// Sets projectID and key exactly as the sync form does; only the unwrapping is left to the
        /// caller.
        /// </summary>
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

        /// <summary>
        /// Looks up one EnumOption from an object URI and an enum id. The request field names uri
        /// and enumId are used as the request type spells them.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption getEnumOptionFromObjectUriForId(string uri, string enumId) {
            PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest();
            inValue.uri = uri;
            inValue.enumId = enumId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionFromObjectUriForId(inValue).getEnumOptionFromObjectUriForIdReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionFromObjectUriForIdAsync(PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForIdRequest request) {
            return base.Channel.getEnumOptionFromObjectUriForIdAsync(request);
        }

        /// <summary>
        /// The task yields the response wrapper; the option is in
        /// getEnumOptionFromObjectUriForIdReturn.
        /// </summary>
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

        /// <summary>
        /// Takes three strings, the uri, prototypeName and key, and returns one EnumOption. All
        /// three are copied into the request in the order given.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption getEnumOptionFromObjectUriForKey(string uri, string prototypeName, string key) {
            PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest();
            inValue.uri = uri;
            inValue.prototypeName = prototypeName;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionFromObjectUriForKey(inValue).getEnumOptionFromObjectUriForKeyReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionFromObjectUriForKeyAsync(PolarionPlug.TrackerApi.getEnumOptionFromObjectUriForKeyRequest request) {
            return base.Channel.getEnumOptionFromObjectUriForKeyAsync(request);
        }

        /// <summary>
        /// Fills the same three fields as the sync form and returns the task of
        /// getEnumOptionFromObjectUriForKeyResponse.
        /// </summary>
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

        /// <summary>
        /// The EnumOptionId argument is stored in the request as an object reference. Its contents
        /// at the moment the channel serializes the request are what gets sent.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption getEnumOptionWithEnumId(string workitemURI, string enumID, PolarionPlug.TrackerApi.EnumOptionId id) {
            PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            inValue.id = id;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionWithEnumId(inValue).getEnumOptionWithEnumIdReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionWithEnumIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionWithEnumIdAsync(PolarionPlug.TrackerApi.getEnumOptionWithEnumIdRequest request) {
            return base.Channel.getEnumOptionWithEnumIdAsync(request);
        }

        /// <summary>
        /// Async pair; it sets the same three fields, including the EnumOptionId reference, before
        /// the call is started.
        /// </summary>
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

        /// <summary>
        /// Mirrors getEnumOptionWithEnumId, but the second argument goes into key instead of
        /// enumID; the EnumOptionId is again passed by reference.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption getEnumOptionWithKey(string workitemURI, string key, PolarionPlug.TrackerApi.EnumOptionId id) {
            PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            inValue.id = id;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionWithKey(inValue).getEnumOptionWithKeyReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionWithKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionWithKeyAsync(PolarionPlug.TrackerApi.getEnumOptionWithKeyRequest request) {
            return base.Channel.getEnumOptionWithKeyAsync(request);
        }

        /// <summary>
        /// The option is read from getEnumOptionWithKeyReturn after the task completes.
        /// </summary>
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

        /// <summary>
        /// Returns an array of EnumOption for a work item URI and enum ID. The array reference from
        /// getEnumOptionsForIdReturn is returned as received.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption[] getEnumOptionsForId(string workitemURI, string enumID) {
            PolarionPlug.TrackerApi.getEnumOptionsForIdRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForId(inValue).getEnumOptionsForIdReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForIdAsync(PolarionPlug.TrackerApi.getEnumOptionsForIdRequest request) {
            return base.Channel.getEnumOptionsForIdAsync(request);
        }

        /// <summary>
        /// The task yields getEnumOptionsForIdResponse, not the array.
        /// </summary>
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

        /// <summary>
        /// Uses a project ID instead of a work item URI and adds a controlValue string. All three
        /// values are sent unchanged, and the array comes back from
        /// getEnumOptionsForIdWithControlReturn.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption[] getEnumOptionsForIdWithControl(string projectID, string enumID, string controlValue) {
            PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            inValue.controlValue = controlValue;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForIdWithControl(inValue).getEnumOptionsForIdWithControlReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForIdWithControlAsync(PolarionPlug.TrackerApi.getEnumOptionsForIdWithControlRequest request) {
            return base.Channel.getEnumOptionsForIdWithControlAsync(request);
        }

        /// <summary>
        /// Sets the same three fields as the sync form; the caller unwraps
        /// getEnumOptionsForIdWithControlReturn.
        /// </summary>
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

        /// <summary>
        /// Key-based counterpart of getEnumOptionsForId: a work item URI and a key in, and an
        /// EnumOption array from getEnumOptionsForKeyReturn out.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption[] getEnumOptionsForKey(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForKey(inValue).getEnumOptionsForKeyReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForKeyAsync(PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest request) {
            return base.Channel.getEnumOptionsForKeyAsync(request);
        }

        /// <summary>
        /// Async pair of getEnumOptionsForKey; the task completes with the whole response wrapper.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForKeyResponse> getEnumOptionsForKeyAsync(string workitemURI, string key) {
            PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForKeyAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlResponse PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForKeyWithControl(PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest request) {
            return base.Channel.getEnumOptionsForKeyWithControl(request);
        }

        /// <summary>
        /// Combines a project ID, a key and a controlValue. The array is returned from
        /// getEnumOptionsForKeyWithControlReturn without further checks.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption[] getEnumOptionsForKeyWithControl(string projectID, string key, string controlValue) {
            PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            inValue.controlValue = controlValue;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForKeyWithControl(inValue).getEnumOptionsForKeyWithControlReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlResponse> PolarionPlug.TrackerApi.TrackerWebService.getEnumOptionsForKeyWithControlAsync(PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest request) {
            return base.Channel.getEnumOptionsForKeyWithControlAsync(request);
        }

        /// <summary>
        /// The same three fields are set before the explicit async member is called through the
        /// interface cast.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlResponse> getEnumOptionsForKeyWithControlAsync(string projectID, string key, string controlValue) {
            PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest inValue = new PolarionPlug.TrackerApi.getEnumOptionsForKeyWithControlRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            inValue.controlValue = controlValue;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getEnumOptionsForKeyWithControlAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getFilteredEnumOptionsForKey(PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyRequest request) {
            // The forwarder for the filtered lookup behaves like the others: the channel call's
            // result or exception goes straight back to the caller.
            return base.Channel.getFilteredEnumOptionsForKey(request);
        }

        /// <summary>
        /// The filter string is copied into the request and sent to the service, and no filtering
        /// is applied on the client. The returned EnumOption array is whatever
        /// getFilteredEnumOptionsForKeyReturn holds.
        /// </summary>
        public PolarionPlug.TrackerApi.EnumOption[] getFilteredEnumOptionsForKey(string uri, string key, string filter) {
            PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getFilteredEnumOptionsForKeyRequest();
            inValue.uri = uri;
            inValue.key = key;
            inValue.filter = filter;
            // Reads getFilteredEnumOptionsForKeyReturn only after the blocking call through the
            // explicit forwarder has returned.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getFilteredEnumOptionsForKey(inValue).getFilteredEnumOptionsForKeyReturn;
        }
    }
}
