/*
 * Exposes the tracker service's query and removal operations on a client proxy, each in two
 * layers. Explicit interface members take a request wrapper and pass it straight to the channel
 * that ClientBase maintains. The public overloads build that wrapper from loose arguments, call
 * the explicit member through a cast to the service interface, and in most synchronous cases pull
 * the single return field out of the response. Async overloads stop before that last step and hand
 * the whole response wrapper back inside the Task. Apart from what ClientBase holds, no state is
 * kept here, and nothing catches exceptions, so channel and service faults reach the caller.
 */
namespace PolarionPlug.TrackerApi
{
    internal partial class TrackerWebServiceClient : global::System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService {

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWikiPageUrisInBaselineBySQLResponse> queryWikiPageUrisInBaselineBySQLAsync(string sqlQuery, string baselineRevision) {
            // The request wrapper is the message body the interface expects; each argument is
            // copied into its matching field, and nothing is checked or defaulted on the way.
            queryWikiPageUrisInBaselineBySQLRequest inValue = new queryWikiPageUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            // The cast is required because interface members implemented explicitly can only be
            // reached through the interface type. The Task completes with the full response
            // wrapper, so the caller must read its return field.
            return ((TrackerWebService)(this)).queryWikiPageUrisInBaselineBySQLAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPagesResponse PolarionPlug.TrackerApi.TrackerWebService.queryWikiPages(queryWikiPagesRequest request) {
            // This is the single point where this operation leaves the process. Channel is the
            // proxy ClientBase creates for the endpoint it was built with, and the request is
            // passed on unchanged.
            return base.Channel.queryWikiPages(request);
        }

        /// <remarks/>
        public WikiPage[] queryWikiPages(string query, string sort, string[] fields, int resultsLimit) {
            // A new wrapper is built on every call, so nothing from one call carries into the
            // next.
            queryWikiPagesRequest inValue = new queryWikiPagesRequest();
            inValue.query = query;
            inValue.sort = sort;
            // The request holds the same array instance the caller passed, not a copy.
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            // The cast sends control into the explicit member above, which calls the channel. This
            // synchronous call blocks until a response or an exception arrives.
            queryWikiPagesResponse retVal = ((TrackerWebService)(this)).queryWikiPages(inValue);
            // The result is unwrapped from the response's return field and handed back as-is, with
            // no null check or copy.
            return retVal.queryWikiPagesReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWikiPagesResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWikiPagesAsync(queryWikiPagesRequest request) {
            // The asynchronous twin of the explicit query above. It returns the channel's Task
            // directly, with no await or continuation in between.
            return base.Channel.queryWikiPagesAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWikiPagesResponse> queryWikiPagesAsync(string query, string sort, string[] fields, int resultsLimit) {
            // The arguments and their order match the synchronous overload, so switching between
            // the two needs no change at the call site.
            queryWikiPagesRequest inValue = new queryWikiPagesRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            // Unlike the synchronous overload, this returns the Task of the response wrapper
            // itself, so callers read queryWikiPagesReturn once the Task completes.
            return ((TrackerWebService)(this)).queryWikiPagesAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPagesBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryWikiPagesBySQL(queryWikiPagesBySQLRequest request) {
            // Forwards the SQL-form wiki page request to the channel unchanged.
            return base.Channel.queryWikiPagesBySQL(request);
        }

        /// <remarks/>
        public WikiPage[] queryWikiPagesBySQL(string sqlQuery, string[] fields) {
            // The SQL variant has no sort or resultsLimit field. The sqlQuery string is placed in
            // the request verbatim, so any ordering or limiting must be expressed inside it.
            queryWikiPagesBySQLRequest inValue = new queryWikiPagesBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            // The call goes through the interface cast to reach the explicit member, then on to
            // the channel, and blocks until it completes.
            queryWikiPagesBySQLResponse retVal = ((TrackerWebService)(this)).queryWikiPagesBySQL(inValue);
            // Returns the WikiPage array exactly as the response carries it.
            return retVal.queryWikiPagesBySQLReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWikiPagesBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWikiPagesBySQLAsync(queryWikiPagesBySQLRequest request) {
            // The asynchronous channel call for the SQL wiki page query; its Task is passed
            // through untouched.
            return base.Channel.queryWikiPagesBySQLAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWikiPagesBySQLResponse> queryWikiPagesBySQLAsync(string sqlQuery, string[] fields) {
            // Builds the same request as the synchronous SQL overload, but hands back the pending
            // response wrapper instead of the unwrapped array.
            queryWikiPagesBySQLRequest inValue = new queryWikiPagesBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWikiPagesBySQLAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPagesInBaselineResponse PolarionPlug.TrackerApi.TrackerWebService.queryWikiPagesInBaseline(queryWikiPagesInBaselineRequest request) {
            // Forwards the baseline wiki page request to the channel unchanged.
            return base.Channel.queryWikiPagesInBaseline(request);
        }

        /// <remarks/>
        public WikiPage[] queryWikiPagesInBaseline(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            // Same shape as the plain wiki page query, plus baselineRevision. All five arguments
            // go into the wrapper as given.
            queryWikiPagesInBaselineRequest inValue = new queryWikiPagesInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            // resultsLimit is copied without a range check, so zero or negative values reach the
            // service unchanged, and the service alone decides how to treat them.
            inValue.resultsLimit = resultsLimit;
            // Dispatches through the interface to the explicit member and blocks for the reply.
            queryWikiPagesInBaselineResponse retVal = ((TrackerWebService)(this)).queryWikiPagesInBaseline(inValue);
            // The array in queryWikiPagesInBaselineReturn is returned directly.
            return retVal.queryWikiPagesInBaselineReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWikiPagesInBaselineResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWikiPagesInBaselineAsync(queryWikiPagesInBaselineRequest request) {
            // The asynchronous channel call for the baseline wiki page query.
            return base.Channel.queryWikiPagesInBaselineAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWikiPagesInBaselineResponse> queryWikiPagesInBaselineAsync(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            // The asynchronous counterpart of the baseline overload. It fills the wrapper
            // identically and returns the Task of the whole response.
            queryWikiPagesInBaselineRequest inValue = new queryWikiPagesInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWikiPagesInBaselineAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPagesInBaselineBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryWikiPagesInBaselineBySQL(queryWikiPagesInBaselineBySQLRequest request) {
            // Forwards the baseline SQL wiki page request to the channel unchanged.
            return base.Channel.queryWikiPagesInBaselineBySQL(request);
        }

        /// <remarks/>
        public WikiPage[] queryWikiPagesInBaselineBySQL(string sqlQuery, string baselineRevision, string[] fields) {
            // Combines the SQL form with a baselineRevision. Like the other SQL forms, it carries
            // no sort or limit field.
            queryWikiPagesInBaselineBySQLRequest inValue = new queryWikiPagesInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            // The request is sent through the interface cast, and the thread waits for the
            // response.
            queryWikiPagesInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryWikiPagesInBaselineBySQL(inValue);
            // Returns the WikiPage array from the response without any further processing.
            return retVal.queryWikiPagesInBaselineBySQLReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWikiPagesInBaselineBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWikiPagesInBaselineBySQLAsync(queryWikiPagesInBaselineBySQLRequest request) {
            // The asynchronous channel call for the baseline SQL wiki page query.
            return base.Channel.queryWikiPagesInBaselineBySQLAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWikiPagesInBaselineBySQLResponse> queryWikiPagesInBaselineBySQLAsync(string sqlQuery, string baselineRevision, string[] fields) {
            // Builds the same three-field wrapper as the synchronous version and returns the
            // pending response Task.
            queryWikiPagesInBaselineBySQLRequest inValue = new queryWikiPagesInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWikiPagesInBaselineBySQLAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUris(queryWorkItemUrisRequest request) {
            // Forwards the work item URI request to the channel unchanged.
            return base.Channel.queryWorkItemUris(request);
        }

        /// <remarks/>
        public string[] queryWorkItemUris(string query, string sort) {
            // URI queries take no fields argument, and the result is a string array rather than
            // work item objects.
            queryWorkItemUrisRequest inValue = new queryWorkItemUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            // Goes through the explicit member to the channel and blocks until it completes.
            queryWorkItemUrisResponse retVal = ((TrackerWebService)(this)).queryWorkItemUris(inValue);
            // The URI strings are returned exactly as received.
            return retVal.queryWorkItemUrisReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemUrisResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisAsync(queryWorkItemUrisRequest request) {
            // The asynchronous channel call for the work item URI query.
            return base.Channel.queryWorkItemUrisAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemUrisResponse> queryWorkItemUrisAsync(string query, string sort) {
            // Fills query and sort as the synchronous overload does, but leaves unwrapping
            // queryWorkItemUrisReturn to the caller.
            queryWorkItemUrisRequest inValue = new queryWorkItemUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            return ((TrackerWebService)(this)).queryWorkItemUrisAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisBySQL(queryWorkItemUrisBySQLRequest request) {
            // Forwards the SQL work item URI request to the channel unchanged.
            return base.Channel.queryWorkItemUrisBySQL(request);
        }

        /// <remarks/>
        public string[] queryWorkItemUrisBySQL(string sqlQuery) {
            // The only input is the SQL string, so anything beyond the query text must be written
            // into it.
            queryWorkItemUrisBySQLRequest inValue = new queryWorkItemUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            // The call is routed through the interface cast and blocks for the response.
            queryWorkItemUrisBySQLResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisBySQL(inValue);
            // Returns the string array from the response as-is.
            return retVal.queryWorkItemUrisBySQLReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemUrisBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisBySQLAsync(queryWorkItemUrisBySQLRequest request) {
            // The asynchronous channel call for the SQL work item URI query.
            return base.Channel.queryWorkItemUrisBySQLAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemUrisBySQLResponse> queryWorkItemUrisBySQLAsync(string sqlQuery) {
            // A single-field request built as in the synchronous overload; the Task yields the
            // full response wrapper.
            queryWorkItemUrisBySQLRequest inValue = new queryWorkItemUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            return ((TrackerWebService)(this)).queryWorkItemUrisBySQLAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisInBaselineResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisInBaseline(queryWorkItemUrisInBaselineRequest request) {
            // Forwards the baseline work item URI request to the channel unchanged.
            return base.Channel.queryWorkItemUrisInBaseline(request);
        }

        /// <remarks/>
        public string[] queryWorkItemUrisInBaseline(string query, string sort, string baselineRevision) {
            // Adds baselineRevision to the query and sort pair. Unlike the Limited variant below,
            // it carries no results cap.
            queryWorkItemUrisInBaselineRequest inValue = new queryWorkItemUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            // The call is sent through the explicit member and blocks until the channel returns.
            queryWorkItemUrisInBaselineResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisInBaseline(inValue);
            // Returns the URI array from the response without copying it.
            return retVal.queryWorkItemUrisInBaselineReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemUrisInBaselineResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisInBaselineAsync(queryWorkItemUrisInBaselineRequest request) {
            // The asynchronous channel call for the baseline work item URI query.
            return base.Channel.queryWorkItemUrisInBaselineAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemUrisInBaselineResponse> queryWorkItemUrisInBaselineAsync(string query, string sort, string baselineRevision) {
            // Builds the same wrapper as the synchronous baseline URI overload and returns the
            // pending response.
            queryWorkItemUrisInBaselineRequest inValue = new queryWorkItemUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            return ((TrackerWebService)(this)).queryWorkItemUrisInBaselineAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisInBaselineBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisInBaselineBySQL(queryWorkItemUrisInBaselineBySQLRequest request) {
            // Forwards the baseline SQL work item URI request to the channel unchanged.
            return base.Channel.queryWorkItemUrisInBaselineBySQL(request);
        }

        /// <remarks/>
        public string[] queryWorkItemUrisInBaselineBySQL(string sqlQuery, string baselineRevision) {
            // The SQL text and baselineRevision are the only inputs, and both are copied into the
            // wrapper verbatim.
            queryWorkItemUrisInBaselineBySQLRequest inValue = new queryWorkItemUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            // Dispatches through the interface cast and waits for the reply.
            queryWorkItemUrisInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisInBaselineBySQL(inValue);
            // Returns the URI strings exactly as the response holds them.
            return retVal.queryWorkItemUrisInBaselineBySQLReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemUrisInBaselineBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisInBaselineBySQLAsync(queryWorkItemUrisInBaselineBySQLRequest request) {
            // The asynchronous channel call for the baseline SQL URI query.
            return base.Channel.queryWorkItemUrisInBaselineBySQLAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemUrisInBaselineBySQLResponse> queryWorkItemUrisInBaselineBySQLAsync(string sqlQuery, string baselineRevision) {
            // The asynchronous counterpart of the overload above; the caller reads the return
            // field from the completed response.
            queryWorkItemUrisInBaselineBySQLRequest inValue = new queryWorkItemUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            return ((TrackerWebService)(this)).queryWorkItemUrisInBaselineBySQLAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisInBaselineLimitedResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisInBaselineLimited(queryWorkItemUrisInBaselineLimitedRequest request) {
            // Forwards the limited baseline URI request to the channel unchanged.
            return base.Channel.queryWorkItemUrisInBaselineLimited(request);
        }

        /// <remarks/>
        public string[] queryWorkItemUrisInBaselineLimited(string query, string sort, string baselineRevision, int resultsLimit) {
            // Identical to the baseline URI query except for resultsLimit.
            queryWorkItemUrisInBaselineLimitedRequest inValue = new queryWorkItemUrisInBaselineLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            // The limit is copied without a range check, so its handling is decided entirely by
            // the service.
            inValue.resultsLimit = resultsLimit;
            // Routed through the explicit member and blocks until the response arrives.
            queryWorkItemUrisInBaselineLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisInBaselineLimited(inValue);
            // Returns the capped URI array as-is.
            return retVal.queryWorkItemUrisInBaselineLimitedReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemUrisInBaselineLimitedResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisInBaselineLimitedAsync(queryWorkItemUrisInBaselineLimitedRequest request) {
            // The asynchronous channel call for the limited baseline URI query.
            return base.Channel.queryWorkItemUrisInBaselineLimitedAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemUrisInBaselineLimitedResponse> queryWorkItemUrisInBaselineLimitedAsync(string query, string sort, string baselineRevision, int resultsLimit) {
            // Fills all four fields as the synchronous overload does and returns the Task of the
            // response wrapper.
            queryWorkItemUrisInBaselineLimitedRequest inValue = new queryWorkItemUrisInBaselineLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemUrisInBaselineLimitedAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisLimitedResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisLimited(queryWorkItemUrisLimitedRequest request) {
            // Forwards the limited URI request to the channel unchanged.
            return base.Channel.queryWorkItemUrisLimited(request);
        }

        /// <remarks/>
        public string[] queryWorkItemUrisLimited(string query, string sort, int resultsLimit) {
            // The current-data URI query with a resultsLimit, and no baseline or revision
            // argument.
            queryWorkItemUrisLimitedRequest inValue = new queryWorkItemUrisLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            // Sent through the interface cast and blocks for the response.
            queryWorkItemUrisLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisLimited(inValue);
            // The URI array is handed back as received.
            return retVal.queryWorkItemUrisLimitedReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemUrisLimitedResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemUrisLimitedAsync(queryWorkItemUrisLimitedRequest request) {
            // The asynchronous channel call for the limited URI query.
            return base.Channel.queryWorkItemUrisLimitedAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemUrisLimitedResponse> queryWorkItemUrisLimitedAsync(string query, string sort, int resultsLimit) {
            // Builds the three-field request and returns the pending response without unwrapping
            // it.
            queryWorkItemUrisLimitedRequest inValue = new queryWorkItemUrisLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemUrisLimitedAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItems(queryWorkItemsRequest request) {
            // Forwards the work item request to the channel unchanged.
            return base.Channel.queryWorkItems(request);
        }

        /// <remarks/>
        public WorkItem[] queryWorkItems(string query, string sort, string[] fields) {
            // Returns full WorkItem objects rather than URIs. The fields array goes into the
            // request as the same instance the caller passed.
            queryWorkItemsRequest inValue = new queryWorkItemsRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            // Calls the explicit member through the interface and blocks until the result arrives.
            queryWorkItemsResponse retVal = ((TrackerWebService)(this)).queryWorkItems(inValue);
            // Returns the WorkItem array from the response without filtering or copying.
            return retVal.queryWorkItemsReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemsResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsAsync(queryWorkItemsRequest request) {
            // The asynchronous channel call for the work item query.
            return base.Channel.queryWorkItemsAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemsResponse> queryWorkItemsAsync(string query, string sort, string[] fields) {
            // Same wrapper as the synchronous work item overload; the Task carries the whole
            // response.
            queryWorkItemsRequest inValue = new queryWorkItemsRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsBySQL(queryWorkItemsBySQLRequest request) {
            // Forwards the SQL work item request to the channel unchanged.
            return base.Channel.queryWorkItemsBySQL(request);
        }

        /// <remarks/>
        public WorkItem[] queryWorkItemsBySQL(string sqlQuery, string[] fields) {
            // The SQL form of the work item query, with no sort or limit field.
            queryWorkItemsBySQLRequest inValue = new queryWorkItemsBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            // Dispatches through the interface cast and waits for the reply.
            queryWorkItemsBySQLResponse retVal = ((TrackerWebService)(this)).queryWorkItemsBySQL(inValue);
            // The WorkItem array is returned directly.
            return retVal.queryWorkItemsBySQLReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemsBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsBySQLAsync(queryWorkItemsBySQLRequest request) {
            // The asynchronous channel call for the SQL work item query.
            return base.Channel.queryWorkItemsBySQLAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemsBySQLResponse> queryWorkItemsBySQLAsync(string sqlQuery, string[] fields) {
            // Builds the two-field request and returns the pending response for the caller to
            // unwrap.
            queryWorkItemsBySQLRequest inValue = new queryWorkItemsBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsBySQLAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInBaselineResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInBaseline(queryWorkItemsInBaselineRequest request) {
            // Forwards the baseline work item request to the channel unchanged.
            return base.Channel.queryWorkItemsInBaseline(request);
        }

        /// <remarks/>
        public WorkItem[] queryWorkItemsInBaseline(string query, string sort, string baselineRevision, string[] fields) {
            // Adds baselineRevision to the query, sort and fields of the plain work item query.
            queryWorkItemsInBaselineRequest inValue = new queryWorkItemsInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            // Routed through the explicit member to the channel; the thread blocks until it
            // completes.
            queryWorkItemsInBaselineResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInBaseline(inValue);
            // Returns the WorkItem array from the response as-is.
            return retVal.queryWorkItemsInBaselineReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemsInBaselineResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInBaselineAsync(queryWorkItemsInBaselineRequest request) {
            // The asynchronous channel call for the baseline work item query.
            return base.Channel.queryWorkItemsInBaselineAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemsInBaselineResponse> queryWorkItemsInBaselineAsync(string query, string sort, string baselineRevision, string[] fields) {
            // Fills the four fields like the synchronous baseline overload and returns the Task of
            // the response wrapper.
            queryWorkItemsInBaselineRequest inValue = new queryWorkItemsInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsInBaselineAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInBaselineBySQLResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInBaselineBySQL(queryWorkItemsInBaselineBySQLRequest request) {
            // Forwards the baseline SQL work item request to the channel unchanged.
            return base.Channel.queryWorkItemsInBaselineBySQL(request);
        }

        /// <remarks/>
        public WorkItem[] queryWorkItemsInBaselineBySQL(string sqlQuery, string baselineRevision, string[] fields) {
            // Combines SQL text, baselineRevision and fields; there is no sort or limit field.
            queryWorkItemsInBaselineBySQLRequest inValue = new queryWorkItemsInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            // Sent through the interface cast and blocks for the response.
            queryWorkItemsInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInBaselineBySQL(inValue);
            // Returns the WorkItem array exactly as the response carries it.
            return retVal.queryWorkItemsInBaselineBySQLReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemsInBaselineBySQLResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInBaselineBySQLAsync(queryWorkItemsInBaselineBySQLRequest request) {
            // The asynchronous channel call for the baseline SQL work item query.
            return base.Channel.queryWorkItemsInBaselineBySQLAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemsInBaselineBySQLResponse> queryWorkItemsInBaselineBySQLAsync(string sqlQuery, string baselineRevision, string[] fields) {
            // The asynchronous counterpart of the overload above; the caller reads
            // queryWorkItemsInBaselineBySQLReturn after completion.
            queryWorkItemsInBaselineBySQLRequest inValue = new queryWorkItemsInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsInBaselineBySQLAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInBaselineLimitedResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInBaselineLimited(queryWorkItemsInBaselineLimitedRequest request) {
            // Forwards the limited baseline work item request to the channel unchanged.
            return base.Channel.queryWorkItemsInBaselineLimited(request);
        }

        /// <remarks/>
        public WorkItem[] queryWorkItemsInBaselineLimited(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            // The baseline work item query plus resultsLimit, making five fields copied in order.
            queryWorkItemsInBaselineLimitedRequest inValue = new queryWorkItemsInBaselineLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            // Calls the explicit member through the interface and blocks until it returns.
            queryWorkItemsInBaselineLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInBaselineLimited(inValue);
            // Returns the WorkItem array without any further processing.
            return retVal.queryWorkItemsInBaselineLimitedReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemsInBaselineLimitedResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInBaselineLimitedAsync(queryWorkItemsInBaselineLimitedRequest request) {
            // The asynchronous channel call for the limited baseline work item query.
            return base.Channel.queryWorkItemsInBaselineLimitedAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemsInBaselineLimitedResponse> queryWorkItemsInBaselineLimitedAsync(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            // Builds the five-field wrapper as the synchronous overload does and returns the
            // pending response.
            queryWorkItemsInBaselineLimitedRequest inValue = new queryWorkItemsInBaselineLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemsInBaselineLimitedAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInRevisionResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInRevision(queryWorkItemsInRevisionRequest request) {
            // Forwards the revision work item request to the channel unchanged.
            return base.Channel.queryWorkItemsInRevision(request);
        }

        /// <remarks/>
        public WorkItem[] queryWorkItemsInRevision(string query, string sort, string revision, string[] fields) {
            // Uses a field named revision rather than baselineRevision, so the two kinds of query
            // are not interchangeable at the wrapper level.
            queryWorkItemsInRevisionRequest inValue = new queryWorkItemsInRevisionRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.revision = revision;
            inValue.fields = fields;
            // Dispatches through the interface cast and blocks for the reply.
            queryWorkItemsInRevisionResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInRevision(inValue);
            // Returns the WorkItem array as received.
            return retVal.queryWorkItemsInRevisionReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemsInRevisionResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInRevisionAsync(queryWorkItemsInRevisionRequest request) {
            // The asynchronous channel call for the revision work item query.
            return base.Channel.queryWorkItemsInRevisionAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemsInRevisionResponse> queryWorkItemsInRevisionAsync(string query, string sort, string revision, string[] fields) {
            // Same four fields as the synchronous revision overload; the Task yields the full
            // response wrapper.
            queryWorkItemsInRevisionRequest inValue = new queryWorkItemsInRevisionRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.revision = revision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsInRevisionAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInRevisionLimitedResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInRevisionLimited(queryWorkItemsInRevisionLimitedRequest request) {
            // Forwards the limited revision work item request to the channel unchanged.
            return base.Channel.queryWorkItemsInRevisionLimited(request);
        }

        /// <remarks/>
        public WorkItem[] queryWorkItemsInRevisionLimited(string query, string sort, string revision, string[] fields, int resultsLimit) {
            // The revision work item query with a resultsLimit added, which is copied unchecked.
            queryWorkItemsInRevisionLimitedRequest inValue = new queryWorkItemsInRevisionLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.revision = revision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            // Routed through the explicit member and blocks until the channel completes.
            queryWorkItemsInRevisionLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInRevisionLimited(inValue);
            // Returns the WorkItem array from the response as-is.
            return retVal.queryWorkItemsInRevisionLimitedReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemsInRevisionLimitedResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsInRevisionLimitedAsync(queryWorkItemsInRevisionLimitedRequest request) {
            // The asynchronous channel call for the limited revision work item query.
            return base.Channel.queryWorkItemsInRevisionLimitedAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemsInRevisionLimitedResponse> queryWorkItemsInRevisionLimitedAsync(string query, string sort, string revision, string[] fields, int resultsLimit) {
            // Builds the five-field request and returns the Task of the response for the caller to
            // unwrap.
            queryWorkItemsInRevisionLimitedRequest inValue = new queryWorkItemsInRevisionLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.revision = revision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemsInRevisionLimitedAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsLimitedResponse PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsLimited(queryWorkItemsLimitedRequest request) {
            // Forwards the limited work item request to the channel unchanged.
            return base.Channel.queryWorkItemsLimited(request);
        }

        /// <remarks/>
        public WorkItem[] queryWorkItemsLimited(string query, string sort, string[] fields, int resultsLimit) {
            // The plain work item query with resultsLimit, and no baseline or revision.
            queryWorkItemsLimitedRequest inValue = new queryWorkItemsLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            // Sent through the interface cast; the call blocks until the response or an exception
            // arrives.
            queryWorkItemsLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemsLimited(inValue);
            // The WorkItem array is handed back directly.
            return retVal.queryWorkItemsLimitedReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<queryWorkItemsLimitedResponse> PolarionPlug.TrackerApi.TrackerWebService.queryWorkItemsLimitedAsync(queryWorkItemsLimitedRequest request) {
            // The asynchronous channel call for the limited work item query.
            return base.Channel.queryWorkItemsLimitedAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<queryWorkItemsLimitedResponse> queryWorkItemsLimitedAsync(string query, string sort, string[] fields, int resultsLimit) {
            // Same wrapper as the synchronous limited overload; the caller reads
            // queryWorkItemsLimitedReturn from the completed response.
            queryWorkItemsLimitedRequest inValue = new queryWorkItemsLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemsLimitedAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        removeApproveeResponse PolarionPlug.TrackerApi.TrackerWebService.removeApprovee(removeApproveeRequest request) {
            // Forwards the approvee removal request to the channel unchanged.
            return base.Channel.removeApprovee(request);
        }

        /// <remarks/>
        public void removeApprovee(string workitemURI, string approveeId) {
            // Unlike the query overloads, this one returns nothing to the caller. Completion
            // without an exception is the only signal it gives.
            removeApproveeRequest inValue = new removeApproveeRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            // The call blocks until the service replies. The response object is received but no
            // value is passed back.
            removeApproveeResponse retVal = ((TrackerWebService)(this)).removeApprovee(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<removeApproveeResponse> PolarionPlug.TrackerApi.TrackerWebService.removeApproveeAsync(removeApproveeRequest request) {
            // The asynchronous channel call for approvee removal.
            return base.Channel.removeApproveeAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<removeApproveeResponse> removeApproveeAsync(string workitemURI, string approveeId) {
            // The Task completes with the response wrapper, so callers can await completion or
            // observe faults from it.
            removeApproveeRequest inValue = new removeApproveeRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            return ((TrackerWebService)(this)).removeApproveeAsync(inValue);
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        removeAssigneeResponse PolarionPlug.TrackerApi.TrackerWebService.removeAssignee(removeAssigneeRequest request) {
            // Forwards the assignee removal request to the channel unchanged.
            return base.Channel.removeAssignee(request);
        }

        /// <remarks/>
        public bool removeAssignee(string workitemURI, string assigneeId) {
            // Differs from removeApprovee in returning a bool taken from the response; the value
            // is passed through without interpretation.
            removeAssigneeRequest inValue = new removeAssigneeRequest();
            inValue.workitemURI = workitemURI;
            inValue.assigneeId = assigneeId;
            // Dispatches through the interface cast and blocks until the service answers.
            removeAssigneeResponse retVal = ((TrackerWebService)(this)).removeAssignee(inValue);
            // The service's boolean is returned exactly as the response holds it.
            return retVal.removeAssigneeReturn;
        }

        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.Threading.Tasks.Task<removeAssigneeResponse> PolarionPlug.TrackerApi.TrackerWebService.removeAssigneeAsync(removeAssigneeRequest request) {
            // The asynchronous channel call for assignee removal.
            return base.Channel.removeAssigneeAsync(request);
        }

        /// <remarks/>
        public System.Threading.Tasks.Task<removeAssigneeResponse> removeAssigneeAsync(string workitemURI, string assigneeId) {
            // Builds the same two-field request as the synchronous overload; the caller reads
            // removeAssigneeReturn from the completed response.
            removeAssigneeRequest inValue = new removeAssigneeRequest();
            inValue.workitemURI = workitemURI;
            inValue.assigneeId = assigneeId;
            return ((TrackerWebService)(this)).removeAssigneeAsync(inValue);
        }
    }
}
