// The SOAP service contract of the Polarion TrackerWebService that the generated client implements and
// the tree lacks, written from the client's operations (document/literal, wrapped messages).
namespace PolarionPlug.TrackerApi
{
    /// <summary>
    /// Declares the WCF contract that a client channel uses to call the TrackerWebService over
    /// SOAP. Every operation takes one request message object and returns one response message
    /// object, and each comes in a blocking form and a Task-returning form. The contract's
    /// Namespace is the XML namespace of its messages, and ConfigurationName is the name an
    /// endpoint's contract setting must match for configuration to bind to this interface. Every
    /// operation sends an empty Action, accepts any reply action and is serialized through
    /// XmlSerializer with fault support, so all request and response types must be
    /// XmlSerializer-compatible. A blocking method and its Async twin describe one wire operation,
    /// and either can be called on the same channel.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://ws.polarion.com/TrackerWebService", ConfigurationName = "PolarionPlug.TrackerApi.TrackerWebService")]
    internal interface TrackerWebService
    {
        /// <summary>
        /// Sends an addApproveeRequest as the whole message and blocks the calling thread until an
        /// addApproveeResponse is read or the binding's send timeout expires.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addApproveeResponse addApprovee(addApproveeRequest request);

        /// <summary>
        /// WCF strips the Async suffix, so this and addApprovee form one operation; their response
        /// types must match or loading the contract throws InvalidOperationException.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addApproveeResponse> addApproveeAsync(addApproveeRequest request);

        /// <summary>
        /// The empty Action means no SOAP action names this call, so only the addAssigneeRequest
        /// body element tells the service which operation is meant.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addAssigneeResponse addAssignee(addAssigneeRequest request);

        /// <summary>
        /// Faults and communication errors for addAssignee reach the caller as exceptions when this
        /// task is awaited, instead of blocking a thread.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addAssigneeResponse> addAssigneeAsync(addAssigneeRequest request);

        /// <summary>
        /// ReplyAction "*" lets the client accept the addCategoryResponse whatever Action the reply
        /// message carries.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addCategoryResponse addCategory(addCategoryRequest request);

        /// <summary>
        /// Pairs with addCategory through the shared name, so both members must keep the same
        /// attributes and request type for the pairing to hold.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addCategoryResponse> addCategoryAsync(addCategoryRequest request);

        /// <summary>
        /// SupportFaults makes XmlSerializer read fault details; no FaultContract is declared, so a
        /// server fault from addComment arrives as an untyped FaultException.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addCommentResponse addComment(addCommentRequest request);

        /// <summary>
        /// Returns a Task that completes with the addCommentResponse once the reply is parsed;
        /// awaiting it is the only point where its errors surface.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addCommentResponse> addCommentAsync(addCommentRequest request);

        /// <summary>
        /// addCommentToActivity sends its own request type, so changing its fields changes only
        /// this operation's body and no other member's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addCommentToActivityResponse addCommentToActivity(addCommentToActivityRequest request);

        /// <summary>
        /// Async twin of addCommentToActivity; both members share one operation name on the wire
        /// after WCF removes the Async suffix.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addCommentToActivityResponse> addCommentToActivityAsync(addCommentToActivityRequest request);

        /// <summary>
        /// Blocks until the addExternalLinkedRevisionResponse is deserialized; an unreadable reply
        /// throws here rather than returning a partial object.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addExternalLinkedRevisionResponse addExternalLinkedRevision(addExternalLinkedRevisionRequest request);

        /// <summary>
        /// Shares addExternalLinkedRevision's operation, so calling either form sends the same
        /// message body for the same request object.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addExternalLinkedRevisionResponse> addExternalLinkedRevisionAsync(addExternalLinkedRevisionRequest request);

        /// <summary>
        /// addExternallyLinkedItem differs in spelling from addExternalLinkedRevision, and each
        /// name maps to its own request and response types, so the two are not interchangeable.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addExternallyLinkedItemResponse addExternallyLinkedItem(addExternallyLinkedItemRequest request);

        /// <summary>
        /// Awaiting the task rethrows any FaultException from addExternallyLinkedItem; the call
        /// does not block the thread while the reply is pending.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addExternallyLinkedItemResponse> addExternallyLinkedItemAsync(addExternallyLinkedItemRequest request);

        /// <summary>
        /// With an empty Action, the body element of addHyperlinkRequest is the only thing that
        /// identifies this call to the service.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addHyperlinkResponse addHyperlink(addHyperlinkRequest request);

        /// <summary>
        /// Task-based form of addHyperlink; its return type must stay Task of addHyperlinkResponse
        /// to remain paired with the blocking method.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addHyperlinkResponse> addHyperlinkAsync(addHyperlinkRequest request);

        /// <summary>
        /// addLinkedItem returns its response object as-is, so callers unpack results from
        /// addLinkedItemResponse rather than from a plain value.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addLinkedItemResponse addLinkedItem(addLinkedItemRequest request);

        /// <summary>
        /// WCF maps this and addLinkedItem to one operation, so only one of them needs to be called
        /// per request.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addLinkedItemResponse> addLinkedItemAsync(addLinkedItemRequest request);

        /// <summary>
        /// addLinkedItemWithRev uses a request type separate from addLinkedItem's, so the two
        /// operations can carry different fields.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addLinkedItemWithRevResponse addLinkedItemWithRev(addLinkedItemWithRevRequest request);

        /// <summary>
        /// Async twin of addLinkedItemWithRev; exceptions arrive through the returned task instead
        /// of at the call site.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addLinkedItemWithRevResponse> addLinkedItemWithRevAsync(addLinkedItemWithRevRequest request);

        /// <summary>
        /// Blocks until addLinkedOslcItemResponse is read; a fault body is deserialized with
        /// XmlSerializer because SupportFaults is true.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addLinkedOslcItemResponse addLinkedOslcItem(addLinkedOslcItemRequest request);

        /// <summary>
        /// Pairs with addLinkedOslcItem through the stripped Async suffix, so both share request,
        /// response, Action and ReplyAction.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addLinkedOslcItemResponse> addLinkedOslcItemAsync(addLinkedOslcItemRequest request);

        /// <summary>
        /// addLinkedRevision accepts any reply action because of ReplyAction "*", so a reply with
        /// an unexpected Action header is not rejected for that reason.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addLinkedRevisionResponse addLinkedRevision(addLinkedRevisionRequest request);

        /// <summary>
        /// Task-returning form of addLinkedRevision; it leaves the calling thread free while the
        /// reply is pending.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addLinkedRevisionResponse> addLinkedRevisionAsync(addLinkedRevisionRequest request);

        /// <summary>
        /// The name addPlaningContraint is the operation name sent on the wire, so it must stay
        /// exactly as spelled to keep matching its request and response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        addPlaningContraintResponse addPlaningContraint(addPlaningContraintRequest request);

        /// <summary>
        /// Async twin of addPlaningContraint; the prefix before Async must equal the blocking
        /// method's name letter for letter or the two stop pairing.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<addPlaningContraintResponse> addPlaningContraintAsync(addPlaningContraintRequest request);

        /// <summary>
        /// canCommentActivity still sends a full request message and waits for a full response
        /// message, like every member here.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        canCommentActivityResponse canCommentActivity(canCommentActivityRequest request);

        /// <summary>
        /// Awaiting this task yields the canCommentActivityResponse; read the answer from that
        /// object, not from the task itself.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<canCommentActivityResponse> canCommentActivityAsync(canCommentActivityRequest request);

        /// <summary>
        /// The long name canCurrentUserAddCommentToActivity is the operation name, and its request
        /// type is separate from canCommentActivity's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        canCurrentUserAddCommentToActivityResponse canCurrentUserAddCommentToActivity(canCurrentUserAddCommentToActivityRequest request);

        /// <summary>
        /// Async twin of canCurrentUserAddCommentToActivity, sharing its operation and message
        /// types after the suffix is stripped.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<canCurrentUserAddCommentToActivityResponse> canCurrentUserAddCommentToActivityAsync(canCurrentUserAddCommentToActivityRequest request);

        /// <summary>
        /// createAttachment sends whatever its request object holds through XmlSerializer, so any
        /// binary content must be in a form that serializer can write.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createAttachmentResponse createAttachment(createAttachmentRequest request);

        /// <summary>
        /// Task-based createAttachment; exceptions from large or failed transfers surface only when
        /// the task is awaited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createAttachmentResponse> createAttachmentAsync(createAttachmentRequest request);

        /// <summary>
        /// createBaseline blocks until createBaselineResponse is read; an untyped FaultException is
        /// thrown here on a server fault.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createBaselineResponse createBaseline(createBaselineRequest request);

        /// <summary>
        /// Shares one operation with createBaseline, so the response type in Task must stay
        /// createBaselineResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createBaselineResponse> createBaselineAsync(createBaselineRequest request);

        /// <summary>
        /// createComment and createCommentNew are separate operations with separate message types;
        /// this contract gives no other link between them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createCommentResponse createComment(createCommentRequest request);

        /// <summary>
        /// Async twin of createComment; the empty Action is sent the same way as in the blocking
        /// form.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createCommentResponse> createCommentAsync(createCommentRequest request);

        /// <summary>
        /// createCommentNew has its own request and response types, so its body element alone
        /// identifies it given the empty Action.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createCommentNewResponse createCommentNew(createCommentNewRequest request);

        /// <summary>
        /// Task-returning form of createCommentNew that pairs with it through the shared name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createCommentNewResponse> createCommentNewAsync(createCommentNewRequest request);

