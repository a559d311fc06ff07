/*
 * Exposes the TrackerWebService service contract through a WCF ClientBase proxy, covering
 * revision-linked work items, history and comment checks, activity listings, work item moves,
 * workflow actions, and baseline, module and revision queries. Most operations appear as explicit
 * interface members that forward a request message to base.Channel, plus public convenience
 * overloads that take plain arguments. Each overload builds a new request object, copies every
 * argument into the field of the same name, and calls the explicit member through an interface
 * cast. Synchronous overloads that return a value unwrap the response's single return field, while
 * asynchronous overloads hand back the whole response task. No member keeps state of its own
 * beyond what ClientBase holds.
 */
namespace PolarionPlug.TrackerApi {
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService {
        /// <summary>
        /// Async form of the revision-linked work item lookup. It puts revisionURI and keys into a
        /// request and returns the raw response task, so callers read the work items from the
        /// awaited response themselves.
        /// </summary>
        public System.Threading.Tasks.Task<getWorkItemsLinkedToRevisionWithFieldsResponse> getWorkItemsLinkedToRevisionWithFieldsAsync(string revisionURI, string[] keys) {
            // Each call creates its own request object, so two calls made at the same time do not
            // share request state.
            getWorkItemsLinkedToRevisionWithFieldsRequest inValue = new getWorkItemsLinkedToRevisionWithFieldsRequest();
            inValue.revisionURI = revisionURI;
            inValue.keys = keys;
            // Explicit interface members can only be called through an interface-typed reference,
            // so this cast is what reaches the contract method; without it the call would not bind
            // to the request-taking member.
            return ((TrackerWebService)(this)).getWorkItemsLinkedToRevisionWithFieldsAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation marked EditorBrowsable Advanced, so editors may leave it out of
        /// completion lists. It passes the request unchanged to base.Channel, the proxy ClientBase
        /// builds for the contract.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        isHistoryAvailableResponse TrackerWebService.isHistoryAvailable(isHistoryAvailableRequest request) {
            // The channel receives the request exactly as the overload built it. This member adds
            // no error handling, so any exception from the channel reaches the caller.
            return base.Channel.isHistoryAvailable(request);
        }

        /// <summary>
        /// The operation takes no arguments, so the request is sent with no fields set, and the
        /// call blocks until the service replies.
        /// </summary>
        public bool isHistoryAvailable() {
            isHistoryAvailableRequest inValue = new isHistoryAvailableRequest();
            isHistoryAvailableResponse retVal = ((TrackerWebService)(this)).isHistoryAvailable(inValue);
            // The boolean is read straight from isHistoryAvailableReturn. retVal is not checked
            // for null, so a null response would throw a NullReferenceException here.
            return retVal.isHistoryAvailableReturn;
        }

        /// <summary>
        /// The task from base.Channel is returned as it is, so this class adds no continuation or
        /// waiting of its own.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<isHistoryAvailableResponse> TrackerWebService.isHistoryAvailableAsync(isHistoryAvailableRequest request) {
            return base.Channel.isHistoryAvailableAsync(request);
        }

