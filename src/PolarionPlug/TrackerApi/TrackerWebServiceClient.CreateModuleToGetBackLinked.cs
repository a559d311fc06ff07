/*
 * Exposes a remote tracker service through a WCF ClientBase proxy, giving each operation up to
 * four entry points. Two are explicit interface members, one synchronous and one asynchronous,
 * that pass a request message straight to base.Channel. The other two are public wrappers, again
 * one synchronous and one asynchronous, that take plain arguments, build a fresh request object,
 * copy each argument into the field of the same name, and call the matching explicit member by
 * casting this to the service interface. Synchronous wrappers either return the single return
 * field of the response or drop the response entirely. Asynchronous wrappers return the task of
 * the whole response message. The only state is the channel held by the ClientBase base class, so
 * calls need no particular order.
 */
namespace PolarionPlug.TrackerApi {
    
    
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<PolarionPlug.TrackerApi.TrackerWebService>, PolarionPlug.TrackerApi.TrackerWebService {
        
        /// <summary>
        /// Explicit interface implementation, so it can only be reached through a TrackerWebService
        /// reference. The EditorBrowsable Advanced setting keeps it out of default IntelliSense
        /// listings, which steers callers toward the argument-based overload. It passes the request
        /// unchanged to base.Channel, the proxy that ClientBase builds for the contract, and
        /// returns its reply. Nothing here catches exceptions, so service faults and communication
        /// failures reach the caller directly.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.createModuleResponse PolarionPlug.TrackerApi.TrackerWebService.createModule(PolarionPlug.TrackerApi.createModuleRequest request) {
            // Every synchronous explicit member in this class uses this same one-line forward, so
            // any change to how requests reach the channel has to be repeated in each of them.
            return base.Channel.createModule(request);
        }
        
        /// <param name="projectId">Required.</param>
        /// <param name="location">Required.</param>
        /// <param name="moduleName">Required.</param>
        /// <param name="allowedWITypes">Optional.</param>
        /// <param name="structureLinkRole">Required.</param>
        /// <param name="parentToChild">Required.</param>
        /// <param name="homePageContent">Optional.</param>
        /// <returns>
        /// Required.
        /// </returns>
        public string createModule(string projectId, string location, string moduleName, PolarionPlug.TrackerApi.EnumOptionId[] allowedWITypes, PolarionPlug.TrackerApi.EnumOptionId structureLinkRole, bool parentToChild, string homePageContent) {
            // A new request object is built on every call, so two calls never share a message
            // instance. Arguments are copied without checks, which means the Required and Optional
            // notes are not enforced here and a null value is sent to the service as it is.
            PolarionPlug.TrackerApi.createModuleRequest inValue = new PolarionPlug.TrackerApi.createModuleRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.moduleName = moduleName;
            inValue.allowedWITypes = allowedWITypes;
            inValue.structureLinkRole = structureLinkRole;
            inValue.parentToChild = parentToChild;
            inValue.homePageContent = homePageContent;
            // The cast to the interface is what exposes the explicit
            // createModule(createModuleRequest) member. On the class type, a call with the single
            // request argument would not bind to it. The call blocks until the channel returns a
            // reply or throws.
            PolarionPlug.TrackerApi.createModuleResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createModule(inValue);
            // Only the createModuleReturn string is handed back, never the response wrapper. For
            // example, createModule("P", "Docs", "Spec", null, role, true, null) sends one request
            // carrying those seven values and returns the string the service put in
            // createModuleReturn.
            return retVal.createModuleReturn;
        }
        
        /// <summary>
        /// Asynchronous form of the explicit member. It neither awaits nor wraps the channel's
        /// task, so completion, faults and cancellation are whatever that task reports.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createModuleResponse> PolarionPlug.TrackerApi.TrackerWebService.createModuleAsync(PolarionPlug.TrackerApi.createModuleRequest request) {
            return base.Channel.createModuleAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createModuleResponse> createModuleAsync(string projectId, string location, string moduleName, PolarionPlug.TrackerApi.EnumOptionId[] allowedWITypes, PolarionPlug.TrackerApi.EnumOptionId structureLinkRole, bool parentToChild, string homePageContent) {
            // The request is built exactly as in the synchronous wrapper. The returned task,
            // however, yields the whole createModuleResponse, so after awaiting, the caller has to
            // read createModuleReturn from it.
            PolarionPlug.TrackerApi.createModuleRequest inValue = new PolarionPlug.TrackerApi.createModuleRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.moduleName = moduleName;
            inValue.allowedWITypes = allowedWITypes;
            inValue.structureLinkRole = structureLinkRole;
            inValue.parentToChild = parentToChild;
            inValue.homePageContent = homePageContent;
            // The interface cast again selects the explicit asynchronous member. The task is
            // returned directly, so this wrapper adds no continuation of its own.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createModuleAsync(inValue);
        }
        
