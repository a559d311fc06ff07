/*
 * Wraps the remote tracker operations below for WCF callers, with most operations in up to four
 * forms over one channel: a synchronous and a task-returning member that take a whole request
 * message, and a synchronous and a task-returning member that take plain arguments. The
 * message-taking members are explicit interface implementations that pass the request unchanged to
 * ClientBase's Channel proxy, which serializes it and performs the remote call. Each
 * argument-taking member builds a fresh request object, copies its arguments into that object's
 * fields, and calls the matching message-taking member through a cast to TrackerWebService.
 * Synchronous forms unwrap the single return field of the response, while task-returning forms
 * hand back the whole response object, so callers of the async forms read the return field
 * themselves. No member validates arguments or catches errors, so channel and service faults reach
 * the caller.
 */
namespace PolarionPlug.TrackerApi {
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService {
        /// <summary>
        /// Task-based message-level revision lookup: the request goes unchanged to the channel, and
        /// the task completes with the deserialized getRevisionResponse. EditorBrowsable(Advanced)
        /// only hides this overload from editor completion; it remains callable through any
        /// TrackerWebService reference.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getRevisionResponse> TrackerWebService.getRevisionAsync(getRevisionRequest request) {
            // base.Channel is the typed proxy ClientBase exposes for TrackerWebService; if the
            // client was not opened explicitly, ClientBase opens it on the first call.
            return base.Channel.getRevisionAsync(request);
        }
        
        /// <summary>
        /// Argument form of the revision lookup: repositoryName and revisionId are copied into a
        /// new request without checks, so null or empty strings are sent exactly as passed.
        /// </summary>
        public System.Threading.Tasks.Task<getRevisionResponse> getRevisionAsync(string repositoryName, string revisionId) {
            // Each call builds its own request object, so concurrent calls on one client never
            // share a message instance.
            getRevisionRequest inValue = new getRevisionRequest();
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            // The cast is required because the request-taking overload is an explicit interface
            // member, reachable only through the interface type; without it no public overload
            // accepts a getRevisionRequest and the call would not compile. The task yields the
            // whole response wrapper, not an unwrapped Revision.
            return ((TrackerWebService)(this)).getRevisionAsync(inValue);
        }
        
