namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService {
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModulesResponse> TrackerWebService.getModulesAsync(getModulesRequest request) {
            return base.Channel.getModulesAsync(request);
        }
        
        public System.Threading.Tasks.Task<getModulesResponse> getModulesAsync(string projectId, string location) {
            getModulesRequest inValue = new getModulesRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModulesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModulesSubFoldersResponse TrackerWebService.getModulesSubFolders(getModulesSubFoldersRequest request) {
            return base.Channel.getModulesSubFolders(request);
        }
        
        public string[] getModulesSubFolders(string projectId, string location) {
            getModulesSubFoldersRequest inValue = new getModulesSubFoldersRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            getModulesSubFoldersResponse retVal = ((TrackerWebService)(this)).getModulesSubFolders(inValue);
            return retVal.getModulesSubFoldersReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModulesSubFoldersResponse> TrackerWebService.getModulesSubFoldersAsync(getModulesSubFoldersRequest request) {
            return base.Channel.getModulesSubFoldersAsync(request);
        }
        
        public System.Threading.Tasks.Task<getModulesSubFoldersResponse> getModulesSubFoldersAsync(string projectId, string location) {
            getModulesSubFoldersRequest inValue = new getModulesSubFoldersRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            return ((TrackerWebService)(this)).getModulesSubFoldersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getModulesWithFieldsResponse TrackerWebService.getModulesWithFields(getModulesWithFieldsRequest request) {
            return base.Channel.getModulesWithFields(request);
        }
        
        public Module[] getModulesWithFields(string projectId, string location, string[] fields) {
            getModulesWithFieldsRequest inValue = new getModulesWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.fields = fields;
            getModulesWithFieldsResponse retVal = ((TrackerWebService)(this)).getModulesWithFields(inValue);
            return retVal.getModulesWithFieldsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getModulesWithFieldsResponse> TrackerWebService.getModulesWithFieldsAsync(getModulesWithFieldsRequest request) {
            return base.Channel.getModulesWithFieldsAsync(request);
        }
        
        public System.Threading.Tasks.Task<getModulesWithFieldsResponse> getModulesWithFieldsAsync(string projectId, string location, string[] fields) {
            getModulesWithFieldsRequest inValue = new getModulesWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getModulesWithFieldsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getOneDayLengthResponse TrackerWebService.getOneDayLength(getOneDayLengthRequest request) {
            return base.Channel.getOneDayLength(request);
        }
        
        public long getOneDayLength() {
            getOneDayLengthRequest inValue = new getOneDayLengthRequest();
            getOneDayLengthResponse retVal = ((TrackerWebService)(this)).getOneDayLength(inValue);
            return retVal.getOneDayLengthReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getOneDayLengthResponse> TrackerWebService.getOneDayLengthAsync(getOneDayLengthRequest request) {
            return base.Channel.getOneDayLengthAsync(request);
        }
        
        public System.Threading.Tasks.Task<getOneDayLengthResponse> getOneDayLengthAsync() {
            getOneDayLengthRequest inValue = new getOneDayLengthRequest();
            return ((TrackerWebService)(this)).getOneDayLengthAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getRevisionResponse TrackerWebService.getRevision(getRevisionRequest request) {
            return base.Channel.getRevision(request);
        }
        
        public Revision getRevision(string repositoryName, string revisionId) {
            getRevisionRequest inValue = new getRevisionRequest();
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            getRevisionResponse retVal = ((TrackerWebService)(this)).getRevision(inValue);
            return retVal.getRevisionReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getRevisionResponse> TrackerWebService.getRevisionAsync(getRevisionRequest request) {
            return base.Channel.getRevisionAsync(request);
        }
        
        public System.Threading.Tasks.Task<getRevisionResponse> getRevisionAsync(string repositoryName, string revisionId) {
            getRevisionRequest inValue = new getRevisionRequest();
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            return ((TrackerWebService)(this)).getRevisionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getRevisionByUriResponse TrackerWebService.getRevisionByUri(getRevisionByUriRequest request) {
            return base.Channel.getRevisionByUri(request);
        }
        
        public Revision getRevisionByUri(string revisionURI) {
            getRevisionByUriRequest inValue = new getRevisionByUriRequest();
            inValue.revisionURI = revisionURI;
            getRevisionByUriResponse retVal = ((TrackerWebService)(this)).getRevisionByUri(inValue);
            return retVal.getRevisionByUriReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getRevisionByUriResponse> TrackerWebService.getRevisionByUriAsync(getRevisionByUriRequest request) {
            return base.Channel.getRevisionByUriAsync(request);
        }
        
        public System.Threading.Tasks.Task<getRevisionByUriResponse> getRevisionByUriAsync(string revisionURI) {
            getRevisionByUriRequest inValue = new getRevisionByUriRequest();
            inValue.revisionURI = revisionURI;
            return ((TrackerWebService)(this)).getRevisionByUriAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getRevisionsResponse TrackerWebService.getRevisions(getRevisionsRequest request) {
            return base.Channel.getRevisions(request);
        }
        
        public string[] getRevisions(string in0) {
            getRevisionsRequest inValue = new getRevisionsRequest();
            inValue.in0 = in0;
            getRevisionsResponse retVal = ((TrackerWebService)(this)).getRevisions(inValue);
            return retVal.getRevisionsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getRevisionsResponse> TrackerWebService.getRevisionsAsync(getRevisionsRequest request) {
            return base.Channel.getRevisionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<getRevisionsResponse> getRevisionsAsync(string in0) {
            getRevisionsRequest inValue = new getRevisionsRequest();
            inValue.in0 = in0;
            return ((TrackerWebService)(this)).getRevisionsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getTimepointsResponse TrackerWebService.getTimepoints(getTimepointsRequest request) {
            return base.Channel.getTimepoints(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getTimepointsResponse> getTimepointsAsync(string projectId) {
            getTimepointsRequest inValue = new getTimepointsRequest();
            inValue.projectId = projectId;
            return ((TrackerWebService)(this)).getTimepointsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getUnavailableActionsResponse TrackerWebService.getUnavailableActions(getUnavailableActionsRequest request) {
            return base.Channel.getUnavailableActions(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getUnavailableActionsResponse> getUnavailableActionsAsync(string workitemURI) {
            getUnavailableActionsRequest inValue = new getUnavailableActionsRequest();
            inValue.workitemURI = workitemURI;
            return ((TrackerWebService)(this)).getUnavailableActionsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPageByUriResponse TrackerWebService.getWikiPageByUri(getWikiPageByUriRequest request) {
            return base.Channel.getWikiPageByUri(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWikiPageByUriResponse> getWikiPageByUriAsync(string uri) {
            getWikiPageByUriRequest inValue = new getWikiPageByUriRequest();
            inValue.uri = uri;
            return ((TrackerWebService)(this)).getWikiPageByUriAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPageByUriWithFieldsResponse TrackerWebService.getWikiPageByUriWithFields(getWikiPageByUriWithFieldsRequest request) {
            return base.Channel.getWikiPageByUriWithFields(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWikiPageByUriWithFieldsResponse> getWikiPageByUriWithFieldsAsync(string uri, string[] fields) {
            getWikiPageByUriWithFieldsRequest inValue = new getWikiPageByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getWikiPageByUriWithFieldsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPageUrisResponse TrackerWebService.getWikiPageUris(getWikiPageUrisRequest request) {
            return base.Channel.getWikiPageUris(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWikiPageUrisResponse> getWikiPageUrisAsync(string projectId, string spaceId) {
            getWikiPageUrisRequest inValue = new getWikiPageUrisRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            return ((TrackerWebService)(this)).getWikiPageUrisAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPagesResponse TrackerWebService.getWikiPages(getWikiPagesRequest request) {
            return base.Channel.getWikiPages(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWikiPagesResponse> getWikiPagesAsync(string projectId, string spaceId) {
            getWikiPagesRequest inValue = new getWikiPagesRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            return ((TrackerWebService)(this)).getWikiPagesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiPagesWithFieldsResponse TrackerWebService.getWikiPagesWithFields(getWikiPagesWithFieldsRequest request) {
            return base.Channel.getWikiPagesWithFields(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWikiPagesWithFieldsResponse> getWikiPagesWithFieldsAsync(string projectId, string spaceId, string[] fields) {
            getWikiPagesWithFieldsRequest inValue = new getWikiPagesWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.spaceId = spaceId;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).getWikiPagesWithFieldsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWikiSpacesResponse TrackerWebService.getWikiSpaces(getWikiSpacesRequest request) {
            return base.Channel.getWikiSpaces(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWikiSpacesResponse> getWikiSpacesAsync(string projectId) {
            getWikiSpacesRequest inValue = new getWikiSpacesRequest();
            inValue.projectId = projectId;
            return ((TrackerWebService)(this)).getWikiSpacesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByIdResponse TrackerWebService.getWorkItemById(getWorkItemByIdRequest request) {
            return base.Channel.getWorkItemById(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWorkItemByIdResponse> getWorkItemByIdAsync(string projectId, string workitemId) {
            getWorkItemByIdRequest inValue = new getWorkItemByIdRequest();
            inValue.projectId = projectId;
            inValue.workitemId = workitemId;
            return ((TrackerWebService)(this)).getWorkItemByIdAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByIdsWithFieldsResponse TrackerWebService.getWorkItemByIdsWithFields(getWorkItemByIdsWithFieldsRequest request) {
            return base.Channel.getWorkItemByIdsWithFields(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWorkItemByIdsWithFieldsResponse> getWorkItemByIdsWithFieldsAsync(string projectId, string workitemId, string[] keys) {
            getWorkItemByIdsWithFieldsRequest inValue = new getWorkItemByIdsWithFieldsRequest();
            inValue.projectId = projectId;
            inValue.workitemId = workitemId;
            inValue.keys = keys;
            return ((TrackerWebService)(this)).getWorkItemByIdsWithFieldsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByUriResponse TrackerWebService.getWorkItemByUri(getWorkItemByUriRequest request) {
            return base.Channel.getWorkItemByUri(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWorkItemByUriResponse> getWorkItemByUriAsync(string uri) {
            getWorkItemByUriRequest inValue = new getWorkItemByUriRequest();
            inValue.uri = uri;
            return ((TrackerWebService)(this)).getWorkItemByUriAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByUriInRevisionResponse TrackerWebService.getWorkItemByUriInRevision(getWorkItemByUriInRevisionRequest request) {
            return base.Channel.getWorkItemByUriInRevision(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWorkItemByUriInRevisionResponse> getWorkItemByUriInRevisionAsync(string uri, string revision) {
            getWorkItemByUriInRevisionRequest inValue = new getWorkItemByUriInRevisionRequest();
            inValue.uri = uri;
            inValue.revision = revision;
            return ((TrackerWebService)(this)).getWorkItemByUriInRevisionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByUriInRevisionWithFieldsResponse TrackerWebService.getWorkItemByUriInRevisionWithFields(getWorkItemByUriInRevisionWithFieldsRequest request) {
            return base.Channel.getWorkItemByUriInRevisionWithFields(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWorkItemByUriInRevisionWithFieldsResponse> getWorkItemByUriInRevisionWithFieldsAsync(string uri, string revision, string[] keys) {
            getWorkItemByUriInRevisionWithFieldsRequest inValue = new getWorkItemByUriInRevisionWithFieldsRequest();
            inValue.uri = uri;
            inValue.revision = revision;
            inValue.keys = keys;
            return ((TrackerWebService)(this)).getWorkItemByUriInRevisionWithFieldsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemByUriWithFieldsResponse TrackerWebService.getWorkItemByUriWithFields(getWorkItemByUriWithFieldsRequest request) {
            return base.Channel.getWorkItemByUriWithFields(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWorkItemByUriWithFieldsResponse> getWorkItemByUriWithFieldsAsync(string uri, string[] keys) {
            getWorkItemByUriWithFieldsRequest inValue = new getWorkItemByUriWithFieldsRequest();
            inValue.uri = uri;
            inValue.keys = keys;
            return ((TrackerWebService)(this)).getWorkItemByUriWithFieldsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemsCountResponse TrackerWebService.getWorkItemsCount(getWorkItemsCountRequest request) {
            return base.Channel.getWorkItemsCount(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWorkItemsCountResponse> getWorkItemsCountAsync(string query) {
            getWorkItemsCountRequest inValue = new getWorkItemsCountRequest();
            inValue.query = query;
            return ((TrackerWebService)(this)).getWorkItemsCountAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemsLinkedToRevisionResponse TrackerWebService.getWorkItemsLinkedToRevision(getWorkItemsLinkedToRevisionRequest request) {
            return base.Channel.getWorkItemsLinkedToRevision(request);
        }
        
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
        
        public System.Threading.Tasks.Task<getWorkItemsLinkedToRevisionResponse> getWorkItemsLinkedToRevisionAsync(string revisionURI) {
            getWorkItemsLinkedToRevisionRequest inValue = new getWorkItemsLinkedToRevisionRequest();
            inValue.revisionURI = revisionURI;
            return ((TrackerWebService)(this)).getWorkItemsLinkedToRevisionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getWorkItemsLinkedToRevisionWithFieldsResponse TrackerWebService.getWorkItemsLinkedToRevisionWithFields(getWorkItemsLinkedToRevisionWithFieldsRequest request) {
            return base.Channel.getWorkItemsLinkedToRevisionWithFields(request);
        }
        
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
    }
}