        /// <summary>
        /// Message-level entry for creating one work item. Serializing the WorkItem content and
        /// sending it both happen inside the WCF channel, not in this class.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.createWorkItemResponse PolarionPlug.TrackerApi.TrackerWebService.createWorkItem(PolarionPlug.TrackerApi.createWorkItemRequest request) {
            return base.Channel.createWorkItem(request);
        }
        
        /// <param name="content">Required.</param>
        /// <returns>
        /// Required.
        /// </returns>
        public string createWorkItem(PolarionPlug.TrackerApi.WorkItem content) {
            // The request has a single field, content, so the WorkItem is sent exactly as the
            // caller built it. No defaults are filled in and no fields are validated here.
            PolarionPlug.TrackerApi.createWorkItemRequest inValue = new PolarionPlug.TrackerApi.createWorkItemRequest();
            inValue.content = content;
            // The cast routes the call to the explicit member, which takes a request message,
            // rather than back to this public overload of the same name, which takes a WorkItem.
            PolarionPlug.TrackerApi.createWorkItemResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkItem(inValue);
            // The string from createWorkItemReturn is returned unchanged; this wrapper does not
            // parse it or check its format.
            return retVal.createWorkItemReturn;
        }
        
        /// <summary>
        /// Passes the channel's task through unchanged. Timeouts come only from the channel's
        /// binding configuration; no extra timeout or cancellation is added here.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkItemResponse> PolarionPlug.TrackerApi.TrackerWebService.createWorkItemAsync(PolarionPlug.TrackerApi.createWorkItemRequest request) {
            return base.Channel.createWorkItemAsync(request);
        }
        
        /// <param name="content">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkItemResponse> createWorkItemAsync(PolarionPlug.TrackerApi.WorkItem content) {
            // The returned task carries createWorkItemResponse, not the string, so unwrapping
            // createWorkItemReturn is left to the caller, unlike the synchronous wrapper.
            PolarionPlug.TrackerApi.createWorkItemRequest inValue = new PolarionPlug.TrackerApi.createWorkItemRequest();
            inValue.content = content;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkItemAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the module-placement request to the channel unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.createWorkItemInModuleResponse PolarionPlug.TrackerApi.TrackerWebService.createWorkItemInModule(PolarionPlug.TrackerApi.createWorkItemInModuleRequest request) {
            return base.Channel.createWorkItemInModule(request);
        }
        
        /// <param name="moduleURI">Required.</param>
        /// <param name="parentWorkItemURI">Optional.</param>
        /// <param name="workItem">Required.</param>
        /// <returns>
        /// Required.
        /// </returns>
        public string createWorkItemInModule(string moduleURI, string parentWorkItemURI, PolarionPlug.TrackerApi.WorkItem workItem) {
            // Three fields are filled: moduleURI names the target module, parentWorkItemURI is
            // optional, and workItem holds the content. All three are copied as given, so a null
            // parent goes out as null and its handling is left to the service.
            PolarionPlug.TrackerApi.createWorkItemInModuleRequest inValue = new PolarionPlug.TrackerApi.createWorkItemInModuleRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.workItem = workItem;
            // The call is dispatched through the interface cast to reach the explicit member
            // above. It blocks the calling thread until the reply arrives.
            PolarionPlug.TrackerApi.createWorkItemInModuleResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkItemInModule(inValue);
            // For example, createWorkItemInModule(moduleUri, null, item) sends one request with
            // parentWorkItemURI set to null and returns createWorkItemInModuleReturn from the
            // reply as a plain string.
            return retVal.createWorkItemInModuleReturn;
        }
        
        /// <summary>
        /// Returns the channel's task as is. The async wrapper below relies on this member to reach
        /// the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkItemInModuleResponse> PolarionPlug.TrackerApi.TrackerWebService.createWorkItemInModuleAsync(PolarionPlug.TrackerApi.createWorkItemInModuleRequest request) {
            return base.Channel.createWorkItemInModuleAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkItemInModuleResponse> createWorkItemInModuleAsync(string moduleURI, string parentWorkItemURI, PolarionPlug.TrackerApi.WorkItem workItem) {
            // The fields are built the same way as in the synchronous wrapper. Callers get the
            // full createWorkItemInModuleResponse after awaiting and must read the return field
            // themselves.
            PolarionPlug.TrackerApi.createWorkItemInModuleRequest inValue = new PolarionPlug.TrackerApi.createWorkItemInModuleRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.workItem = workItem;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkItemInModuleAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the request that logs time against a work item. The synchronous wrapper below
        /// discards the reply this member returns.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.createWorkRecordResponse PolarionPlug.TrackerApi.TrackerWebService.createWorkRecord(PolarionPlug.TrackerApi.createWorkRecordRequest request) {
            return base.Channel.createWorkRecord(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="user">Required.</param>
        /// <param name="date">Required.</param>
        /// <param name="timeSpent">Required.</param>
        public void createWorkRecord(string workitemURI, PolarionPlug.TrackerApi.User user, System.DateTime date, string timeSpent) {
            // All four fields are copied as is. The date is a DateTime value, so its Kind travels
            // into serialization along with it. timeSpent is a free-form string that is neither
            // parsed nor range-checked here. The method returns void because the response object
            // is dropped after the call completes.
            PolarionPlug.TrackerApi.createWorkRecordRequest inValue = new PolarionPlug.TrackerApi.createWorkRecordRequest();
            inValue.workitemURI = workitemURI;
            inValue.user = user;
            inValue.date = date;
            inValue.timeSpent = timeSpent;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkRecord(inValue);
        }
        
        /// <summary>
        /// Asynchronous explicit member. It hands back the channel's task without awaiting it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkRecordResponse> PolarionPlug.TrackerApi.TrackerWebService.createWorkRecordAsync(PolarionPlug.TrackerApi.createWorkRecordRequest request) {
            return base.Channel.createWorkRecordAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="user">Required.</param>
        /// <param name="date">Required.</param>
        /// <param name="timeSpent">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkRecordResponse> createWorkRecordAsync(string workitemURI, PolarionPlug.TrackerApi.User user, System.DateTime date, string timeSpent) {
            // Unlike the void synchronous wrapper, this one exposes the createWorkRecordResponse
            // task. A caller can therefore await completion and observe faults even though no
            // result value is read.
            PolarionPlug.TrackerApi.createWorkRecordRequest inValue = new PolarionPlug.TrackerApi.createWorkRecordRequest();
            inValue.workitemURI = workitemURI;
            inValue.user = user;
            inValue.date = date;
            inValue.timeSpent = timeSpent;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkRecordAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the extended work-record request, which adds a type and a comment, to the
        /// channel unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentResponse PolarionPlug.TrackerApi.TrackerWebService.createWorkRecordWithTypeAndComment(PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest request) {
            return base.Channel.createWorkRecordWithTypeAndComment(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="user">Required.</param>
        /// <param name="date">Required.</param>
        /// <param name="type">Required.</param>
        /// <param name="timeSpent">Required.</param>
        /// <param name="comment">Required.</param>
        public void createWorkRecordWithTypeAndComment(string workitemURI, PolarionPlug.TrackerApi.User user, System.DateTime date, PolarionPlug.TrackerApi.EnumOptionId type, string timeSpent, string comment) {
            // Six fields are filled in the order of the parameters. Order does not matter here,
            // because each assignment targets a distinct field of the new request.
            PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest inValue = new PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest();
            inValue.workitemURI = workitemURI;
            inValue.user = user;
            inValue.date = date;
            // The type is an EnumOptionId object that is passed as given. The wrapper does not
            // check it against any list of allowed options. The getAllEnumOption members further
            // down are the ones that fetch such lists.
            inValue.type = type;
            inValue.timeSpent = timeSpent;
            inValue.comment = comment;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkRecordWithTypeAndComment(inValue);
        }
        
        /// <summary>
        /// Returns the channel's task without awaiting, so the async wrapper below sees the same
        /// completion and faults.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentResponse> PolarionPlug.TrackerApi.TrackerWebService.createWorkRecordWithTypeAndCommentAsync(PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest request) {
            return base.Channel.createWorkRecordWithTypeAndCommentAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="user">Required.</param>
        /// <param name="date">Required.</param>
        /// <param name="type">Required.</param>
        /// <param name="timeSpent">Required.</param>
        /// <param name="comment">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentResponse> createWorkRecordWithTypeAndCommentAsync(string workitemURI, PolarionPlug.TrackerApi.User user, System.DateTime date, PolarionPlug.TrackerApi.EnumOptionId type, string timeSpent, string comment) {
            // Builds the same six-field request as the synchronous form. It returns the task so
            // the caller decides when to wait, instead of blocking the thread.
            PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest inValue = new PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest();
            inValue.workitemURI = workitemURI;
            inValue.user = user;
            inValue.date = date;
            inValue.type = type;
            inValue.timeSpent = timeSpent;
            inValue.comment = comment;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkRecordWithTypeAndCommentAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the attachment-removal request. No reply value is used by the synchronous
        /// wrapper.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.deleteAttachmentResponse PolarionPlug.TrackerApi.TrackerWebService.deleteAttachment(PolarionPlug.TrackerApi.deleteAttachmentRequest request) {
            return base.Channel.deleteAttachment(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="id">Required.</param>
        public void deleteAttachment(string workitemURI, string id) {
            // Both the work item URI and the attachment id go into the request, so the attachment
            // is identified within its work item rather than by id alone. Neither value is checked
            // here.
            PolarionPlug.TrackerApi.deleteAttachmentRequest inValue = new PolarionPlug.TrackerApi.deleteAttachmentRequest();
            inValue.workitemURI = workitemURI;
            inValue.id = id;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteAttachment(inValue);
        }
        
        /// <summary>
        /// Asynchronous explicit member. Its task is passed straight through.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteAttachmentResponse> PolarionPlug.TrackerApi.TrackerWebService.deleteAttachmentAsync(PolarionPlug.TrackerApi.deleteAttachmentRequest request) {
            return base.Channel.deleteAttachmentAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="id">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteAttachmentResponse> deleteAttachmentAsync(string workitemURI, string id) {
            // Same two-field request as the synchronous wrapper. The returned task lets the caller
            // await the deletion and catch its faults.
            PolarionPlug.TrackerApi.deleteAttachmentRequest inValue = new PolarionPlug.TrackerApi.deleteAttachmentRequest();
            inValue.workitemURI = workitemURI;
            inValue.id = id;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteAttachmentAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the baseline-deletion request to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.deleteBaselineResponse PolarionPlug.TrackerApi.TrackerWebService.deleteBaseline(PolarionPlug.TrackerApi.deleteBaselineRequest request) {
            return base.Channel.deleteBaseline(request);
        }
        
        /// <param name="baselineURI">Required.</param>
        public void deleteBaseline(string baselineURI) {
            // The baseline URI is the only field. The void wrapper discards the reply, so success
            // is signalled only by the absence of an exception.
            PolarionPlug.TrackerApi.deleteBaselineRequest inValue = new PolarionPlug.TrackerApi.deleteBaselineRequest();
            inValue.baselineURI = baselineURI;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteBaseline(inValue);
        }
        
        /// <summary>
        /// Asynchronous explicit member. Returns the channel's task unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteBaselineResponse> PolarionPlug.TrackerApi.TrackerWebService.deleteBaselineAsync(PolarionPlug.TrackerApi.deleteBaselineRequest request) {
            return base.Channel.deleteBaselineAsync(request);
        }
        
        /// <param name="baselineURI">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteBaselineResponse> deleteBaselineAsync(string baselineURI) {
            // Awaiting this task is how an async caller learns whether the deletion completed or
            // faulted.
            PolarionPlug.TrackerApi.deleteBaselineRequest inValue = new PolarionPlug.TrackerApi.deleteBaselineRequest();
            inValue.baselineURI = baselineURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteBaselineAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the module-deletion request to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.deleteModuleResponse PolarionPlug.TrackerApi.TrackerWebService.deleteModule(PolarionPlug.TrackerApi.deleteModuleRequest request) {
            return base.Channel.deleteModule(request);
        }
        
        /// <param name="moduleURI">Required.</param>
        public void deleteModule(string moduleURI) {
            // The module URI is the only input, and it is sent as is. A null or malformed URI is
            // left for the service to reject.
            PolarionPlug.TrackerApi.deleteModuleRequest inValue = new PolarionPlug.TrackerApi.deleteModuleRequest();
            inValue.moduleURI = moduleURI;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteModule(inValue);
        }
        
        /// <summary>
        /// Asynchronous explicit member that passes the channel task through.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteModuleResponse> PolarionPlug.TrackerApi.TrackerWebService.deleteModuleAsync(PolarionPlug.TrackerApi.deleteModuleRequest request) {
            return base.Channel.deleteModuleAsync(request);
        }
        
        /// <param name="moduleURI">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteModuleResponse> deleteModuleAsync(string moduleURI) {
            // Mirrors the synchronous wrapper but returns the deleteModuleResponse task instead of
            // blocking.
            PolarionPlug.TrackerApi.deleteModuleRequest inValue = new PolarionPlug.TrackerApi.deleteModuleRequest();
            inValue.moduleURI = moduleURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteModuleAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the work-record deletion request.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.deleteWorkRecordResponse PolarionPlug.TrackerApi.TrackerWebService.deleteWorkRecord(PolarionPlug.TrackerApi.deleteWorkRecordRequest request) {
            return base.Channel.deleteWorkRecord(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="workRecordURI">Required.</param>
        public void deleteWorkRecord(string workitemURI, string workRecordURI) {
            // Both the owning work item URI and the work record URI are sent. The record is
            // addressed through its work item, and the two values are not cross-checked here.
            PolarionPlug.TrackerApi.deleteWorkRecordRequest inValue = new PolarionPlug.TrackerApi.deleteWorkRecordRequest();
            inValue.workitemURI = workitemURI;
            inValue.workRecordURI = workRecordURI;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteWorkRecord(inValue);
        }
        
        /// <summary>
        /// Asynchronous explicit member. No continuation is added.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteWorkRecordResponse> PolarionPlug.TrackerApi.TrackerWebService.deleteWorkRecordAsync(PolarionPlug.TrackerApi.deleteWorkRecordRequest request) {
            return base.Channel.deleteWorkRecordAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="workRecordURI">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteWorkRecordResponse> deleteWorkRecordAsync(string workitemURI, string workRecordURI) {
            // Same two fields as the synchronous form. The caller awaits the returned task to
            // confirm removal.
            PolarionPlug.TrackerApi.deleteWorkRecordRequest inValue = new PolarionPlug.TrackerApi.deleteWorkRecordRequest();
            inValue.workitemURI = workitemURI;
            inValue.workRecordURI = workRecordURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteWorkRecordAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the request that triggers the service's automatic suspect handling for one work
        /// item.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.doAutoSuspectResponse PolarionPlug.TrackerApi.TrackerWebService.doAutoSuspect(PolarionPlug.TrackerApi.doAutoSuspectRequest request) {
            return base.Channel.doAutoSuspect(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        public void doAutoSuspect(string workitemURI) {
            // Only the work item URI is sent. Any changes the operation makes happen on the
            // service side, and the reply is discarded.
            PolarionPlug.TrackerApi.doAutoSuspectRequest inValue = new PolarionPlug.TrackerApi.doAutoSuspectRequest();
            inValue.workitemURI = workitemURI;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).doAutoSuspect(inValue);
        }
        
        /// <summary>
        /// Asynchronous explicit member, returning the channel task as is.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.doAutoSuspectResponse> PolarionPlug.TrackerApi.TrackerWebService.doAutoSuspectAsync(PolarionPlug.TrackerApi.doAutoSuspectRequest request) {
            return base.Channel.doAutoSuspectAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.doAutoSuspectResponse> doAutoSuspectAsync(string workitemURI) {
            // Returns the task so the caller can await completion before reading the work item
            // again.
            PolarionPlug.TrackerApi.doAutoSuspectRequest inValue = new PolarionPlug.TrackerApi.doAutoSuspectRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).doAutoSuspectAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the automatic-assignment request for one work item.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.doAutoassignResponse PolarionPlug.TrackerApi.TrackerWebService.doAutoassign(PolarionPlug.TrackerApi.doAutoassignRequest request) {
            return base.Channel.doAutoassign(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        public void doAutoassign(string workitemURI) {
            // The sole input is the work item URI. The void wrapper gives no hint of who was
            // assigned, so a caller has to read the work item back to see the outcome.
            PolarionPlug.TrackerApi.doAutoassignRequest inValue = new PolarionPlug.TrackerApi.doAutoassignRequest();
            inValue.workitemURI = workitemURI;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).doAutoassign(inValue);
        }
        
        /// <summary>
        /// Asynchronous explicit member. It passes the task through unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.doAutoassignResponse> PolarionPlug.TrackerApi.TrackerWebService.doAutoassignAsync(PolarionPlug.TrackerApi.doAutoassignRequest request) {
            return base.Channel.doAutoassignAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.doAutoassignResponse> doAutoassignAsync(string workitemURI) {
            // Builds the same single-field request. The returned task only signals completion or
            // failure.
            PolarionPlug.TrackerApi.doAutoassignRequest inValue = new PolarionPlug.TrackerApi.doAutoassignRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).doAutoassignAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the approval-edit request to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.editApprovalResponse PolarionPlug.TrackerApi.TrackerWebService.editApproval(PolarionPlug.TrackerApi.editApprovalRequest request) {
            return base.Channel.editApproval(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="approveeId">Required.</param>
        /// <param name="status">Required.</param>
        public void editApproval(string workitemURI, string approveeId, PolarionPlug.TrackerApi.EnumOptionId status) {
            // Three fields identify the change: the work item, the approvee, and the new status as
            // an EnumOptionId. The status option is not checked against any allowed set here.
            PolarionPlug.TrackerApi.editApprovalRequest inValue = new PolarionPlug.TrackerApi.editApprovalRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            inValue.status = status;
            ((PolarionPlug.TrackerApi.TrackerWebService)(this)).editApproval(inValue);
        }
        
        /// <summary>
        /// Asynchronous explicit member. Returns the channel task as is.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.editApprovalResponse> PolarionPlug.TrackerApi.TrackerWebService.editApprovalAsync(PolarionPlug.TrackerApi.editApprovalRequest request) {
            return base.Channel.editApprovalAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="approveeId">Required.</param>
        /// <param name="status">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.editApprovalResponse> editApprovalAsync(string workitemURI, string approveeId, PolarionPlug.TrackerApi.EnumOptionId status) {
            // Same three-field request as the synchronous form, returned as a task of
            // editApprovalResponse.
            PolarionPlug.TrackerApi.editApprovalRequest inValue = new PolarionPlug.TrackerApi.editApprovalRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            inValue.status = status;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).editApprovalAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the history-generation request. Its reply carries an array of Change objects.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.generateHistoryResponse PolarionPlug.TrackerApi.TrackerWebService.generateHistory(PolarionPlug.TrackerApi.generateHistoryRequest request) {
            return base.Channel.generateHistory(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="ignoredFields">Optional.</param>
        /// <param name="fieldOrder">Optional.</param>
        /// <returns>
        /// Optional.
        /// </returns>
        public PolarionPlug.TrackerApi.Change[] generateHistory(string workitemURI, string[] ignoredFields, string[] fieldOrder) {
            // ignoredFields and fieldOrder are optional string arrays copied by reference. Passing
            // null sends null rather than an empty array, and the two can differ on the wire.
            PolarionPlug.TrackerApi.generateHistoryRequest inValue = new PolarionPlug.TrackerApi.generateHistoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.ignoredFields = ignoredFields;
            inValue.fieldOrder = fieldOrder;
            // The cast selects the explicit member. The call blocks until the whole history array
            // has arrived.
            PolarionPlug.TrackerApi.generateHistoryResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).generateHistory(inValue);
            // The return is marked Optional and passed through unchanged, so callers must handle a
            // null array as well as an empty one. For example, a call with both filter arrays null
            // returns whatever generateHistoryReturn holds, possibly null.
            return retVal.generateHistoryReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member. The channel task is returned unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.generateHistoryResponse> PolarionPlug.TrackerApi.TrackerWebService.generateHistoryAsync(PolarionPlug.TrackerApi.generateHistoryRequest request) {
            return base.Channel.generateHistoryAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="ignoredFields">Optional.</param>
        /// <param name="fieldOrder">Optional.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.generateHistoryResponse> generateHistoryAsync(string workitemURI, string[] ignoredFields, string[] fieldOrder) {
            // Same three fields as the synchronous wrapper. The caller reads generateHistoryReturn
            // from the awaited response.
            PolarionPlug.TrackerApi.generateHistoryRequest inValue = new PolarionPlug.TrackerApi.generateHistoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.ignoredFields = ignoredFields;
            inValue.fieldOrder = fieldOrder;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).generateHistoryAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the activity lookup by global id.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getActivityByGlobalIdResponse PolarionPlug.TrackerApi.TrackerWebService.getActivityByGlobalId(PolarionPlug.TrackerApi.getActivityByGlobalIdRequest request) {
            return base.Channel.getActivityByGlobalId(request);
        }
        
        /// <param name="activityGlobalId">Required.</param>
        /// <returns>
        /// Optional.
        /// </returns>
        public PolarionPlug.TrackerApi.Activity getActivityByGlobalId(string activityGlobalId) {
            // The global id is the only field, and it is sent as given.
            PolarionPlug.TrackerApi.getActivityByGlobalIdRequest inValue = new PolarionPlug.TrackerApi.getActivityByGlobalIdRequest();
            inValue.activityGlobalId = activityGlobalId;
            PolarionPlug.TrackerApi.getActivityByGlobalIdResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getActivityByGlobalId(inValue);
            // The return is Optional, so a lookup that finds nothing can yield null here. No
            // exception is raised by this wrapper for that case.
            return retVal.getActivityByGlobalIdReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member. It passes the channel task through.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getActivityByGlobalIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getActivityByGlobalIdAsync(PolarionPlug.TrackerApi.getActivityByGlobalIdRequest request) {
            return base.Channel.getActivityByGlobalIdAsync(request);
        }
        
        /// <param name="activityGlobalId">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getActivityByGlobalIdResponse> getActivityByGlobalIdAsync(string activityGlobalId) {
            // Returns the response task, so a caller must read getActivityByGlobalIdReturn and
            // allow for null.
            PolarionPlug.TrackerApi.getActivityByGlobalIdRequest inValue = new PolarionPlug.TrackerApi.getActivityByGlobalIdRequest();
            inValue.activityGlobalId = activityGlobalId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getActivityByGlobalIdAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the request listing every enum option id of an enumeration within a project.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionIdsForId(PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest request) {
            return base.Channel.getAllEnumOptionIdsForId(request);
        }
        
        /// <param name="projectID">Required.</param>
        /// <param name="enumId">Required.</param>
        /// <returns>
        /// Required.
        /// </returns>
        public PolarionPlug.TrackerApi.EnumOptionId[] getAllEnumOptionIdsForId(string projectID, string enumId) {
            // This lookup is scoped by project id and enum id, not by work item. The Available
            // variants further down take a work item URI instead.
            PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest();
            inValue.projectID = projectID;
            inValue.enumId = enumId;
            PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionIdsForId(inValue);
            // Returns the EnumOptionId array from the reply unchanged; no sorting or filtering
            // happens here.
            return retVal.getAllEnumOptionIdsForIdReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member. The task is passed straight through.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionIdsForIdAsync(PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest request) {
            return base.Channel.getAllEnumOptionIdsForIdAsync(request);
        }
        
        /// <param name="projectID">Required.</param>
        /// <param name="enumId">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdResponse> getAllEnumOptionIdsForIdAsync(string projectID, string enumId) {
            // Same project and enum id request. The caller unwraps getAllEnumOptionIdsForIdReturn
            // after awaiting.
            PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest();
            inValue.projectID = projectID;
            inValue.enumId = enumId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionIdsForIdAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the project-wide option-id lookup that is keyed by a key string instead of an
        /// enum id.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionIdsForKey(PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest request) {
            return base.Channel.getAllEnumOptionIdsForKey(request);
        }
        
        /// <param name="projectID">Required.</param>
        /// <param name="key">Required.</param>
        /// <returns>
        /// Required.
        /// </returns>
        public PolarionPlug.TrackerApi.EnumOptionId[] getAllEnumOptionIdsForKey(string projectID, string key) {
            // Sends the project id with key. This request type has a key field where the ForId
            // variant has enumId.
            PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionIdsForKey(inValue);
            // The id array is returned as received. The ForId and ForKey forms differ only in
            // which lookup field the request carries.
            return retVal.getAllEnumOptionIdsForKeyReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member, returning the channel task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionIdsForKeyAsync(PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest request) {
            return base.Channel.getAllEnumOptionIdsForKeyAsync(request);
        }
        
        /// <param name="projectID">Required.</param>
        /// <param name="key">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyResponse> getAllEnumOptionIdsForKeyAsync(string projectID, string key) {
            // Builds the same two-field request and returns its task without unwrapping.
            PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionIdsForKeyAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the request for full EnumOption objects rather than bare EnumOptionId values.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAllEnumOptionsForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionsForId(PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest request) {
            return base.Channel.getAllEnumOptionsForId(request);
        }
        
        /// <param name="projectID">Required.</param>
        /// <param name="enumID">Required.</param>
        /// <returns>
        /// Required.
        /// </returns>
        public PolarionPlug.TrackerApi.EnumOption[] getAllEnumOptionsForId(string projectID, string enumID) {
            // The enum identifier field here is named enumID, with a capital D, unlike enumId in
            // the option-id request. Each request type has its own field names, so they cannot be
            // swapped.
            PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            PolarionPlug.TrackerApi.getAllEnumOptionsForIdResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionsForId(inValue);
            // Returns the EnumOption array from the reply unchanged.
            return retVal.getAllEnumOptionsForIdReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member. The task is passed through.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionsForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionsForIdAsync(PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest request) {
            return base.Channel.getAllEnumOptionsForIdAsync(request);
        }
        
        /// <param name="projectID">Required.</param>
        /// <param name="enumID">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionsForIdResponse> getAllEnumOptionsForIdAsync(string projectID, string enumID) {
            // Same request as the synchronous form, returned as the task of the full response.
            PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionsForIdAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the key-based lookup of full enum options for a project.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAllEnumOptionsForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionsForKey(PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest request) {
            return base.Channel.getAllEnumOptionsForKey(request);
        }
        
        /// <param name="projectID">Required.</param>
        /// <param name="key">Required.</param>
        /// <returns>
        /// Required.
        /// </returns>
        public PolarionPlug.TrackerApi.EnumOption[] getAllEnumOptionsForKey(string projectID, string key) {
            // The project id and key are copied into the request without checks.
            PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            PolarionPlug.TrackerApi.getAllEnumOptionsForKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionsForKey(inValue);
            // The EnumOption array is handed back exactly as received.
            return retVal.getAllEnumOptionsForKeyReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member that returns the channel task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionsForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionsForKeyAsync(PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest request) {
            return base.Channel.getAllEnumOptionsForKeyAsync(request);
        }
        
        /// <param name="projectID">Required.</param>
        /// <param name="key">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionsForKeyResponse> getAllEnumOptionsForKeyAsync(string projectID, string key) {
            // Builds the two-field request and returns its task; the caller reads
            // getAllEnumOptionsForKeyReturn.
            PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionsForKeyAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the request listing users allowed to approve a given work item.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAllowedApproversResponse PolarionPlug.TrackerApi.TrackerWebService.getAllowedApprovers(PolarionPlug.TrackerApi.getAllowedApproversRequest request) {
            return base.Channel.getAllowedApprovers(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <returns>
        /// Optional.
        /// </returns>
        public PolarionPlug.TrackerApi.User[] getAllowedApprovers(string workitemURI) {
            // Only the work item URI is sent, so the list applies to that single item.
            PolarionPlug.TrackerApi.getAllowedApproversRequest inValue = new PolarionPlug.TrackerApi.getAllowedApproversRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getAllowedApproversResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllowedApprovers(inValue);
            // The return is Optional and passed through, so a null User array is possible and must
            // be handled by the caller.
            return retVal.getAllowedApproversReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member. The channel task is returned as is.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllowedApproversResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllowedApproversAsync(PolarionPlug.TrackerApi.getAllowedApproversRequest request) {
            return base.Channel.getAllowedApproversAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllowedApproversResponse> getAllowedApproversAsync(string workitemURI) {
            // Returns the response task. The User array sits in getAllowedApproversReturn after
            // awaiting.
            PolarionPlug.TrackerApi.getAllowedApproversRequest inValue = new PolarionPlug.TrackerApi.getAllowedApproversRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllowedApproversAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the request listing users allowed as assignees of a work item.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAllowedAssigneesResponse PolarionPlug.TrackerApi.TrackerWebService.getAllowedAssignees(PolarionPlug.TrackerApi.getAllowedAssigneesRequest request) {
            return base.Channel.getAllowedAssignees(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <returns>
        /// Optional.
        /// </returns>
        public PolarionPlug.TrackerApi.User[] getAllowedAssignees(string workitemURI) {
            // The request is built the same way as the approver lookup, with the work item URI as
            // its only field.
            PolarionPlug.TrackerApi.getAllowedAssigneesRequest inValue = new PolarionPlug.TrackerApi.getAllowedAssigneesRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getAllowedAssigneesResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllowedAssignees(inValue);
            // The possibly null User array is returned unchanged.
            return retVal.getAllowedAssigneesReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member, passing the task through.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllowedAssigneesResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllowedAssigneesAsync(PolarionPlug.TrackerApi.getAllowedAssigneesRequest request) {
            return base.Channel.getAllowedAssigneesAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllowedAssigneesResponse> getAllowedAssigneesAsync(string workitemURI) {
            // Single-field request returned as a task of getAllowedAssigneesResponse.
            PolarionPlug.TrackerApi.getAllowedAssigneesRequest inValue = new PolarionPlug.TrackerApi.getAllowedAssigneesRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllowedAssigneesAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the request for the workflow actions currently offered on a work item.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAvailableActionsResponse PolarionPlug.TrackerApi.TrackerWebService.getAvailableActions(PolarionPlug.TrackerApi.getAvailableActionsRequest request) {
            return base.Channel.getAvailableActions(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <returns>
        /// Optional.
        /// </returns>
        public PolarionPlug.TrackerApi.WorkflowAction[] getAvailableActions(string workitemURI) {
            // The work item URI alone selects which actions are listed.
            PolarionPlug.TrackerApi.getAvailableActionsRequest inValue = new PolarionPlug.TrackerApi.getAvailableActionsRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getAvailableActionsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableActions(inValue);
            // The returned WorkflowAction array may be null, and it is passed through without
            // filtering.
            return retVal.getAvailableActionsReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member. The channel task is returned unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableActionsResponse> PolarionPlug.TrackerApi.TrackerWebService.getAvailableActionsAsync(PolarionPlug.TrackerApi.getAvailableActionsRequest request) {
            return base.Channel.getAvailableActionsAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableActionsResponse> getAvailableActionsAsync(string workitemURI) {
            // Builds the request and returns its task; the caller unwraps
            // getAvailableActionsReturn.
            PolarionPlug.TrackerApi.getAvailableActionsRequest inValue = new PolarionPlug.TrackerApi.getAvailableActionsRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableActionsAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the lookup of option ids that are available for one work item, as opposed to
        /// the project-wide All variants.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getAvailableEnumOptionIdsForId(PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest request) {
            return base.Channel.getAvailableEnumOptionIdsForId(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="enumID">Required.</param>
        /// <returns>
        /// Optional.
        /// </returns>
        public PolarionPlug.TrackerApi.EnumOptionId[] getAvailableEnumOptionIdsForId(string workitemURI, string enumID) {
            // This variant takes a work item URI in place of the project id; the enum is named
            // through the enumID field.
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest inValue = new PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableEnumOptionIdsForId(inValue);
            // The id array may be null, since the return is Optional, and is returned as received.
            return retVal.getAvailableEnumOptionIdsForIdReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member. It passes the task through.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getAvailableEnumOptionIdsForIdAsync(PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest request) {
            return base.Channel.getAvailableEnumOptionIdsForIdAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="enumID">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdResponse> getAvailableEnumOptionIdsForIdAsync(string workitemURI, string enumID) {
            // Same two-field request, returned as a task.
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest inValue = new PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableEnumOptionIdsForIdAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the work-item-scoped option-id lookup keyed by a key string.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getAvailableEnumOptionIdsForKey(PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest request) {
            return base.Channel.getAvailableEnumOptionIdsForKey(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="key">Required.</param>
        /// <returns>
        /// Optional.
        /// </returns>
        public PolarionPlug.TrackerApi.EnumOptionId[] getAvailableEnumOptionIdsForKey(string workitemURI, string key) {
            // The work item URI and key are copied without checks.
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableEnumOptionIdsForKey(inValue);
            // The possibly null EnumOptionId array is returned unchanged.
            return retVal.getAvailableEnumOptionIdsForKeyReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member, returning the channel task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getAvailableEnumOptionIdsForKeyAsync(PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest request) {
            return base.Channel.getAvailableEnumOptionIdsForKeyAsync(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <param name="key">Required.</param>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyResponse> getAvailableEnumOptionIdsForKeyAsync(string workitemURI, string key) {
            // Builds the same request and returns its task without unwrapping.
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForKeyRequest();
            inValue.workitemURI = workitemURI;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableEnumOptionIdsForKeyAsync(inValue);
        }
        
        /// <summary>
        /// Forwards the request for work items that link back to a given work item.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.TrackerApi.getBackLinkedWorkitemsResponse PolarionPlug.TrackerApi.TrackerWebService.getBackLinkedWorkitems(PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest request) {
            return base.Channel.getBackLinkedWorkitems(request);
        }
        
        /// <param name="workitemURI">Required.</param>
        /// <returns>
        /// Optional.
        /// </returns>
        public PolarionPlug.TrackerApi.LinkedWorkItem[] getBackLinkedWorkitems(string workitemURI) {
            // The single work item URI is the target whose incoming links are requested.
            PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest inValue = new PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest();
            inValue.workitemURI = workitemURI;
            PolarionPlug.TrackerApi.getBackLinkedWorkitemsResponse retVal = ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getBackLinkedWorkitems(inValue);
            // The LinkedWorkItem array is Optional and may come back null. Callers should treat
            // null and empty alike before iterating over it.
            return retVal.getBackLinkedWorkitemsReturn;
        }
        
        /// <summary>
        /// Asynchronous explicit member that returns the channel task unchanged. Callers reach it
        /// through a TrackerWebService reference and must read getBackLinkedWorkitemsReturn from
        /// the awaited response.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getBackLinkedWorkitemsResponse> PolarionPlug.TrackerApi.TrackerWebService.getBackLinkedWorkitemsAsync(PolarionPlug.TrackerApi.getBackLinkedWorkitemsRequest request) {
            return base.Channel.getBackLinkedWorkitemsAsync(request);
        }
    }
}