        /// <summary>
        /// Synchronous message-level call: it blocks the calling thread until the channel returns
        /// the deserialized response or throws.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getRevisionByUriResponse TrackerWebService.getRevisionByUri(getRevisionByUriRequest request) {
            // If the channel becomes faulted, later calls through this same client fail as well,
            // so recovering means creating a new client rather than retrying on this one.
            return base.Channel.getRevisionByUri(request);
        }
        
        /// <summary>
        /// Puts revisionURI into a new request, sends it through the interface member above, and
        /// returns only the Revision in the response; the URI string is not parsed or checked here.
        /// </summary>
        public Revision getRevisionByUri(string revisionURI) {
            getRevisionByUriRequest inValue = new getRevisionByUriRequest();
            inValue.revisionURI = revisionURI;
            getRevisionByUriResponse retVal = ((TrackerWebService)(this)).getRevisionByUri(inValue);
            // Unwrapping happens only in the synchronous forms; the task-returning twin below
            // leaves the response wrapper for the caller to open.
            return retVal.getRevisionByUriReturn;
        }
        
        /// <summary>
        /// Forwards the by-URI request to the channel's task-based operation without awaiting it,
        /// so the returned task is the channel's own.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getRevisionByUriResponse> TrackerWebService.getRevisionByUriAsync(getRevisionByUriRequest request) {
            return base.Channel.getRevisionByUriAsync(request);
        }
        
        /// <summary>
        /// Unlike getRevisionByUri, this returns the response wrapper; await it and then read
        /// getRevisionByUriReturn to get the Revision.
        /// </summary>
        public System.Threading.Tasks.Task<getRevisionByUriResponse> getRevisionByUriAsync(string revisionURI) {
            getRevisionByUriRequest inValue = new getRevisionByUriRequest();
            inValue.revisionURI = revisionURI;
            return ((TrackerWebService)(this)).getRevisionByUriAsync(inValue);
        }
        
        /// <summary>
        /// Message-level form of the revisions listing; the response carries the result in
        /// getRevisionsReturn.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getRevisionsResponse TrackerWebService.getRevisions(getRevisionsRequest request) {
            return base.Channel.getRevisions(request);
        }
        
        /// <summary>
        /// The single argument keeps the request's field name in0 and is copied into it unchanged;
        /// the result is the string array read from getRevisionsReturn.
        /// </summary>
        public string[] getRevisions(string in0) {
            getRevisionsRequest inValue = new getRevisionsRequest();
            inValue.in0 = in0;
            getRevisionsResponse retVal = ((TrackerWebService)(this)).getRevisions(inValue);
            // The field value is returned as is, with no null-to-empty substitution, so callers
            // that iterate it should allow for both an empty and a null array.
            return retVal.getRevisionsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getRevisionsResponse> TrackerWebService.getRevisionsAsync(getRevisionsRequest request) {
            return base.Channel.getRevisionsAsync(request);
        }
        
        /// <summary>
        /// Same request as getRevisions, but the task yields getRevisionsResponse; read
        /// getRevisionsReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<getRevisionsResponse> getRevisionsAsync(string in0) {
            getRevisionsRequest inValue = new getRevisionsRequest();
            inValue.in0 = in0;
            return ((TrackerWebService)(this)).getRevisionsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level timepoint listing, keyed by the project identifier carried in the request.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getTimepointsResponse TrackerWebService.getTimepoints(getTimepointsRequest request) {
            return base.Channel.getTimepoints(request);
        }
        
        /// <summary>
        /// Wraps projectId into a request and returns the TimePoint array from the response
        /// unchanged.
        /// </summary>
        public TimePoint[] getTimepoints(string projectId) {
            getTimepointsRequest inValue = new getTimepointsRequest();
            inValue.projectId = projectId;
            getTimepointsResponse retVal = ((TrackerWebService)(this)).getTimepoints(inValue);
            return retVal.getTimepointsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getTimepointsResponse> TrackerWebService.getTimepointsAsync(getTimepointsRequest request) {
            return base.Channel.getTimepointsAsync(request);
        }
        
        /// <summary>
        /// Task form of getTimepoints; the TimePoint array sits in getTimepointsReturn of the
        /// awaited response.
        /// </summary>
        public System.Threading.Tasks.Task<getTimepointsResponse> getTimepointsAsync(string projectId) {
            getTimepointsRequest inValue = new getTimepointsRequest();
            inValue.projectId = projectId;
            return ((TrackerWebService)(this)).getTimepointsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level query keyed by a work item URI; the result comes back inside
        /// getUnavailableActionsResponse.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getUnavailableActionsResponse TrackerWebService.getUnavailableActions(getUnavailableActionsRequest request) {
            return base.Channel.getUnavailableActions(request);
        }
        
        /// <summary>
        /// Copies workitemURI into the request and returns the WorkflowAction array from
        /// getUnavailableActionsReturn; the URI is not checked on this side.
        /// </summary>
        public WorkflowAction[] getUnavailableActions(string workitemURI) {
            getUnavailableActionsRequest inValue = new getUnavailableActionsRequest();
            inValue.workitemURI = workitemURI;
            getUnavailableActionsResponse retVal = ((TrackerWebService)(this)).getUnavailableActions(inValue);
            return retVal.getUnavailableActionsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getUnavailableActionsResponse> TrackerWebService.getUnavailableActionsAsync(getUnavailableActionsRequest request) {
            return base.Channel.getUnavailableActionsAsync(request);
        }
        
        /// <summary>
        /// Task form; after awaiting, the WorkflowAction array is in getUnavailableActionsReturn.
        /// </summary>
        public System.Threading.Tasks.Task<getUnavailableActionsResponse> getUnavailableActionsAsync(string workitemURI) {
            getUnavailableActionsRequest inValue = new getUnavailableActionsRequest();
            inValue.workitemURI = workitemURI;
            return ((TrackerWebService)(this)).getUnavailableActionsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level wiki page lookup by URI.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPageByUriResponse TrackerWebService.getWikiPageByUri(getWikiPageByUriRequest request) {
            return base.Channel.getWikiPageByUri(request);
        }
        
        /// <summary>
        /// Returns the single WikiPage carried in getWikiPageByUriReturn.
        /// </summary>
        public WikiPage getWikiPageByUri(string uri) {
            getWikiPageByUriRequest inValue = new getWikiPageByUriRequest();
            inValue.uri = uri;
            getWikiPageByUriResponse retVal = ((TrackerWebService)(this)).getWikiPageByUri(inValue);
            return retVal.getWikiPageByUriReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWikiPageByUriResponse> TrackerWebService.getWikiPageByUriAsync(getWikiPageByUriRequest request) {
            return base.Channel.getWikiPageByUriAsync(request);
        }
        
        /// <summary>
        /// Task form of getWikiPageByUri; the awaited wrapper holds the page in
        /// getWikiPageByUriReturn.
        /// </summary>
        public System.Threading.Tasks.Task<getWikiPageByUriResponse> getWikiPageByUriAsync(string uri) {
            getWikiPageByUriRequest inValue = new getWikiPageByUriRequest();
            inValue.uri = uri;
            return ((TrackerWebService)(this)).getWikiPageByUriAsync(inValue);
        }
        
        /// <summary>
        /// Message-level page lookup that also carries a field list.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPageByUriWithFieldsResponse TrackerWebService.getWikiPageByUriWithFields(getWikiPageByUriWithFieldsRequest request) {
            return base.Channel.getWikiPageByUriWithFields(request);
        }
        
        /// <summary>
        /// Same lookup as getWikiPageByUri plus a fields array; the request stores the caller's
        /// array reference, not a copy, so that instance is what gets serialized.
        /// </summary>
        public WikiPage getWikiPageByUriWithFields(string uri, string[] fields) {
            getWikiPageByUriWithFieldsRequest inValue = new getWikiPageByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.fields = fields;
            getWikiPageByUriWithFieldsResponse retVal = ((TrackerWebService)(this)).getWikiPageByUriWithFields(inValue);
            return retVal.getWikiPageByUriWithFieldsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWikiPageByUriWithFieldsResponse> TrackerWebService.getWikiPageByUriWithFieldsAsync(getWikiPageByUriWithFieldsRequest request) {
            return base.Channel.getWikiPageByUriWithFieldsAsync(request);
        }
        
        /// <summary>
        /// The request holds the caller's fields array instance, so leave that array unchanged
        /// until the returned task completes.
        /// </summary>
        public System.Threading.Tasks.Task<getWikiPageByUriWithFieldsResponse> getWikiPageByUriWithFieldsAsync(string uri, string[] fields) {
            getWikiPageByUriWithFieldsRequest inValue = new getWikiPageByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getWikiPageByUriWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level listing of wiki page URIs for one project space.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPageUrisResponse TrackerWebService.getWikiPageUris(getWikiPageUrisRequest request) {
            return base.Channel.getWikiPageUris(request);
        }
        
        /// <summary>
        /// Both identifiers are strings, so swapping projectId and spaceId still compiles; they are
        /// copied into the request in the order given, and call sites must match that order.
        /// Returns the URI strings from getWikiPageUrisReturn.
        /// </summary>
        public string[] getWikiPageUris(string projectId, string spaceId) {
            getWikiPageUrisRequest inValue = new getWikiPageUrisRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            getWikiPageUrisResponse retVal = ((TrackerWebService)(this)).getWikiPageUris(inValue);
            return retVal.getWikiPageUrisReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWikiPageUrisResponse> TrackerWebService.getWikiPageUrisAsync(getWikiPageUrisRequest request) {
            return base.Channel.getWikiPageUrisAsync(request);
        }
        
        /// <summary>
        /// Task form; the URI array is in getWikiPageUrisReturn of the awaited response.
        /// </summary>
        public System.Threading.Tasks.Task<getWikiPageUrisResponse> getWikiPageUrisAsync(string projectId, string spaceId) {
            getWikiPageUrisRequest inValue = new getWikiPageUrisRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            return ((TrackerWebService)(this)).getWikiPageUrisAsync(inValue);
        }
        
        /// <summary>
        /// Message-level listing of full WikiPage objects for one project space.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPagesResponse TrackerWebService.getWikiPages(getWikiPagesRequest request) {
            return base.Channel.getWikiPages(request);
        }
        
        /// <summary>
        /// Takes the same projectId and spaceId as getWikiPageUris but returns WikiPage objects
        /// instead of URI strings.
        /// </summary>
        public WikiPage[] getWikiPages(string projectId, string spaceId) {
            getWikiPagesRequest inValue = new getWikiPagesRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            getWikiPagesResponse retVal = ((TrackerWebService)(this)).getWikiPages(inValue);
            return retVal.getWikiPagesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWikiPagesResponse> TrackerWebService.getWikiPagesAsync(getWikiPagesRequest request) {
            return base.Channel.getWikiPagesAsync(request);
        }
        
        /// <summary>
        /// Task form of getWikiPages; read getWikiPagesReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<getWikiPagesResponse> getWikiPagesAsync(string projectId, string spaceId) {
            getWikiPagesRequest inValue = new getWikiPagesRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            return ((TrackerWebService)(this)).getWikiPagesAsync(inValue);
        }
        
        /// <summary>
        /// Message-level page listing with a field list.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPagesWithFieldsResponse TrackerWebService.getWikiPagesWithFields(getWikiPagesWithFieldsRequest request) {
            return base.Channel.getWikiPagesWithFields(request);
        }
        
        /// <summary>
        /// Three inputs go into the request: the project and space identifiers, then the fields
        /// array, which is stored by reference. The WikiPage array from
        /// getWikiPagesWithFieldsReturn is returned unchanged.
        /// </summary>
        public WikiPage[] getWikiPagesWithFields(string projectId, string spaceId, string[] fields) {
            getWikiPagesWithFieldsRequest inValue = new getWikiPagesWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            inValue.fields = fields;
            getWikiPagesWithFieldsResponse retVal = ((TrackerWebService)(this)).getWikiPagesWithFields(inValue);
            return retVal.getWikiPagesWithFieldsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWikiPagesWithFieldsResponse> TrackerWebService.getWikiPagesWithFieldsAsync(getWikiPagesWithFieldsRequest request) {
            return base.Channel.getWikiPagesWithFieldsAsync(request);
        }
        
        /// <summary>
        /// Task form; as in getWikiPageByUriWithFieldsAsync, the fields array is held by reference
        /// until the call runs.
        /// </summary>
        public System.Threading.Tasks.Task<getWikiPagesWithFieldsResponse> getWikiPagesWithFieldsAsync(string projectId, string spaceId, string[] fields) {
            getWikiPagesWithFieldsRequest inValue = new getWikiPagesWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getWikiPagesWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level listing of wiki space identifiers for a project.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiSpacesResponse TrackerWebService.getWikiSpaces(getWikiSpacesRequest request) {
            return base.Channel.getWikiSpaces(request);
        }
        
        /// <summary>
        /// Wraps projectId and returns the string array from getWikiSpacesReturn.
        /// </summary>
        public string[] getWikiSpaces(string projectId) {
            getWikiSpacesRequest inValue = new getWikiSpacesRequest();
            inValue.projectId = projectId;
            getWikiSpacesResponse retVal = ((TrackerWebService)(this)).getWikiSpaces(inValue);
            return retVal.getWikiSpacesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWikiSpacesResponse> TrackerWebService.getWikiSpacesAsync(getWikiSpacesRequest request) {
            return base.Channel.getWikiSpacesAsync(request);
        }
        
        /// <summary>
        /// Task form of getWikiSpaces; the awaited wrapper holds the array.
        /// </summary>
        public System.Threading.Tasks.Task<getWikiSpacesResponse> getWikiSpacesAsync(string projectId) {
            getWikiSpacesRequest inValue = new getWikiSpacesRequest();
            inValue.projectId = projectId;
            return ((TrackerWebService)(this)).getWikiSpacesAsync(inValue);
        }
        
        /// <summary>
        /// Message-level work item lookup by project and item identifiers.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByIdResponse TrackerWebService.getWorkItemById(getWorkItemByIdRequest request) {
            return base.Channel.getWorkItemById(request);
        }
        
        /// <summary>
        /// projectId and workitemId are both strings copied in the order given, so a swapped pair
        /// still compiles. The single WorkItem comes from getWorkItemByIdReturn.
        /// </summary>
        public WorkItem getWorkItemById(string projectId, string workitemId) {
            getWorkItemByIdRequest inValue = new getWorkItemByIdRequest();
            inValue.projectId = projectId;
            inValue.workitemId = workitemId;
            getWorkItemByIdResponse retVal = ((TrackerWebService)(this)).getWorkItemById(inValue);
            return retVal.getWorkItemByIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemByIdResponse> TrackerWebService.getWorkItemByIdAsync(getWorkItemByIdRequest request) {
            return base.Channel.getWorkItemByIdAsync(request);
        }
        
        /// <summary>
        /// Task form; read getWorkItemByIdReturn from the awaited response.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemByIdResponse> getWorkItemByIdAsync(string projectId, string workitemId) {
            getWorkItemByIdRequest inValue = new getWorkItemByIdRequest();
            inValue.projectId = projectId;
            inValue.workitemId = workitemId;
            return ((TrackerWebService)(this)).getWorkItemByIdAsync(inValue);
        }
        
        /// <summary>
        /// Message-level id lookup that also carries a keys array.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByIdsWithFieldsResponse TrackerWebService.getWorkItemByIdsWithFields(getWorkItemByIdsWithFieldsRequest request) {
            return base.Channel.getWorkItemByIdsWithFields(request);
        }
        
        /// <summary>
        /// Like getWorkItemById, but keys goes into the request as the caller's array instance.
        /// Despite the plural in the name, it takes one workitemId and returns one WorkItem.
        /// </summary>
        public WorkItem getWorkItemByIdsWithFields(string projectId, string workitemId, string[] keys) {
            getWorkItemByIdsWithFieldsRequest inValue = new getWorkItemByIdsWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.workitemId = workitemId;
            inValue.keys = keys;
            getWorkItemByIdsWithFieldsResponse retVal = ((TrackerWebService)(this)).getWorkItemByIdsWithFields(inValue);
            return retVal.getWorkItemByIdsWithFieldsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemByIdsWithFieldsResponse> TrackerWebService.getWorkItemByIdsWithFieldsAsync(getWorkItemByIdsWithFieldsRequest request) {
            return base.Channel.getWorkItemByIdsWithFieldsAsync(request);
        }
        
        /// <summary>
        /// Task form; keep keys unchanged until the task completes, because the request holds that
        /// array instance.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemByIdsWithFieldsResponse> getWorkItemByIdsWithFieldsAsync(string projectId, string workitemId, string[] keys) {
            getWorkItemByIdsWithFieldsRequest inValue = new getWorkItemByIdsWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.workitemId = workitemId;
            inValue.keys = keys;
            return ((TrackerWebService)(this)).getWorkItemByIdsWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level work item lookup by URI.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByUriResponse TrackerWebService.getWorkItemByUri(getWorkItemByUriRequest request) {
            return base.Channel.getWorkItemByUri(request);
        }
        
        /// <summary>
        /// URI counterpart of getWorkItemById: a single uri string is copied into the request, and
        /// the WorkItem is read from getWorkItemByUriReturn.
        /// </summary>
        public WorkItem getWorkItemByUri(string uri) {
            getWorkItemByUriRequest inValue = new getWorkItemByUriRequest();
            inValue.uri = uri;
            getWorkItemByUriResponse retVal = ((TrackerWebService)(this)).getWorkItemByUri(inValue);
            return retVal.getWorkItemByUriReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemByUriResponse> TrackerWebService.getWorkItemByUriAsync(getWorkItemByUriRequest request) {
            return base.Channel.getWorkItemByUriAsync(request);
        }
        
        /// <summary>
        /// Task form of getWorkItemByUri; the item is in getWorkItemByUriReturn.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemByUriResponse> getWorkItemByUriAsync(string uri) {
            getWorkItemByUriRequest inValue = new getWorkItemByUriRequest();
            inValue.uri = uri;
            return ((TrackerWebService)(this)).getWorkItemByUriAsync(inValue);
        }
        
        /// <summary>
        /// Message-level lookup of a work item at a given revision.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByUriInRevisionResponse TrackerWebService.getWorkItemByUriInRevision(getWorkItemByUriInRevisionRequest request) {
            return base.Channel.getWorkItemByUriInRevision(request);
        }
        
        /// <summary>
        /// Adds a revision string to the URI lookup; both strings go into the request unchanged,
        /// and the WorkItem comes from getWorkItemByUriInRevisionReturn.
        /// </summary>
        public WorkItem getWorkItemByUriInRevision(string uri, string revision) {
            getWorkItemByUriInRevisionRequest inValue = new getWorkItemByUriInRevisionRequest();
            inValue.uri = uri;
            inValue.revision = revision;
            getWorkItemByUriInRevisionResponse retVal = ((TrackerWebService)(this)).getWorkItemByUriInRevision(inValue);
            return retVal.getWorkItemByUriInRevisionReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemByUriInRevisionResponse> TrackerWebService.getWorkItemByUriInRevisionAsync(getWorkItemByUriInRevisionRequest request) {
            return base.Channel.getWorkItemByUriInRevisionAsync(request);
        }
        
        /// <summary>
        /// Task form; after awaiting, read getWorkItemByUriInRevisionReturn.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemByUriInRevisionResponse> getWorkItemByUriInRevisionAsync(string uri, string revision) {
            getWorkItemByUriInRevisionRequest inValue = new getWorkItemByUriInRevisionRequest();
            inValue.uri = uri;
            inValue.revision = revision;
            return ((TrackerWebService)(this)).getWorkItemByUriInRevisionAsync(inValue);
        }
        
        /// <summary>
        /// Message-level revision lookup that also carries a keys array.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByUriInRevisionWithFieldsResponse TrackerWebService.getWorkItemByUriInRevisionWithFields(getWorkItemByUriInRevisionWithFieldsRequest request) {
            return base.Channel.getWorkItemByUriInRevisionWithFields(request);
        }
        
        /// <summary>
        /// Combines the revision lookup with a keys array, filling three request fields: uri,
        /// revision, then keys (held by reference).
        /// </summary>
        public WorkItem getWorkItemByUriInRevisionWithFields(string uri, string revision, string[] keys) {
            getWorkItemByUriInRevisionWithFieldsRequest inValue = new getWorkItemByUriInRevisionWithFieldsRequest();
            inValue.uri = uri;
            inValue.revision = revision;
            inValue.keys = keys;
            getWorkItemByUriInRevisionWithFieldsResponse retVal = ((TrackerWebService)(this)).getWorkItemByUriInRevisionWithFields(inValue);
            return retVal.getWorkItemByUriInRevisionWithFieldsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemByUriInRevisionWithFieldsResponse> TrackerWebService.getWorkItemByUriInRevisionWithFieldsAsync(getWorkItemByUriInRevisionWithFieldsRequest request) {
            return base.Channel.getWorkItemByUriInRevisionWithFieldsAsync(request);
        }
        
        /// <summary>
        /// Task form of the three-argument lookup; the item is in the awaited wrapper's return
        /// field.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemByUriInRevisionWithFieldsResponse> getWorkItemByUriInRevisionWithFieldsAsync(string uri, string revision, string[] keys) {
            getWorkItemByUriInRevisionWithFieldsRequest inValue = new getWorkItemByUriInRevisionWithFieldsRequest();
            inValue.uri = uri;
            inValue.revision = revision;
            inValue.keys = keys;
            return ((TrackerWebService)(this)).getWorkItemByUriInRevisionWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level URI lookup with a keys array.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByUriWithFieldsResponse TrackerWebService.getWorkItemByUriWithFields(getWorkItemByUriWithFieldsRequest request) {
            return base.Channel.getWorkItemByUriWithFields(request);
        }
        
        /// <summary>
        /// getWorkItemByUri plus a keys array stored by reference in the request; returns
        /// getWorkItemByUriWithFieldsReturn.
        /// </summary>
        public WorkItem getWorkItemByUriWithFields(string uri, string[] keys) {
            getWorkItemByUriWithFieldsRequest inValue = new getWorkItemByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.keys = keys;
            getWorkItemByUriWithFieldsResponse retVal = ((TrackerWebService)(this)).getWorkItemByUriWithFields(inValue);
            return retVal.getWorkItemByUriWithFieldsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemByUriWithFieldsResponse> TrackerWebService.getWorkItemByUriWithFieldsAsync(getWorkItemByUriWithFieldsRequest request) {
            return base.Channel.getWorkItemByUriWithFieldsAsync(request);
        }
        
        /// <summary>
        /// Task form; read getWorkItemByUriWithFieldsReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemByUriWithFieldsResponse> getWorkItemByUriWithFieldsAsync(string uri, string[] keys) {
            getWorkItemByUriWithFieldsRequest inValue = new getWorkItemByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.keys = keys;
            return ((TrackerWebService)(this)).getWorkItemByUriWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level count query; the response carries an int.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemsCountResponse TrackerWebService.getWorkItemsCount(getWorkItemsCountRequest request) {
            return base.Channel.getWorkItemsCount(request);
        }
        
        /// <summary>
        /// The query string is forwarded verbatim, and only the int in getWorkItemsCountReturn is
        /// returned, with no WorkItem objects.
        /// </summary>
        public int getWorkItemsCount(string query) {
            getWorkItemsCountRequest inValue = new getWorkItemsCountRequest();
            inValue.query = query;
            getWorkItemsCountResponse retVal = ((TrackerWebService)(this)).getWorkItemsCount(inValue);
            return retVal.getWorkItemsCountReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemsCountResponse> TrackerWebService.getWorkItemsCountAsync(getWorkItemsCountRequest request) {
            return base.Channel.getWorkItemsCountAsync(request);
        }
        
        /// <summary>
        /// Returns the wrapper, not the int: await it and then read getWorkItemsCountReturn, for
        /// example (await client.getWorkItemsCountAsync(q)).getWorkItemsCountReturn.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemsCountResponse> getWorkItemsCountAsync(string query) {
            getWorkItemsCountRequest inValue = new getWorkItemsCountRequest();
            inValue.query = query;
            return ((TrackerWebService)(this)).getWorkItemsCountAsync(inValue);
        }
        
        /// <summary>
        /// Message-level listing of work items linked to one revision.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemsLinkedToRevisionResponse TrackerWebService.getWorkItemsLinkedToRevision(getWorkItemsLinkedToRevisionRequest request) {
            return base.Channel.getWorkItemsLinkedToRevision(request);
        }
        
        /// <summary>
        /// Copies revisionURI into the request and returns the WorkItem array from
        /// getWorkItemsLinkedToRevisionReturn.
        /// </summary>
        public WorkItem[] getWorkItemsLinkedToRevision(string revisionURI) {
            getWorkItemsLinkedToRevisionRequest inValue = new getWorkItemsLinkedToRevisionRequest();
            inValue.revisionURI = revisionURI;
            getWorkItemsLinkedToRevisionResponse retVal = ((TrackerWebService)(this)).getWorkItemsLinkedToRevision(inValue);
            return retVal.getWorkItemsLinkedToRevisionReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemsLinkedToRevisionResponse> TrackerWebService.getWorkItemsLinkedToRevisionAsync(getWorkItemsLinkedToRevisionRequest request) {
            return base.Channel.getWorkItemsLinkedToRevisionAsync(request);
        }
        
        /// <summary>
        /// Task form; the array is in the awaited response's return field.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemsLinkedToRevisionResponse> getWorkItemsLinkedToRevisionAsync(string revisionURI) {
            getWorkItemsLinkedToRevisionRequest inValue = new getWorkItemsLinkedToRevisionRequest();
            inValue.revisionURI = revisionURI;
            return ((TrackerWebService)(this)).getWorkItemsLinkedToRevisionAsync(inValue);
        }
        
        /// <summary>
        /// Message-level linked-items listing with a keys array.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemsLinkedToRevisionWithFieldsResponse TrackerWebService.getWorkItemsLinkedToRevisionWithFields(getWorkItemsLinkedToRevisionWithFieldsRequest request) {
            return base.Channel.getWorkItemsLinkedToRevisionWithFields(request);
        }
        
        /// <summary>
        /// Same as getWorkItemsLinkedToRevision, with the caller's keys array stored by reference
        /// in the request.
        /// </summary>
        public WorkItem[] getWorkItemsLinkedToRevisionWithFields(string revisionURI, string[] keys) {
            getWorkItemsLinkedToRevisionWithFieldsRequest inValue = new getWorkItemsLinkedToRevisionWithFieldsRequest();
            inValue.revisionURI = revisionURI;
            inValue.keys = keys;
            getWorkItemsLinkedToRevisionWithFieldsResponse retVal = ((TrackerWebService)(this)).getWorkItemsLinkedToRevisionWithFields(inValue);
            return retVal.getWorkItemsLinkedToRevisionWithFieldsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getWorkItemsLinkedToRevisionWithFieldsResponse> TrackerWebService.getWorkItemsLinkedToRevisionWithFieldsAsync(getWorkItemsLinkedToRevisionWithFieldsRequest request) {
            return base.Channel.getWorkItemsLinkedToRevisionWithFieldsAsync(request);
        }
        
        /// <summary>
        /// Task form; leave keys unchanged until the returned task completes.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemsLinkedToRevisionWithFieldsResponse> getWorkItemsLinkedToRevisionWithFieldsAsync(string revisionURI, string[] keys) {
            getWorkItemsLinkedToRevisionWithFieldsRequest inValue = new getWorkItemsLinkedToRevisionWithFieldsRequest();
            inValue.revisionURI = revisionURI;
            inValue.keys = keys;
            return ((TrackerWebService)(this)).getWorkItemsLinkedToRevisionWithFieldsAsync(inValue);
        }
        
        /// <summary>
        /// Message-level check whose request carries no arguments.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        isHistoryAvailableResponse TrackerWebService.isHistoryAvailable(isHistoryAvailableRequest request) {
            return base.Channel.isHistoryAvailable(request);
        }
        
        /// <summary>
        /// No fields are set, but the empty request is still built, because the message-level
        /// member needs a request object. The bool comes from isHistoryAvailableReturn.
        /// </summary>
        public bool isHistoryAvailable() {
            isHistoryAvailableRequest inValue = new isHistoryAvailableRequest();
            isHistoryAvailableResponse retVal = ((TrackerWebService)(this)).isHistoryAvailable(inValue);
            return retVal.isHistoryAvailableReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<isHistoryAvailableResponse> TrackerWebService.isHistoryAvailableAsync(isHistoryAvailableRequest request) {
            return base.Channel.isHistoryAvailableAsync(request);
        }
        
        /// <summary>
        /// Task form; the bool is in isHistoryAvailableReturn of the awaited wrapper, not the task
        /// result itself.
        /// </summary>
        public System.Threading.Tasks.Task<isHistoryAvailableResponse> isHistoryAvailableAsync() {
            isHistoryAvailableRequest inValue = new isHistoryAvailableRequest();
            return ((TrackerWebService)(this)).isHistoryAvailableAsync(inValue);
        }
        
        /// <summary>
        /// Message-level check for one comment, identified by URI.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        isResolvedCommentResponse TrackerWebService.isResolvedComment(isResolvedCommentRequest request) {
            return base.Channel.isResolvedComment(request);
        }
        
        /// <summary>
        /// Wraps commentURI and returns the bool from isResolvedCommentReturn; the URI is not
        /// checked here.
        /// </summary>
        public bool isResolvedComment(string commentURI) {
            isResolvedCommentRequest inValue = new isResolvedCommentRequest();
            inValue.commentURI = commentURI;
            isResolvedCommentResponse retVal = ((TrackerWebService)(this)).isResolvedComment(inValue);
            return retVal.isResolvedCommentReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<isResolvedCommentResponse> TrackerWebService.isResolvedCommentAsync(isResolvedCommentRequest request) {
            return base.Channel.isResolvedCommentAsync(request);
        }
        
        /// <summary>
        /// Task form; read isResolvedCommentReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<isResolvedCommentResponse> isResolvedCommentAsync(string commentURI) {
            isResolvedCommentRequest inValue = new isResolvedCommentRequest();
            inValue.commentURI = commentURI;
            return ((TrackerWebService)(this)).isResolvedCommentAsync(inValue);
        }
        
        /// <summary>
        /// Message-level listing that takes an argument-free request.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listActivitySourcesResponse TrackerWebService.listActivitySources(listActivitySourcesRequest request) {
            return base.Channel.listActivitySources(request);
        }
        
        /// <summary>
        /// Sends an empty request and returns the ActivitySource array from
        /// listActivitySourcesReturn.
        /// </summary>
        public ActivitySource[] listActivitySources() {
            listActivitySourcesRequest inValue = new listActivitySourcesRequest();
            listActivitySourcesResponse retVal = ((TrackerWebService)(this)).listActivitySources(inValue);
            return retVal.listActivitySourcesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<listActivitySourcesResponse> TrackerWebService.listActivitySourcesAsync(listActivitySourcesRequest request) {
            return base.Channel.listActivitySourcesAsync(request);
        }
        
        /// <summary>
        /// Task form of listActivitySources; the array is in the awaited wrapper.
        /// </summary>
        public System.Threading.Tasks.Task<listActivitySourcesResponse> listActivitySourcesAsync() {
            listActivitySourcesRequest inValue = new listActivitySourcesRequest();
            return ((TrackerWebService)(this)).listActivitySourcesAsync(inValue);
        }
        
        /// <summary>
        /// Message-level activity listing carrying a query and a count.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listAllActivitiesResponse TrackerWebService.listAllActivities(listAllActivitiesRequest request) {
            return base.Channel.listAllActivities(request);
        }
        
        /// <summary>
        /// query and count are copied without range or null checks, so a zero or negative count
        /// reaches the service unchanged, and its meaning is decided there. Returns the Activity
        /// array from listAllActivitiesReturn.
        /// </summary>
        public Activity[] listAllActivities(string query, int count) {
            listAllActivitiesRequest inValue = new listAllActivitiesRequest();
            inValue.query = query;
            inValue.count = count;
            listAllActivitiesResponse retVal = ((TrackerWebService)(this)).listAllActivities(inValue);
            return retVal.listAllActivitiesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<listAllActivitiesResponse> TrackerWebService.listAllActivitiesAsync(listAllActivitiesRequest request) {
            return base.Channel.listAllActivitiesAsync(request);
        }
        
        /// <summary>
        /// Task form; the Activity array is in listAllActivitiesReturn of the awaited response.
        /// </summary>
        public System.Threading.Tasks.Task<listAllActivitiesResponse> listAllActivitiesAsync(string query, int count) {
            listAllActivitiesRequest inValue = new listAllActivitiesRequest();
            inValue.query = query;
            inValue.count = count;
            return ((TrackerWebService)(this)).listAllActivitiesAsync(inValue);
        }
        
        /// <summary>
        /// Message-level listing of activity global ids for a query and a count.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listAllActivitiesGlobalIdsResponse TrackerWebService.listAllActivitiesGlobalIds(listAllActivitiesGlobalIdsRequest request) {
            return base.Channel.listAllActivitiesGlobalIds(request);
        }
        
        /// <summary>
        /// Takes the same query and count as listAllActivities but returns id strings rather than
        /// Activity objects, read from listAllActivitiesGlobalIdsReturn.
        /// </summary>
        public string[] listAllActivitiesGlobalIds(string query, int count) {
            listAllActivitiesGlobalIdsRequest inValue = new listAllActivitiesGlobalIdsRequest();
            inValue.query = query;
            inValue.count = count;
            listAllActivitiesGlobalIdsResponse retVal = ((TrackerWebService)(this)).listAllActivitiesGlobalIds(inValue);
            return retVal.listAllActivitiesGlobalIdsReturn;
        }
        
        /// <summary>
        /// Task-based message-level form. To call it, cast the client to TrackerWebService, pass a
        /// listAllActivitiesGlobalIdsRequest with query and count set, and read
        /// listAllActivitiesGlobalIdsReturn from the awaited response.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<listAllActivitiesGlobalIdsResponse> TrackerWebService.listAllActivitiesGlobalIdsAsync(listAllActivitiesGlobalIdsRequest request) {
            return base.Channel.listAllActivitiesGlobalIdsAsync(request);
        }
    }
}