        /// <summary>
        /// createDocument blocks the calling thread until createDocumentResponse is read or the
        /// call times out.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createDocumentResponse createDocument(createDocumentRequest request);

        /// <summary>
        /// Async twin of createDocument; awaiting the task rethrows faults as FaultException.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createDocumentResponse> createDocumentAsync(createDocumentRequest request);

        /// <summary>
        /// createDocumentComment has message types distinct from createComment's, so the two must
        /// not be swapped at call sites.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createDocumentCommentResponse createDocumentComment(createDocumentCommentRequest request);

        /// <summary>
        /// Task form of createDocumentComment; the attributes here match the blocking form so both
        /// load as one operation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createDocumentCommentResponse> createDocumentCommentAsync(createDocumentCommentRequest request);

        /// <summary>
        /// createDocumentCommentReferringWI is named exactly as the wire operation, suffix
        /// included, and pairs only with its own Async form.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createDocumentCommentReferringWIResponse createDocumentCommentReferringWI(createDocumentCommentReferringWIRequest request);

        /// <summary>
        /// Async twin of createDocumentCommentReferringWI; its result comes as
        /// createDocumentCommentReferringWIResponse once awaited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createDocumentCommentReferringWIResponse> createDocumentCommentReferringWIAsync(createDocumentCommentReferringWIRequest request);

        /// <summary>
        /// createDocumentCommentReply sends its own request type, separate from the other
        /// document-comment operations.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createDocumentCommentReplyResponse createDocumentCommentReply(createDocumentCommentReplyRequest request);

        /// <summary>
        /// Awaiting this task surfaces any fault raised for createDocumentCommentReply.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createDocumentCommentReplyResponse> createDocumentCommentReplyAsync(createDocumentCommentReplyRequest request);

        /// <summary>
        /// createModule returns createModuleResponse; callers read results from that object's
        /// members.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createModuleResponse createModule(createModuleRequest request);

        /// <summary>
        /// Shares createModule's operation; the Async suffix is dropped when WCF derives the
        /// operation name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createModuleResponse> createModuleAsync(createModuleRequest request);

        /// <summary>
        /// createWorkItem blocks until the reply is deserialized; the request object is serialized
        /// as the complete message body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createWorkItemResponse createWorkItem(createWorkItemRequest request);

        /// <summary>
        /// Task-returning form of createWorkItem; the calling thread is not blocked while it runs.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createWorkItemResponse> createWorkItemAsync(createWorkItemRequest request);

        /// <summary>
        /// createWorkItemInModule has its own request and response types, distinct from
        /// createWorkItem's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createWorkItemInModuleResponse createWorkItemInModule(createWorkItemInModuleRequest request);

        /// <summary>
        /// Async twin of createWorkItemInModule; mismatched return types between the pair would
        /// make the contract fail to load.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createWorkItemInModuleResponse> createWorkItemInModuleAsync(createWorkItemInModuleRequest request);

        /// <summary>
        /// createWorkRecord uses the same empty-Action, any-reply settings as every operation in
        /// this contract.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createWorkRecordResponse createWorkRecord(createWorkRecordRequest request);

        /// <summary>
        /// Task form of createWorkRecord; faults and timeouts arrive when the task is awaited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createWorkRecordResponse> createWorkRecordAsync(createWorkRecordRequest request);

        /// <summary>
        /// createWorkRecordWithTypeAndComment is a separate operation from createWorkRecord with
        /// its own message types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createWorkRecordWithTypeAndCommentResponse createWorkRecordWithTypeAndComment(createWorkRecordWithTypeAndCommentRequest request);

        /// <summary>
        /// Async twin of createWorkRecordWithTypeAndComment, paired through the identical name
        /// before the suffix.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createWorkRecordWithTypeAndCommentResponse> createWorkRecordWithTypeAndCommentAsync(createWorkRecordWithTypeAndCommentRequest request);

        /// <summary>
        /// deleteAttachment still returns a response object, so a successful call yields
        /// deleteAttachmentResponse even if the caller ignores it.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        deleteAttachmentResponse deleteAttachment(deleteAttachmentRequest request);

        /// <summary>
        /// Task form of deleteAttachment; await it to observe failures, since an unobserved task
        /// hides them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<deleteAttachmentResponse> deleteAttachmentAsync(deleteAttachmentRequest request);

        /// <summary>
        /// deleteBaseline blocks until deleteBaselineResponse arrives; a server fault throws
        /// FaultException here.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        deleteBaselineResponse deleteBaseline(deleteBaselineRequest request);

        /// <summary>
        /// Shares deleteBaseline's wire operation and message types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<deleteBaselineResponse> deleteBaselineAsync(deleteBaselineRequest request);

        /// <summary>
        /// deleteModule sends deleteModuleRequest as the body; the empty Action gives no other
        /// routing hint.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        deleteModuleResponse deleteModule(deleteModuleRequest request);

        /// <summary>
        /// Async twin of deleteModule; awaiting surfaces errors from the call.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<deleteModuleResponse> deleteModuleAsync(deleteModuleRequest request);

        /// <summary>
        /// deleteWorkRecord has its own message types, separate from createWorkRecord's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        deleteWorkRecordResponse deleteWorkRecord(deleteWorkRecordRequest request);

        /// <summary>
        /// Task-returning form of deleteWorkRecord that pairs with it by name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<deleteWorkRecordResponse> deleteWorkRecordAsync(deleteWorkRecordRequest request);

        /// <summary>
        /// doAutoSuspect is named exactly as sent on the wire, so renaming the method changes the
        /// operation the client calls.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        doAutoSuspectResponse doAutoSuspect(doAutoSuspectRequest request);

        /// <summary>
        /// Async twin of doAutoSuspect; the prefix must stay identical for WCF to merge the two.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<doAutoSuspectResponse> doAutoSuspectAsync(doAutoSuspectRequest request);

        /// <summary>
        /// doAutoassign keeps its lowercase second word; pairing with the Async form depends on
        /// that exact spelling.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        doAutoassignResponse doAutoassign(doAutoassignRequest request);

        /// <summary>
        /// Task form of doAutoassign with the same request and response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<doAutoassignResponse> doAutoassignAsync(doAutoassignRequest request);

        /// <summary>
        /// editApproval blocks until editApprovalResponse is read; SupportFaults lets fault details
        /// be read with XmlSerializer.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        editApprovalResponse editApproval(editApprovalRequest request);

        /// <summary>
        /// Async twin of editApproval; errors are rethrown when the task is awaited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<editApprovalResponse> editApprovalAsync(editApprovalRequest request);

        /// <summary>
        /// generateHistory returns generateHistoryResponse; the reply's Action header is not
        /// checked because ReplyAction is "*".
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        generateHistoryResponse generateHistory(generateHistoryRequest request);

        /// <summary>
        /// Shares generateHistory's operation; the thread is released while the reply is pending.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<generateHistoryResponse> generateHistoryAsync(generateHistoryRequest request);

        /// <summary>
        /// getActivityByGlobalId sends its lookup input inside getActivityByGlobalIdRequest, the
        /// only parameter every member here takes.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getActivityByGlobalIdResponse getActivityByGlobalId(getActivityByGlobalIdRequest request);

        /// <summary>
        /// Async twin of getActivityByGlobalId; the response arrives as the task's result.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getActivityByGlobalIdResponse> getActivityByGlobalIdAsync(getActivityByGlobalIdRequest request);

        /// <summary>
        /// getAllEnumOptionIdsForId differs from getAllEnumOptionIdsForKey, as this contract shows,
        /// only in name and message types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAllEnumOptionIdsForIdResponse getAllEnumOptionIdsForId(getAllEnumOptionIdsForIdRequest request);

        /// <summary>
        /// Task form of getAllEnumOptionIdsForId, paired with it through the stripped suffix.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAllEnumOptionIdsForIdResponse> getAllEnumOptionIdsForIdAsync(getAllEnumOptionIdsForIdRequest request);

        /// <summary>
        /// getAllEnumOptionIdsForKey has its own request type, so it cannot be called with the
        /// ForId request object.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAllEnumOptionIdsForKeyResponse getAllEnumOptionIdsForKey(getAllEnumOptionIdsForKeyRequest request);

        /// <summary>
        /// Async twin of getAllEnumOptionIdsForKey; awaiting it yields
        /// getAllEnumOptionIdsForKeyResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAllEnumOptionIdsForKeyResponse> getAllEnumOptionIdsForKeyAsync(getAllEnumOptionIdsForKeyRequest request);

        /// <summary>
        /// getAllEnumOptionsForId is a separate operation from getAllEnumOptionIdsForId, with its
        /// own response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAllEnumOptionsForIdResponse getAllEnumOptionsForId(getAllEnumOptionsForIdRequest request);

        /// <summary>
        /// Task-returning form of getAllEnumOptionsForId; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAllEnumOptionsForIdResponse> getAllEnumOptionsForIdAsync(getAllEnumOptionsForIdRequest request);

        /// <summary>
        /// getAllEnumOptionsForKey blocks until its response is read or the call times out.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAllEnumOptionsForKeyResponse getAllEnumOptionsForKey(getAllEnumOptionsForKeyRequest request);

        /// <summary>
        /// Async twin of getAllEnumOptionsForKey sharing its operation and types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAllEnumOptionsForKeyResponse> getAllEnumOptionsForKeyAsync(getAllEnumOptionsForKeyRequest request);

        /// <summary>
        /// getAllowedApprovers returns its data wrapped in getAllowedApproversResponse rather than
        /// as a bare list.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAllowedApproversResponse getAllowedApprovers(getAllowedApproversRequest request);

