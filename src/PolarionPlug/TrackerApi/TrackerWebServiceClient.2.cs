/*
 * Lets callers invoke each remote operation of a tracker web service either with plain arguments
 * or with a prebuilt request message. An operation can appear as up to four members: a synchronous
 * and an asynchronous explicit interface member, each handing a request object straight to the
 * channel that ClientBase holds, plus a public synchronous and asynchronous overload. Each public
 * overload packs its loose arguments into a new request and reaches the matching interface member
 * through a cast of this. Data flows from arguments into a request object, across the channel, and
 * back as a response object. The synchronous overloads unpack that response's single return field,
 * or return nothing for void operations. This part keeps no state of its own beyond what the base
 * class manages.
 */
namespace PolarionPlug.TrackerApi {
    using System;
    
    
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService {
        
        /// <summary>
        /// Packs the parent URI and the reply text into a fresh createDocumentCommentReplyRequest
        /// and returns only the string held in the response's return field. The wrapper checks
        /// neither argument, so a null parentURI or text travels into the request unchanged, and
        /// whatever the channel does with it decides the outcome.
        /// </summary>
        public string createDocumentCommentReply(string parentURI, Text text) {
            createDocumentCommentReplyRequest inValue = new createDocumentCommentReplyRequest();
            inValue.parentURI = parentURI;
            inValue.text = text;
            // The cast to TrackerWebService is what reaches the explicit interface member that
            // takes a request object. Called on the class type,
            // createDocumentCommentReply(inValue) would match only the public overloads, whose
            // parameter lists don't fit a single request argument.
            createDocumentCommentReplyResponse retVal = ((TrackerWebService)(this)).createDocumentCommentReply(inValue);
            return retVal.createDocumentCommentReplyReturn;
        }
        
        /// <summary>
        /// Marked Advanced so that editors honouring EditorBrowsable may hide this request-object
        /// form from completion lists and steer callers toward the argument overloads. The
        /// attribute has no effect at run time.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createDocumentCommentReplyResponse> PolarionPlug.TrackerApi.TrackerWebService.createDocumentCommentReplyAsync(PolarionPlug.TrackerApi.createDocumentCommentReplyRequest request) {
            // base.Channel is the proxy ClientBase builds for its endpoint. The task is returned
            // without awaiting, so completion, faults and the response message all reach the
            // caller through it.
            return base.Channel.createDocumentCommentReplyAsync(request);
        }
        
