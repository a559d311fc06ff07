/*
 * Wraps a remote tracker service's activity-listing, work-item moving, workflow, baseline, module,
 * revision and wiki-page query operations behind two layers of methods. Explicit interface
 * implementations, hidden from default editor completion, pass an already built request message
 * straight to the WCF channel that ClientBase exposes as Channel. Public overloads take plain
 * arguments, copy each one into a freshly built request object, and reach those explicit members
 * by casting this to the TrackerWebService interface. Synchronous overloads then return the single
 * return field of the response message, or drop the message when they return void. Async overloads
 * return the Task of the whole response message, so callers unwrap it themselves. None of these
 * methods keeps state of its own; each remote call goes through the channel owned by ClientBase.
 */
using System.Threading.Tasks;

namespace PolarionPlug.TrackerApi
{
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<PolarionPlug.TrackerApi.TrackerWebService>, PolarionPlug.TrackerApi.TrackerWebService
    {
        /// <summary>
        /// Builds a listAllActivitiesGlobalIdsRequest from the query text and count and returns the
        /// pending Task of the response message as is; unlike the synchronous overloads below,
        /// nothing is unwrapped, so the caller reads the id array from the completed response.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listAllActivitiesGlobalIdsResponse> listAllActivitiesGlobalIdsAsync(string query, int count)
        {
            // A new request object is created on every call, so two calls on the same client never
            // share one message instance.
            PolarionPlug.TrackerApi.listAllActivitiesGlobalIdsRequest inValue = new PolarionPlug.TrackerApi.listAllActivitiesGlobalIdsRequest();
            inValue.query = query;
            // count is copied as given with no range check on this side, so zero or a negative
            // number reaches the service unchanged.
            inValue.count = count;
            // The cast to the service interface routes the call to the interface member that takes
            // a request object, not back into this overload. The task is returned without being
            // awaited, so a fault it carries appears only when the caller awaits or inspects it.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listAllActivitiesGlobalIdsAsync(inValue);
        }

        /// <summary>
        /// Advanced browsing state keeps this explicit member out of default completion lists.
        /// Being an explicit implementation, it can be called only through a TrackerWebService
        /// reference, which is why the public overloads cast this before calling it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.listGroupActivitiesResponse PolarionPlug.TrackerApi.TrackerWebService.listGroupActivities(PolarionPlug.TrackerApi.listGroupActivitiesRequest request)
        {
            // Hands the prebuilt request to the WCF channel created by ClientBase and returns the
            // response message exactly as received, with no unwrapping or checks.
            return base.Channel.listGroupActivities(request);
        }

        /// <summary>
        /// Blocking helper that packs uri, query and count into a listGroupActivitiesRequest, waits
        /// for the channel call to finish, and returns only the Activity array carried in the
        /// response.
        /// </summary>
        public PolarionPlug.TrackerApi.Activity[] listGroupActivities(string uri, string query, int count)
        {
            PolarionPlug.TrackerApi.listGroupActivitiesRequest inValue = new PolarionPlug.TrackerApi.listGroupActivitiesRequest();
            inValue.uri = uri;
            inValue.query = query;
            // All three arguments are copied before the call; none are validated here, so a null
            // uri or query is sent as null.
            inValue.count = count;
            // Without the interface cast, the compiler would look for a public listGroupActivities
            // that takes a request object. The explicit implementation above would not be
            // selected.
            PolarionPlug.TrackerApi.listGroupActivitiesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listGroupActivities(inValue);
            // Only the array field is handed back and the response wrapper is dropped. If the
            // response itself were null, this member access would throw a NullReferenceException
            // instead of yielding an empty result.
            return retVal.listGroupActivitiesReturn;
        }

        /// <summary>
        /// Task-returning twin of the explicit member above. It forwards the request to the
        /// channel's asynchronous operation and passes the resulting task through untouched.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listGroupActivitiesResponse> PolarionPlug.TrackerApi.TrackerWebService.listGroupActivitiesAsync(PolarionPlug.TrackerApi.listGroupActivitiesRequest request)
        {
            return base.Channel.listGroupActivitiesAsync(request);
        }

        /// <summary>
        /// Takes the same three arguments as the blocking listGroupActivities, but returns the Task
        /// of the full response message. After awaiting, callers read listGroupActivitiesReturn
        /// themselves to get the Activity array.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listGroupActivitiesResponse> listGroupActivitiesAsync(string uri, string query, int count)
        {
            PolarionPlug.TrackerApi.listGroupActivitiesRequest inValue = new PolarionPlug.TrackerApi.listGroupActivitiesRequest();
            inValue.uri = uri;
            inValue.query = query;
            inValue.count = count;
            // Goes through the interface so that the explicit task-returning member, and therefore
            // the channel, is reached rather than this overload again.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listGroupActivitiesAsync(inValue);
        }

        /// <summary>
        /// Explicit member for the id-only group listing. Like the others, it is visible only
        /// through the interface and performs no work beyond forwarding.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsResponse PolarionPlug.TrackerApi.TrackerWebService.listGroupActivitiesGlobalIds(PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsRequest request)
        {
            // The response message comes straight back from the channel. The public overload below
            // extracts its string array.
            return base.Channel.listGroupActivitiesGlobalIds(request);
        }

        /// <summary>
        /// Same packing as listGroupActivities, but the response carries an array of id strings
        /// rather than Activity objects.
        /// </summary>
        public string[] listGroupActivitiesGlobalIds(string uri, string query, int count)
        {
            PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsRequest inValue = new PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsRequest();
            inValue.uri = uri;
            inValue.query = query;
            inValue.count = count;
            // This is a blocking call; the thread waits here until the channel returns the
            // response message or throws.
            PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listGroupActivitiesGlobalIds(inValue);
            // Returns the raw string array from the response, with no copying, filtering or null
            // replacement on this side.
            return retVal.listGroupActivitiesGlobalIdsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsResponse> PolarionPlug.TrackerApi.TrackerWebService.listGroupActivitiesGlobalIdsAsync(PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsRequest request)
        {
            // Forwards to the channel's task-based operation for the id-only group listing and
            // returns that task directly.
            return base.Channel.listGroupActivitiesGlobalIdsAsync(request);
        }

        /// <summary>
        /// Async form of listGroupActivitiesGlobalIds. It yields the response message Task, and the
        /// id array sits in its listGroupActivitiesGlobalIdsReturn field.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsResponse> listGroupActivitiesGlobalIdsAsync(string uri, string query, int count)
        {
            PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsRequest inValue = new PolarionPlug.TrackerApi.listGroupActivitiesGlobalIdsRequest();
            inValue.uri = uri;
            inValue.query = query;
            inValue.count = count;
            // The interface cast selects the explicit member taking a request object; a call on
            // this without the cast would bind to this overload's own signature.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listGroupActivitiesGlobalIdsAsync(inValue);
        }

        /// <summary>
        /// Explicit member for the project-scoped activity listing. It mirrors the group version,
        /// with a request type that carries a projectId.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.listProjectActivitiesResponse PolarionPlug.TrackerApi.TrackerWebService.listProjectActivities(PolarionPlug.TrackerApi.listProjectActivitiesRequest request)
        {
            // Channel call for project activities; no transformation is applied to the response
            // message.
            return base.Channel.listProjectActivities(request);
        }

        /// <summary>
        /// Mirrors listGroupActivities with projectId in place of uri. The three values are copied
        /// into the request, and the Activity array is taken from listProjectActivitiesReturn.
        /// </summary>
        public PolarionPlug.TrackerApi.Activity[] listProjectActivities(string projectId, string query, int count)
        {
            PolarionPlug.TrackerApi.listProjectActivitiesRequest inValue = new PolarionPlug.TrackerApi.listProjectActivitiesRequest();
            inValue.projectId = projectId;
            inValue.query = query;
            inValue.count = count;
            // Blocking round trip through the interface member and then the channel; the response
            // is kept only long enough to read its single field.
            PolarionPlug.TrackerApi.listProjectActivitiesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listProjectActivities(inValue);
            // The Activity array is returned as the response holds it, so its length and contents
            // are whatever the service sent.
            return retVal.listProjectActivitiesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listProjectActivitiesResponse> PolarionPlug.TrackerApi.TrackerWebService.listProjectActivitiesAsync(PolarionPlug.TrackerApi.listProjectActivitiesRequest request)
        {
            // Task-based channel call for project activities, returned without awaiting.
            return base.Channel.listProjectActivitiesAsync(request);
        }

        /// <summary>
        /// Async form of listProjectActivities. It returns the response message Task rather than
        /// the Activity array, so callers unwrap listProjectActivitiesReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listProjectActivitiesResponse> listProjectActivitiesAsync(string projectId, string query, int count)
        {
            PolarionPlug.TrackerApi.listProjectActivitiesRequest inValue = new PolarionPlug.TrackerApi.listProjectActivitiesRequest();
            inValue.projectId = projectId;
            inValue.query = query;
            inValue.count = count;
            // Interface cast, then the explicit member forwards to the channel; the task flows
            // back unchanged through both layers.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listProjectActivitiesAsync(inValue);
        }

        /// <summary>
        /// Explicit member for the project-scoped id listing; it forwards the request message to
        /// the channel with no work of its own.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsResponse PolarionPlug.TrackerApi.TrackerWebService.listProjectActivitiesGlobalIds(PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsRequest request)
        {
            return base.Channel.listProjectActivitiesGlobalIds(request);
        }

        /// <summary>
        /// Packs projectId, query and count into a listProjectActivitiesGlobalIdsRequest and
        /// returns the id strings from the response.
        /// </summary>
        public string[] listProjectActivitiesGlobalIds(string projectId, string query, int count)
        {
            PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsRequest inValue = new PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsRequest();
            inValue.projectId = projectId;
            inValue.query = query;
            inValue.count = count;
            PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listProjectActivitiesGlobalIds(inValue);
            // Unwraps listProjectActivitiesGlobalIdsReturn; the response message itself is not
            // exposed to the caller.
            return retVal.listProjectActivitiesGlobalIdsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsResponse> PolarionPlug.TrackerApi.TrackerWebService.listProjectActivitiesGlobalIdsAsync(PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsRequest request)
        {
            return base.Channel.listProjectActivitiesGlobalIdsAsync(request);
        }

        /// <summary>
        /// Async id-only project listing. Like the other Async overloads here, it returns the
        /// response Task instead of the id array.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsResponse> listProjectActivitiesGlobalIdsAsync(string projectId, string query, int count)
        {
            PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsRequest inValue = new PolarionPlug.TrackerApi.listProjectActivitiesGlobalIdsRequest();
            inValue.projectId = projectId;
            inValue.query = query;
            inValue.count = count;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).listProjectActivitiesGlobalIdsAsync(inValue);
        }

        /// <summary>
        /// Explicit member for moving a work item into a document. It returns the response message,
        /// which the blocking public overload below ignores.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.moveWorkItemToDocumentResponse PolarionPlug.TrackerApi.TrackerWebService.moveWorkItemToDocument(PolarionPlug.TrackerApi.moveWorkItemToDocumentRequest request)
        {
            return base.Channel.moveWorkItemToDocument(request);
        }

        /// <summary>
        /// Packs five arguments into a moveWorkItemToDocumentRequest and blocks on the call. The
        /// response is discarded, so returning without an exception is the only sign of success
        /// this method gives.
        /// </summary>
        public void moveWorkItemToDocument(string workItemURI, string documentURI, string parentWorkItemURI, int position, bool retainDocumentFlow)
        {
            PolarionPlug.TrackerApi.moveWorkItemToDocumentRequest inValue = new PolarionPlug.TrackerApi.moveWorkItemToDocumentRequest();
            inValue.workItemURI = workItemURI;
            inValue.documentURI = documentURI;
            // parentWorkItemURI is copied as given; a null value is sent as null, and how the
            // service treats it is decided remotely.
            inValue.parentWorkItemURI = parentWorkItemURI;
            // position and retainDocumentFlow are sent exactly as passed, with no bounds or
            // consistency checks here.
            inValue.position = position;
            inValue.retainDocumentFlow = retainDocumentFlow;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).moveWorkItemToDocument(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.moveWorkItemToDocumentResponse> PolarionPlug.TrackerApi.TrackerWebService.moveWorkItemToDocumentAsync(PolarionPlug.TrackerApi.moveWorkItemToDocumentRequest request)
        {
            // Task-based channel call for the document move, passed through untouched.
            return base.Channel.moveWorkItemToDocumentAsync(request);
        }

        /// <summary>
        /// Unlike its void blocking twin, this returns the response message Task. Awaiting it is
        /// still required to observe a fault from the move.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.moveWorkItemToDocumentResponse> moveWorkItemToDocumentAsync(string workItemURI, string documentURI, string parentWorkItemURI, int position, bool retainDocumentFlow)
        {
            PolarionPlug.TrackerApi.moveWorkItemToDocumentRequest inValue = new PolarionPlug.TrackerApi.moveWorkItemToDocumentRequest();
            inValue.workItemURI = workItemURI;
            inValue.documentURI = documentURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.position = position;
            inValue.retainDocumentFlow = retainDocumentFlow;
            // The five fields are all set before the call, because the request object is handed
            // off here and this method does not touch it again.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).moveWorkItemToDocumentAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.moveWorkItemToModuleResponse PolarionPlug.TrackerApi.TrackerWebService.moveWorkItemToModule(PolarionPlug.TrackerApi.moveWorkItemToModuleRequest request)
        {
            // Channel call for the module move. The request type has no retainDocumentFlow field,
            // unlike the document move above.
            return base.Channel.moveWorkItemToModule(request);
        }

        /// <summary>
        /// Module-targeted move taking four arguments. Like moveWorkItemToDocument, it drops the
        /// response and signals failure only by throwing.
        /// </summary>
        public void moveWorkItemToModule(string workItemURI, string moduleURI, string parentWorkItemURI, int position)
        {
            PolarionPlug.TrackerApi.moveWorkItemToModuleRequest inValue = new PolarionPlug.TrackerApi.moveWorkItemToModuleRequest();
            inValue.workItemURI = workItemURI;
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            // position is sent unchanged; any range it must fall in is enforced only on the
            // service side, if at all.
            inValue.position = position;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).moveWorkItemToModule(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.moveWorkItemToModuleResponse> PolarionPlug.TrackerApi.TrackerWebService.moveWorkItemToModuleAsync(PolarionPlug.TrackerApi.moveWorkItemToModuleRequest request)
        {
            return base.Channel.moveWorkItemToModuleAsync(request);
        }

        /// <summary>
        /// Async module move. It returns the response message Task, which the blocking form
        /// discards.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.moveWorkItemToModuleResponse> moveWorkItemToModuleAsync(string workItemURI, string moduleURI, string parentWorkItemURI, int position)
        {
            PolarionPlug.TrackerApi.moveWorkItemToModuleRequest inValue = new PolarionPlug.TrackerApi.moveWorkItemToModuleRequest();
            inValue.workItemURI = workItemURI;
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.position = position;
            // Routed through the interface so the explicit member, and then the channel, handle
            // the request.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).moveWorkItemToModuleAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.performWorkflowActionResponse PolarionPlug.TrackerApi.TrackerWebService.performWorkflowAction(PolarionPlug.TrackerApi.performWorkflowActionRequest request)
        {
            // Explicit member that forwards a workflow action request to the channel.
            return base.Channel.performWorkflowAction(request);
        }

        /// <summary>
        /// Sends a work item URI and an integer action id in a blocking call and discards the
        /// response, so a thrown exception is the only failure signal.
        /// </summary>
        public void performWorkflowAction(string workitemURI, int actionId)
        {
            PolarionPlug.TrackerApi.performWorkflowActionRequest inValue = new PolarionPlug.TrackerApi.performWorkflowActionRequest();
            inValue.workitemURI = workitemURI;
            // actionId is copied as an int and not checked here; the service decides whether the
            // id is valid for that work item.
            inValue.actionId = actionId;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).performWorkflowAction(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.performWorkflowActionResponse> PolarionPlug.TrackerApi.TrackerWebService.performWorkflowActionAsync(PolarionPlug.TrackerApi.performWorkflowActionRequest request)
        {
            return base.Channel.performWorkflowActionAsync(request);
        }

        /// <summary>
        /// Async workflow action. It returns the response Task, and awaiting it surfaces any fault
        /// the call produced.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.performWorkflowActionResponse> performWorkflowActionAsync(string workitemURI, int actionId)
        {
            PolarionPlug.TrackerApi.performWorkflowActionRequest inValue = new PolarionPlug.TrackerApi.performWorkflowActionRequest();
            inValue.workitemURI = workitemURI;
            inValue.actionId = actionId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).performWorkflowActionAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryBaselinesResponse PolarionPlug.TrackerApi.TrackerWebService.queryBaselines(PolarionPlug.TrackerApi.queryBaselinesRequest request)
        {
            // Channel call for the baseline query; the response message is returned as received.
            return base.Channel.queryBaselines(request);
        }

        /// <summary>
        /// Packs the query and sort strings into a queryBaselinesRequest and returns the Baseline
        /// array from queryBaselinesReturn. There is no result limit argument in this call.
        /// </summary>
        public PolarionPlug.TrackerApi.Baseline[] queryBaselines(string query, string sort)
        {
            PolarionPlug.TrackerApi.queryBaselinesRequest inValue = new PolarionPlug.TrackerApi.queryBaselinesRequest();
            inValue.query = query;
            inValue.sort = sort;
            // Blocking call; the response is held only to extract its single array field.
            PolarionPlug.TrackerApi.queryBaselinesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryBaselines(inValue);
            return retVal.queryBaselinesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryBaselinesResponse> PolarionPlug.TrackerApi.TrackerWebService.queryBaselinesAsync(PolarionPlug.TrackerApi.queryBaselinesRequest request)
        {
            return base.Channel.queryBaselinesAsync(request);
        }

        /// <summary>
        /// Async baseline query. It returns the response message Task rather than the Baseline
        /// array.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryBaselinesResponse> queryBaselinesAsync(string query, string sort)
        {
            PolarionPlug.TrackerApi.queryBaselinesRequest inValue = new PolarionPlug.TrackerApi.queryBaselinesRequest();
            inValue.query = query;
            inValue.sort = sort;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryBaselinesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryModuleUrisResponse PolarionPlug.TrackerApi.TrackerWebService.queryModuleUris(PolarionPlug.TrackerApi.queryModuleUrisRequest request)
        {
            // Channel call for module URI queries, forwarded unchanged.
            return base.Channel.queryModuleUris(request);
        }

        /// <summary>
        /// Returns module URI strings for a query, with a sort string and a resultsLimit. All three
        /// values go into the request without adjustment.
        /// </summary>
        public string[] queryModuleUris(string query, string sort, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryModuleUrisRequest inValue = new PolarionPlug.TrackerApi.queryModuleUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            // resultsLimit is passed verbatim; zero or a negative value is not replaced here, so
            // its meaning is left to the service.
            inValue.resultsLimit = resultsLimit;
            PolarionPlug.TrackerApi.queryModuleUrisResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModuleUris(inValue);
            return retVal.queryModuleUrisReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModuleUrisResponse> PolarionPlug.TrackerApi.TrackerWebService.queryModuleUrisAsync(PolarionPlug.TrackerApi.queryModuleUrisRequest request)
        {
            return base.Channel.queryModuleUrisAsync(request);
        }

        /// <summary>
        /// Async module URI query that returns the response message Task; the URIs are in
        /// queryModuleUrisReturn.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModuleUrisResponse> queryModuleUrisAsync(string query, string sort, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryModuleUrisRequest inValue = new PolarionPlug.TrackerApi.queryModuleUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModuleUrisAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryModuleUrisBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryModuleUrisBySQL(PolarionPlug.TrackerApi.queryModuleUrisBySQLRequest request)
        {
            // Channel call for module URIs selected by SQL text.
            return base.Channel.queryModuleUrisBySQL(request);
        }

        /// <summary>
        /// SQL-text variant that takes only sqlQuery, with no sort or limit, and returns the URI
        /// strings from the response.
        /// </summary>
        public string[] queryModuleUrisBySQL(string sqlQuery)
        {
            PolarionPlug.TrackerApi.queryModuleUrisBySQLRequest inValue = new PolarionPlug.TrackerApi.queryModuleUrisBySQLRequest();
            // The SQL string is placed into the request verbatim, with no processing on this side.
            inValue.sqlQuery = sqlQuery;
            PolarionPlug.TrackerApi.queryModuleUrisBySQLResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModuleUrisBySQL(inValue);
            return retVal.queryModuleUrisBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModuleUrisBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryModuleUrisBySQLAsync(PolarionPlug.TrackerApi.queryModuleUrisBySQLRequest request)
        {
            return base.Channel.queryModuleUrisBySQLAsync(request);
        }

        /// <summary>
        /// Async form of queryModuleUrisBySQL. It returns the response Task instead of the string
        /// array.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModuleUrisBySQLResponse> queryModuleUrisBySQLAsync(string sqlQuery)
        {
            PolarionPlug.TrackerApi.queryModuleUrisBySQLRequest inValue = new PolarionPlug.TrackerApi.queryModuleUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModuleUrisBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryModuleUrisInBaselineResponse PolarionPlug.TrackerApi.TrackerWebService.queryModuleUrisInBaseline(PolarionPlug.TrackerApi.queryModuleUrisInBaselineRequest request)
        {
            // Channel call for module URIs resolved against a baseline revision.
            return base.Channel.queryModuleUrisInBaseline(request);
        }

        /// <summary>
        /// Like queryModuleUris, plus a baselineRevision string that is copied into the request
        /// unchanged.
        /// </summary>
        public string[] queryModuleUrisInBaseline(string query, string sort, string baselineRevision, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryModuleUrisInBaselineRequest inValue = new PolarionPlug.TrackerApi.queryModuleUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            PolarionPlug.TrackerApi.queryModuleUrisInBaselineResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModuleUrisInBaseline(inValue);
            // Returns the URI array from queryModuleUrisInBaselineReturn; the wrapper is dropped.
            return retVal.queryModuleUrisInBaselineReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModuleUrisInBaselineResponse> PolarionPlug.TrackerApi.TrackerWebService.queryModuleUrisInBaselineAsync(PolarionPlug.TrackerApi.queryModuleUrisInBaselineRequest request)
        {
            return base.Channel.queryModuleUrisInBaselineAsync(request);
        }

        /// <summary>
        /// Async baseline module URI query. It returns the response Task with the same four inputs
        /// as the blocking form.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModuleUrisInBaselineResponse> queryModuleUrisInBaselineAsync(string query, string sort, string baselineRevision, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryModuleUrisInBaselineRequest inValue = new PolarionPlug.TrackerApi.queryModuleUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModuleUrisInBaselineAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryModuleUrisInBaselineBySQL(PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLRequest request)
        {
            // Channel call combining SQL text with a baseline revision.
            return base.Channel.queryModuleUrisInBaselineBySQL(request);
        }

        /// <summary>
        /// Takes SQL text plus a baseline revision and returns module URI strings from the
        /// response.
        /// </summary>
        public string[] queryModuleUrisInBaselineBySQL(string sqlQuery, string baselineRevision)
        {
            PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLRequest inValue = new PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModuleUrisInBaselineBySQL(inValue);
            return retVal.queryModuleUrisInBaselineBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryModuleUrisInBaselineBySQLAsync(PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLRequest request)
        {
            return base.Channel.queryModuleUrisInBaselineBySQLAsync(request);
        }

        /// <summary>
        /// Async twin of queryModuleUrisInBaselineBySQL that returns the response message Task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLResponse> queryModuleUrisInBaselineBySQLAsync(string sqlQuery, string baselineRevision)
        {
            PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLRequest inValue = new PolarionPlug.TrackerApi.queryModuleUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModuleUrisInBaselineBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryModulesResponse PolarionPlug.TrackerApi.TrackerWebService.queryModules(PolarionPlug.TrackerApi.queryModulesRequest request)
        {
            // Channel call that returns full module objects rather than URIs.
            return base.Channel.queryModules(request);
        }

        /// <summary>
        /// Returns Module objects for a query. The fields array is passed through so the request
        /// can name which fields to fill, together with sort and resultsLimit.
        /// </summary>
        public PolarionPlug.TrackerApi.Module[] queryModules(string query, string sort, string[] fields, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryModulesRequest inValue = new PolarionPlug.TrackerApi.queryModulesRequest();
            inValue.query = query;
            inValue.sort = sort;
            // The fields array is assigned to the request as given; a null or empty array is sent
            // as is.
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            PolarionPlug.TrackerApi.queryModulesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModules(inValue);
            // Unwraps queryModulesReturn into the Module array the caller receives.
            return retVal.queryModulesReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModulesResponse> PolarionPlug.TrackerApi.TrackerWebService.queryModulesAsync(PolarionPlug.TrackerApi.queryModulesRequest request)
        {
            return base.Channel.queryModulesAsync(request);
        }

        /// <summary>
        /// Async module query. It returns the response Task, with queryModulesReturn holding the
        /// Module array.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModulesResponse> queryModulesAsync(string query, string sort, string[] fields, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryModulesRequest inValue = new PolarionPlug.TrackerApi.queryModulesRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModulesAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryModulesBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryModulesBySQL(PolarionPlug.TrackerApi.queryModulesBySQLRequest request)
        {
            // Channel call for Module objects selected by SQL text.
            return base.Channel.queryModulesBySQL(request);
        }

        /// <summary>
        /// SQL-text form of queryModules. It takes sqlQuery and a fields array but no sort or
        /// limit.
        /// </summary>
        public PolarionPlug.TrackerApi.Module[] queryModulesBySQL(string sqlQuery, string[] fields)
        {
            PolarionPlug.TrackerApi.queryModulesBySQLRequest inValue = new PolarionPlug.TrackerApi.queryModulesBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            PolarionPlug.TrackerApi.queryModulesBySQLResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModulesBySQL(inValue);
            return retVal.queryModulesBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModulesBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryModulesBySQLAsync(PolarionPlug.TrackerApi.queryModulesBySQLRequest request)
        {
            return base.Channel.queryModulesBySQLAsync(request);
        }

        /// <summary>
        /// Async form of queryModulesBySQL that returns the response message Task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModulesBySQLResponse> queryModulesBySQLAsync(string sqlQuery, string[] fields)
        {
            PolarionPlug.TrackerApi.queryModulesBySQLRequest inValue = new PolarionPlug.TrackerApi.queryModulesBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModulesBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryModulesInBaselineResponse PolarionPlug.TrackerApi.TrackerWebService.queryModulesInBaseline(PolarionPlug.TrackerApi.queryModulesInBaselineRequest request)
        {
            // Channel call for Module objects resolved in a baseline.
            return base.Channel.queryModulesInBaseline(request);
        }

        /// <summary>
        /// Widest module query here: query, sort, baselineRevision, fields and resultsLimit are all
        /// copied into one request before the blocking call.
        /// </summary>
        public PolarionPlug.TrackerApi.Module[] queryModulesInBaseline(string query, string sort, string baselineRevision, string[] fields, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryModulesInBaselineRequest inValue = new PolarionPlug.TrackerApi.queryModulesInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            PolarionPlug.TrackerApi.queryModulesInBaselineResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModulesInBaseline(inValue);
            // Returns the Module array from queryModulesInBaselineReturn.
            return retVal.queryModulesInBaselineReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModulesInBaselineResponse> PolarionPlug.TrackerApi.TrackerWebService.queryModulesInBaselineAsync(PolarionPlug.TrackerApi.queryModulesInBaselineRequest request)
        {
            return base.Channel.queryModulesInBaselineAsync(request);
        }

        /// <summary>
        /// Async baseline module query taking the same five inputs. It returns the response Task
        /// unopened.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModulesInBaselineResponse> queryModulesInBaselineAsync(string query, string sort, string baselineRevision, string[] fields, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryModulesInBaselineRequest inValue = new PolarionPlug.TrackerApi.queryModulesInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModulesInBaselineAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryModulesInBaselineBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryModulesInBaselineBySQL(PolarionPlug.TrackerApi.queryModulesInBaselineBySQLRequest request)
        {
            // Channel call for Module objects by SQL text within a baseline.
            return base.Channel.queryModulesInBaselineBySQL(request);
        }

        /// <summary>
        /// Packs SQL text, a baseline revision and a fields array, then returns the Module array
        /// from the response.
        /// </summary>
        public PolarionPlug.TrackerApi.Module[] queryModulesInBaselineBySQL(string sqlQuery, string baselineRevision, string[] fields)
        {
            PolarionPlug.TrackerApi.queryModulesInBaselineBySQLRequest inValue = new PolarionPlug.TrackerApi.queryModulesInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            PolarionPlug.TrackerApi.queryModulesInBaselineBySQLResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModulesInBaselineBySQL(inValue);
            return retVal.queryModulesInBaselineBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModulesInBaselineBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryModulesInBaselineBySQLAsync(PolarionPlug.TrackerApi.queryModulesInBaselineBySQLRequest request)
        {
            return base.Channel.queryModulesInBaselineBySQLAsync(request);
        }

        /// <summary>
        /// Async twin of queryModulesInBaselineBySQL that returns the response message Task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryModulesInBaselineBySQLResponse> queryModulesInBaselineBySQLAsync(string sqlQuery, string baselineRevision, string[] fields)
        {
            PolarionPlug.TrackerApi.queryModulesInBaselineBySQLRequest inValue = new PolarionPlug.TrackerApi.queryModulesInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryModulesInBaselineBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryRevisionUrisResponse PolarionPlug.TrackerApi.TrackerWebService.queryRevisionUris(PolarionPlug.TrackerApi.queryRevisionUrisRequest request)
        {
            // Channel call for revision URI queries.
            return base.Channel.queryRevisionUris(request);
        }

        /// <summary>
        /// Returns revision URI strings for a query and sort. includeInternal is a bool copied into
        /// the request unchanged.
        /// </summary>
        public string[] queryRevisionUris(string query, string sort, bool includeInternal)
        {
            PolarionPlug.TrackerApi.queryRevisionUrisRequest inValue = new PolarionPlug.TrackerApi.queryRevisionUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            // includeInternal is always sent, because a bool cannot be left unset; false is
            // transmitted explicitly rather than omitted.
            inValue.includeInternal = includeInternal;
            PolarionPlug.TrackerApi.queryRevisionUrisResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryRevisionUris(inValue);
            return retVal.queryRevisionUrisReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryRevisionUrisResponse> PolarionPlug.TrackerApi.TrackerWebService.queryRevisionUrisAsync(PolarionPlug.TrackerApi.queryRevisionUrisRequest request)
        {
            return base.Channel.queryRevisionUrisAsync(request);
        }

        /// <summary>
        /// Async revision URI query. It returns the response Task, with the URIs in
        /// queryRevisionUrisReturn.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryRevisionUrisResponse> queryRevisionUrisAsync(string query, string sort, bool includeInternal)
        {
            PolarionPlug.TrackerApi.queryRevisionUrisRequest inValue = new PolarionPlug.TrackerApi.queryRevisionUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.includeInternal = includeInternal;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryRevisionUrisAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryRevisionsResponse PolarionPlug.TrackerApi.TrackerWebService.queryRevisions(PolarionPlug.TrackerApi.queryRevisionsRequest request)
        {
            // Channel call that returns Revision objects.
            return base.Channel.queryRevisions(request);
        }

        /// <summary>
        /// Returns Revision objects for a query and sort, with a fields array naming which data to
        /// include. There is no result limit argument.
        /// </summary>
        public PolarionPlug.TrackerApi.Revision[] queryRevisions(string query, string sort, string[] fields)
        {
            PolarionPlug.TrackerApi.queryRevisionsRequest inValue = new PolarionPlug.TrackerApi.queryRevisionsRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            PolarionPlug.TrackerApi.queryRevisionsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryRevisions(inValue);
            // Unwraps queryRevisionsReturn into the Revision array.
            return retVal.queryRevisionsReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryRevisionsResponse> PolarionPlug.TrackerApi.TrackerWebService.queryRevisionsAsync(PolarionPlug.TrackerApi.queryRevisionsRequest request)
        {
            return base.Channel.queryRevisionsAsync(request);
        }

        /// <summary>
        /// Async revision query that returns the response message Task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryRevisionsResponse> queryRevisionsAsync(string query, string sort, string[] fields)
        {
            PolarionPlug.TrackerApi.queryRevisionsRequest inValue = new PolarionPlug.TrackerApi.queryRevisionsRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryRevisionsAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryWikiPageUrisResponse PolarionPlug.TrackerApi.TrackerWebService.queryWikiPageUris(PolarionPlug.TrackerApi.queryWikiPageUrisRequest request)
        {
            // Channel call for wiki page URI queries.
            return base.Channel.queryWikiPageUris(request);
        }

        /// <summary>
        /// Returns wiki page URI strings for a query, sort and resultsLimit, following the same
        /// pattern as queryModuleUris.
        /// </summary>
        public string[] queryWikiPageUris(string query, string sort, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryWikiPageUrisRequest inValue = new PolarionPlug.TrackerApi.queryWikiPageUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            PolarionPlug.TrackerApi.queryWikiPageUrisResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryWikiPageUris(inValue);
            // Returns queryWikiPageUrisReturn directly; the response wrapper is dropped.
            return retVal.queryWikiPageUrisReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryWikiPageUrisResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWikiPageUrisAsync(PolarionPlug.TrackerApi.queryWikiPageUrisRequest request)
        {
            return base.Channel.queryWikiPageUrisAsync(request);
        }

        /// <summary>
        /// Async wiki page URI query. It returns the response Task rather than the URI array.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryWikiPageUrisResponse> queryWikiPageUrisAsync(string query, string sort, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryWikiPageUrisRequest inValue = new PolarionPlug.TrackerApi.queryWikiPageUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryWikiPageUrisAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryWikiPageUrisBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryWikiPageUrisBySQL(PolarionPlug.TrackerApi.queryWikiPageUrisBySQLRequest request)
        {
            // Channel call for wiki page URIs selected by SQL text.
            return base.Channel.queryWikiPageUrisBySQL(request);
        }

        /// <summary>
        /// SQL-text variant for wiki pages. It takes only sqlQuery and returns the URI strings from
        /// the response.
        /// </summary>
        public string[] queryWikiPageUrisBySQL(string sqlQuery)
        {
            PolarionPlug.TrackerApi.queryWikiPageUrisBySQLRequest inValue = new PolarionPlug.TrackerApi.queryWikiPageUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            PolarionPlug.TrackerApi.queryWikiPageUrisBySQLResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryWikiPageUrisBySQL(inValue);
            return retVal.queryWikiPageUrisBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryWikiPageUrisBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWikiPageUrisBySQLAsync(PolarionPlug.TrackerApi.queryWikiPageUrisBySQLRequest request)
        {
            return base.Channel.queryWikiPageUrisBySQLAsync(request);
        }

        /// <summary>
        /// Async form of queryWikiPageUrisBySQL that returns the response message Task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryWikiPageUrisBySQLResponse> queryWikiPageUrisBySQLAsync(string sqlQuery)
        {
            PolarionPlug.TrackerApi.queryWikiPageUrisBySQLRequest inValue = new PolarionPlug.TrackerApi.queryWikiPageUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryWikiPageUrisBySQLAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineResponse PolarionPlug.TrackerApi.TrackerWebService.queryWikiPageUrisInBaseline(PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineRequest request)
        {
            // Channel call for wiki page URIs resolved in a baseline revision.
            return base.Channel.queryWikiPageUrisInBaseline(request);
        }

        /// <summary>
        /// Like queryWikiPageUris, with a baselineRevision string added to the request.
        /// </summary>
        public string[] queryWikiPageUrisInBaseline(string query, string sort, string baselineRevision, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineRequest inValue = new PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryWikiPageUrisInBaseline(inValue);
            // Returns the URI array from queryWikiPageUrisInBaselineReturn.
            return retVal.queryWikiPageUrisInBaselineReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWikiPageUrisInBaselineAsync(PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineRequest request)
        {
            return base.Channel.queryWikiPageUrisInBaselineAsync(request);
        }

        /// <summary>
        /// Async baseline wiki page URI query. It returns the response Task with the same four
        /// inputs as the blocking form.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineResponse> queryWikiPageUrisInBaselineAsync(string query, string sort, string baselineRevision, int resultsLimit)
        {
            PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineRequest inValue = new PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryWikiPageUrisInBaselineAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryWikiPageUrisInBaselineBySQL(PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineBySQLRequest request)
        {
            // Channel call combining SQL text with a baseline revision for wiki pages.
            return base.Channel.queryWikiPageUrisInBaselineBySQL(request);
        }

        /// <summary>
        /// Takes SQL text and a baseline revision and returns wiki page URI strings from the
        /// response.
        /// </summary>
        public string[] queryWikiPageUrisInBaselineBySQL(string sqlQuery, string baselineRevision)
        {
            PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineBySQLRequest inValue = new PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineBySQLResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).queryWikiPageUrisInBaselineBySQL(inValue);
            return retVal.queryWikiPageUrisInBaselineBySQLReturn;
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWikiPageUrisInBaselineBySQLAsync(PolarionPlug.TrackerApi.queryWikiPageUrisInBaselineBySQLRequest request)
        {
            // Task-based channel call for wiki page URIs by SQL within a baseline, returned
            // without awaiting.
            return base.Channel.queryWikiPageUrisInBaselineBySQLAsync(request);
        }
    }
}