        /// <summary>
        /// Task form of getAllowedApprovers; await it to reach the response object.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAllowedApproversResponse> getAllowedApproversAsync(getAllowedApproversRequest request);

        /// <summary>
        /// getAllowedAssignees uses its own message types, separate from getAllowedApprovers'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAllowedAssigneesResponse getAllowedAssignees(getAllowedAssigneesRequest request);

        /// <summary>
        /// Async twin of getAllowedAssignees, merged with it into one operation by WCF.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAllowedAssigneesResponse> getAllowedAssigneesAsync(getAllowedAssigneesRequest request);

        /// <summary>
        /// getAvailableActions and getUnavailableActions are separate operations, each with its own
        /// request and response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAvailableActionsResponse getAvailableActions(getAvailableActionsRequest request);

        /// <summary>
        /// Task-returning form of getAvailableActions; exceptions appear when the task is awaited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAvailableActionsResponse> getAvailableActionsAsync(getAvailableActionsRequest request);

        /// <summary>
        /// getAvailableEnumOptionIdsForId has message types separate from
        /// getAllEnumOptionIdsForId's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAvailableEnumOptionIdsForIdResponse getAvailableEnumOptionIdsForId(getAvailableEnumOptionIdsForIdRequest request);

        /// <summary>
        /// Async twin of getAvailableEnumOptionIdsForId with identical attributes, as pairing
        /// requires.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAvailableEnumOptionIdsForIdResponse> getAvailableEnumOptionIdsForIdAsync(getAvailableEnumOptionIdsForIdRequest request);

        /// <summary>
        /// getAvailableEnumOptionIdsForKey is the ForKey counterpart by name, with its own request
        /// and response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getAvailableEnumOptionIdsForKeyResponse getAvailableEnumOptionIdsForKey(getAvailableEnumOptionIdsForKeyRequest request);

        /// <summary>
        /// Task form of getAvailableEnumOptionIdsForKey; the result is
        /// getAvailableEnumOptionIdsForKeyResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getAvailableEnumOptionIdsForKeyResponse> getAvailableEnumOptionIdsForKeyAsync(getAvailableEnumOptionIdsForKeyRequest request);

        /// <summary>
        /// getBackLinkedWorkitems keeps its lowercase "items"; the method name is the operation
        /// name, so its spelling must be preserved.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getBackLinkedWorkitemsResponse getBackLinkedWorkitems(getBackLinkedWorkitemsRequest request);

        /// <summary>
        /// Async twin of getBackLinkedWorkitems; the prefix must match exactly for the two to pair.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getBackLinkedWorkitemsResponse> getBackLinkedWorkitemsAsync(getBackLinkedWorkitemsRequest request);

        /// <summary>
        /// getCategories blocks until getCategoriesResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getCategoriesResponse getCategories(getCategoriesRequest request);

        /// <summary>
        /// Task form of getCategories; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getCategoriesResponse> getCategoriesAsync(getCategoriesRequest request);

        /// <summary>
        /// getCustomField returns getCustomFieldResponse; the value's shape depends on that type,
        /// which XmlSerializer must be able to read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getCustomFieldResponse getCustomField(getCustomFieldRequest request);

        /// <summary>
        /// Async twin of getCustomField; shares one operation description with it.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getCustomFieldResponse> getCustomFieldAsync(getCustomFieldRequest request);

        /// <summary>
        /// getCustomFieldKeys has its own message types, separate from getDefinedCustomFieldKeys'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getCustomFieldKeysResponse getCustomFieldKeys(getCustomFieldKeysRequest request);

        /// <summary>
        /// Task-returning form of getCustomFieldKeys.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getCustomFieldKeysResponse> getCustomFieldKeysAsync(getCustomFieldKeysRequest request);

        /// <summary>
        /// getCustomFieldType and getCustomFieldTypes are distinct operations with distinct request
        /// and response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getCustomFieldTypeResponse getCustomFieldType(getCustomFieldTypeRequest request);

        /// <summary>
        /// Async twin of getCustomFieldType; awaiting yields getCustomFieldTypeResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getCustomFieldTypeResponse> getCustomFieldTypeAsync(getCustomFieldTypeRequest request);

        /// <summary>
        /// getCustomFieldTypes blocks until its response arrives; faults come back as
        /// FaultException.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getCustomFieldTypesResponse getCustomFieldTypes(getCustomFieldTypesRequest request);

        /// <summary>
        /// Task form of getCustomFieldTypes paired by name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getCustomFieldTypesResponse> getCustomFieldTypesAsync(getCustomFieldTypesRequest request);

        /// <summary>
        /// getDefaultLanguageDefinition still takes a request object, as every operation here does,
        /// even when that object may carry little.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getDefaultLanguageDefinitionResponse getDefaultLanguageDefinition(getDefaultLanguageDefinitionRequest request);

        /// <summary>
        /// Async twin of getDefaultLanguageDefinition; the thread is free while the reply is
        /// pending.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getDefaultLanguageDefinitionResponse> getDefaultLanguageDefinitionAsync(getDefaultLanguageDefinitionRequest request);

        /// <summary>
        /// getDefinedCustomFieldKeys is a separate operation from getCustomFieldKeys, with its own
        /// types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getDefinedCustomFieldKeysResponse getDefinedCustomFieldKeys(getDefinedCustomFieldKeysRequest request);

        /// <summary>
        /// Task form of getDefinedCustomFieldKeys; exceptions surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getDefinedCustomFieldKeysResponse> getDefinedCustomFieldKeysAsync(getDefinedCustomFieldKeysRequest request);

        /// <summary>
        /// getDefinedCustomFieldType uses message types separate from getCustomFieldType's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getDefinedCustomFieldTypeResponse getDefinedCustomFieldType(getDefinedCustomFieldTypeRequest request);

        /// <summary>
        /// Async twin of getDefinedCustomFieldType sharing the same operation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getDefinedCustomFieldTypeResponse> getDefinedCustomFieldTypeAsync(getDefinedCustomFieldTypeRequest request);

        /// <summary>
        /// getDefinedCustomFieldTypes blocks until getDefinedCustomFieldTypesResponse is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getDefinedCustomFieldTypesResponse getDefinedCustomFieldTypes(getDefinedCustomFieldTypesRequest request);

        /// <summary>
        /// Task-returning form of getDefinedCustomFieldTypes.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getDefinedCustomFieldTypesResponse> getDefinedCustomFieldTypesAsync(getDefinedCustomFieldTypesRequest request);

        /// <summary>
        /// getDocumentLocations returns its results inside getDocumentLocationsResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getDocumentLocationsResponse getDocumentLocations(getDocumentLocationsRequest request);

        /// <summary>
        /// Async twin of getDocumentLocations; awaiting rethrows faults.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getDocumentLocationsResponse> getDocumentLocationsAsync(getDocumentLocationsRequest request);

        /// <summary>
        /// getDocumentSpaces and getWikiSpaces are separate operations with separate message types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getDocumentSpacesResponse getDocumentSpaces(getDocumentSpacesRequest request);

        /// <summary>
        /// Task form of getDocumentSpaces, merged with it by WCF.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getDocumentSpacesResponse> getDocumentSpacesAsync(getDocumentSpacesRequest request);

        /// <summary>
        /// getDurationHours returns getDurationHoursResponse; any number is read from that object
        /// by XmlSerializer.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getDurationHoursResponse getDurationHours(getDurationHoursRequest request);

        /// <summary>
        /// Async twin of getDurationHours; errors appear on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getDurationHoursResponse> getDurationHoursAsync(getDurationHoursRequest request);

        /// <summary>
        /// getEnumControlKeyForId has its own request type, separate from the ForKey variant.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumControlKeyForIdResponse getEnumControlKeyForId(getEnumControlKeyForIdRequest request);

        /// <summary>
        /// Task form of getEnumControlKeyForId sharing its attributes.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumControlKeyForIdResponse> getEnumControlKeyForIdAsync(getEnumControlKeyForIdRequest request);

        /// <summary>
        /// getEnumControlKeyForKey blocks until its response is read or a timeout occurs.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumControlKeyForKeyResponse getEnumControlKeyForKey(getEnumControlKeyForKeyRequest request);

        /// <summary>
        /// Async twin of getEnumControlKeyForKey.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumControlKeyForKeyResponse> getEnumControlKeyForKeyAsync(getEnumControlKeyForKeyRequest request);

        /// <summary>
        /// getEnumOptionFromObjectUriForId sends its own request message; the empty Action leaves
        /// routing to that body element.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumOptionFromObjectUriForIdResponse getEnumOptionFromObjectUriForId(getEnumOptionFromObjectUriForIdRequest request);

        /// <summary>
        /// Task form of getEnumOptionFromObjectUriForId; result is
        /// getEnumOptionFromObjectUriForIdResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumOptionFromObjectUriForIdResponse> getEnumOptionFromObjectUriForIdAsync(getEnumOptionFromObjectUriForIdRequest request);

        /// <summary>
        /// getEnumOptionFromObjectUriForKey is distinct from the ForId variant in its request and
        /// response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumOptionFromObjectUriForKeyResponse getEnumOptionFromObjectUriForKey(getEnumOptionFromObjectUriForKeyRequest request);

        /// <summary>
        /// Async twin of getEnumOptionFromObjectUriForKey paired by the exact name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumOptionFromObjectUriForKeyResponse> getEnumOptionFromObjectUriForKeyAsync(getEnumOptionFromObjectUriForKeyRequest request);

