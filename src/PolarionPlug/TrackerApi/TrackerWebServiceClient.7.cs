/*
 * Exposes the tracker service's query operations as plain method calls on a client proxy built on
 * ClientBase<TrackerWebService>. Each operation has up to four members: an explicit interface
 * implementation that passes a request message to base.Channel, a public synchronous overload, and
 * where present a matching asynchronous pair. The synchronous overload copies loose arguments into
 * a new request object and returns only the payload field of the response. The asynchronous
 * overload builds the same request but returns the whole response task. The public overloads reach
 * the explicit implementations by casting this to TrackerWebService, so control runs from public
 * overload to explicit implementation to Channel, and no fields are held in this code.
 */
namespace PolarionPlug.TrackerApi {
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService {

        /// <summary>
        /// Explicit interface implementation for the revision query. It passes the already built
        /// request message to base.Channel, the channel object ClientBase exposes for
        /// TrackerWebService, and returns the response untouched. The EditorBrowsable Advanced
        /// attribute hides it from normal IntelliSense listings, so callers see the flat overload
        /// below instead.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryRevisionsResponse TrackerWebService.queryRevisions(queryRevisionsRequest request) {
            // No argument check happens here, so whatever request arrives, including null, goes
            // straight to the channel.
            return base.Channel.queryRevisions(request);
        }

        /// <summary>
        /// Flat synchronous revision query. Query, sort and fields are copied into a fresh request,
        /// sent through the explicit implementation, and the Revision array is read from the
        /// response, so callers never handle the message wrappers.
        /// </summary>
        public Revision[] queryRevisions(string query, string sort, string[] fields) {
            // A new request object on every call means concurrent calls on this client never share
            // or overwrite each other's request.
            queryRevisionsRequest inValue = new queryRevisionsRequest();
            inValue.query = query;
            inValue.sort = sort;
            // The caller's fields array reference is stored as it is; this method makes no copy of
            // it.
            inValue.fields = fields;
            // The cast is required because an explicit implementation is reachable only through an
            // interface-typed reference. Calling queryRevisions(inValue) on this would find only
            // the string overload, which takes no request object, and would not compile.
            queryRevisionsResponse retVal = ((TrackerWebService)(this)).queryRevisions(inValue);
            // The response wrapper is discarded, and only its queryRevisionsReturn array reaches
            // the caller.
            return retVal.queryRevisionsReturn;
        }