        /// <summary>
        /// Returns the full response task rather than a Task&lt;bool&gt;. After awaiting, callers
        /// must read isHistoryAvailableReturn from the response, unlike the synchronous overload,
        /// which returns the bool directly.
        /// </summary>
        public System.Threading.Tasks.Task<isHistoryAvailableResponse> isHistoryAvailableAsync() {
            isHistoryAvailableRequest inValue = new isHistoryAvailableRequest();
            return ((TrackerWebService)(this)).isHistoryAvailableAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        isResolvedCommentResponse TrackerWebService.isResolvedComment(isResolvedCommentRequest request) {
            return base.Channel.isResolvedComment(request);
        }

        /// <summary>
        /// commentURI is copied into the request without validation. A null or empty value still
        /// reaches the service, and the service's reply or fault decides the outcome.
        /// </summary>
        public bool isResolvedComment(string commentURI) {
            isResolvedCommentRequest inValue = new isResolvedCommentRequest();
            inValue.commentURI = commentURI;
            // Goes through the interface cast to the explicit member above, which is the one that
            // forwards this request type to base.Channel.
            isResolvedCommentResponse retVal = ((TrackerWebService)(this)).isResolvedComment(inValue);
            return retVal.isResolvedCommentReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<isResolvedCommentResponse> TrackerWebService.isResolvedCommentAsync(isResolvedCommentRequest request) {
            return base.Channel.isResolvedCommentAsync(request);
        }

        /// <summary>
        /// Builds the same request as the synchronous version, but the flag stays wrapped in
        /// isResolvedCommentReturn inside the awaited response.
        /// </summary>
        public System.Threading.Tasks.Task<isResolvedCommentResponse> isResolvedCommentAsync(string commentURI) {
            isResolvedCommentRequest inValue = new isResolvedCommentRequest();
            inValue.commentURI = commentURI;
            return ((TrackerWebService)(this)).isResolvedCommentAsync(inValue);
        }

        /// <summary>
        /// Forwarder for listing activity sources. As with the other explicit members, channel
        /// exceptions pass straight through to whoever called the public overload.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listActivitySourcesResponse TrackerWebService.listActivitySources(listActivitySourcesRequest request) {
            return base.Channel.listActivitySources(request);
        }

        /// <summary>
        /// The request has no fields to fill. The array in listActivitySourcesReturn is returned as
        /// received and is not replaced with an empty array when it is null.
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
        /// Async listing of activity sources; the ActivitySource array is read from the response
        /// once the task completes.
        /// </summary>
        public System.Threading.Tasks.Task<listActivitySourcesResponse> listActivitySourcesAsync() {
            listActivitySourcesRequest inValue = new listActivitySourcesRequest();
            return ((TrackerWebService)(this)).listActivitySourcesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listAllActivitiesResponse TrackerWebService.listAllActivities(listAllActivitiesRequest request) {
            return base.Channel.listAllActivities(request);
        }

        /// <summary>
        /// query and count are copied unchanged, and count's sign and size are not checked, so any
        /// limit rule belongs to the service. For example, count 50 is sent as 50, and the returned
        /// Activity array has whatever length the reply contains.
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
        /// Builds the same two-field request as the synchronous overload. A new request field would
        /// need setting in both overloads to keep them in step.
        /// </summary>
        public System.Threading.Tasks.Task<listAllActivitiesResponse> listAllActivitiesAsync(string query, int count) {
            listAllActivitiesRequest inValue = new listAllActivitiesRequest();
            inValue.query = query;
            inValue.count = count;
            return ((TrackerWebService)(this)).listAllActivitiesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listAllActivitiesGlobalIdsResponse TrackerWebService.listAllActivitiesGlobalIds(listAllActivitiesGlobalIdsRequest request) {
            return base.Channel.listAllActivitiesGlobalIds(request);
        }

        /// <summary>
        /// Takes the same query and count as listAllActivities, but the response field holds string
        /// identifiers instead of Activity objects.
        /// </summary>
        public string[] listAllActivitiesGlobalIds(string query, int count) {
            listAllActivitiesGlobalIdsRequest inValue = new listAllActivitiesGlobalIdsRequest();
            inValue.query = query;
            inValue.count = count;
            listAllActivitiesGlobalIdsResponse retVal = ((TrackerWebService)(this)).listAllActivitiesGlobalIds(inValue);
            return retVal.listAllActivitiesGlobalIdsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<listAllActivitiesGlobalIdsResponse> TrackerWebService.listAllActivitiesGlobalIdsAsync(listAllActivitiesGlobalIdsRequest request) {
            return base.Channel.listAllActivitiesGlobalIdsAsync(request);
        }

        /// <summary>
        /// Returns the response task; the string array sits in listAllActivitiesGlobalIdsReturn
        /// after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<listAllActivitiesGlobalIdsResponse> listAllActivitiesGlobalIdsAsync(string query, int count) {
            listAllActivitiesGlobalIdsRequest inValue = new listAllActivitiesGlobalIdsRequest();
            inValue.query = query;
            inValue.count = count;
            return ((TrackerWebService)(this)).listAllActivitiesGlobalIdsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listGroupActivitiesResponse TrackerWebService.listGroupActivities(listGroupActivitiesRequest request) {
            return base.Channel.listGroupActivities(request);
        }

        /// <summary>
        /// uri is sent as a third request field alongside query and count. The wrapper does not
        /// interpret it; it only forwards it and returns listGroupActivitiesReturn.
        /// </summary>
        public Activity[] listGroupActivities(string uri, string query, int count) {
            listGroupActivitiesRequest inValue = new listGroupActivitiesRequest();
            inValue.uri = uri;
            inValue.query = query;
            inValue.count = count;
            listGroupActivitiesResponse retVal = ((TrackerWebService)(this)).listGroupActivities(inValue);
            return retVal.listGroupActivitiesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<listGroupActivitiesResponse> TrackerWebService.listGroupActivitiesAsync(listGroupActivitiesRequest request) {
            return base.Channel.listGroupActivitiesAsync(request);
        }

        /// <summary>
        /// Async twin of the group listing. The argument order uri, query, count matches the
        /// synchronous overload, and each argument maps onto the request field with the same name.
        /// </summary>
        public System.Threading.Tasks.Task<listGroupActivitiesResponse> listGroupActivitiesAsync(string uri, string query, int count) {
            listGroupActivitiesRequest inValue = new listGroupActivitiesRequest();
            inValue.uri = uri;
            inValue.query = query;
            inValue.count = count;
            return ((TrackerWebService)(this)).listGroupActivitiesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listGroupActivitiesGlobalIdsResponse TrackerWebService.listGroupActivitiesGlobalIds(listGroupActivitiesGlobalIdsRequest request) {
            return base.Channel.listGroupActivitiesGlobalIds(request);
        }

        /// <summary>
        /// Takes the same three inputs as listGroupActivities but returns the string array from
        /// listGroupActivitiesGlobalIdsReturn.
        /// </summary>
        public string[] listGroupActivitiesGlobalIds(string uri, string query, int count) {
            listGroupActivitiesGlobalIdsRequest inValue = new listGroupActivitiesGlobalIdsRequest();
            inValue.uri = uri;
            inValue.query = query;
            inValue.count = count;
            listGroupActivitiesGlobalIdsResponse retVal = ((TrackerWebService)(this)).listGroupActivitiesGlobalIds(inValue);
            return retVal.listGroupActivitiesGlobalIdsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<listGroupActivitiesGlobalIdsResponse> TrackerWebService.listGroupActivitiesGlobalIdsAsync(listGroupActivitiesGlobalIdsRequest request) {
            return base.Channel.listGroupActivitiesGlobalIdsAsync(request);
        }

        /// <summary>
        /// Returns the response task for the group ID listing without reading it.
        /// </summary>
        public System.Threading.Tasks.Task<listGroupActivitiesGlobalIdsResponse> listGroupActivitiesGlobalIdsAsync(string uri, string query, int count) {
            listGroupActivitiesGlobalIdsRequest inValue = new listGroupActivitiesGlobalIdsRequest();
            inValue.uri = uri;
            inValue.query = query;
            inValue.count = count;
            return ((TrackerWebService)(this)).listGroupActivitiesGlobalIdsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listProjectActivitiesResponse TrackerWebService.listProjectActivities(listProjectActivitiesRequest request) {
            return base.Channel.listProjectActivities(request);
        }

        /// <summary>
        /// projectId takes the place of uri as the scoping field. Otherwise the request is built
        /// the same way as the group listing, and the Activity array is returned from
        /// listProjectActivitiesReturn.
        /// </summary>
        public Activity[] listProjectActivities(string projectId, string query, int count) {
            listProjectActivitiesRequest inValue = new listProjectActivitiesRequest();
            inValue.projectId = projectId;
            inValue.query = query;
            inValue.count = count;
            listProjectActivitiesResponse retVal = ((TrackerWebService)(this)).listProjectActivities(inValue);
            return retVal.listProjectActivitiesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<listProjectActivitiesResponse> TrackerWebService.listProjectActivitiesAsync(listProjectActivitiesRequest request) {
            return base.Channel.listProjectActivitiesAsync(request);
        }

        /// <summary>
        /// Async project listing. All three fields are set before the interface call, which is
        /// where the request object is handed to the channel.
        /// </summary>
        public System.Threading.Tasks.Task<listProjectActivitiesResponse> listProjectActivitiesAsync(string projectId, string query, int count) {
            listProjectActivitiesRequest inValue = new listProjectActivitiesRequest();
            inValue.projectId = projectId;
            inValue.query = query;
            inValue.count = count;
            return ((TrackerWebService)(this)).listProjectActivitiesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        listProjectActivitiesGlobalIdsResponse TrackerWebService.listProjectActivitiesGlobalIds(listProjectActivitiesGlobalIdsRequest request) {
            return base.Channel.listProjectActivitiesGlobalIds(request);
        }

        /// <summary>
        /// Project-scoped ID listing that sends projectId, query and count and returns
        /// listProjectActivitiesGlobalIdsReturn as received.
        /// </summary>
        public string[] listProjectActivitiesGlobalIds(string projectId, string query, int count) {
            listProjectActivitiesGlobalIdsRequest inValue = new listProjectActivitiesGlobalIdsRequest();
            inValue.projectId = projectId;
            inValue.query = query;
            inValue.count = count;
            listProjectActivitiesGlobalIdsResponse retVal = ((TrackerWebService)(this)).listProjectActivitiesGlobalIds(inValue);
            return retVal.listProjectActivitiesGlobalIdsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<listProjectActivitiesGlobalIdsResponse> TrackerWebService.listProjectActivitiesGlobalIdsAsync(listProjectActivitiesGlobalIdsRequest request) {
            return base.Channel.listProjectActivitiesGlobalIdsAsync(request);
        }

        /// <summary>
        /// Async form of the project ID listing, returning the response task.
        /// </summary>
        public System.Threading.Tasks.Task<listProjectActivitiesGlobalIdsResponse> listProjectActivitiesGlobalIdsAsync(string projectId, string query, int count) {
            listProjectActivitiesGlobalIdsRequest inValue = new listProjectActivitiesGlobalIdsRequest();
            inValue.projectId = projectId;
            inValue.query = query;
            inValue.count = count;
            return ((TrackerWebService)(this)).listProjectActivitiesGlobalIdsAsync(inValue);
        }

        /// <summary>
        /// Forwarder for moving a work item into a document. The typed response is part of the
        /// contract, even though the synchronous overload below returns nothing from it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        moveWorkItemToDocumentResponse TrackerWebService.moveWorkItemToDocument(moveWorkItemToDocumentRequest request) {
            return base.Channel.moveWorkItemToDocument(request);
        }

        /// <summary>
        /// Returns nothing and fills five request fields from the arguments. position and
        /// retainDocumentFlow go through unchanged, so the service decides their meaning and valid
        /// range.
        /// </summary>
        public void moveWorkItemToDocument(string workItemURI, string documentURI, string parentWorkItemURI, int position, bool retainDocumentFlow) {
            moveWorkItemToDocumentRequest inValue = new moveWorkItemToDocumentRequest();
            inValue.workItemURI = workItemURI;
            inValue.documentURI = documentURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.position = position;
            inValue.retainDocumentFlow = retainDocumentFlow;
            // The reply is held in retVal and none of it is returned to the caller. Returning
            // normally means the service replied, and failures arrive as exceptions from the
            // channel.
            moveWorkItemToDocumentResponse retVal = ((TrackerWebService)(this)).moveWorkItemToDocument(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<moveWorkItemToDocumentResponse> TrackerWebService.moveWorkItemToDocumentAsync(moveWorkItemToDocumentRequest request) {
            return base.Channel.moveWorkItemToDocumentAsync(request);
        }

        /// <summary>
        /// The async move returns the response task, so callers can await completion even though
        /// nothing in the response is surfaced by the synchronous overload.
        /// </summary>
        public System.Threading.Tasks.Task<moveWorkItemToDocumentResponse> moveWorkItemToDocumentAsync(string workItemURI, string documentURI, string parentWorkItemURI, int position, bool retainDocumentFlow) {
            moveWorkItemToDocumentRequest inValue = new moveWorkItemToDocumentRequest();
            inValue.workItemURI = workItemURI;
            inValue.documentURI = documentURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.position = position;
            inValue.retainDocumentFlow = retainDocumentFlow;
            return ((TrackerWebService)(this)).moveWorkItemToDocumentAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        moveWorkItemToModuleResponse TrackerWebService.moveWorkItemToModule(moveWorkItemToModuleRequest request) {
            return base.Channel.moveWorkItemToModule(request);
        }

        /// <summary>
        /// Module variant of the move: moduleURI replaces documentURI, and there is no
        /// retainDocumentFlow field, so four fields are set.
        /// </summary>
        public void moveWorkItemToModule(string workItemURI, string moduleURI, string parentWorkItemURI, int position) {
            moveWorkItemToModuleRequest inValue = new moveWorkItemToModuleRequest();
            inValue.workItemURI = workItemURI;
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.position = position;
            // As with the document move, the reply is received but nothing from it is returned. A
            // normal return is the only completion signal.
            moveWorkItemToModuleResponse retVal = ((TrackerWebService)(this)).moveWorkItemToModule(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<moveWorkItemToModuleResponse> TrackerWebService.moveWorkItemToModuleAsync(moveWorkItemToModuleRequest request) {
            return base.Channel.moveWorkItemToModuleAsync(request);
        }

        /// <summary>
        /// Async module move that sets the same four fields as the synchronous overload before
        /// handing the request over.
        /// </summary>
        public System.Threading.Tasks.Task<moveWorkItemToModuleResponse> moveWorkItemToModuleAsync(string workItemURI, string moduleURI, string parentWorkItemURI, int position) {
            moveWorkItemToModuleRequest inValue = new moveWorkItemToModuleRequest();
            inValue.workItemURI = workItemURI;
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.position = position;
            return ((TrackerWebService)(this)).moveWorkItemToModuleAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        performWorkflowActionResponse TrackerWebService.performWorkflowAction(performWorkflowActionRequest request) {
            return base.Channel.performWorkflowAction(request);
        }

        /// <summary>
        /// actionId is passed through as an int with no lookup or range check, so the caller must
        /// supply a value the service accepts for the work item at workitemURI.
        /// </summary>
        public void performWorkflowAction(string workitemURI, int actionId) {
            performWorkflowActionRequest inValue = new performWorkflowActionRequest();
            inValue.workitemURI = workitemURI;
            inValue.actionId = actionId;
            // Nothing from the reply is returned; success shows only as the absence of an
            // exception.
            performWorkflowActionResponse retVal = ((TrackerWebService)(this)).performWorkflowAction(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<performWorkflowActionResponse> TrackerWebService.performWorkflowActionAsync(performWorkflowActionRequest request) {
            return base.Channel.performWorkflowActionAsync(request);
        }

        /// <summary>
        /// Async workflow action; awaiting the response task is how the caller learns the action
        /// finished or failed.
        /// </summary>
        public System.Threading.Tasks.Task<performWorkflowActionResponse> performWorkflowActionAsync(string workitemURI, int actionId) {
            performWorkflowActionRequest inValue = new performWorkflowActionRequest();
            inValue.workitemURI = workitemURI;
            inValue.actionId = actionId;
            return ((TrackerWebService)(this)).performWorkflowActionAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryBaselinesResponse TrackerWebService.queryBaselines(queryBaselinesRequest request) {
            return base.Channel.queryBaselines(request);
        }

        /// <summary>
        /// query and sort are sent as strings and are not parsed here. The Baseline array comes
        /// back from queryBaselinesReturn with no null check.
        /// </summary>
        public Baseline[] queryBaselines(string query, string sort) {
            queryBaselinesRequest inValue = new queryBaselinesRequest();
            inValue.query = query;
            inValue.sort = sort;
            queryBaselinesResponse retVal = ((TrackerWebService)(this)).queryBaselines(inValue);
            return retVal.queryBaselinesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryBaselinesResponse> TrackerWebService.queryBaselinesAsync(queryBaselinesRequest request) {
            return base.Channel.queryBaselinesAsync(request);
        }

        /// <summary>
        /// Async baseline query returning the whole response task.
        /// </summary>
        public System.Threading.Tasks.Task<queryBaselinesResponse> queryBaselinesAsync(string query, string sort) {
            queryBaselinesRequest inValue = new queryBaselinesRequest();
            inValue.query = query;
            inValue.sort = sort;
            return ((TrackerWebService)(this)).queryBaselinesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryModuleUrisResponse TrackerWebService.queryModuleUris(queryModuleUrisRequest request) {
            return base.Channel.queryModuleUris(request);
        }

        /// <summary>
        /// Adds resultsLimit to the query and sort pair and forwards it untouched. For example,
        /// with resultsLimit 10 the service receives 10, and the wrapper does not trim the returned
        /// URI array itself.
        /// </summary>
        public string[] queryModuleUris(string query, string sort, int resultsLimit) {
            queryModuleUrisRequest inValue = new queryModuleUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            queryModuleUrisResponse retVal = ((TrackerWebService)(this)).queryModuleUris(inValue);
            return retVal.queryModuleUrisReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryModuleUrisResponse> TrackerWebService.queryModuleUrisAsync(queryModuleUrisRequest request) {
            return base.Channel.queryModuleUrisAsync(request);
        }

        /// <summary>
        /// Async module URI query; the three arguments map one to one onto request fields with the
        /// same names.
        /// </summary>
        public System.Threading.Tasks.Task<queryModuleUrisResponse> queryModuleUrisAsync(string query, string sort, int resultsLimit) {
            queryModuleUrisRequest inValue = new queryModuleUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryModuleUrisAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryModuleUrisBySQLResponse TrackerWebService.queryModuleUrisBySQL(queryModuleUrisBySQLRequest request) {
            return base.Channel.queryModuleUrisBySQL(request);
        }

        /// <summary>
        /// Sends the single sqlQuery string as given, with no quoting or escaping applied here, and
        /// returns the module URI array from the reply.
        /// </summary>
        public string[] queryModuleUrisBySQL(string sqlQuery) {
            queryModuleUrisBySQLRequest inValue = new queryModuleUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            queryModuleUrisBySQLResponse retVal = ((TrackerWebService)(this)).queryModuleUrisBySQL(inValue);
            return retVal.queryModuleUrisBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryModuleUrisBySQLResponse> TrackerWebService.queryModuleUrisBySQLAsync(queryModuleUrisBySQLRequest request) {
            return base.Channel.queryModuleUrisBySQLAsync(request);
        }

        /// <summary>
        /// Async form of the SQL module URI query, returning the response task.
        /// </summary>
        public System.Threading.Tasks.Task<queryModuleUrisBySQLResponse> queryModuleUrisBySQLAsync(string sqlQuery) {
            queryModuleUrisBySQLRequest inValue = new queryModuleUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            return ((TrackerWebService)(this)).queryModuleUrisBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryModuleUrisInBaselineResponse TrackerWebService.queryModuleUrisInBaseline(queryModuleUrisInBaselineRequest request) {
            return base.Channel.queryModuleUrisInBaseline(request);
        }

        /// <summary>
        /// Carries baselineRevision as an extra field. The four fields are set in the order query,
        /// sort, baselineRevision, resultsLimit, which matches the parameter order.
        /// </summary>
        public string[] queryModuleUrisInBaseline(string query, string sort, string baselineRevision, int resultsLimit) {
            queryModuleUrisInBaselineRequest inValue = new queryModuleUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            queryModuleUrisInBaselineResponse retVal = ((TrackerWebService)(this)).queryModuleUrisInBaseline(inValue);
            return retVal.queryModuleUrisInBaselineReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryModuleUrisInBaselineResponse> TrackerWebService.queryModuleUrisInBaselineAsync(queryModuleUrisInBaselineRequest request) {
            return base.Channel.queryModuleUrisInBaselineAsync(request);
        }

        /// <summary>
        /// Async baseline URI query that sets the same four fields as its synchronous partner.
        /// </summary>
        public System.Threading.Tasks.Task<queryModuleUrisInBaselineResponse> queryModuleUrisInBaselineAsync(string query, string sort, string baselineRevision, int resultsLimit) {
            queryModuleUrisInBaselineRequest inValue = new queryModuleUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryModuleUrisInBaselineAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryModuleUrisInBaselineBySQLResponse TrackerWebService.queryModuleUrisInBaselineBySQL(queryModuleUrisInBaselineBySQLRequest request) {
            return base.Channel.queryModuleUrisInBaselineBySQL(request);
        }

        /// <summary>
        /// SQL variant that also carries baselineRevision. It sets two fields and returns the URI
        /// array from queryModuleUrisInBaselineBySQLReturn.
        /// </summary>
        public string[] queryModuleUrisInBaselineBySQL(string sqlQuery, string baselineRevision) {
            queryModuleUrisInBaselineBySQLRequest inValue = new queryModuleUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            queryModuleUrisInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryModuleUrisInBaselineBySQL(inValue);
            return retVal.queryModuleUrisInBaselineBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryModuleUrisInBaselineBySQLResponse> TrackerWebService.queryModuleUrisInBaselineBySQLAsync(queryModuleUrisInBaselineBySQLRequest request) {
            return base.Channel.queryModuleUrisInBaselineBySQLAsync(request);
        }

        /// <summary>
        /// Async counterpart for the baseline SQL URI query, returning the response task.
        /// </summary>
        public System.Threading.Tasks.Task<queryModuleUrisInBaselineBySQLResponse> queryModuleUrisInBaselineBySQLAsync(string sqlQuery, string baselineRevision) {
            queryModuleUrisInBaselineBySQLRequest inValue = new queryModuleUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            return ((TrackerWebService)(this)).queryModuleUrisInBaselineBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryModulesResponse TrackerWebService.queryModules(queryModulesRequest request) {
            return base.Channel.queryModules(request);
        }

        /// <summary>
        /// Unlike the URI queries, this returns Module objects, and the request carries an added
        /// fields string array alongside query, sort and resultsLimit.
        /// </summary>
        public Module[] queryModules(string query, string sort, string[] fields, int resultsLimit) {
            queryModulesRequest inValue = new queryModulesRequest();
            inValue.query = query;
            inValue.sort = sort;
            // A null fields array is sent as it is, because nothing here substitutes an empty one.
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            queryModulesResponse retVal = ((TrackerWebService)(this)).queryModules(inValue);
            return retVal.queryModulesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryModulesResponse> TrackerWebService.queryModulesAsync(queryModulesRequest request) {
            return base.Channel.queryModulesAsync(request);
        }

        /// <summary>
        /// Async module query; callers read queryModulesReturn from the awaited response.
        /// </summary>
        public System.Threading.Tasks.Task<queryModulesResponse> queryModulesAsync(string query, string sort, string[] fields, int resultsLimit) {
            queryModulesRequest inValue = new queryModulesRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryModulesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryModulesBySQLResponse TrackerWebService.queryModulesBySQL(queryModulesBySQLRequest request) {
            return base.Channel.queryModulesBySQL(request);
        }

        /// <summary>
        /// SQL form of the module query. It sets only sqlQuery and fields, with no sort or limit
        /// field.
        /// </summary>
        public Module[] queryModulesBySQL(string sqlQuery, string[] fields) {
            queryModulesBySQLRequest inValue = new queryModulesBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            queryModulesBySQLResponse retVal = ((TrackerWebService)(this)).queryModulesBySQL(inValue);
            return retVal.queryModulesBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryModulesBySQLResponse> TrackerWebService.queryModulesBySQLAsync(queryModulesBySQLRequest request) {
            return base.Channel.queryModulesBySQLAsync(request);
        }

        /// <summary>
        /// Async SQL module query returning the response task.
        /// </summary>
        public System.Threading.Tasks.Task<queryModulesBySQLResponse> queryModulesBySQLAsync(string sqlQuery, string[] fields) {
            queryModulesBySQLRequest inValue = new queryModulesBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryModulesBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryModulesInBaselineResponse TrackerWebService.queryModulesInBaseline(queryModulesInBaselineRequest request) {
            return base.Channel.queryModulesInBaseline(request);
        }

        /// <summary>
        /// One of two five-field requests in this file: query, sort, baselineRevision, fields and
        /// resultsLimit are all copied straight from the parameters before the interface call.
        /// </summary>
        public Module[] queryModulesInBaseline(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            queryModulesInBaselineRequest inValue = new queryModulesInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            queryModulesInBaselineResponse retVal = ((TrackerWebService)(this)).queryModulesInBaseline(inValue);
            return retVal.queryModulesInBaselineReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryModulesInBaselineResponse> TrackerWebService.queryModulesInBaselineAsync(queryModulesInBaselineRequest request) {
            return base.Channel.queryModulesInBaselineAsync(request);
        }

        /// <summary>
        /// Async module query in a baseline. It uses the same five-field setup as its synchronous
        /// partner, so both send matching requests for the same arguments.
        /// </summary>
        public System.Threading.Tasks.Task<queryModulesInBaselineResponse> queryModulesInBaselineAsync(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            queryModulesInBaselineRequest inValue = new queryModulesInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryModulesInBaselineAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryModulesInBaselineBySQLResponse TrackerWebService.queryModulesInBaselineBySQL(queryModulesInBaselineBySQLRequest request) {
            return base.Channel.queryModulesInBaselineBySQL(request);
        }

        /// <summary>
        /// Combines sqlQuery, baselineRevision and fields, and returns the Module array from
        /// queryModulesInBaselineBySQLReturn with no null check.
        /// </summary>
        public Module[] queryModulesInBaselineBySQL(string sqlQuery, string baselineRevision, string[] fields) {
            queryModulesInBaselineBySQLRequest inValue = new queryModulesInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            queryModulesInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryModulesInBaselineBySQL(inValue);
            return retVal.queryModulesInBaselineBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryModulesInBaselineBySQLResponse> TrackerWebService.queryModulesInBaselineBySQLAsync(queryModulesInBaselineBySQLRequest request) {
            return base.Channel.queryModulesInBaselineBySQLAsync(request);
        }

        /// <summary>
        /// Async counterpart for the baseline SQL module query, returning the response task unread.
        /// </summary>
        public System.Threading.Tasks.Task<queryModulesInBaselineBySQLResponse> queryModulesInBaselineBySQLAsync(string sqlQuery, string baselineRevision, string[] fields) {
            queryModulesInBaselineBySQLRequest inValue = new queryModulesInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryModulesInBaselineBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryRevisionUrisResponse TrackerWebService.queryRevisionUris(queryRevisionUrisRequest request) {
            return base.Channel.queryRevisionUris(request);
        }

        /// <summary>
        /// includeInternal is sent as a boolean alongside query and sort, and the revision URI
        /// array is returned from queryRevisionUrisReturn.
        /// </summary>
        public string[] queryRevisionUris(string query, string sort, bool includeInternal) {
            queryRevisionUrisRequest inValue = new queryRevisionUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.includeInternal = includeInternal;
            queryRevisionUrisResponse retVal = ((TrackerWebService)(this)).queryRevisionUris(inValue);
            return retVal.queryRevisionUrisReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryRevisionUrisResponse> TrackerWebService.queryRevisionUrisAsync(queryRevisionUrisRequest request) {
            return base.Channel.queryRevisionUrisAsync(request);
        }

        /// <summary>
        /// Async revision URI query that sets the same three fields and returns the response task
        /// without waiting on it.
        /// </summary>
        public System.Threading.Tasks.Task<queryRevisionUrisResponse> queryRevisionUrisAsync(string query, string sort, bool includeInternal) {
            queryRevisionUrisRequest inValue = new queryRevisionUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.includeInternal = includeInternal;
            return ((TrackerWebService)(this)).queryRevisionUrisAsync(inValue);
        }
    }
}