        /// <summary>
        /// getEnumOptionWithEnumId has message types separate from getEnumOptionWithKey's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumOptionWithEnumIdResponse getEnumOptionWithEnumId(getEnumOptionWithEnumIdRequest request);

        /// <summary>
        /// Task-returning form of getEnumOptionWithEnumId.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumOptionWithEnumIdResponse> getEnumOptionWithEnumIdAsync(getEnumOptionWithEnumIdRequest request);

        /// <summary>
        /// getEnumOptionWithKey blocks until getEnumOptionWithKeyResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumOptionWithKeyResponse getEnumOptionWithKey(getEnumOptionWithKeyRequest request);

        /// <summary>
        /// Async twin of getEnumOptionWithKey; awaiting rethrows faults.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumOptionWithKeyResponse> getEnumOptionWithKeyAsync(getEnumOptionWithKeyRequest request);

        /// <summary>
        /// getEnumOptionsForId is separate from getAllEnumOptionsForId and
        /// getEnumOptionsForIdWithControl, each with its own types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumOptionsForIdResponse getEnumOptionsForId(getEnumOptionsForIdRequest request);

        /// <summary>
        /// Task form of getEnumOptionsForId.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumOptionsForIdResponse> getEnumOptionsForIdAsync(getEnumOptionsForIdRequest request);

        /// <summary>
        /// getEnumOptionsForIdWithControl uses its own request type, separate from
        /// getEnumOptionsForId's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumOptionsForIdWithControlResponse getEnumOptionsForIdWithControl(getEnumOptionsForIdWithControlRequest request);

        /// <summary>
        /// Async twin of getEnumOptionsForIdWithControl sharing one operation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumOptionsForIdWithControlResponse> getEnumOptionsForIdWithControlAsync(getEnumOptionsForIdWithControlRequest request);

        /// <summary>
        /// getEnumOptionsForKey blocks until its response is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumOptionsForKeyResponse getEnumOptionsForKey(getEnumOptionsForKeyRequest request);

        /// <summary>
        /// Task form of getEnumOptionsForKey; exceptions surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumOptionsForKeyResponse> getEnumOptionsForKeyAsync(getEnumOptionsForKeyRequest request);

        /// <summary>
        /// getEnumOptionsForKeyWithControl has its own message types, apart from
        /// getEnumOptionsForKey's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getEnumOptionsForKeyWithControlResponse getEnumOptionsForKeyWithControl(getEnumOptionsForKeyWithControlRequest request);

        /// <summary>
        /// Async twin of getEnumOptionsForKeyWithControl.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getEnumOptionsForKeyWithControlResponse> getEnumOptionsForKeyWithControlAsync(getEnumOptionsForKeyWithControlRequest request);

        /// <summary>
        /// getFilteredEnumOptionsForKey is its own operation, with no ForId counterpart declared in
        /// this contract.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getFilteredEnumOptionsForKeyResponse getFilteredEnumOptionsForKey(getFilteredEnumOptionsForKeyRequest request);

        /// <summary>
        /// Task-returning form of getFilteredEnumOptionsForKey.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getFilteredEnumOptionsForKeyResponse> getFilteredEnumOptionsForKeyAsync(getFilteredEnumOptionsForKeyRequest request);

        /// <summary>
        /// getFolder returns getFolderResponse; callers read the folder data from that object.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getFolderResponse getFolder(getFolderRequest request);

        /// <summary>
        /// Async twin of getFolder; faults arrive on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getFolderResponse> getFolderAsync(getFolderRequest request);

        /// <summary>
        /// getFolderForURI keeps the capitalized URI in its name, so the Async twin must spell it
        /// the same way to pair.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getFolderForURIResponse getFolderForURI(getFolderForURIRequest request);

        /// <summary>
        /// Task form of getFolderForURI with matching spelling.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getFolderForURIResponse> getFolderForURIAsync(getFolderForURIRequest request);

        /// <summary>
        /// getFolders is a separate operation from getFolder, with its own request and response
        /// types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getFoldersResponse getFolders(getFoldersRequest request);

        /// <summary>
        /// Async twin of getFolders.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getFoldersResponse> getFoldersAsync(getFoldersRequest request);

        /// <summary>
        /// getInitialWorkflowAction and getInitialWorkflowActionForProjectAndType are distinct
        /// operations with distinct request types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getInitialWorkflowActionResponse getInitialWorkflowAction(getInitialWorkflowActionRequest request);

        /// <summary>
        /// Task form of getInitialWorkflowAction; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getInitialWorkflowActionResponse> getInitialWorkflowActionAsync(getInitialWorkflowActionRequest request);

        /// <summary>
        /// getInitialWorkflowActionForProjectAndType sends its own request message as the whole
        /// body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getInitialWorkflowActionForProjectAndTypeResponse getInitialWorkflowActionForProjectAndType(getInitialWorkflowActionForProjectAndTypeRequest request);

        /// <summary>
        /// Async twin of getInitialWorkflowActionForProjectAndType.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getInitialWorkflowActionForProjectAndTypeResponse> getInitialWorkflowActionForProjectAndTypeAsync(getInitialWorkflowActionForProjectAndTypeRequest request);

        /// <summary>
        /// getLanguageDefinition blocks until getLanguageDefinitionResponse is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getLanguageDefinitionResponse getLanguageDefinition(getLanguageDefinitionRequest request);

        /// <summary>
        /// Task form of getLanguageDefinition; errors surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getLanguageDefinitionResponse> getLanguageDefinitionAsync(getLanguageDefinitionRequest request);

        /// <summary>
        /// getLanguageDefinitions is separate from getLanguageDefinition and
        /// getDefaultLanguageDefinition in its message types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getLanguageDefinitionsResponse getLanguageDefinitions(getLanguageDefinitionsRequest request);

        /// <summary>
        /// Async twin of getLanguageDefinitions.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getLanguageDefinitionsResponse> getLanguageDefinitionsAsync(getLanguageDefinitionsRequest request);

        /// <summary>
        /// getLinkedResources returns its results inside getLinkedResourcesResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getLinkedResourcesResponse getLinkedResources(getLinkedResourcesRequest request);

        /// <summary>
        /// Task-returning form of getLinkedResources.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getLinkedResourcesResponse> getLinkedResourcesAsync(getLinkedResourcesRequest request);

        /// <summary>
        /// getLocalizedWorkItemDescription has message types separate from the ...DescriptionField
        /// variant.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getLocalizedWorkItemDescriptionResponse getLocalizedWorkItemDescription(getLocalizedWorkItemDescriptionRequest request);

        /// <summary>
        /// Async twin of getLocalizedWorkItemDescription sharing its operation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionResponse> getLocalizedWorkItemDescriptionAsync(getLocalizedWorkItemDescriptionRequest request);

        /// <summary>
        /// getLocalizedWorkItemDescriptionField is its own operation; its request type is not the
        /// one used by getLocalizedWorkItemDescription.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getLocalizedWorkItemDescriptionFieldResponse getLocalizedWorkItemDescriptionField(getLocalizedWorkItemDescriptionFieldRequest request);

        /// <summary>
        /// Task form of getLocalizedWorkItemDescriptionField.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getLocalizedWorkItemDescriptionFieldResponse> getLocalizedWorkItemDescriptionFieldAsync(getLocalizedWorkItemDescriptionFieldRequest request);

        /// <summary>
        /// getLocalizedWorkItemTitle blocks until getLocalizedWorkItemTitleResponse is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getLocalizedWorkItemTitleResponse getLocalizedWorkItemTitle(getLocalizedWorkItemTitleRequest request);

        /// <summary>
        /// Async twin of getLocalizedWorkItemTitle; faults are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getLocalizedWorkItemTitleResponse> getLocalizedWorkItemTitleAsync(getLocalizedWorkItemTitleRequest request);

        /// <summary>
        /// getLocalizedWorkItemTitleField uses its own message types, separate from
        /// getLocalizedWorkItemTitle's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getLocalizedWorkItemTitleFieldResponse getLocalizedWorkItemTitleField(getLocalizedWorkItemTitleFieldRequest request);

        /// <summary>
        /// Task form of getLocalizedWorkItemTitleField.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getLocalizedWorkItemTitleFieldResponse> getLocalizedWorkItemTitleFieldAsync(getLocalizedWorkItemTitleFieldRequest request);

        /// <summary>
        /// getModuleByLocation and getModuleByLocationWithFields are distinct operations with
        /// distinct request types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModuleByLocationResponse getModuleByLocation(getModuleByLocationRequest request);

        /// <summary>
        /// Async twin of getModuleByLocation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModuleByLocationResponse> getModuleByLocationAsync(getModuleByLocationRequest request);

        /// <summary>
        /// getModuleByLocationWithFields sends its own request message, separate from
        /// getModuleByLocation's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModuleByLocationWithFieldsResponse getModuleByLocationWithFields(getModuleByLocationWithFieldsRequest request);

        /// <summary>
        /// Task form of getModuleByLocationWithFields; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModuleByLocationWithFieldsResponse> getModuleByLocationWithFieldsAsync(getModuleByLocationWithFieldsRequest request);

        /// <summary>
        /// getModuleByUri blocks until getModuleByUriResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModuleByUriResponse getModuleByUri(getModuleByUriRequest request);

        /// <summary>
        /// Async twin of getModuleByUri; errors surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModuleByUriResponse> getModuleByUriAsync(getModuleByUriRequest request);