        /// <summary>
        /// Asynchronous form of the explicit revision query. It returns the channel's task directly
        /// without awaiting it, so this class adds no continuation and no captured context.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryRevisionsResponse> TrackerWebService.queryRevisionsAsync(queryRevisionsRequest request) {
            return base.Channel.queryRevisionsAsync(request);
        }

        /// <summary>
        /// Unlike the synchronous overload, this returns Task&lt;queryRevisionsResponse&gt; rather
        /// than Revision[]. After awaiting, the caller must read queryRevisionsReturn itself.
        /// </summary>
        public System.Threading.Tasks.Task<queryRevisionsResponse> queryRevisionsAsync(string query, string sort, string[] fields) {
            queryRevisionsRequest inValue = new queryRevisionsRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            // The task goes back unwrapped, so faults and cancellation reach the caller exactly as
            // the channel reports them.
            return ((TrackerWebService)(this)).queryRevisionsAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the wiki page URI query; it forwards the request and
        /// response unchanged through base.Channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPageUrisResponse TrackerWebService.queryWikiPageUris(queryWikiPageUrisRequest request) {
            return base.Channel.queryWikiPageUris(request);
        }

        /// <summary>
        /// Returns matching page URIs as strings rather than WikiPage objects. resultsLimit is
        /// copied as given: this code does no clamping and no check for zero or negative values, so
        /// the service alone decides what such a value means.
        /// </summary>
        public string[] queryWikiPageUris(string query, string sort, int resultsLimit) {
            queryWikiPageUrisRequest inValue = new queryWikiPageUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            // Goes through the interface cast for the same reason as the revision query; the
            // public overload and the explicit member share a name but differ in parameters.
            queryWikiPageUrisResponse retVal = ((TrackerWebService)(this)).queryWikiPageUris(inValue);
            return retVal.queryWikiPageUrisReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the wiki page URI query, returning the channel's task as
        /// it is.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWikiPageUrisResponse> TrackerWebService.queryWikiPageUrisAsync(queryWikiPageUrisRequest request) {
            return base.Channel.queryWikiPageUrisAsync(request);
        }

        /// <summary>
        /// Builds the same request as the synchronous overload, but the caller receives the full
        /// response task and must read queryWikiPageUrisReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<queryWikiPageUrisResponse> queryWikiPageUrisAsync(string query, string sort, int resultsLimit) {
            queryWikiPageUrisRequest inValue = new queryWikiPageUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWikiPageUrisAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the SQL-based wiki page URI query, forwarding straight to
        /// the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPageUrisBySQLResponse TrackerWebService.queryWikiPageUrisBySQL(queryWikiPageUrisBySQLRequest request) {
            return base.Channel.queryWikiPageUrisBySQL(request);
        }

        /// <summary>
        /// Takes a single sqlQuery string instead of query, sort and limit. Any ordering or
        /// limiting therefore has to be written into the SQL text itself, because no other request
        /// field is set here.
        /// </summary>
        public string[] queryWikiPageUrisBySQL(string sqlQuery) {
            queryWikiPageUrisBySQLRequest inValue = new queryWikiPageUrisBySQLRequest();
            // The SQL text is passed through unmodified; nothing in this method escapes, validates
            // or parameterizes it.
            inValue.sqlQuery = sqlQuery;
            queryWikiPageUrisBySQLResponse retVal = ((TrackerWebService)(this)).queryWikiPageUrisBySQL(inValue);
            return retVal.queryWikiPageUrisBySQLReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the SQL wiki page URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWikiPageUrisBySQLResponse> TrackerWebService.queryWikiPageUrisBySQLAsync(queryWikiPageUrisBySQLRequest request) {
            return base.Channel.queryWikiPageUrisBySQLAsync(request);
        }

        /// <summary>
        /// Returns the full response task; the URI array sits in queryWikiPageUrisBySQLReturn once
        /// the task completes.
        /// </summary>
        public System.Threading.Tasks.Task<queryWikiPageUrisBySQLResponse> queryWikiPageUrisBySQLAsync(string sqlQuery) {
            queryWikiPageUrisBySQLRequest inValue = new queryWikiPageUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            return ((TrackerWebService)(this)).queryWikiPageUrisBySQLAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the wiki page URI query run against a baseline revision.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPageUrisInBaselineResponse TrackerWebService.queryWikiPageUrisInBaseline(queryWikiPageUrisInBaselineRequest request) {
            return base.Channel.queryWikiPageUrisInBaseline(request);
        }

        /// <summary>
        /// Same as the plain wiki page URI query, plus baselineRevision, which is copied into the
        /// request as a string with no format check in this code.
        /// </summary>
        public string[] queryWikiPageUrisInBaseline(string query, string sort, string baselineRevision, int resultsLimit) {
            queryWikiPageUrisInBaselineRequest inValue = new queryWikiPageUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            // The baselineRevision field is the only difference from the plain wiki page URI
            // request; query, sort and limit keep their meaning.
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            queryWikiPageUrisInBaselineResponse retVal = ((TrackerWebService)(this)).queryWikiPageUrisInBaseline(inValue);
            return retVal.queryWikiPageUrisInBaselineReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the baseline wiki page URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWikiPageUrisInBaselineResponse> TrackerWebService.queryWikiPageUrisInBaselineAsync(queryWikiPageUrisInBaselineRequest request) {
            return base.Channel.queryWikiPageUrisInBaselineAsync(request);
        }

        /// <summary>
        /// Mirrors the synchronous overload's four assignments but hands back the response task
        /// instead of the unwrapped string array.
        /// </summary>
        public System.Threading.Tasks.Task<queryWikiPageUrisInBaselineResponse> queryWikiPageUrisInBaselineAsync(string query, string sort, string baselineRevision, int resultsLimit) {
            queryWikiPageUrisInBaselineRequest inValue = new queryWikiPageUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWikiPageUrisInBaselineAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the SQL wiki page URI query against a baseline.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPageUrisInBaselineBySQLResponse TrackerWebService.queryWikiPageUrisInBaselineBySQL(queryWikiPageUrisInBaselineBySQLRequest request) {
            return base.Channel.queryWikiPageUrisInBaselineBySQL(request);
        }

        /// <summary>
        /// Combines the SQL form with a baseline. sqlQuery and baselineRevision are the only two
        /// request fields set, so sort and limit can only come through the SQL text.
        /// </summary>
        public string[] queryWikiPageUrisInBaselineBySQL(string sqlQuery, string baselineRevision) {
            queryWikiPageUrisInBaselineBySQLRequest inValue = new queryWikiPageUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            queryWikiPageUrisInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryWikiPageUrisInBaselineBySQL(inValue);
            // Unwraps queryWikiPageUrisInBaselineBySQLReturn. Whatever the service returns in that
            // field, including null or an empty array, is passed on unchanged.
            return retVal.queryWikiPageUrisInBaselineBySQLReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the baseline SQL wiki page URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWikiPageUrisInBaselineBySQLResponse> TrackerWebService.queryWikiPageUrisInBaselineBySQLAsync(queryWikiPageUrisInBaselineBySQLRequest request) {
            return base.Channel.queryWikiPageUrisInBaselineBySQLAsync(request);
        }

        /// <summary>
        /// The caller gets the whole response task and reads the URI array from it after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<queryWikiPageUrisInBaselineBySQLResponse> queryWikiPageUrisInBaselineBySQLAsync(string sqlQuery, string baselineRevision) {
            queryWikiPageUrisInBaselineBySQLRequest inValue = new queryWikiPageUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            return ((TrackerWebService)(this)).queryWikiPageUrisInBaselineBySQLAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the wiki page object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPagesResponse TrackerWebService.queryWikiPages(queryWikiPagesRequest request) {
            return base.Channel.queryWikiPages(request);
        }

        /// <summary>
        /// Returns WikiPage objects rather than URIs. The fields array is forwarded so the request
        /// names which page fields to fetch, alongside query, sort and resultsLimit.
        /// </summary>
        public WikiPage[] queryWikiPages(string query, string sort, string[] fields, int resultsLimit) {
            queryWikiPagesRequest inValue = new queryWikiPagesRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            // All four parameters are copied into the request; none has a default or a null
            // substitute here.
            inValue.resultsLimit = resultsLimit;
            queryWikiPagesResponse retVal = ((TrackerWebService)(this)).queryWikiPages(inValue);
            return retVal.queryWikiPagesReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the wiki page object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWikiPagesResponse> TrackerWebService.queryWikiPagesAsync(queryWikiPagesRequest request) {
            return base.Channel.queryWikiPagesAsync(request);
        }

        /// <summary>
        /// Same request as the synchronous overload. The WikiPage array stays inside the response
        /// until the caller awaits and reads queryWikiPagesReturn.
        /// </summary>
        public System.Threading.Tasks.Task<queryWikiPagesResponse> queryWikiPagesAsync(string query, string sort, string[] fields, int resultsLimit) {
            queryWikiPagesRequest inValue = new queryWikiPagesRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWikiPagesAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the SQL wiki page object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPagesBySQLResponse TrackerWebService.queryWikiPagesBySQL(queryWikiPagesBySQLRequest request) {
            return base.Channel.queryWikiPagesBySQL(request);
        }

        /// <summary>
        /// SQL form of the page object query. It carries fields but, unlike the non-SQL form, has
        /// no sort or resultsLimit parameter.
        /// </summary>
        public WikiPage[] queryWikiPagesBySQL(string sqlQuery, string[] fields) {
            queryWikiPagesBySQLRequest inValue = new queryWikiPagesBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            queryWikiPagesBySQLResponse retVal = ((TrackerWebService)(this)).queryWikiPagesBySQL(inValue);
            // Only the WikiPage array from the response is returned to the caller.
            return retVal.queryWikiPagesBySQLReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the SQL wiki page object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWikiPagesBySQLResponse> TrackerWebService.queryWikiPagesBySQLAsync(queryWikiPagesBySQLRequest request) {
            return base.Channel.queryWikiPagesBySQLAsync(request);
        }

        /// <summary>
        /// Returns the response task unopened; the caller reads queryWikiPagesBySQLReturn after
        /// awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<queryWikiPagesBySQLResponse> queryWikiPagesBySQLAsync(string sqlQuery, string[] fields) {
            queryWikiPagesBySQLRequest inValue = new queryWikiPagesBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWikiPagesBySQLAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the baseline wiki page object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPagesInBaselineResponse TrackerWebService.queryWikiPagesInBaseline(queryWikiPagesInBaselineRequest request) {
            return base.Channel.queryWikiPagesInBaseline(request);
        }

        /// <summary>
        /// The widest page query in this class, with five inputs: query, sort, baselineRevision,
        /// fields and resultsLimit, each copied one to one into the request.
        /// </summary>
        public WikiPage[] queryWikiPagesInBaseline(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            queryWikiPagesInBaselineRequest inValue = new queryWikiPagesInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            // Same cast-and-unwrap step as the other synchronous overloads; the return field is
            // named after the operation.
            queryWikiPagesInBaselineResponse retVal = ((TrackerWebService)(this)).queryWikiPagesInBaseline(inValue);
            return retVal.queryWikiPagesInBaselineReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the baseline wiki page object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWikiPagesInBaselineResponse> TrackerWebService.queryWikiPagesInBaselineAsync(queryWikiPagesInBaselineRequest request) {
            return base.Channel.queryWikiPagesInBaselineAsync(request);
        }

        /// <summary>
        /// Performs the same five assignments as the synchronous overload, then returns the task
        /// from the explicit implementation without awaiting it.
        /// </summary>
        public System.Threading.Tasks.Task<queryWikiPagesInBaselineResponse> queryWikiPagesInBaselineAsync(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            queryWikiPagesInBaselineRequest inValue = new queryWikiPagesInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWikiPagesInBaselineAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the baseline SQL wiki page object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWikiPagesInBaselineBySQLResponse TrackerWebService.queryWikiPagesInBaselineBySQL(queryWikiPagesInBaselineBySQLRequest request) {
            return base.Channel.queryWikiPagesInBaselineBySQL(request);
        }

        /// <summary>
        /// SQL text, baseline and field list go into the request; sort and limit, if wanted, must
        /// be expressed in the SQL.
        /// </summary>
        public WikiPage[] queryWikiPagesInBaselineBySQL(string sqlQuery, string baselineRevision, string[] fields) {
            queryWikiPagesInBaselineBySQLRequest inValue = new queryWikiPagesInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            // The request passes through the explicit member to base.Channel, and then only the
            // WikiPage array is kept.
            queryWikiPagesInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryWikiPagesInBaselineBySQL(inValue);
            return retVal.queryWikiPagesInBaselineBySQLReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the baseline SQL wiki page object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWikiPagesInBaselineBySQLResponse> TrackerWebService.queryWikiPagesInBaselineBySQLAsync(queryWikiPagesInBaselineBySQLRequest request) {
            return base.Channel.queryWikiPagesInBaselineBySQLAsync(request);
        }

        /// <summary>
        /// Returns the full response task; the WikiPage array is read from
        /// queryWikiPagesInBaselineBySQLReturn once it completes.
        /// </summary>
        public System.Threading.Tasks.Task<queryWikiPagesInBaselineBySQLResponse> queryWikiPagesInBaselineBySQLAsync(string sqlQuery, string baselineRevision, string[] fields) {
            queryWikiPagesInBaselineBySQLRequest inValue = new queryWikiPagesInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWikiPagesInBaselineBySQLAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisResponse TrackerWebService.queryWorkItemUris(queryWorkItemUrisRequest request) {
            return base.Channel.queryWorkItemUris(request);
        }

        /// <summary>
        /// Takes only query and sort, so the request carries no results limit; the Limited variant
        /// further down adds one.
        /// </summary>
        public string[] queryWorkItemUris(string query, string sort) {
            queryWorkItemUrisRequest inValue = new queryWorkItemUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            queryWorkItemUrisResponse retVal = ((TrackerWebService)(this)).queryWorkItemUris(inValue);
            // Hands back the URI strings from queryWorkItemUrisReturn and drops the wrapper.
            return retVal.queryWorkItemUrisReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemUrisResponse> TrackerWebService.queryWorkItemUrisAsync(queryWorkItemUrisRequest request) {
            return base.Channel.queryWorkItemUrisAsync(request);
        }

        /// <summary>
        /// Returns the response task itself; callers await it and then read
        /// queryWorkItemUrisReturn.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemUrisResponse> queryWorkItemUrisAsync(string query, string sort) {
            queryWorkItemUrisRequest inValue = new queryWorkItemUrisRequest();
            inValue.query = query;
            inValue.sort = sort;
            return ((TrackerWebService)(this)).queryWorkItemUrisAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the SQL work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisBySQLResponse TrackerWebService.queryWorkItemUrisBySQL(queryWorkItemUrisBySQLRequest request) {
            return base.Channel.queryWorkItemUrisBySQL(request);
        }

        /// <summary>
        /// Single-argument SQL form; the SQL string is the only input the service receives from
        /// this call.
        /// </summary>
        public string[] queryWorkItemUrisBySQL(string sqlQuery) {
            queryWorkItemUrisBySQLRequest inValue = new queryWorkItemUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            queryWorkItemUrisBySQLResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisBySQL(inValue);
            // Only the URI array leaves this method.
            return retVal.queryWorkItemUrisBySQLReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the SQL work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemUrisBySQLResponse> TrackerWebService.queryWorkItemUrisBySQLAsync(queryWorkItemUrisBySQLRequest request) {
            return base.Channel.queryWorkItemUrisBySQLAsync(request);
        }

        /// <summary>
        /// The request is fully built before the task is requested, so the SQL string in use is the
        /// one passed at call time.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemUrisBySQLResponse> queryWorkItemUrisBySQLAsync(string sqlQuery) {
            queryWorkItemUrisBySQLRequest inValue = new queryWorkItemUrisBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            return ((TrackerWebService)(this)).queryWorkItemUrisBySQLAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the baseline work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisInBaselineResponse TrackerWebService.queryWorkItemUrisInBaseline(queryWorkItemUrisInBaselineRequest request) {
            return base.Channel.queryWorkItemUrisInBaseline(request);
        }

        /// <summary>
        /// Adds baselineRevision to query and sort. Like the plain work item URI query, it has no
        /// limit, which the Limited variant below adds.
        /// </summary>
        public string[] queryWorkItemUrisInBaseline(string query, string sort, string baselineRevision) {
            queryWorkItemUrisInBaselineRequest inValue = new queryWorkItemUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            // Goes through the interface cast to the explicit member, which forwards to
            // base.Channel.
            queryWorkItemUrisInBaselineResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisInBaseline(inValue);
            return retVal.queryWorkItemUrisInBaselineReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the baseline work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemUrisInBaselineResponse> TrackerWebService.queryWorkItemUrisInBaselineAsync(queryWorkItemUrisInBaselineRequest request) {
            return base.Channel.queryWorkItemUrisInBaselineAsync(request);
        }

        /// <summary>
        /// Returns the response task; the URI array is read after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemUrisInBaselineResponse> queryWorkItemUrisInBaselineAsync(string query, string sort, string baselineRevision) {
            queryWorkItemUrisInBaselineRequest inValue = new queryWorkItemUrisInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            return ((TrackerWebService)(this)).queryWorkItemUrisInBaselineAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the baseline SQL work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisInBaselineBySQLResponse TrackerWebService.queryWorkItemUrisInBaselineBySQL(queryWorkItemUrisInBaselineBySQLRequest request) {
            return base.Channel.queryWorkItemUrisInBaselineBySQL(request);
        }

        /// <summary>
        /// Sends only sqlQuery and baselineRevision; every other aspect of the query lives in the
        /// SQL text.
        /// </summary>
        public string[] queryWorkItemUrisInBaselineBySQL(string sqlQuery, string baselineRevision) {
            queryWorkItemUrisInBaselineBySQLRequest inValue = new queryWorkItemUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            queryWorkItemUrisInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisInBaselineBySQL(inValue);
            // Returns queryWorkItemUrisInBaselineBySQLReturn unchanged, whatever the service put
            // there.
            return retVal.queryWorkItemUrisInBaselineBySQLReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the baseline SQL work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemUrisInBaselineBySQLResponse> TrackerWebService.queryWorkItemUrisInBaselineBySQLAsync(queryWorkItemUrisInBaselineBySQLRequest request) {
            return base.Channel.queryWorkItemUrisInBaselineBySQLAsync(request);
        }

        /// <summary>
        /// Builds the same two-field request as the synchronous overload and returns the pending
        /// response task.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemUrisInBaselineBySQLResponse> queryWorkItemUrisInBaselineBySQLAsync(string sqlQuery, string baselineRevision) {
            queryWorkItemUrisInBaselineBySQLRequest inValue = new queryWorkItemUrisInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            return ((TrackerWebService)(this)).queryWorkItemUrisInBaselineBySQLAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the limited baseline work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisInBaselineLimitedResponse TrackerWebService.queryWorkItemUrisInBaselineLimited(queryWorkItemUrisInBaselineLimitedRequest request) {
            return base.Channel.queryWorkItemUrisInBaselineLimited(request);
        }

        /// <summary>
        /// The baseline work item URI query plus resultsLimit. The limit is an int copied without
        /// range checks, so for example 0 or -1 reach the service exactly as passed.
        /// </summary>
        public string[] queryWorkItemUrisInBaselineLimited(string query, string sort, string baselineRevision, int resultsLimit) {
            queryWorkItemUrisInBaselineLimitedRequest inValue = new queryWorkItemUrisInBaselineLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            // The resultsLimit assignment is the only difference from the unlimited baseline
            // request.
            inValue.resultsLimit = resultsLimit;
            queryWorkItemUrisInBaselineLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisInBaselineLimited(inValue);
            return retVal.queryWorkItemUrisInBaselineLimitedReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the limited baseline work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemUrisInBaselineLimitedResponse> TrackerWebService.queryWorkItemUrisInBaselineLimitedAsync(queryWorkItemUrisInBaselineLimitedRequest request) {
            return base.Channel.queryWorkItemUrisInBaselineLimitedAsync(request);
        }

        /// <summary>
        /// Same four assignments as the synchronous overload; the caller unwraps the URI array
        /// after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemUrisInBaselineLimitedResponse> queryWorkItemUrisInBaselineLimitedAsync(string query, string sort, string baselineRevision, int resultsLimit) {
            queryWorkItemUrisInBaselineLimitedRequest inValue = new queryWorkItemUrisInBaselineLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemUrisInBaselineLimitedAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the limited work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemUrisLimitedResponse TrackerWebService.queryWorkItemUrisLimited(queryWorkItemUrisLimitedRequest request) {
            return base.Channel.queryWorkItemUrisLimited(request);
        }

        /// <summary>
        /// Limited form of the plain work item URI query: query and sort as before, plus
        /// resultsLimit passed through unchecked.
        /// </summary>
        public string[] queryWorkItemUrisLimited(string query, string sort, int resultsLimit) {
            queryWorkItemUrisLimitedRequest inValue = new queryWorkItemUrisLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            // resultsLimit is set directly from the argument; this code sets no default or
            // ceiling.
            inValue.resultsLimit = resultsLimit;
            queryWorkItemUrisLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemUrisLimited(inValue);
            return retVal.queryWorkItemUrisLimitedReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the limited work item URI query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemUrisLimitedResponse> TrackerWebService.queryWorkItemUrisLimitedAsync(queryWorkItemUrisLimitedRequest request) {
            return base.Channel.queryWorkItemUrisLimitedAsync(request);
        }

        /// <summary>
        /// Returns the response task; queryWorkItemUrisLimitedReturn holds the URIs once it
        /// completes.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemUrisLimitedResponse> queryWorkItemUrisLimitedAsync(string query, string sort, int resultsLimit) {
            queryWorkItemUrisLimitedRequest inValue = new queryWorkItemUrisLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemUrisLimitedAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the work item object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsResponse TrackerWebService.queryWorkItems(queryWorkItemsRequest request) {
            return base.Channel.queryWorkItems(request);
        }

        /// <summary>
        /// Returns WorkItem objects rather than URI strings, and carries a fields array that names
        /// the item fields to load.
        /// </summary>
        public WorkItem[] queryWorkItems(string query, string sort, string[] fields) {
            queryWorkItemsRequest inValue = new queryWorkItemsRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            queryWorkItemsResponse retVal = ((TrackerWebService)(this)).queryWorkItems(inValue);
            // Only the WorkItem array from the response reaches the caller.
            return retVal.queryWorkItemsReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the work item object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemsResponse> TrackerWebService.queryWorkItemsAsync(queryWorkItemsRequest request) {
            return base.Channel.queryWorkItemsAsync(request);
        }

        /// <summary>
        /// Same request as the synchronous overload; the WorkItem array must be read from the
        /// awaited response.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemsResponse> queryWorkItemsAsync(string query, string sort, string[] fields) {
            queryWorkItemsRequest inValue = new queryWorkItemsRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the SQL work item object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsBySQLResponse TrackerWebService.queryWorkItemsBySQL(queryWorkItemsBySQLRequest request) {
            return base.Channel.queryWorkItemsBySQL(request);
        }

        /// <summary>
        /// SQL text plus the field list; there is no sort or limit parameter, so both belong in the
        /// SQL if needed.
        /// </summary>
        public WorkItem[] queryWorkItemsBySQL(string sqlQuery, string[] fields) {
            queryWorkItemsBySQLRequest inValue = new queryWorkItemsBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            queryWorkItemsBySQLResponse retVal = ((TrackerWebService)(this)).queryWorkItemsBySQL(inValue);
            // The wrapper is dropped and the WorkItem array is returned as the service sent it.
            return retVal.queryWorkItemsBySQLReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the SQL work item object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemsBySQLResponse> TrackerWebService.queryWorkItemsBySQLAsync(queryWorkItemsBySQLRequest request) {
            return base.Channel.queryWorkItemsBySQLAsync(request);
        }

        /// <summary>
        /// Returns the response task unopened for the caller to await and unwrap.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemsBySQLResponse> queryWorkItemsBySQLAsync(string sqlQuery, string[] fields) {
            queryWorkItemsBySQLRequest inValue = new queryWorkItemsBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsBySQLAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the baseline work item object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInBaselineResponse TrackerWebService.queryWorkItemsInBaseline(queryWorkItemsInBaselineRequest request) {
            return base.Channel.queryWorkItemsInBaseline(request);
        }

        /// <summary>
        /// Query, sort, baseline and fields are copied one to one into the request; unlike the
        /// Limited variant below, no results limit is sent.
        /// </summary>
        public WorkItem[] queryWorkItemsInBaseline(string query, string sort, string baselineRevision, string[] fields) {
            queryWorkItemsInBaselineRequest inValue = new queryWorkItemsInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            queryWorkItemsInBaselineResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInBaseline(inValue);
            // Returns queryWorkItemsInBaselineReturn after the same cast-and-forward path used by
            // every synchronous overload here.
            return retVal.queryWorkItemsInBaselineReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the baseline work item object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemsInBaselineResponse> TrackerWebService.queryWorkItemsInBaselineAsync(queryWorkItemsInBaselineRequest request) {
            return base.Channel.queryWorkItemsInBaselineAsync(request);
        }

        /// <summary>
        /// Builds the four-field request and returns the channel's task through the explicit member
        /// without awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemsInBaselineResponse> queryWorkItemsInBaselineAsync(string query, string sort, string baselineRevision, string[] fields) {
            queryWorkItemsInBaselineRequest inValue = new queryWorkItemsInBaselineRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsInBaselineAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the baseline SQL work item object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInBaselineBySQLResponse TrackerWebService.queryWorkItemsInBaselineBySQL(queryWorkItemsInBaselineBySQLRequest request) {
            return base.Channel.queryWorkItemsInBaselineBySQL(request);
        }

        /// <summary>
        /// SQL text, baseline and field list go into the request; ordering and limits are left to
        /// the SQL.
        /// </summary>
        public WorkItem[] queryWorkItemsInBaselineBySQL(string sqlQuery, string baselineRevision, string[] fields) {
            queryWorkItemsInBaselineBySQLRequest inValue = new queryWorkItemsInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            queryWorkItemsInBaselineBySQLResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInBaselineBySQL(inValue);
            // Only the WorkItem array is returned; the response object is not kept.
            return retVal.queryWorkItemsInBaselineBySQLReturn;
        }

        /// <summary>
        /// Asynchronous explicit form of the baseline SQL work item object query.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemsInBaselineBySQLResponse> TrackerWebService.queryWorkItemsInBaselineBySQLAsync(queryWorkItemsInBaselineBySQLRequest request) {
            return base.Channel.queryWorkItemsInBaselineBySQLAsync(request);
        }

        /// <summary>
        /// Returns the full response task; the WorkItem array is read after it completes.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemsInBaselineBySQLResponse> queryWorkItemsInBaselineBySQLAsync(string sqlQuery, string baselineRevision, string[] fields) {
            queryWorkItemsInBaselineBySQLRequest inValue = new queryWorkItemsInBaselineBySQLRequest();
            inValue.sqlQuery = sqlQuery;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsInBaselineBySQLAsync(inValue);
        }

        /// <summary>
        /// Explicit implementation for the limited baseline work item object query, forwarding
        /// straight to base.Channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInBaselineLimitedResponse TrackerWebService.queryWorkItemsInBaselineLimited(queryWorkItemsInBaselineLimitedRequest request) {
            return base.Channel.queryWorkItemsInBaselineLimited(request);
        }

        /// <summary>
        /// The widest work item query in this class. It sends query, sort, baselineRevision, fields
        /// and resultsLimit, and the limit is passed through without range checks.
        /// </summary>
        public WorkItem[] queryWorkItemsInBaselineLimited(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            queryWorkItemsInBaselineLimitedRequest inValue = new queryWorkItemsInBaselineLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            // resultsLimit is set last, but each assignment fills its own field, so the order of
            // these five lines does not change the request that is sent.
            inValue.resultsLimit = resultsLimit;
            queryWorkItemsInBaselineLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInBaselineLimited(inValue);
            // Unwraps queryWorkItemsInBaselineLimitedReturn so the caller receives a plain
            // WorkItem array.
            return retVal.queryWorkItemsInBaselineLimitedReturn;
        }
    }
}