        /// <summary>
        /// Builds the same request as the synchronous overload but returns the whole response
        /// message rather than the string inside it. An awaiting caller must read
        /// createDocumentCommentReplyReturn from the result.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createDocumentCommentReplyResponse> createDocumentCommentReplyAsync(string parentURI, Text text) {
            PolarionPlug.TrackerApi.createDocumentCommentReplyRequest inValue = new PolarionPlug.TrackerApi.createDocumentCommentReplyRequest();
            inValue.parentURI = parentURI;
            inValue.text = text;
            // Goes through the same interface cast as the synchronous path, so every public
            // overload reaches the channel only by way of an explicit member.
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createDocumentCommentReplyAsync(inValue);
        }
        
        /// <summary>
        /// This is the member that the seven-argument createModule overload below ends up calling.
        /// A caller holding a ready createModuleRequest can use it directly through the interface
        /// type.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createModuleResponse PolarionPlug.TrackerApi.TrackerWebService.createModule(createModuleRequest request) {
            return base.Channel.createModule(request);
        }
        
        /// <summary>
        /// Copies all seven arguments one to one into same-named request fields and returns the
        /// string from createModuleReturn. For example, createModule("p1", "Specs", "Design",
        /// types, role, true, null) yields a request with projectId "p1", location "Specs",
        /// moduleName "Design", parentToChild true and homePageContent null. Nulls and empty arrays
        /// are passed on without inspection.
        /// </summary>
        public string createModule(string projectId, string location, string moduleName, EnumOptionId[] allowedWITypes, EnumOptionId structureLinkRole, bool parentToChild, string homePageContent) {
            createModuleRequest inValue = new createModuleRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.moduleName = moduleName;
            // The array reference is assigned as is; this method neither copies nor filters the
            // allowed types.
            inValue.allowedWITypes = allowedWITypes;
            inValue.structureLinkRole = structureLinkRole;
            // parentToChild is a bool, so unlike the reference-typed fields it always holds a
            // concrete value in the request, and passing false still sets one.
            inValue.parentToChild = parentToChild;
            inValue.homePageContent = homePageContent;
            // Only createModuleReturn leaves this method. A caller that needs the full response
            // object has to go through the request-object member instead.
            createModuleResponse retVal = ((TrackerWebService)(this)).createModule(inValue);
            return retVal.createModuleReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createModuleResponse> PolarionPlug.TrackerApi.TrackerWebService.createModuleAsync(PolarionPlug.TrackerApi.createModuleRequest request) {
            // Hands the request to the channel's async operation and returns its task untouched;
            // no continuation runs here.
            return base.Channel.createModuleAsync(request);
        }
        
        /// <summary>
        /// Packs the fields in the same order as the synchronous overload. The two overloads build
        /// their requests independently, so a change to one has to be mirrored in the other.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createModuleResponse> createModuleAsync(string projectId, string location, string moduleName, EnumOptionId[] allowedWITypes, EnumOptionId structureLinkRole, bool parentToChild, string homePageContent) {
            PolarionPlug.TrackerApi.createModuleRequest inValue = new PolarionPlug.TrackerApi.createModuleRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.moduleName = moduleName;
            inValue.allowedWITypes = allowedWITypes;
            inValue.structureLinkRole = structureLinkRole;
            inValue.parentToChild = parentToChild;
            inValue.homePageContent = homePageContent;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createModuleAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createWorkItemResponse PolarionPlug.TrackerApi.TrackerWebService.createWorkItem(createWorkItemRequest request) {
            // Forwards a prebuilt createWorkItemRequest to the channel and returns the response as
            // received.
            return base.Channel.createWorkItem(request);
        }
        
        /// <summary>
        /// Wraps a single WorkItem in a request and returns the string in createWorkItemReturn. The
        /// WorkItem is placed in the request by reference, and none of its fields are read or
        /// checked here.
        /// </summary>
        public string createWorkItem(WorkItem content) {
            createWorkItemRequest inValue = new createWorkItemRequest();
            inValue.content = content;
            createWorkItemResponse retVal = ((TrackerWebService)(this)).createWorkItem(inValue);
            return retVal.createWorkItemReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkItemResponse> PolarionPlug.TrackerApi.TrackerWebService.createWorkItemAsync(PolarionPlug.TrackerApi.createWorkItemRequest request) {
            return base.Channel.createWorkItemAsync(request);
        }
        
        /// <summary>
        /// Same single-field request as the synchronous version, but the caller receives a task of
        /// the full createWorkItemResponse.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkItemResponse> createWorkItemAsync(WorkItem content) {
            PolarionPlug.TrackerApi.createWorkItemRequest inValue = new PolarionPlug.TrackerApi.createWorkItemRequest();
            inValue.content = content;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkItemAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createWorkItemInModuleResponse PolarionPlug.TrackerApi.TrackerWebService.createWorkItemInModule(createWorkItemInModuleRequest request) {
            // Request-object entry point for adding a work item inside a module; the argument
            // overloads below route through it.
            return base.Channel.createWorkItemInModule(request);
        }
        
        /// <summary>
        /// Maps moduleURI, parentWorkItemURI and workItem in parameter order to same-named request
        /// fields. Both URIs are strings, so swapping them still compiles, and only the argument
        /// order keeps them apart.
        /// </summary>
        public string createWorkItemInModule(string moduleURI, string parentWorkItemURI, WorkItem workItem) {
            createWorkItemInModuleRequest inValue = new createWorkItemInModuleRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.workItem = workItem;
            createWorkItemInModuleResponse retVal = ((TrackerWebService)(this)).createWorkItemInModule(inValue);
            return retVal.createWorkItemInModuleReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkItemInModuleResponse> PolarionPlug.TrackerApi.TrackerWebService.createWorkItemInModuleAsync(PolarionPlug.TrackerApi.createWorkItemInModuleRequest request) {
            return base.Channel.createWorkItemInModuleAsync(request);
        }
        
        /// <summary>
        /// Builds the same three-field request as the synchronous overload and returns the
        /// channel's task carrying createWorkItemInModuleResponse.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkItemInModuleResponse> createWorkItemInModuleAsync(string moduleURI, string parentWorkItemURI, WorkItem workItem) {
            PolarionPlug.TrackerApi.createWorkItemInModuleRequest inValue = new PolarionPlug.TrackerApi.createWorkItemInModuleRequest();
            inValue.moduleURI = moduleURI;
            inValue.parentWorkItemURI = parentWorkItemURI;
            inValue.workItem = workItem;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkItemInModuleAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createWorkRecordResponse PolarionPlug.TrackerApi.TrackerWebService.createWorkRecord(createWorkRecordRequest request) {
            // Passes the request straight through; the response type exists even though this
            // operation's argument overload returns void.
            return base.Channel.createWorkRecord(request);
        }
        
        /// <summary>
        /// Returns nothing. The response is received but none of it reaches the caller, so a normal
        /// return is the only sign the call went through, and failures reported by the channel
        /// surface as exceptions.
        /// </summary>
        public void createWorkRecord(string workitemURI, User user, System.DateTime date, string timeSpent) {
            createWorkRecordRequest inValue = new createWorkRecordRequest();
            inValue.workitemURI = workitemURI;
            inValue.user = user;
            // date is a value type and timeSpent is free text. Neither is converted or validated
            // here, so the string the caller passes is sent as the time spent.
            inValue.date = date;
            inValue.timeSpent = timeSpent;
            createWorkRecordResponse retVal = ((TrackerWebService)(this)).createWorkRecord(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkRecordResponse> PolarionPlug.TrackerApi.TrackerWebService.createWorkRecordAsync(PolarionPlug.TrackerApi.createWorkRecordRequest request) {
            return base.Channel.createWorkRecordAsync(request);
        }
        
        /// <summary>
        /// Unlike the void synchronous form, this returns a task of the full response, which
        /// completes when the channel finishes the exchange.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkRecordResponse> createWorkRecordAsync(string workitemURI, User user, System.DateTime date, string timeSpent) {
            PolarionPlug.TrackerApi.createWorkRecordRequest inValue = new PolarionPlug.TrackerApi.createWorkRecordRequest();
            inValue.workitemURI = workitemURI;
            inValue.user = user;
            inValue.date = date;
            inValue.timeSpent = timeSpent;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkRecordAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createWorkRecordWithTypeAndCommentResponse PolarionPlug.TrackerApi.TrackerWebService.createWorkRecordWithTypeAndComment(createWorkRecordWithTypeAndCommentRequest request) {
            // Forwards the six-field work record request to the channel unchanged.
            return base.Channel.createWorkRecordWithTypeAndComment(request);
        }
        
        /// <summary>
        /// Adds a type option and a comment to createWorkRecord's four inputs. The type sits
        /// between date and timeSpent, following the parameter list, so argument positions differ
        /// from the shorter overload.
        /// </summary>
        public void createWorkRecordWithTypeAndComment(string workitemURI, User user, System.DateTime date, EnumOptionId type, string timeSpent, string comment) {
            createWorkRecordWithTypeAndCommentRequest inValue = new createWorkRecordWithTypeAndCommentRequest();
            inValue.workitemURI = workitemURI;
            inValue.user = user;
            inValue.date = date;
            // type is an EnumOptionId object and is stored by reference; a null type is not
            // replaced or checked.
            inValue.type = type;
            inValue.timeSpent = timeSpent;
            inValue.comment = comment;
            createWorkRecordWithTypeAndCommentResponse retVal = ((TrackerWebService)(this)).createWorkRecordWithTypeAndComment(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentResponse> PolarionPlug.TrackerApi.TrackerWebService.createWorkRecordWithTypeAndCommentAsync(PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest request) {
            return base.Channel.createWorkRecordWithTypeAndCommentAsync(request);
        }
        
        /// <summary>
        /// Same six assignments as the synchronous method; the returned task yields the response
        /// that the void overload discards.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentResponse> createWorkRecordWithTypeAndCommentAsync(string workitemURI, User user, System.DateTime date, EnumOptionId type, string timeSpent, string comment) {
            PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest inValue = new PolarionPlug.TrackerApi.createWorkRecordWithTypeAndCommentRequest();
            inValue.workitemURI = workitemURI;
            inValue.user = user;
            inValue.date = date;
            inValue.type = type;
            inValue.timeSpent = timeSpent;
            inValue.comment = comment;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).createWorkRecordWithTypeAndCommentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        deleteAttachmentResponse PolarionPlug.TrackerApi.TrackerWebService.deleteAttachment(deleteAttachmentRequest request) {
            // Request-object form of attachment deletion, passed to the channel as is.
            return base.Channel.deleteAttachment(request);
        }
        
        /// <summary>
        /// Identifies the attachment by its owning work item's URI together with its id. Both
        /// strings go into the request unchanged, and nothing is returned, so success shows only as
        /// the absence of an exception.
        /// </summary>
        public void deleteAttachment(string workitemURI, string id) {
            deleteAttachmentRequest inValue = new deleteAttachmentRequest();
            inValue.workitemURI = workitemURI;
            inValue.id = id;
            deleteAttachmentResponse retVal = ((TrackerWebService)(this)).deleteAttachment(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteAttachmentResponse> PolarionPlug.TrackerApi.TrackerWebService.deleteAttachmentAsync(PolarionPlug.TrackerApi.deleteAttachmentRequest request) {
            return base.Channel.deleteAttachmentAsync(request);
        }
        
        /// <summary>
        /// Asynchronous attachment deletion; awaiting the task is how a caller learns the call
        /// finished.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteAttachmentResponse> deleteAttachmentAsync(string workitemURI, string id) {
            PolarionPlug.TrackerApi.deleteAttachmentRequest inValue = new PolarionPlug.TrackerApi.deleteAttachmentRequest();
            inValue.workitemURI = workitemURI;
            inValue.id = id;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteAttachmentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        deleteBaselineResponse PolarionPlug.TrackerApi.TrackerWebService.deleteBaseline(deleteBaselineRequest request) {
            // Forwards the baseline deletion request straight to the channel.
            return base.Channel.deleteBaseline(request);
        }
        
        /// <summary>
        /// Sends a single baseline URI and returns nothing. An empty or null URI is not rejected
        /// here and reaches the request as given.
        /// </summary>
        public void deleteBaseline(string baselineURI) {
            deleteBaselineRequest inValue = new deleteBaselineRequest();
            inValue.baselineURI = baselineURI;
            deleteBaselineResponse retVal = ((TrackerWebService)(this)).deleteBaseline(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteBaselineResponse> PolarionPlug.TrackerApi.TrackerWebService.deleteBaselineAsync(PolarionPlug.TrackerApi.deleteBaselineRequest request) {
            return base.Channel.deleteBaselineAsync(request);
        }
        
        /// <summary>
        /// One-field request like the synchronous form, returned as the channel's task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteBaselineResponse> deleteBaselineAsync(string baselineURI) {
            PolarionPlug.TrackerApi.deleteBaselineRequest inValue = new PolarionPlug.TrackerApi.deleteBaselineRequest();
            inValue.baselineURI = baselineURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteBaselineAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        deleteModuleResponse PolarionPlug.TrackerApi.TrackerWebService.deleteModule(deleteModuleRequest request) {
            // Forwards the module deletion request to the channel without change.
            return base.Channel.deleteModule(request);
        }
        
        /// <summary>
        /// Deletes by module URI alone; the same URI format returned by createModule can be passed
        /// straight back here.
        /// </summary>
        public void deleteModule(string moduleURI) {
            deleteModuleRequest inValue = new deleteModuleRequest();
            inValue.moduleURI = moduleURI;
            deleteModuleResponse retVal = ((TrackerWebService)(this)).deleteModule(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteModuleResponse> PolarionPlug.TrackerApi.TrackerWebService.deleteModuleAsync(PolarionPlug.TrackerApi.deleteModuleRequest request) {
            return base.Channel.deleteModuleAsync(request);
        }
        
        /// <summary>
        /// Asynchronous counterpart of deleteModule, with the same single moduleURI field.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteModuleResponse> deleteModuleAsync(string moduleURI) {
            PolarionPlug.TrackerApi.deleteModuleRequest inValue = new PolarionPlug.TrackerApi.deleteModuleRequest();
            inValue.moduleURI = moduleURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteModuleAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        deleteWorkRecordResponse PolarionPlug.TrackerApi.TrackerWebService.deleteWorkRecord(deleteWorkRecordRequest request) {
            // Request-object form for removing a work record, passed to the channel unchanged.
            return base.Channel.deleteWorkRecord(request);
        }
        
        /// <summary>
        /// Needs both the work item URI and the work record URI. They fill workitemURI and
        /// workRecordURI in that order, and both are plain strings, so a swap is not caught at
        /// compile time.
        /// </summary>
        public void deleteWorkRecord(string workitemURI, string workRecordURI) {
            deleteWorkRecordRequest inValue = new deleteWorkRecordRequest();
            inValue.workitemURI = workitemURI;
            inValue.workRecordURI = workRecordURI;
            deleteWorkRecordResponse retVal = ((TrackerWebService)(this)).deleteWorkRecord(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteWorkRecordResponse> PolarionPlug.TrackerApi.TrackerWebService.deleteWorkRecordAsync(PolarionPlug.TrackerApi.deleteWorkRecordRequest request) {
            return base.Channel.deleteWorkRecordAsync(request);
        }
        
        /// <summary>
        /// Same two-field request, returned as a task rather than blocking the caller.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.deleteWorkRecordResponse> deleteWorkRecordAsync(string workitemURI, string workRecordURI) {
            PolarionPlug.TrackerApi.deleteWorkRecordRequest inValue = new PolarionPlug.TrackerApi.deleteWorkRecordRequest();
            inValue.workitemURI = workitemURI;
            inValue.workRecordURI = workRecordURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).deleteWorkRecordAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        doAutoSuspectResponse PolarionPlug.TrackerApi.TrackerWebService.doAutoSuspect(doAutoSuspectRequest request) {
            // Passes the request for the auto-suspect action directly to the channel.
            return base.Channel.doAutoSuspect(request);
        }
        
        /// <summary>
        /// Takes only a work item URI and returns nothing. Whatever the server changes is not
        /// reported back through this method.
        /// </summary>
        public void doAutoSuspect(string workitemURI) {
            doAutoSuspectRequest inValue = new doAutoSuspectRequest();
            inValue.workitemURI = workitemURI;
            doAutoSuspectResponse retVal = ((TrackerWebService)(this)).doAutoSuspect(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.doAutoSuspectResponse> PolarionPlug.TrackerApi.TrackerWebService.doAutoSuspectAsync(PolarionPlug.TrackerApi.doAutoSuspectRequest request) {
            return base.Channel.doAutoSuspectAsync(request);
        }
        
        /// <summary>
        /// Asynchronous form; its task carries doAutoSuspectResponse for callers that want the raw
        /// response.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.doAutoSuspectResponse> doAutoSuspectAsync(string workitemURI) {
            PolarionPlug.TrackerApi.doAutoSuspectRequest inValue = new PolarionPlug.TrackerApi.doAutoSuspectRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).doAutoSuspectAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        doAutoassignResponse PolarionPlug.TrackerApi.TrackerWebService.doAutoassign(doAutoassignRequest request) {
            // Passes the auto-assign request directly to the channel.
            return base.Channel.doAutoassign(request);
        }
        
        /// <summary>
        /// Same shape as doAutoSuspect: one work item URI in, nothing returned, errors arriving
        /// only as exceptions.
        /// </summary>
        public void doAutoassign(string workitemURI) {
            doAutoassignRequest inValue = new doAutoassignRequest();
            inValue.workitemURI = workitemURI;
            doAutoassignResponse retVal = ((TrackerWebService)(this)).doAutoassign(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.doAutoassignResponse> PolarionPlug.TrackerApi.TrackerWebService.doAutoassignAsync(PolarionPlug.TrackerApi.doAutoassignRequest request) {
            return base.Channel.doAutoassignAsync(request);
        }
        
        /// <summary>
        /// Wraps the work item URI and returns the channel's task for doAutoassign.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.doAutoassignResponse> doAutoassignAsync(string workitemURI) {
            PolarionPlug.TrackerApi.doAutoassignRequest inValue = new PolarionPlug.TrackerApi.doAutoassignRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).doAutoassignAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        editApprovalResponse PolarionPlug.TrackerApi.TrackerWebService.editApproval(editApprovalRequest request) {
            // Request-object form for changing an approval, forwarded as is.
            return base.Channel.editApproval(request);
        }
        
        /// <summary>
        /// The approvee is given as a plain string id rather than a User object, unlike the work
        /// record methods, and the new status as an EnumOptionId. All three values go into the
        /// request untouched.
        /// </summary>
        public void editApproval(string workitemURI, string approveeId, EnumOptionId status) {
            editApprovalRequest inValue = new editApprovalRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            inValue.status = status;
            editApprovalResponse retVal = ((TrackerWebService)(this)).editApproval(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.editApprovalResponse> PolarionPlug.TrackerApi.TrackerWebService.editApprovalAsync(PolarionPlug.TrackerApi.editApprovalRequest request) {
            return base.Channel.editApprovalAsync(request);
        }
        
        /// <summary>
        /// Builds the same three-field approval request and returns the channel's task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.editApprovalResponse> editApprovalAsync(string workitemURI, string approveeId, EnumOptionId status) {
            PolarionPlug.TrackerApi.editApprovalRequest inValue = new PolarionPlug.TrackerApi.editApprovalRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            inValue.status = status;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).editApprovalAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        generateHistoryResponse PolarionPlug.TrackerApi.TrackerWebService.generateHistory(generateHistoryRequest request) {
            // Forwards the history request and returns the response unchanged.
            return base.Channel.generateHistory(request);
        }
        
        /// <summary>
        /// Returns the Change array from generateHistoryReturn directly. The two string arrays are
        /// assigned by reference, so this method neither copies, sorts nor deduplicates the
        /// ignored-field or field-order lists, and either may be null.
        /// </summary>
        public Change[] generateHistory(string workitemURI, string[] ignoredFields, string[] fieldOrder) {
            generateHistoryRequest inValue = new generateHistoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.ignoredFields = ignoredFields;
            inValue.fieldOrder = fieldOrder;
            generateHistoryResponse retVal = ((TrackerWebService)(this)).generateHistory(inValue);
            return retVal.generateHistoryReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.generateHistoryResponse> PolarionPlug.TrackerApi.TrackerWebService.generateHistoryAsync(PolarionPlug.TrackerApi.generateHistoryRequest request) {
            return base.Channel.generateHistoryAsync(request);
        }
        
        /// <summary>
        /// Same packing as the synchronous form; the awaited result holds the Change array in
        /// generateHistoryReturn.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.generateHistoryResponse> generateHistoryAsync(string workitemURI, string[] ignoredFields, string[] fieldOrder) {
            PolarionPlug.TrackerApi.generateHistoryRequest inValue = new PolarionPlug.TrackerApi.generateHistoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.ignoredFields = ignoredFields;
            inValue.fieldOrder = fieldOrder;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).generateHistoryAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getActivityByGlobalIdResponse PolarionPlug.TrackerApi.TrackerWebService.getActivityByGlobalId(getActivityByGlobalIdRequest request) {
            // Request-object lookup of an activity, passed straight to the channel.
            return base.Channel.getActivityByGlobalId(request);
        }
        
        /// <summary>
        /// Looks up one Activity by its global id string and returns the object found in the
        /// response field, with no null check on that result.
        /// </summary>
        public Activity getActivityByGlobalId(string activityGlobalId) {
            getActivityByGlobalIdRequest inValue = new getActivityByGlobalIdRequest();
            inValue.activityGlobalId = activityGlobalId;
            getActivityByGlobalIdResponse retVal = ((TrackerWebService)(this)).getActivityByGlobalId(inValue);
            return retVal.getActivityByGlobalIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getActivityByGlobalIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getActivityByGlobalIdAsync(PolarionPlug.TrackerApi.getActivityByGlobalIdRequest request) {
            return base.Channel.getActivityByGlobalIdAsync(request);
        }
        
        /// <summary>
        /// Asynchronous activity lookup returning the full response message.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getActivityByGlobalIdResponse> getActivityByGlobalIdAsync(string activityGlobalId) {
            PolarionPlug.TrackerApi.getActivityByGlobalIdRequest inValue = new PolarionPlug.TrackerApi.getActivityByGlobalIdRequest();
            inValue.activityGlobalId = activityGlobalId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getActivityByGlobalIdAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAllEnumOptionIdsForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionIdsForId(getAllEnumOptionIdsForIdRequest request) {
            // Forwards the enum option id query for a project and enum id.
            return base.Channel.getAllEnumOptionIdsForId(request);
        }
        
        /// <summary>
        /// Maps projectID and enumId to same-named fields. Note the lowercase d in enumId here
        /// against enumID in getAllEnumOptionsForId, so code copied between the two won't compile
        /// without adjusting the field name.
        /// </summary>
        public EnumOptionId[] getAllEnumOptionIdsForId(string projectID, string enumId) {
            getAllEnumOptionIdsForIdRequest inValue = new getAllEnumOptionIdsForIdRequest();
            inValue.projectID = projectID;
            inValue.enumId = enumId;
            getAllEnumOptionIdsForIdResponse retVal = ((TrackerWebService)(this)).getAllEnumOptionIdsForId(inValue);
            return retVal.getAllEnumOptionIdsForIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionIdsForIdAsync(PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest request) {
            return base.Channel.getAllEnumOptionIdsForIdAsync(request);
        }
        
        /// <summary>
        /// Async form of the same project and enum id query.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdResponse> getAllEnumOptionIdsForIdAsync(string projectID, string enumId) {
            PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionIdsForIdRequest();
            inValue.projectID = projectID;
            inValue.enumId = enumId;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionIdsForIdAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAllEnumOptionIdsForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionIdsForKey(getAllEnumOptionIdsForKeyRequest request) {
            // Forwards the key-based enum option id query unchanged.
            return base.Channel.getAllEnumOptionIdsForKey(request);
        }
        
        /// <summary>
        /// Same shape as the id-based query, but selects the enum by key and stores it in the key
        /// field; the return is again EnumOptionId[].
        /// </summary>
        public EnumOptionId[] getAllEnumOptionIdsForKey(string projectID, string key) {
            getAllEnumOptionIdsForKeyRequest inValue = new getAllEnumOptionIdsForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            getAllEnumOptionIdsForKeyResponse retVal = ((TrackerWebService)(this)).getAllEnumOptionIdsForKey(inValue);
            return retVal.getAllEnumOptionIdsForKeyReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionIdsForKeyAsync(PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest request) {
            return base.Channel.getAllEnumOptionIdsForKeyAsync(request);
        }
        
        /// <summary>
        /// Key-based query returned as the channel's task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyResponse> getAllEnumOptionIdsForKeyAsync(string projectID, string key) {
            PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionIdsForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionIdsForKeyAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAllEnumOptionsForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionsForId(getAllEnumOptionsForIdRequest request) {
            // Request-object form for fetching full enum options rather than their ids.
            return base.Channel.getAllEnumOptionsForId(request);
        }
        
        /// <summary>
        /// Returns EnumOption[] instead of EnumOptionId[], the only difference from
        /// getAllEnumOptionIdsForId besides the enumID field name's casing.
        /// </summary>
        public EnumOption[] getAllEnumOptionsForId(string projectID, string enumID) {
            getAllEnumOptionsForIdRequest inValue = new getAllEnumOptionsForIdRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            getAllEnumOptionsForIdResponse retVal = ((TrackerWebService)(this)).getAllEnumOptionsForId(inValue);
            return retVal.getAllEnumOptionsForIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionsForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionsForIdAsync(PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest request) {
            return base.Channel.getAllEnumOptionsForIdAsync(request);
        }
        
        /// <summary>
        /// Asynchronous full-option query by enum id.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionsForIdResponse> getAllEnumOptionsForIdAsync(string projectID, string enumID) {
            PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionsForIdRequest();
            inValue.projectID = projectID;
            inValue.enumID = enumID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionsForIdAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAllEnumOptionsForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionsForKey(getAllEnumOptionsForKeyRequest request) {
            // Passes the key-based full-option request to the channel.
            return base.Channel.getAllEnumOptionsForKey(request);
        }
        
        /// <summary>
        /// Key-based counterpart of getAllEnumOptionsForId, returning the EnumOption array from the
        /// response field.
        /// </summary>
        public EnumOption[] getAllEnumOptionsForKey(string projectID, string key) {
            getAllEnumOptionsForKeyRequest inValue = new getAllEnumOptionsForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            getAllEnumOptionsForKeyResponse retVal = ((TrackerWebService)(this)).getAllEnumOptionsForKey(inValue);
            return retVal.getAllEnumOptionsForKeyReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionsForKeyResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllEnumOptionsForKeyAsync(PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest request) {
            return base.Channel.getAllEnumOptionsForKeyAsync(request);
        }
        
        /// <summary>
        /// Async key-based full-option query, returned without awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllEnumOptionsForKeyResponse> getAllEnumOptionsForKeyAsync(string projectID, string key) {
            PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest inValue = new PolarionPlug.TrackerApi.getAllEnumOptionsForKeyRequest();
            inValue.projectID = projectID;
            inValue.key = key;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllEnumOptionsForKeyAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAllowedApproversResponse PolarionPlug.TrackerApi.TrackerWebService.getAllowedApprovers(getAllowedApproversRequest request) {
            // Request-object form for listing allowed approvers.
            return base.Channel.getAllowedApprovers(request);
        }
        
        /// <summary>
        /// Returns the User array from getAllowedApproversReturn for the given work item, as
        /// received and with no filtering on the client side.
        /// </summary>
        public User[] getAllowedApprovers(string workitemURI) {
            getAllowedApproversRequest inValue = new getAllowedApproversRequest();
            inValue.workitemURI = workitemURI;
            getAllowedApproversResponse retVal = ((TrackerWebService)(this)).getAllowedApprovers(inValue);
            return retVal.getAllowedApproversReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllowedApproversResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllowedApproversAsync(PolarionPlug.TrackerApi.getAllowedApproversRequest request) {
            return base.Channel.getAllowedApproversAsync(request);
        }
        
        /// <summary>
        /// Asynchronous approver listing, one URI field in the request.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllowedApproversResponse> getAllowedApproversAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getAllowedApproversRequest inValue = new PolarionPlug.TrackerApi.getAllowedApproversRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllowedApproversAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAllowedAssigneesResponse PolarionPlug.TrackerApi.TrackerWebService.getAllowedAssignees(getAllowedAssigneesRequest request) {
            // Request-object form for listing allowed assignees.
            return base.Channel.getAllowedAssignees(request);
        }
        
        /// <summary>
        /// Same shape as getAllowedApprovers but reads getAllowedAssigneesReturn; the two differ
        /// only in operation and field names.
        /// </summary>
        public User[] getAllowedAssignees(string workitemURI) {
            getAllowedAssigneesRequest inValue = new getAllowedAssigneesRequest();
            inValue.workitemURI = workitemURI;
            getAllowedAssigneesResponse retVal = ((TrackerWebService)(this)).getAllowedAssignees(inValue);
            return retVal.getAllowedAssigneesReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllowedAssigneesResponse> PolarionPlug.TrackerApi.TrackerWebService.getAllowedAssigneesAsync(PolarionPlug.TrackerApi.getAllowedAssigneesRequest request) {
            return base.Channel.getAllowedAssigneesAsync(request);
        }
        
        /// <summary>
        /// Asynchronous assignee listing returning the channel's task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAllowedAssigneesResponse> getAllowedAssigneesAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getAllowedAssigneesRequest inValue = new PolarionPlug.TrackerApi.getAllowedAssigneesRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAllowedAssigneesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAvailableActionsResponse PolarionPlug.TrackerApi.TrackerWebService.getAvailableActions(getAvailableActionsRequest request) {
            // Forwards the request for the workflow actions of a work item.
            return base.Channel.getAvailableActions(request);
        }
        
        /// <summary>
        /// Returns the WorkflowAction array for one work item URI, taken directly from the response
        /// field.
        /// </summary>
        public WorkflowAction[] getAvailableActions(string workitemURI) {
            getAvailableActionsRequest inValue = new getAvailableActionsRequest();
            inValue.workitemURI = workitemURI;
            getAvailableActionsResponse retVal = ((TrackerWebService)(this)).getAvailableActions(inValue);
            return retVal.getAvailableActionsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableActionsResponse> PolarionPlug.TrackerApi.TrackerWebService.getAvailableActionsAsync(PolarionPlug.TrackerApi.getAvailableActionsRequest request) {
            return base.Channel.getAvailableActionsAsync(request);
        }
        
        /// <summary>
        /// Async form; the result's getAvailableActionsReturn holds the actions.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableActionsResponse> getAvailableActionsAsync(string workitemURI) {
            PolarionPlug.TrackerApi.getAvailableActionsRequest inValue = new PolarionPlug.TrackerApi.getAvailableActionsRequest();
            inValue.workitemURI = workitemURI;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableActionsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAvailableEnumOptionIdsForIdResponse PolarionPlug.TrackerApi.TrackerWebService.getAvailableEnumOptionIdsForId(getAvailableEnumOptionIdsForIdRequest request) {
            // Request-object form of the per-work-item enum option id query.
            return base.Channel.getAvailableEnumOptionIdsForId(request);
        }
        
        /// <summary>
        /// Unlike getAllEnumOptionIdsForId, this is scoped by workitemURI instead of projectID, so
        /// it returns only the ids available for that work item.
        /// </summary>
        public EnumOptionId[] getAvailableEnumOptionIdsForId(string workitemURI, string enumID) {
            getAvailableEnumOptionIdsForIdRequest inValue = new getAvailableEnumOptionIdsForIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            getAvailableEnumOptionIdsForIdResponse retVal = ((TrackerWebService)(this)).getAvailableEnumOptionIdsForId(inValue);
            return retVal.getAvailableEnumOptionIdsForIdReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdResponse> PolarionPlug.TrackerApi.TrackerWebService.getAvailableEnumOptionIdsForIdAsync(PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest request) {
            return base.Channel.getAvailableEnumOptionIdsForIdAsync(request);
        }
        
        /// <summary>
        /// Same two-field request as the synchronous form, handed to the channel as a task.
        /// </summary>
        public System.Threading.Tasks.Task<PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdResponse> getAvailableEnumOptionIdsForIdAsync(string workitemURI, string enumID) {
            PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest inValue = new PolarionPlug.TrackerApi.getAvailableEnumOptionIdsForIdRequest();
            inValue.workitemURI = workitemURI;
            inValue.enumID = enumID;
            return ((PolarionPlug.TrackerApi.TrackerWebService)(this)).getAvailableEnumOptionIdsForIdAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getAvailableEnumOptionIdsForKeyResponse PolarionPlug.TrackerApi.TrackerWebService.getAvailableEnumOptionIdsForKey(getAvailableEnumOptionIdsForKeyRequest request) {
            // Passes the key-based per-work-item query request straight to the channel and returns
            // the response as received.
            return base.Channel.getAvailableEnumOptionIdsForKey(request);
        }
    }
}