        /// <summary>
        /// getModuleByUriWithFields has its own message types apart from getModuleByUri's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModuleByUriWithFieldsResponse getModuleByUriWithFields(getModuleByUriWithFieldsRequest request);

        /// <summary>
        /// Task-returning form of getModuleByUriWithFields.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModuleByUriWithFieldsResponse> getModuleByUriWithFieldsAsync(getModuleByUriWithFieldsRequest request);

        /// <summary>
        /// getModuleUris returns getModuleUrisResponse, separate from getModules' response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModuleUrisResponse getModuleUris(getModuleUrisRequest request);

        /// <summary>
        /// Async twin of getModuleUris.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModuleUrisResponse> getModuleUrisAsync(getModuleUrisRequest request);

        /// <summary>
        /// getModuleWorkItemUris and getModuleWorkItems are separate operations with separate
        /// response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModuleWorkItemUrisResponse getModuleWorkItemUris(getModuleWorkItemUrisRequest request);

        /// <summary>
        /// Task form of getModuleWorkItemUris.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModuleWorkItemUrisResponse> getModuleWorkItemUrisAsync(getModuleWorkItemUrisRequest request);

        /// <summary>
        /// getModuleWorkItems blocks until its response is read or the call times out.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModuleWorkItemsResponse getModuleWorkItems(getModuleWorkItemsRequest request);

        /// <summary>
        /// Async twin of getModuleWorkItems; faults are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModuleWorkItemsResponse> getModuleWorkItemsAsync(getModuleWorkItemsRequest request);

        /// <summary>
        /// getModules sends getModulesRequest as the full body and returns getModulesResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModulesResponse getModules(getModulesRequest request);

        /// <summary>
        /// Task form of getModules.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModulesResponse> getModulesAsync(getModulesRequest request);

        /// <summary>
        /// getModulesSubFolders is its own operation with its own request and response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModulesSubFoldersResponse getModulesSubFolders(getModulesSubFoldersRequest request);

        /// <summary>
        /// Async twin of getModulesSubFolders.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModulesSubFoldersResponse> getModulesSubFoldersAsync(getModulesSubFoldersRequest request);

        /// <summary>
        /// getModulesWithFields differs from getModules in its message types, as far as this
        /// contract shows.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getModulesWithFieldsResponse getModulesWithFields(getModulesWithFieldsRequest request);

        /// <summary>
        /// Task-returning form of getModulesWithFields.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getModulesWithFieldsResponse> getModulesWithFieldsAsync(getModulesWithFieldsRequest request);

        /// <summary>
        /// getOneDayLength still requires a request object; the reply value is read from
        /// getOneDayLengthResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getOneDayLengthResponse getOneDayLength(getOneDayLengthRequest request);

        /// <summary>
        /// Async twin of getOneDayLength; errors surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getOneDayLengthResponse> getOneDayLengthAsync(getOneDayLengthRequest request);

        /// <summary>
        /// getRevision, getRevisionByUri and getRevisions are three separate operations, each with
        /// its own message types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getRevisionResponse getRevision(getRevisionRequest request);

        /// <summary>
        /// Task form of getRevision.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getRevisionResponse> getRevisionAsync(getRevisionRequest request);

        /// <summary>
        /// getRevisionByUri blocks until getRevisionByUriResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getRevisionByUriResponse getRevisionByUri(getRevisionByUriRequest request);

        /// <summary>
        /// Async twin of getRevisionByUri.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getRevisionByUriResponse> getRevisionByUriAsync(getRevisionByUriRequest request);

        /// <summary>
        /// getRevisions returns its results inside getRevisionsResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getRevisionsResponse getRevisions(getRevisionsRequest request);

        /// <summary>
        /// Task form of getRevisions; faults are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getRevisionsResponse> getRevisionsAsync(getRevisionsRequest request);

        /// <summary>
        /// getTimepoints sends getTimepointsRequest as the whole message body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getTimepointsResponse getTimepoints(getTimepointsRequest request);

        /// <summary>
        /// Async twin of getTimepoints.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getTimepointsResponse> getTimepointsAsync(getTimepointsRequest request);

        /// <summary>
        /// getUnavailableActions has message types separate from getAvailableActions'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getUnavailableActionsResponse getUnavailableActions(getUnavailableActionsRequest request);

        /// <summary>
        /// Task-returning form of getUnavailableActions.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getUnavailableActionsResponse> getUnavailableActionsAsync(getUnavailableActionsRequest request);

        /// <summary>
        /// getWikiPageByUri and getWikiPageByUriWithFields are distinct operations with distinct
        /// request types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWikiPageByUriResponse getWikiPageByUri(getWikiPageByUriRequest request);

        /// <summary>
        /// Async twin of getWikiPageByUri.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWikiPageByUriResponse> getWikiPageByUriAsync(getWikiPageByUriRequest request);

        /// <summary>
        /// getWikiPageByUriWithFields blocks until its response is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWikiPageByUriWithFieldsResponse getWikiPageByUriWithFields(getWikiPageByUriWithFieldsRequest request);

        /// <summary>
        /// Task form of getWikiPageByUriWithFields; errors surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWikiPageByUriWithFieldsResponse> getWikiPageByUriWithFieldsAsync(getWikiPageByUriWithFieldsRequest request);

        /// <summary>
        /// getWikiPageUris returns URIs in getWikiPageUrisResponse, a type separate from
        /// getWikiPagesResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWikiPageUrisResponse getWikiPageUris(getWikiPageUrisRequest request);

        /// <summary>
        /// Async twin of getWikiPageUris.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWikiPageUrisResponse> getWikiPageUrisAsync(getWikiPageUrisRequest request);

        /// <summary>
        /// getWikiPages sends its own request message and waits for getWikiPagesResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWikiPagesResponse getWikiPages(getWikiPagesRequest request);

        /// <summary>
        /// Task form of getWikiPages.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWikiPagesResponse> getWikiPagesAsync(getWikiPagesRequest request);

        /// <summary>
        /// getWikiPagesWithFields has its own message types apart from getWikiPages'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWikiPagesWithFieldsResponse getWikiPagesWithFields(getWikiPagesWithFieldsRequest request);

        /// <summary>
        /// Async twin of getWikiPagesWithFields; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWikiPagesWithFieldsResponse> getWikiPagesWithFieldsAsync(getWikiPagesWithFieldsRequest request);

        /// <summary>
        /// getWikiSpaces blocks until getWikiSpacesResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWikiSpacesResponse getWikiSpaces(getWikiSpacesRequest request);

        /// <summary>
        /// Task-returning form of getWikiSpaces.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWikiSpacesResponse> getWikiSpacesAsync(getWikiSpacesRequest request);

        /// <summary>
        /// getWorkItemById sends its lookup input inside getWorkItemByIdRequest, the sole
        /// parameter.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemByIdResponse getWorkItemById(getWorkItemByIdRequest request);

        /// <summary>
        /// Async twin of getWorkItemById; faults arrive on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemByIdResponse> getWorkItemByIdAsync(getWorkItemByIdRequest request);

        /// <summary>
        /// getWorkItemByIdsWithFields keeps its plural "Ids" in the name, and its request type is
        /// separate from getWorkItemById's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemByIdsWithFieldsResponse getWorkItemByIdsWithFields(getWorkItemByIdsWithFieldsRequest request);

        /// <summary>
        /// Task form of getWorkItemByIdsWithFields.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemByIdsWithFieldsResponse> getWorkItemByIdsWithFieldsAsync(getWorkItemByIdsWithFieldsRequest request);

        /// <summary>
        /// getWorkItemByUri blocks until getWorkItemByUriResponse is read or the call times out.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemByUriResponse getWorkItemByUri(getWorkItemByUriRequest request);

        /// <summary>
        /// Async twin of getWorkItemByUri.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemByUriResponse> getWorkItemByUriAsync(getWorkItemByUriRequest request);

        /// <summary>
        /// getWorkItemByUriInRevision is a separate operation from getWorkItemByUri, with its own
        /// request type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemByUriInRevisionResponse getWorkItemByUriInRevision(getWorkItemByUriInRevisionRequest request);

        /// <summary>
        /// Task form of getWorkItemByUriInRevision; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemByUriInRevisionResponse> getWorkItemByUriInRevisionAsync(getWorkItemByUriInRevisionRequest request);

        /// <summary>
        /// getWorkItemByUriInRevisionWithFields has message types distinct from the other
        /// getWorkItemByUri variants.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemByUriInRevisionWithFieldsResponse getWorkItemByUriInRevisionWithFields(getWorkItemByUriInRevisionWithFieldsRequest request);

        /// <summary>
        /// Async twin of getWorkItemByUriInRevisionWithFields.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemByUriInRevisionWithFieldsResponse> getWorkItemByUriInRevisionWithFieldsAsync(getWorkItemByUriInRevisionWithFieldsRequest request);

        /// <summary>
        /// getWorkItemByUriWithFields sends its own request message, separate from
        /// getWorkItemByUri's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemByUriWithFieldsResponse getWorkItemByUriWithFields(getWorkItemByUriWithFieldsRequest request);

        /// <summary>
        /// Task-returning form of getWorkItemByUriWithFields.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemByUriWithFieldsResponse> getWorkItemByUriWithFieldsAsync(getWorkItemByUriWithFieldsRequest request);

        /// <summary>
        /// getWorkItemsCount returns getWorkItemsCountResponse; any count is read from that object.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemsCountResponse getWorkItemsCount(getWorkItemsCountRequest request);

        /// <summary>
        /// Async twin of getWorkItemsCount; awaiting yields the response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemsCountResponse> getWorkItemsCountAsync(getWorkItemsCountRequest request);

        /// <summary>
        /// getWorkItemsLinkedToRevision and its WithFields variant are separate operations with
        /// separate types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemsLinkedToRevisionResponse getWorkItemsLinkedToRevision(getWorkItemsLinkedToRevisionRequest request);

        /// <summary>
        /// Task form of getWorkItemsLinkedToRevision.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemsLinkedToRevisionResponse> getWorkItemsLinkedToRevisionAsync(getWorkItemsLinkedToRevisionRequest request);

        /// <summary>
        /// getWorkItemsLinkedToRevisionWithFields blocks until its response is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getWorkItemsLinkedToRevisionWithFieldsResponse getWorkItemsLinkedToRevisionWithFields(getWorkItemsLinkedToRevisionWithFieldsRequest request);

        /// <summary>
        /// Async twin of getWorkItemsLinkedToRevisionWithFields; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getWorkItemsLinkedToRevisionWithFieldsResponse> getWorkItemsLinkedToRevisionWithFieldsAsync(getWorkItemsLinkedToRevisionWithFieldsRequest request);

        /// <summary>
        /// isHistoryAvailable returns its answer inside isHistoryAvailableResponse rather than as a
        /// bare bool.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        isHistoryAvailableResponse isHistoryAvailable(isHistoryAvailableRequest request);

        /// <summary>
        /// Task form of isHistoryAvailable.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<isHistoryAvailableResponse> isHistoryAvailableAsync(isHistoryAvailableRequest request);

        /// <summary>
        /// isResolvedComment has message types separate from setResolvedComment's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        isResolvedCommentResponse isResolvedComment(isResolvedCommentRequest request);

        /// <summary>
        /// Async twin of isResolvedComment.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<isResolvedCommentResponse> isResolvedCommentAsync(isResolvedCommentRequest request);

        /// <summary>
        /// listActivitySources sends listActivitySourcesRequest and blocks until
        /// listActivitySourcesResponse is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        listActivitySourcesResponse listActivitySources(listActivitySourcesRequest request);

        /// <summary>
        /// Task form of listActivitySources; errors surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<listActivitySourcesResponse> listActivitySourcesAsync(listActivitySourcesRequest request);

        /// <summary>
        /// listAllActivities and listAllActivitiesGlobalIds are separate operations with separate
        /// response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        listAllActivitiesResponse listAllActivities(listAllActivitiesRequest request);

        /// <summary>
        /// Async twin of listAllActivities.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<listAllActivitiesResponse> listAllActivitiesAsync(listAllActivitiesRequest request);

        /// <summary>
        /// listAllActivitiesGlobalIds returns its results inside
        /// listAllActivitiesGlobalIdsResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        listAllActivitiesGlobalIdsResponse listAllActivitiesGlobalIds(listAllActivitiesGlobalIdsRequest request);

        /// <summary>
        /// Task-returning form of listAllActivitiesGlobalIds.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<listAllActivitiesGlobalIdsResponse> listAllActivitiesGlobalIdsAsync(listAllActivitiesGlobalIdsRequest request);

        /// <summary>
        /// listGroupActivities has its own request type, apart from listProjectActivities'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        listGroupActivitiesResponse listGroupActivities(listGroupActivitiesRequest request);

        /// <summary>
        /// Async twin of listGroupActivities; faults are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<listGroupActivitiesResponse> listGroupActivitiesAsync(listGroupActivitiesRequest request);

        /// <summary>
        /// listGroupActivitiesGlobalIds blocks until its response is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        listGroupActivitiesGlobalIdsResponse listGroupActivitiesGlobalIds(listGroupActivitiesGlobalIdsRequest request);

        /// <summary>
        /// Task form of listGroupActivitiesGlobalIds.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<listGroupActivitiesGlobalIdsResponse> listGroupActivitiesGlobalIdsAsync(listGroupActivitiesGlobalIdsRequest request);

        /// <summary>
        /// listProjectActivities sends its own request message as the whole body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        listProjectActivitiesResponse listProjectActivities(listProjectActivitiesRequest request);

        /// <summary>
        /// Async twin of listProjectActivities.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<listProjectActivitiesResponse> listProjectActivitiesAsync(listProjectActivitiesRequest request);

        /// <summary>
        /// listProjectActivitiesGlobalIds is separate from listProjectActivities in its response
        /// type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        listProjectActivitiesGlobalIdsResponse listProjectActivitiesGlobalIds(listProjectActivitiesGlobalIdsRequest request);

        /// <summary>
        /// Task form of listProjectActivitiesGlobalIds; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<listProjectActivitiesGlobalIdsResponse> listProjectActivitiesGlobalIdsAsync(listProjectActivitiesGlobalIdsRequest request);

        /// <summary>
        /// moveWorkItemToDocument and moveWorkItemToModule are distinct operations with distinct
        /// request types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        moveWorkItemToDocumentResponse moveWorkItemToDocument(moveWorkItemToDocumentRequest request);

        /// <summary>
        /// Async twin of moveWorkItemToDocument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<moveWorkItemToDocumentResponse> moveWorkItemToDocumentAsync(moveWorkItemToDocumentRequest request);

        /// <summary>
        /// moveWorkItemToModule blocks until moveWorkItemToModuleResponse is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        moveWorkItemToModuleResponse moveWorkItemToModule(moveWorkItemToModuleRequest request);

        /// <summary>
        /// Task form of moveWorkItemToModule; errors surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<moveWorkItemToModuleResponse> moveWorkItemToModuleAsync(moveWorkItemToModuleRequest request);

        /// <summary>
        /// performWorkflowAction sends performWorkflowActionRequest as the complete body; a server
        /// fault throws FaultException here.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        performWorkflowActionResponse performWorkflowAction(performWorkflowActionRequest request);

        /// <summary>
        /// Async twin of performWorkflowAction.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<performWorkflowActionResponse> performWorkflowActionAsync(performWorkflowActionRequest request);

        /// <summary>
        /// queryBaselines returns its results inside queryBaselinesResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryBaselinesResponse queryBaselines(queryBaselinesRequest request);

        /// <summary>
        /// Task-returning form of queryBaselines.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryBaselinesResponse> queryBaselinesAsync(queryBaselinesRequest request);

        /// <summary>
        /// queryModuleUris and queryModules are separate operations with separate response types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryModuleUrisResponse queryModuleUris(queryModuleUrisRequest request);

        /// <summary>
        /// Async twin of queryModuleUris.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryModuleUrisResponse> queryModuleUrisAsync(queryModuleUrisRequest request);

        /// <summary>
        /// queryModuleUrisBySQL has its own request type, separate from queryModuleUris'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryModuleUrisBySQLResponse queryModuleUrisBySQL(queryModuleUrisBySQLRequest request);

        /// <summary>
        /// Task form of queryModuleUrisBySQL; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryModuleUrisBySQLResponse> queryModuleUrisBySQLAsync(queryModuleUrisBySQLRequest request);

        /// <summary>
        /// queryModuleUrisInBaseline blocks until its response is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryModuleUrisInBaselineResponse queryModuleUrisInBaseline(queryModuleUrisInBaselineRequest request);

        /// <summary>
        /// Async twin of queryModuleUrisInBaseline.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryModuleUrisInBaselineResponse> queryModuleUrisInBaselineAsync(queryModuleUrisInBaselineRequest request);

        /// <summary>
        /// queryModuleUrisInBaselineBySQL sends its own request message, apart from the other
        /// module-URI queries.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryModuleUrisInBaselineBySQLResponse queryModuleUrisInBaselineBySQL(queryModuleUrisInBaselineBySQLRequest request);

        /// <summary>
        /// Task form of queryModuleUrisInBaselineBySQL.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryModuleUrisInBaselineBySQLResponse> queryModuleUrisInBaselineBySQLAsync(queryModuleUrisInBaselineBySQLRequest request);

        /// <summary>
        /// queryModules returns queryModulesResponse, a type separate from queryModuleUrisResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryModulesResponse queryModules(queryModulesRequest request);

        /// <summary>
        /// Async twin of queryModules; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryModulesResponse> queryModulesAsync(queryModulesRequest request);

        /// <summary>
        /// queryModulesBySQL has its own message types apart from queryModules'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryModulesBySQLResponse queryModulesBySQL(queryModulesBySQLRequest request);

        /// <summary>
        /// Task-returning form of queryModulesBySQL.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryModulesBySQLResponse> queryModulesBySQLAsync(queryModulesBySQLRequest request);

        /// <summary>
        /// queryModulesInBaseline blocks until queryModulesInBaselineResponse is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryModulesInBaselineResponse queryModulesInBaseline(queryModulesInBaselineRequest request);

        /// <summary>
        /// Async twin of queryModulesInBaseline.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryModulesInBaselineResponse> queryModulesInBaselineAsync(queryModulesInBaselineRequest request);

        /// <summary>
        /// queryModulesInBaselineBySQL is its own operation with its own request and response
        /// types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryModulesInBaselineBySQLResponse queryModulesInBaselineBySQL(queryModulesInBaselineBySQLRequest request);

        /// <summary>
        /// Task form of queryModulesInBaselineBySQL; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryModulesInBaselineBySQLResponse> queryModulesInBaselineBySQLAsync(queryModulesInBaselineBySQLRequest request);

        /// <summary>
        /// queryRevisionUris and queryRevisions are separate operations with separate response
        /// types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryRevisionUrisResponse queryRevisionUris(queryRevisionUrisRequest request);

        /// <summary>
        /// Async twin of queryRevisionUris.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryRevisionUrisResponse> queryRevisionUrisAsync(queryRevisionUrisRequest request);

        /// <summary>
        /// queryRevisions sends queryRevisionsRequest and blocks until its response is
        /// deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryRevisionsResponse queryRevisions(queryRevisionsRequest request);

        /// <summary>
        /// Task form of queryRevisions; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryRevisionsResponse> queryRevisionsAsync(queryRevisionsRequest request);

        /// <summary>
        /// queryWikiPageUris returns its results inside queryWikiPageUrisResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWikiPageUrisResponse queryWikiPageUris(queryWikiPageUrisRequest request);

        /// <summary>
        /// Async twin of queryWikiPageUris.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWikiPageUrisResponse> queryWikiPageUrisAsync(queryWikiPageUrisRequest request);

        /// <summary>
        /// queryWikiPageUrisBySQL has its own request type, separate from queryWikiPageUris'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWikiPageUrisBySQLResponse queryWikiPageUrisBySQL(queryWikiPageUrisBySQLRequest request);

        /// <summary>
        /// Task-returning form of queryWikiPageUrisBySQL.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWikiPageUrisBySQLResponse> queryWikiPageUrisBySQLAsync(queryWikiPageUrisBySQLRequest request);

        /// <summary>
        /// queryWikiPageUrisInBaseline blocks until its response is read or the call times out.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWikiPageUrisInBaselineResponse queryWikiPageUrisInBaseline(queryWikiPageUrisInBaselineRequest request);

        /// <summary>
        /// Async twin of queryWikiPageUrisInBaseline.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWikiPageUrisInBaselineResponse> queryWikiPageUrisInBaselineAsync(queryWikiPageUrisInBaselineRequest request);

        /// <summary>
        /// queryWikiPageUrisInBaselineBySQL sends its own request message as the whole body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWikiPageUrisInBaselineBySQLResponse queryWikiPageUrisInBaselineBySQL(queryWikiPageUrisInBaselineBySQLRequest request);

        /// <summary>
        /// Task form of queryWikiPageUrisInBaselineBySQL; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWikiPageUrisInBaselineBySQLResponse> queryWikiPageUrisInBaselineBySQLAsync(queryWikiPageUrisInBaselineBySQLRequest request);

        /// <summary>
        /// queryWikiPages returns queryWikiPagesResponse, separate from the URI-only variant's
        /// response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWikiPagesResponse queryWikiPages(queryWikiPagesRequest request);

        /// <summary>
        /// Async twin of queryWikiPages.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWikiPagesResponse> queryWikiPagesAsync(queryWikiPagesRequest request);

        /// <summary>
        /// queryWikiPagesBySQL has message types apart from queryWikiPages'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWikiPagesBySQLResponse queryWikiPagesBySQL(queryWikiPagesBySQLRequest request);

        /// <summary>
        /// Task form of queryWikiPagesBySQL.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWikiPagesBySQLResponse> queryWikiPagesBySQLAsync(queryWikiPagesBySQLRequest request);

        /// <summary>
        /// queryWikiPagesInBaseline blocks until queryWikiPagesInBaselineResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWikiPagesInBaselineResponse queryWikiPagesInBaseline(queryWikiPagesInBaselineRequest request);

        /// <summary>
        /// Async twin of queryWikiPagesInBaseline; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWikiPagesInBaselineResponse> queryWikiPagesInBaselineAsync(queryWikiPagesInBaselineRequest request);

        /// <summary>
        /// queryWikiPagesInBaselineBySQL is its own operation with its own request and response
        /// types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWikiPagesInBaselineBySQLResponse queryWikiPagesInBaselineBySQL(queryWikiPagesInBaselineBySQLRequest request);

        /// <summary>
        /// Task-returning form of queryWikiPagesInBaselineBySQL.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWikiPagesInBaselineBySQLResponse> queryWikiPagesInBaselineBySQLAsync(queryWikiPagesInBaselineBySQLRequest request);

        /// <summary>
        /// queryWorkItemUris and queryWorkItems are separate operations with separate response
        /// types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemUrisResponse queryWorkItemUris(queryWorkItemUrisRequest request);

        /// <summary>
        /// Async twin of queryWorkItemUris.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemUrisResponse> queryWorkItemUrisAsync(queryWorkItemUrisRequest request);

        /// <summary>
        /// queryWorkItemUrisBySQL sends its own request message, separate from queryWorkItemUris'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemUrisBySQLResponse queryWorkItemUrisBySQL(queryWorkItemUrisBySQLRequest request);

        /// <summary>
        /// Task form of queryWorkItemUrisBySQL; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemUrisBySQLResponse> queryWorkItemUrisBySQLAsync(queryWorkItemUrisBySQLRequest request);

        /// <summary>
        /// queryWorkItemUrisInBaseline blocks until its response is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemUrisInBaselineResponse queryWorkItemUrisInBaseline(queryWorkItemUrisInBaselineRequest request);

        /// <summary>
        /// Async twin of queryWorkItemUrisInBaseline.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemUrisInBaselineResponse> queryWorkItemUrisInBaselineAsync(queryWorkItemUrisInBaselineRequest request);

        /// <summary>
        /// queryWorkItemUrisInBaselineBySQL has its own message types apart from the other
        /// work-item URI queries.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemUrisInBaselineBySQLResponse queryWorkItemUrisInBaselineBySQL(queryWorkItemUrisInBaselineBySQLRequest request);

        /// <summary>
        /// Task form of queryWorkItemUrisInBaselineBySQL; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemUrisInBaselineBySQLResponse> queryWorkItemUrisInBaselineBySQLAsync(queryWorkItemUrisInBaselineBySQLRequest request);

        /// <summary>
        /// queryWorkItemUrisInBaselineLimited is a separate operation from
        /// queryWorkItemUrisInBaseline, with its own request type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemUrisInBaselineLimitedResponse queryWorkItemUrisInBaselineLimited(queryWorkItemUrisInBaselineLimitedRequest request);

        /// <summary>
        /// Async twin of queryWorkItemUrisInBaselineLimited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemUrisInBaselineLimitedResponse> queryWorkItemUrisInBaselineLimitedAsync(queryWorkItemUrisInBaselineLimitedRequest request);

        /// <summary>
        /// queryWorkItemUrisLimited returns its results inside queryWorkItemUrisLimitedResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemUrisLimitedResponse queryWorkItemUrisLimited(queryWorkItemUrisLimitedRequest request);

        /// <summary>
        /// Task-returning form of queryWorkItemUrisLimited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemUrisLimitedResponse> queryWorkItemUrisLimitedAsync(queryWorkItemUrisLimitedRequest request);

        /// <summary>
        /// queryWorkItems blocks until queryWorkItemsResponse is deserialized; a server fault
        /// throws FaultException here.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemsResponse queryWorkItems(queryWorkItemsRequest request);

        /// <summary>
        /// Async twin of queryWorkItems; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemsResponse> queryWorkItemsAsync(queryWorkItemsRequest request);

        /// <summary>
        /// queryWorkItemsBySQL has its own request type, separate from queryWorkItems'.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemsBySQLResponse queryWorkItemsBySQL(queryWorkItemsBySQLRequest request);

        /// <summary>
        /// Task form of queryWorkItemsBySQL.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemsBySQLResponse> queryWorkItemsBySQLAsync(queryWorkItemsBySQLRequest request);

        /// <summary>
        /// queryWorkItemsInBaseline sends its own request message as the whole body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemsInBaselineResponse queryWorkItemsInBaseline(queryWorkItemsInBaselineRequest request);

        /// <summary>
        /// Async twin of queryWorkItemsInBaseline.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemsInBaselineResponse> queryWorkItemsInBaselineAsync(queryWorkItemsInBaselineRequest request);

        /// <summary>
        /// queryWorkItemsInBaselineBySQL is its own operation with its own response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemsInBaselineBySQLResponse queryWorkItemsInBaselineBySQL(queryWorkItemsInBaselineBySQLRequest request);

        /// <summary>
        /// Task form of queryWorkItemsInBaselineBySQL; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemsInBaselineBySQLResponse> queryWorkItemsInBaselineBySQLAsync(queryWorkItemsInBaselineBySQLRequest request);

        /// <summary>
        /// queryWorkItemsInBaselineLimited blocks until its response is read or the call times out.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemsInBaselineLimitedResponse queryWorkItemsInBaselineLimited(queryWorkItemsInBaselineLimitedRequest request);

        /// <summary>
        /// Async twin of queryWorkItemsInBaselineLimited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemsInBaselineLimitedResponse> queryWorkItemsInBaselineLimitedAsync(queryWorkItemsInBaselineLimitedRequest request);

        /// <summary>
        /// queryWorkItemsInRevision has message types separate from queryWorkItemsInBaseline's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemsInRevisionResponse queryWorkItemsInRevision(queryWorkItemsInRevisionRequest request);

        /// <summary>
        /// Task-returning form of queryWorkItemsInRevision; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemsInRevisionResponse> queryWorkItemsInRevisionAsync(queryWorkItemsInRevisionRequest request);

        /// <summary>
        /// queryWorkItemsInRevisionLimited is a separate operation from queryWorkItemsInRevision.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemsInRevisionLimitedResponse queryWorkItemsInRevisionLimited(queryWorkItemsInRevisionLimitedRequest request);

        /// <summary>
        /// Async twin of queryWorkItemsInRevisionLimited.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemsInRevisionLimitedResponse> queryWorkItemsInRevisionLimitedAsync(queryWorkItemsInRevisionLimitedRequest request);

        /// <summary>
        /// queryWorkItemsLimited returns its results inside queryWorkItemsLimitedResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        queryWorkItemsLimitedResponse queryWorkItemsLimited(queryWorkItemsLimitedRequest request);

        /// <summary>
        /// Task form of queryWorkItemsLimited; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<queryWorkItemsLimitedResponse> queryWorkItemsLimitedAsync(queryWorkItemsLimitedRequest request);

        /// <summary>
        /// removeApprovee has message types separate from addApprovee's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removeApproveeResponse removeApprovee(removeApproveeRequest request);

        /// <summary>
        /// Async twin of removeApprovee.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removeApproveeResponse> removeApproveeAsync(removeApproveeRequest request);

        /// <summary>
        /// removeAssignee blocks until removeAssigneeResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removeAssigneeResponse removeAssignee(removeAssigneeRequest request);

        /// <summary>
        /// Task form of removeAssignee; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removeAssigneeResponse> removeAssigneeAsync(removeAssigneeRequest request);

        /// <summary>
        /// removeCategory sends removeCategoryRequest as the complete body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removeCategoryResponse removeCategory(removeCategoryRequest request);

        /// <summary>
        /// Async twin of removeCategory.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removeCategoryResponse> removeCategoryAsync(removeCategoryRequest request);

        /// <summary>
        /// removeExternalLinkedRevision has its own request type, apart from
        /// addExternalLinkedRevision's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removeExternalLinkedRevisionResponse removeExternalLinkedRevision(removeExternalLinkedRevisionRequest request);

        /// <summary>
        /// Task-returning form of removeExternalLinkedRevision; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removeExternalLinkedRevisionResponse> removeExternalLinkedRevisionAsync(removeExternalLinkedRevisionRequest request);

        /// <summary>
        /// removeExternallyLinkedItem blocks until its response is read.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removeExternallyLinkedItemResponse removeExternallyLinkedItem(removeExternallyLinkedItemRequest request);

        /// <summary>
        /// Async twin of removeExternallyLinkedItem.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removeExternallyLinkedItemResponse> removeExternallyLinkedItemAsync(removeExternallyLinkedItemRequest request);

        /// <summary>
        /// removeHyperlink is a separate operation from addHyperlink, with its own message types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removeHyperlinkResponse removeHyperlink(removeHyperlinkRequest request);

        /// <summary>
        /// Task form of removeHyperlink.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removeHyperlinkResponse> removeHyperlinkAsync(removeHyperlinkRequest request);

        /// <summary>
        /// removeLinkedItem sends its own request message as the whole body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removeLinkedItemResponse removeLinkedItem(removeLinkedItemRequest request);

        /// <summary>
        /// Async twin of removeLinkedItem; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removeLinkedItemResponse> removeLinkedItemAsync(removeLinkedItemRequest request);

        /// <summary>
        /// removeLinkedRevision blocks until removeLinkedRevisionResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removeLinkedRevisionResponse removeLinkedRevision(removeLinkedRevisionRequest request);

        /// <summary>
        /// Task form of removeLinkedRevision.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removeLinkedRevisionResponse> removeLinkedRevisionAsync(removeLinkedRevisionRequest request);

        /// <summary>
        /// removePlaningConstraint is spelled differently from addPlaningContraint, and each
        /// spelling is the operation name that stays paired only with its own Async form.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        removePlaningConstraintResponse removePlaningConstraint(removePlaningConstraintRequest request);

        /// <summary>
        /// Async twin of removePlaningConstraint; the prefix must match this spelling exactly.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<removePlaningConstraintResponse> removePlaningConstraintAsync(removePlaningConstraintRequest request);

        /// <summary>
        /// resetWorkflow sends resetWorkflowRequest and blocks until its response arrives.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        resetWorkflowResponse resetWorkflow(resetWorkflowRequest request);

        /// <summary>
        /// Task-returning form of resetWorkflow; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<resetWorkflowResponse> resetWorkflowAsync(resetWorkflowRequest request);

        /// <summary>
        /// reuseDocument and reuseModule are distinct operations with distinct request types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        reuseDocumentResponse reuseDocument(reuseDocumentRequest request);

        /// <summary>
        /// Async twin of reuseDocument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<reuseDocumentResponse> reuseDocumentAsync(reuseDocumentRequest request);

        /// <summary>
        /// reuseModule blocks until reuseModuleResponse is read or the call times out.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        reuseModuleResponse reuseModule(reuseModuleRequest request);

        /// <summary>
        /// Task form of reuseModule; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<reuseModuleResponse> reuseModuleAsync(reuseModuleRequest request);

        /// <summary>
        /// setCommentTags sends its own request message and returns setCommentTagsResponse.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        setCommentTagsResponse setCommentTags(setCommentTagsRequest request);

        /// <summary>
        /// Async twin of setCommentTags.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<setCommentTagsResponse> setCommentTagsAsync(setCommentTagsRequest request);

        /// <summary>
        /// setCustomField has message types separate from getCustomField's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        setCustomFieldResponse setCustomField(setCustomFieldRequest request);

        /// <summary>
        /// Task form of setCustomField; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<setCustomFieldResponse> setCustomFieldAsync(setCustomFieldRequest request);

        /// <summary>
        /// setFieldsNull sends setFieldsNullRequest as the complete body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        setFieldsNullResponse setFieldsNull(setFieldsNullRequest request);

        /// <summary>
        /// Async twin of setFieldsNull.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<setFieldsNullResponse> setFieldsNullAsync(setFieldsNullRequest request);

        /// <summary>
        /// setLocalizedWorkItemDescription blocks until its response is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        setLocalizedWorkItemDescriptionResponse setLocalizedWorkItemDescription(setLocalizedWorkItemDescriptionRequest request);

        /// <summary>
        /// Task-returning form of setLocalizedWorkItemDescription.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<setLocalizedWorkItemDescriptionResponse> setLocalizedWorkItemDescriptionAsync(setLocalizedWorkItemDescriptionRequest request);

        /// <summary>
        /// setLocalizedWorkItemTitle has its own request type, separate from the description
        /// variant's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        setLocalizedWorkItemTitleResponse setLocalizedWorkItemTitle(setLocalizedWorkItemTitleRequest request);

        /// <summary>
        /// Async twin of setLocalizedWorkItemTitle; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<setLocalizedWorkItemTitleResponse> setLocalizedWorkItemTitleAsync(setLocalizedWorkItemTitleRequest request);

        /// <summary>
        /// setResolvedComment is a separate operation from isResolvedComment, with its own message
        /// types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        setResolvedCommentResponse setResolvedComment(setResolvedCommentRequest request);

        /// <summary>
        /// Task form of setResolvedComment.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<setResolvedCommentResponse> setResolvedCommentAsync(setResolvedCommentRequest request);

        /// <summary>
        /// updateAttachment blocks until updateAttachmentResponse is read; its content is
        /// serialized by XmlSerializer.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        updateAttachmentResponse updateAttachment(updateAttachmentRequest request);

        /// <summary>
        /// Async twin of updateAttachment; awaiting yields its response.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<updateAttachmentResponse> updateAttachmentAsync(updateAttachmentRequest request);

        /// <summary>
        /// updateBaseline sends its own request message as the whole body.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        updateBaselineResponse updateBaseline(updateBaselineRequest request);

        /// <summary>
        /// Task form of updateBaseline; faults surface on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<updateBaselineResponse> updateBaselineAsync(updateBaselineRequest request);

        /// <summary>
        /// updateDerivedDocument and updateDerivedModule are distinct operations with distinct
        /// request types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        updateDerivedDocumentResponse updateDerivedDocument(updateDerivedDocumentRequest request);

        /// <summary>
        /// Async twin of updateDerivedDocument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<updateDerivedDocumentResponse> updateDerivedDocumentAsync(updateDerivedDocumentRequest request);

        /// <summary>
        /// updateDerivedModule blocks until updateDerivedModuleResponse is deserialized.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        updateDerivedModuleResponse updateDerivedModule(updateDerivedModuleRequest request);

        /// <summary>
        /// Task-returning form of updateDerivedModule.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<updateDerivedModuleResponse> updateDerivedModuleAsync(updateDerivedModuleRequest request);

        /// <summary>
        /// updateModule has message types separate from updateDerivedModule's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        updateModuleResponse updateModule(updateModuleRequest request);

        /// <summary>
        /// Async twin of updateModule; errors are rethrown on await.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<updateModuleResponse> updateModuleAsync(updateModuleRequest request);

        /// <summary>
        /// updateTitleHeadingInDocument sends its own request message and returns its own response
        /// type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        updateTitleHeadingInDocumentResponse updateTitleHeadingInDocument(updateTitleHeadingInDocumentRequest request);

        /// <summary>
        /// Task form of updateTitleHeadingInDocument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<updateTitleHeadingInDocumentResponse> updateTitleHeadingInDocumentAsync(updateTitleHeadingInDocumentRequest request);

        /// <summary>
        /// updateWorkItem blocks until updateWorkItemResponse is read; a server fault throws
        /// FaultException here.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        updateWorkItemResponse updateWorkItem(updateWorkItemRequest request);

        /// <summary>
        /// Async twin of updateWorkItem, the last pair in this contract; like every other pair, it
        /// shares one wire operation with its blocking form.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<updateWorkItemResponse> updateWorkItemAsync(updateWorkItemRequest request);
    }
}
