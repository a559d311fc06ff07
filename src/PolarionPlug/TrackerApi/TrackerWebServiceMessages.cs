// The SOAP message classes of the Polarion TrackerWebService the generated client names and the tree
// lacks, written from the client's operations: each request holds the operation's arguments, each
// response the value the client returns.
namespace PolarionPlug.TrackerApi
{
    [System.ServiceModel.MessageContractAttribute(WrapperName = "addCategory", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addCategoryRequest
    {
        /// <summary>
        /// The wrapper element is named by WrapperName in WrapperNamespace, and each body member
        /// becomes a child element in that same namespace, named after its field. Order fixes their
        /// sequence, so workitemURI is written first and categoryId second. Renumbering, renaming
        /// or changing the namespace string changes the XML the service receives.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string categoryId;

        /// <summary>
        /// The serializer needs a parameterless constructor so it can create an empty instance
        /// before filling the fields from the message. Until then both strings stay null.
        /// </summary>
        public addCategoryRequest()
        {
        }

        /// <summary>
        /// Copies each argument into its same-named field and checks nothing, so null or empty
        /// strings go out unchanged.
        /// </summary>
        public addCategoryRequest(string workitemURI, string categoryId)
        {
            this.workitemURI = workitemURI;
            this.categoryId = categoryId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addCategoryResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addCategoryResponse
    {
        /// <summary>
        /// The only body member. Being a bool, it cannot be null, and a freshly built instance
        /// holds false until the serializer or the other constructor sets it.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addCategoryReturn;

        public addCategoryResponse()
        {
        }

        /// <summary>
        /// Lets a response be built directly from a known result, for example a response holding
        /// true without any message.
        /// </summary>
        public addCategoryResponse(bool addCategoryReturn)
        {
            this.addCategoryReturn = addCategoryReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addComment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addCommentRequest
    {
        /// <summary>
        /// Order 0, so the element naming the object that receives the comment comes before the
        /// title and the content.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string parentObjectUri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string title;

        /// <summary>
        /// Text is a reference type whose members are declared elsewhere. Only the reference is
        /// stored, and it is serialized at Order 2 after the two strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public Text content;

        public addCommentRequest()
        {
        }

        /// <summary>
        /// Stores the three references as given. The Text object is shared, not copied, so changing
        /// it before the call is sent changes what goes out.
        /// </summary>
        public addCommentRequest(string parentObjectUri, string title, Text content)
        {
            this.parentObjectUri = parentObjectUri;
            this.title = title;
            this.content = content;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addCommentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addCommentResponse
    {
        /// <summary>
        /// The string the operation returns, read from the single child element of
        /// addCommentResponse.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string addCommentReturn;

        public addCommentResponse()
        {
        }

        /// <summary>
        /// Sets the returned string. A null argument leaves the field null, the same as the
        /// parameterless constructor.
        /// </summary>
        public addCommentResponse(string addCommentReturn)
        {
            this.addCommentReturn = addCommentReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addCommentToActivity", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addCommentToActivityRequest
    {
        /// <summary>
        /// Order 0 carries the activity identifier, and Order 1 carries the comment text that
        /// follows it in the addCommentToActivity wrapper.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string activityGlobalId;

        /// <summary>
        /// Reuses the same Text type as addCommentRequest.content, so both operations send comment
        /// bodies in one shape.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public Text commentText;

        public addCommentToActivityRequest()
        {
        }

        /// <summary>
        /// The argument order matches the Order values, 0 then 1, so the constructor call and the
        /// wire sequence line up.
        /// </summary>
        public addCommentToActivityRequest(string activityGlobalId, Text commentText)
        {
            this.activityGlobalId = activityGlobalId;
            this.commentText = commentText;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addCommentToActivityResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addCommentToActivityResponse
    {
        /// <summary>
        /// Declares no body members, so the response wrapper carries nothing and the call yields no
        /// value to the caller.
        /// </summary>
        public addCommentToActivityResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addExternalLinkedRevision", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addExternalLinkedRevisionRequest
    {
        /// <summary>
        /// The first of three string parts. The wire sequence is workitemURI, repositoryName, then
        /// revisionId, following Order 0, 1 and 2.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string repositoryName;

        /// <summary>
        /// Placed last by Order 2. Swapping its Order with repositoryName would send the two values
        /// in each other's positions.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string revisionId;

        public addExternalLinkedRevisionRequest()
        {
        }

        /// <summary>
        /// Assigns the three strings in parameter order. Every value is passed through as given,
        /// with no trimming or format check.
        /// </summary>
        public addExternalLinkedRevisionRequest(string workitemURI, string repositoryName, string revisionId)
        {
            this.workitemURI = workitemURI;
            this.repositoryName = repositoryName;
            this.revisionId = revisionId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addExternalLinkedRevisionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addExternalLinkedRevisionResponse
    {
        /// <summary>
        /// A bool result, false by default until the message is read or the value constructor runs.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addExternalLinkedRevisionReturn;

        public addExternalLinkedRevisionResponse()
        {
        }

        public addExternalLinkedRevisionResponse(bool addExternalLinkedRevisionReturn)
        {
            this.addExternalLinkedRevisionReturn = addExternalLinkedRevisionReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addExternallyLinkedItem", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addExternallyLinkedItemRequest
    {
        /// <summary>
        /// Two URI strings followed by a role give this request three body parts. workitemURI comes
        /// first at Order 0.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string linkedExternalWorkitemURI;

        /// <summary>
        /// EnumOptionId is a reference type declared elsewhere. Here it sits at Order 2, after both
        /// URIs.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId role;

        public addExternallyLinkedItemRequest()
        {
        }

        /// <summary>
        /// Keeps the role reference as passed. A null role is stored as null, and no default option
        /// is filled in.
        /// </summary>
        public addExternallyLinkedItemRequest(string workitemURI, string linkedExternalWorkitemURI, EnumOptionId role)
        {
            this.workitemURI = workitemURI;
            this.linkedExternalWorkitemURI = linkedExternalWorkitemURI;
            this.role = role;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addExternallyLinkedItemResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addExternallyLinkedItemResponse
    {
        /// <summary>
        /// The bool returned by addExternallyLinkedItem, carried as the single child of its
        /// response wrapper.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addExternallyLinkedItemReturn;

        public addExternallyLinkedItemResponse()
        {
        }

        public addExternallyLinkedItemResponse(bool addExternallyLinkedItemReturn)
        {
            this.addExternallyLinkedItemReturn = addExternallyLinkedItemReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addHyperlink", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addHyperlinkRequest
    {
        /// <summary>
        /// workitemURI comes first. The url string at Order 1 and the role at Order 2 follow it,
        /// matching the constructor's parameter order.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        /// <summary>
        /// The url is held as a plain string, so its form is not checked or parsed here.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string url;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId role;

        public addHyperlinkRequest()
        {
        }

        /// <summary>
        /// Assigns workitemURI, url and role in that order. Each reference is stored directly.
        /// </summary>
        public addHyperlinkRequest(string workitemURI, string url, EnumOptionId role)
        {
            this.workitemURI = workitemURI;
            this.url = url;
            this.role = role;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addHyperlinkResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addHyperlinkResponse
    {
        /// <summary>
        /// The single bool body member of addHyperlinkResponse.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addHyperlinkReturn;

        public addHyperlinkResponse()
        {
        }

        public addHyperlinkResponse(bool addHyperlinkReturn)
        {
            this.addHyperlinkReturn = addHyperlinkReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addLinkedItem", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addLinkedItemRequest
    {
        /// <summary>
        /// Same three-part shape as addHyperlinkRequest, except that the second part is another
        /// work item URI instead of a url.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string linkedWorkitemURI;

        /// <summary>
        /// The role travels as an EnumOptionId at Order 2, just as in the other link requests in
        /// this file.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId role;

        public addLinkedItemRequest()
        {
        }

        /// <summary>
        /// Stores both URIs and the role without comparing them, so a work item can be named as its
        /// own linked item here.
        /// </summary>
        public addLinkedItemRequest(string workitemURI, string linkedWorkitemURI, EnumOptionId role)
        {
            this.workitemURI = workitemURI;
            this.linkedWorkitemURI = linkedWorkitemURI;
            this.role = role;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addLinkedItemResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addLinkedItemResponse
    {
        /// <summary>
        /// Holds the bool returned for addLinkedItem. It defaults to false when built with no
        /// arguments.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addLinkedItemReturn;

        public addLinkedItemResponse()
        {
        }

        public addLinkedItemResponse(bool addLinkedItemReturn)
        {
            this.addLinkedItemReturn = addLinkedItemReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "addLinkedItemWithRev", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class addLinkedItemWithRevRequest
    {
        /// <summary>
        /// The five parts of addLinkedItemWithRev are named in0 through in4, so their Order values
        /// 0 to 4 are the only positional guide. in0 goes out first.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string in0;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string in1;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId in2;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public string in3;

        /// <summary>
        /// The only value-type part of this request. It cannot be null and is false unless set.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 4)]
        public bool in4;

        public addLinkedItemWithRevRequest()
        {
        }

        /// <summary>
        /// Maps each parameter to the field of the same name. A call with values a, b, r, c and
        /// true sends them as in0=a, in1=b, in2=r, in3=c and in4=true.
        /// </summary>
        public addLinkedItemWithRevRequest(string in0, string in1, EnumOptionId in2, string in3, bool in4)
        {
            this.in0 = in0;
            this.in1 = in1;
            this.in2 = in2;
            this.in3 = in3;
            this.in4 = in4;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createModuleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createModuleResponse
    {
        /// <summary>
        /// createModuleResponse carries one string, found under the element createModuleReturn in
        /// the service namespace.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string createModuleReturn;

        public createModuleResponse()
        {
        }

        public createModuleResponse(string createModuleReturn)
        {
            this.createModuleReturn = createModuleReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createWorkItem", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createWorkItemRequest
    {
        /// <summary>
        /// The whole request is a single WorkItem reference at Order 0. WorkItem's own members,
        /// declared elsewhere, decide what goes inside this element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkItem content;

        public createWorkItemRequest()
        {
        }

        /// <summary>
        /// Stores the WorkItem reference. Edits to that object after construction but before
        /// sending still show up in the message.
        /// </summary>
        public createWorkItemRequest(WorkItem content)
        {
            this.content = content;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createWorkItemResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createWorkItemResponse
    {
        /// <summary>
        /// The string returned by createWorkItem. It is null in a fresh instance.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string createWorkItemReturn;

        public createWorkItemResponse()
        {
        }

        public createWorkItemResponse(string createWorkItemReturn)
        {
            this.createWorkItemReturn = createWorkItemReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createWorkItemInModule", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createWorkItemInModuleRequest
    {
        /// <summary>
        /// Order 0 places the module URI before the parent URI and the WorkItem. Those three are
        /// the only parts of this request.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string moduleURI;

        /// <summary>
        /// A separate string from moduleURI. Neither one is checked here, so both may be null or
        /// empty.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string parentWorkItemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public WorkItem workItem;

        public createWorkItemInModuleRequest()
        {
        }

        /// <summary>
        /// Assigns the module URI, the parent URI and the WorkItem in the same order as their Order
        /// values.
        /// </summary>
        public createWorkItemInModuleRequest(string moduleURI, string parentWorkItemURI, WorkItem workItem)
        {
            this.moduleURI = moduleURI;
            this.parentWorkItemURI = parentWorkItemURI;
            this.workItem = workItem;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createWorkItemInModuleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createWorkItemInModuleResponse
    {
        /// <summary>
        /// The single string result of createWorkItemInModule.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string createWorkItemInModuleReturn;

        public createWorkItemInModuleResponse()
        {
        }

        public createWorkItemInModuleResponse(string createWorkItemInModuleReturn)
        {
            this.createWorkItemInModuleReturn = createWorkItemInModuleReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createWorkRecord", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createWorkRecordRequest
    {
        /// <summary>
        /// The first of four parts. The sequence is workitemURI, user, date, then timeSpent.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        /// <summary>
        /// User is a reference type declared elsewhere. It goes out at Order 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public User user;

        /// <summary>
        /// DateTime is a value type, so the parameterless constructor leaves this field at
        /// DateTime.MinValue rather than null until it is assigned.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public System.DateTime date;

        /// <summary>
        /// timeSpent is a string, not a number or TimeSpan, so whatever text the caller supplies is
        /// sent unparsed.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public string timeSpent;

        public createWorkRecordRequest()
        {
        }

        /// <summary>
        /// Copies all four arguments. The DateTime is copied by value, and the User reference is
        /// shared.
        /// </summary>
        public createWorkRecordRequest(string workitemURI, User user, System.DateTime date, string timeSpent)
        {
            this.workitemURI = workitemURI;
            this.user = user;
            this.date = date;
            this.timeSpent = timeSpent;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createWorkRecordResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createWorkRecordResponse
    {
        /// <summary>
        /// An empty response type. createWorkRecord returns nothing the caller can read.
        /// </summary>
        public createWorkRecordResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createWorkRecordWithTypeAndComment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createWorkRecordWithTypeAndCommentRequest
    {
        /// <summary>
        /// Like createWorkRecordRequest, with type and comment added. The full sequence is
        /// workitemURI, user, date, type, timeSpent, then comment.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public User user;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public System.DateTime date;

        /// <summary>
        /// The record type goes between date and timeSpent at Order 3. Its position here differs
        /// from timeSpent's position in createWorkRecordRequest, where timeSpent is Order 3.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public EnumOptionId type;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 4)]
        public string timeSpent;

        /// <summary>
        /// The comment is plain string text at Order 5, the last element, and unlike
        /// addCommentRequest it is not wrapped in Text.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 5)]
        public string comment;

        public createWorkRecordWithTypeAndCommentRequest()
        {
        }

        /// <summary>
        /// The six parameters follow the Order sequence, so the nth argument becomes the element at
        /// Order n-1.
        /// </summary>
        public createWorkRecordWithTypeAndCommentRequest(string workitemURI, User user, System.DateTime date, EnumOptionId type, string timeSpent, string comment)
        {
            this.workitemURI = workitemURI;
            this.user = user;
            this.date = date;
            this.type = type;
            this.timeSpent = timeSpent;
            this.comment = comment;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "createWorkRecordWithTypeAndCommentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class createWorkRecordWithTypeAndCommentResponse
    {
        /// <summary>
        /// Has no body member. The operation's reply carries only the empty wrapper.
        /// </summary>
        public createWorkRecordWithTypeAndCommentResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "deleteAttachment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class deleteAttachmentRequest
    {
        /// <summary>
        /// Two string parts identify the attachment: the work item URI at Order 0 and the id at
        /// Order 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string id;

        public deleteAttachmentRequest()
        {
        }

        /// <summary>
        /// Stores both identifiers as given. This code does not relate the id to any attachment
        /// list.
        /// </summary>
        public deleteAttachmentRequest(string workitemURI, string id)
        {
            this.workitemURI = workitemURI;
            this.id = id;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "deleteAttachmentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class deleteAttachmentResponse
    {
        /// <summary>
        /// Empty response: deleteAttachment returns no value.
        /// </summary>
        public deleteAttachmentResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "deleteBaseline", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class deleteBaselineRequest
    {
        /// <summary>
        /// The only part of deleteBaselineRequest, a single URI string.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string baselineURI;

        public deleteBaselineRequest()
        {
        }

        /// <summary>
        /// Sets the single URI, with no check.
        /// </summary>
        public deleteBaselineRequest(string baselineURI)
        {
            this.baselineURI = baselineURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "deleteBaselineResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class deleteBaselineResponse
    {
        /// <summary>
        /// No body members, so the reply confirms nothing beyond arriving.
        /// </summary>
        public deleteBaselineResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "deleteModule", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class deleteModuleRequest
    {
        /// <summary>
        /// deleteModuleRequest carries one part, the module URI string.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string moduleURI;

        public deleteModuleRequest()
        {
        }

        /// <summary>
        /// Stores the module URI.
        /// </summary>
        public deleteModuleRequest(string moduleURI)
        {
            this.moduleURI = moduleURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "deleteModuleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class deleteModuleResponse
    {
        /// <summary>
        /// Empty reply wrapper, with no returned value.
        /// </summary>
        public deleteModuleResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "deleteWorkRecord", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class deleteWorkRecordRequest
    {
        /// <summary>
        /// Two URIs go out in this order: the owning work item first, then the work record.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string workRecordURI;

        public deleteWorkRecordRequest()
        {
        }

        /// <summary>
        /// Assigns both URIs. Passing them in swapped order would put each in the other's element,
        /// because the fields are matched by name and not by content.
        /// </summary>
        public deleteWorkRecordRequest(string workitemURI, string workRecordURI)
        {
            this.workitemURI = workitemURI;
            this.workRecordURI = workRecordURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "deleteWorkRecordResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class deleteWorkRecordResponse
    {
        /// <summary>
        /// deleteWorkRecord returns nothing, so this type has no fields.
        /// </summary>
        public deleteWorkRecordResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "doAutoSuspect", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class doAutoSuspectRequest
    {
        /// <summary>
        /// The single work item URI for doAutoSuspect.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public doAutoSuspectRequest()
        {
        }

        /// <summary>
        /// Stores the URI unchanged.
        /// </summary>
        public doAutoSuspectRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "doAutoSuspectResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class doAutoSuspectResponse
    {
        /// <summary>
        /// No body members. The caller gets no result from doAutoSuspect.
        /// </summary>
        public doAutoSuspectResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "doAutoassign", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class doAutoassignRequest
    {
        /// <summary>
        /// doAutoassignRequest, like doAutoSuspectRequest, holds only a work item URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public doAutoassignRequest()
        {
        }

        /// <summary>
        /// Sets the URI that names the work item.
        /// </summary>
        public doAutoassignRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "doAutoassignResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class doAutoassignResponse
    {
        /// <summary>
        /// Has an empty body. The operation yields no value.
        /// </summary>
        public doAutoassignResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "editApproval", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class editApprovalRequest
    {
        /// <summary>
        /// Three parts: the work item URI, then approveeId, then the status.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string approveeId;

        /// <summary>
        /// The status is an EnumOptionId reference at Order 2, the last element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId status;

        public editApprovalRequest()
        {
        }

        /// <summary>
        /// Stores the URI, approveeId and status. A null status is passed through as null.
        /// </summary>
        public editApprovalRequest(string workitemURI, string approveeId, EnumOptionId status)
        {
            this.workitemURI = workitemURI;
            this.approveeId = approveeId;
            this.status = status;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "editApprovalResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class editApprovalResponse
    {
        /// <summary>
        /// editApproval replies with an empty wrapper.
        /// </summary>
        public editApprovalResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "generateHistory", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class generateHistoryRequest
    {
        /// <summary>
        /// Order 0 names the work item whose history is asked for. The two string arrays follow it.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        /// <summary>
        /// XmlElementAttribute makes the XmlSerializer write each array item as its own
        /// ignoredFields element directly inside the wrapper, with no container. For example,
        /// {"a","b"} becomes two sibling ignoredFields elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        [System.Xml.Serialization.XmlElementAttribute("ignoredFields")]
        public string[] ignoredFields;

        /// <summary>
        /// Follows ignoredFields at Order 2 and uses the same unwrapped array form. Both null and
        /// an empty array produce no fieldOrder elements, so the two cannot be told apart on the
        /// wire.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        [System.Xml.Serialization.XmlElementAttribute("fieldOrder")]
        public string[] fieldOrder;

        public generateHistoryRequest()
        {
        }

        /// <summary>
        /// Stores both array references without copying, so later changes to the caller's arrays
        /// are what get serialized.
        /// </summary>
        public generateHistoryRequest(string workitemURI, string[] ignoredFields, string[] fieldOrder)
        {
            this.workitemURI = workitemURI;
            this.ignoredFields = ignoredFields;
            this.fieldOrder = fieldOrder;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "generateHistoryResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class generateHistoryResponse
    {
        /// <summary>
        /// A Change array, read from repeated generateHistoryReturn elements. Each element becomes
        /// one array item, in document order.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("generateHistoryReturn")]
        public Change[] generateHistoryReturn;

        public generateHistoryResponse()
        {
        }

        public generateHistoryResponse(Change[] generateHistoryReturn)
        {
            this.generateHistoryReturn = generateHistoryReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getActivityByGlobalId", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getActivityByGlobalIdRequest
    {
        /// <summary>
        /// The single global id string for the activity lookup.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string activityGlobalId;

        public getActivityByGlobalIdRequest()
        {
        }

        /// <summary>
        /// Stores the id as given.
        /// </summary>
        public getActivityByGlobalIdRequest(string activityGlobalId)
        {
            this.activityGlobalId = activityGlobalId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getActivityByGlobalIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getActivityByGlobalIdResponse
    {
        /// <summary>
        /// One Activity object, or null in a fresh instance, returned by getActivityByGlobalId.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Activity getActivityByGlobalIdReturn;

        public getActivityByGlobalIdResponse()
        {
        }

        public getActivityByGlobalIdResponse(Activity getActivityByGlobalIdReturn)
        {
            this.getActivityByGlobalIdReturn = getActivityByGlobalIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllEnumOptionIdsForId", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllEnumOptionIdsForIdRequest
    {
        /// <summary>
        /// The project id goes first and enumId second. Both are plain strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string enumId;

        public getAllEnumOptionIdsForIdRequest()
        {
        }

        /// <summary>
        /// Assigns projectID then enumId, matching Order 0 and 1.
        /// </summary>
        public getAllEnumOptionIdsForIdRequest(string projectID, string enumId)
        {
            this.projectID = projectID;
            this.enumId = enumId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllEnumOptionIdsForIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllEnumOptionIdsForIdResponse
    {
        /// <summary>
        /// An array of EnumOptionId, one item per repeated getAllEnumOptionIdsForIdReturn element
        /// in the reply.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAllEnumOptionIdsForIdReturn")]
        public EnumOptionId[] getAllEnumOptionIdsForIdReturn;

        public getAllEnumOptionIdsForIdResponse()
        {
        }

        public getAllEnumOptionIdsForIdResponse(EnumOptionId[] getAllEnumOptionIdsForIdReturn)
        {
            this.getAllEnumOptionIdsForIdReturn = getAllEnumOptionIdsForIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllEnumOptionIdsForKey", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllEnumOptionIdsForKeyRequest
    {
        /// <summary>
        /// Same two-part shape as the ForId request, but the second part is named key instead of
        /// enumId, and that name becomes the element name on the wire.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        public getAllEnumOptionIdsForKeyRequest()
        {
        }

        /// <summary>
        /// Sets projectID and key in their Order sequence.
        /// </summary>
        public getAllEnumOptionIdsForKeyRequest(string projectID, string key)
        {
            this.projectID = projectID;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllEnumOptionIdsForKeyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllEnumOptionIdsForKeyResponse
    {
        /// <summary>
        /// Returns EnumOptionId items, one for each repeated getAllEnumOptionIdsForKeyReturn
        /// element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAllEnumOptionIdsForKeyReturn")]
        public EnumOptionId[] getAllEnumOptionIdsForKeyReturn;

        public getAllEnumOptionIdsForKeyResponse()
        {
        }

        public getAllEnumOptionIdsForKeyResponse(EnumOptionId[] getAllEnumOptionIdsForKeyReturn)
        {
            this.getAllEnumOptionIdsForKeyReturn = getAllEnumOptionIdsForKeyReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllEnumOptionsForId", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllEnumOptionsForIdRequest
    {
        /// <summary>
        /// The field is spelled enumID here, with a capital D, unlike enumId in
        /// getAllEnumOptionIdsForIdRequest. The spelling is the element name, so it must stay as
        /// written.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string enumID;

        public getAllEnumOptionsForIdRequest()
        {
        }

        /// <summary>
        /// Stores projectID and enumID.
        /// </summary>
        public getAllEnumOptionsForIdRequest(string projectID, string enumID)
        {
            this.projectID = projectID;
            this.enumID = enumID;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllEnumOptionsForIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllEnumOptionsForIdResponse
    {
        /// <summary>
        /// Unlike the Ids variants, this carries full EnumOption objects rather than EnumOptionId
        /// values.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAllEnumOptionsForIdReturn")]
        public EnumOption[] getAllEnumOptionsForIdReturn;

        public getAllEnumOptionsForIdResponse()
        {
        }

        public getAllEnumOptionsForIdResponse(EnumOption[] getAllEnumOptionsForIdReturn)
        {
            this.getAllEnumOptionsForIdReturn = getAllEnumOptionsForIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllEnumOptionsForKey", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllEnumOptionsForKeyRequest
    {
        /// <summary>
        /// projectID at Order 0 and key at Order 1, the same shape as
        /// getAllEnumOptionIdsForKeyRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        public getAllEnumOptionsForKeyRequest()
        {
        }

        /// <summary>
        /// Assigns both strings, with no check.
        /// </summary>
        public getAllEnumOptionsForKeyRequest(string projectID, string key)
        {
            this.projectID = projectID;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllEnumOptionsForKeyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllEnumOptionsForKeyResponse
    {
        /// <summary>
        /// An EnumOption array read from repeated getAllEnumOptionsForKeyReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAllEnumOptionsForKeyReturn")]
        public EnumOption[] getAllEnumOptionsForKeyReturn;

        public getAllEnumOptionsForKeyResponse()
        {
        }

        public getAllEnumOptionsForKeyResponse(EnumOption[] getAllEnumOptionsForKeyReturn)
        {
            this.getAllEnumOptionsForKeyReturn = getAllEnumOptionsForKeyReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllowedApprovers", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllowedApproversRequest
    {
        /// <summary>
        /// A single work item URI is the only input for the approvers lookup.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getAllowedApproversRequest()
        {
        }

        /// <summary>
        /// Stores that URI.
        /// </summary>
        public getAllowedApproversRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllowedApproversResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllowedApproversResponse
    {
        /// <summary>
        /// An array of User, one per repeated getAllowedApproversReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAllowedApproversReturn")]
        public User[] getAllowedApproversReturn;

        public getAllowedApproversResponse()
        {
        }

        public getAllowedApproversResponse(User[] getAllowedApproversReturn)
        {
            this.getAllowedApproversReturn = getAllowedApproversReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllowedAssignees", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllowedAssigneesRequest
    {
        /// <summary>
        /// Same single-URI shape as getAllowedApproversRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getAllowedAssigneesRequest()
        {
        }

        /// <summary>
        /// Sets the URI.
        /// </summary>
        public getAllowedAssigneesRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAllowedAssigneesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAllowedAssigneesResponse
    {
        /// <summary>
        /// Users returned for the assignees lookup, as a User array.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAllowedAssigneesReturn")]
        public User[] getAllowedAssigneesReturn;

        public getAllowedAssigneesResponse()
        {
        }

        public getAllowedAssigneesResponse(User[] getAllowedAssigneesReturn)
        {
            this.getAllowedAssigneesReturn = getAllowedAssigneesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAvailableActions", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAvailableActionsRequest
    {
        /// <summary>
        /// The work item URI whose available actions are requested.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getAvailableActionsRequest()
        {
        }

        /// <summary>
        /// Stores the URI unchanged.
        /// </summary>
        public getAvailableActionsRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAvailableActionsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAvailableActionsResponse
    {
        /// <summary>
        /// A WorkflowAction array. getUnavailableActionsResponse further down returns the same
        /// element type.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAvailableActionsReturn")]
        public WorkflowAction[] getAvailableActionsReturn;

        public getAvailableActionsResponse()
        {
        }

        public getAvailableActionsResponse(WorkflowAction[] getAvailableActionsReturn)
        {
            this.getAvailableActionsReturn = getAvailableActionsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAvailableEnumOptionIdsForId", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAvailableEnumOptionIdsForIdRequest
    {
        /// <summary>
        /// This request is keyed by a work item URI rather than a project id, followed by enumID at
        /// Order 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string enumID;

        public getAvailableEnumOptionIdsForIdRequest()
        {
        }

        /// <summary>
        /// Assigns workitemURI then enumID.
        /// </summary>
        public getAvailableEnumOptionIdsForIdRequest(string workitemURI, string enumID)
        {
            this.workitemURI = workitemURI;
            this.enumID = enumID;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAvailableEnumOptionIdsForIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAvailableEnumOptionIdsForIdResponse
    {
        /// <summary>
        /// EnumOptionId items from repeated getAvailableEnumOptionIdsForIdReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAvailableEnumOptionIdsForIdReturn")]
        public EnumOptionId[] getAvailableEnumOptionIdsForIdReturn;

        public getAvailableEnumOptionIdsForIdResponse()
        {
        }

        public getAvailableEnumOptionIdsForIdResponse(EnumOptionId[] getAvailableEnumOptionIdsForIdReturn)
        {
            this.getAvailableEnumOptionIdsForIdReturn = getAvailableEnumOptionIdsForIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAvailableEnumOptionIdsForKey", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAvailableEnumOptionIdsForKeyRequest
    {
        /// <summary>
        /// The work item URI at Order 0 and key at Order 1. key is the second element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        public getAvailableEnumOptionIdsForKeyRequest()
        {
        }

        /// <summary>
        /// Stores both strings in Order sequence.
        /// </summary>
        public getAvailableEnumOptionIdsForKeyRequest(string workitemURI, string key)
        {
            this.workitemURI = workitemURI;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getAvailableEnumOptionIdsForKeyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getAvailableEnumOptionIdsForKeyResponse
    {
        /// <summary>
        /// The returned EnumOptionId array for the key-based available lookup.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getAvailableEnumOptionIdsForKeyReturn")]
        public EnumOptionId[] getAvailableEnumOptionIdsForKeyReturn;

        public getAvailableEnumOptionIdsForKeyResponse()
        {
        }

        public getAvailableEnumOptionIdsForKeyResponse(EnumOptionId[] getAvailableEnumOptionIdsForKeyReturn)
        {
            this.getAvailableEnumOptionIdsForKeyReturn = getAvailableEnumOptionIdsForKeyReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getBackLinkedWorkitems", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getBackLinkedWorkitemsRequest
    {
        /// <summary>
        /// A single work item URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getBackLinkedWorkitemsRequest()
        {
        }

        /// <summary>
        /// Sets the URI.
        /// </summary>
        public getBackLinkedWorkitemsRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getBackLinkedWorkitemsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getBackLinkedWorkitemsResponse
    {
        /// <summary>
        /// A LinkedWorkItem array, one item per getBackLinkedWorkitemsReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getBackLinkedWorkitemsReturn")]
        public LinkedWorkItem[] getBackLinkedWorkitemsReturn;

        public getBackLinkedWorkitemsResponse()
        {
        }

        public getBackLinkedWorkitemsResponse(LinkedWorkItem[] getBackLinkedWorkitemsReturn)
        {
            this.getBackLinkedWorkitemsReturn = getBackLinkedWorkitemsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCategories", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCategoriesRequest
    {
        /// <summary>
        /// Here the field is projectId with a lowercase d, while several requests above use
        /// projectID. Each spelling is its own element name.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        public getCategoriesRequest()
        {
        }

        /// <summary>
        /// Stores the project id.
        /// </summary>
        public getCategoriesRequest(string projectId)
        {
            this.projectId = projectId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCategoriesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCategoriesResponse
    {
        /// <summary>
        /// A Category array from repeated getCategoriesReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getCategoriesReturn")]
        public Category[] getCategoriesReturn;

        public getCategoriesResponse()
        {
        }

        public getCategoriesResponse(Category[] getCategoriesReturn)
        {
            this.getCategoriesReturn = getCategoriesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCustomField", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCustomFieldRequest
    {
        /// <summary>
        /// Identifies one custom field by work item URI plus key, sent in that order.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        public getCustomFieldRequest()
        {
        }

        /// <summary>
        /// Assigns the URI and the key.
        /// </summary>
        public getCustomFieldRequest(string workitemURI, string key)
        {
            this.workitemURI = workitemURI;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCustomFieldResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCustomFieldResponse
    {
        /// <summary>
        /// A single CustomField object. setCustomFieldRequest sends the same type back.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public CustomField getCustomFieldReturn;

        public getCustomFieldResponse()
        {
        }

        public getCustomFieldResponse(CustomField getCustomFieldReturn)
        {
            this.getCustomFieldReturn = getCustomFieldReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCustomFieldKeys", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCustomFieldKeysRequest
    {
        /// <summary>
        /// The work item URI whose custom field keys are listed.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getCustomFieldKeysRequest()
        {
        }

        public getCustomFieldKeysRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCustomFieldKeysResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCustomFieldKeysResponse
    {
        /// <summary>
        /// A plain string array of keys, each taken from its own getCustomFieldKeysReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getCustomFieldKeysReturn")]
        public string[] getCustomFieldKeysReturn;

        public getCustomFieldKeysResponse()
        {
        }

        public getCustomFieldKeysResponse(string[] getCustomFieldKeysReturn)
        {
            this.getCustomFieldKeysReturn = getCustomFieldKeysReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCustomFieldType", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCustomFieldTypeRequest
    {
        /// <summary>
        /// The same URI-plus-key pair as getCustomFieldRequest, this time asking for the type
        /// instead of the value.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        public getCustomFieldTypeRequest()
        {
        }

        public getCustomFieldTypeRequest(string workitemURI, string key)
        {
            this.workitemURI = workitemURI;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCustomFieldTypeResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCustomFieldTypeResponse
    {
        /// <summary>
        /// One CustomFieldType, null until it is read or set.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public CustomFieldType getCustomFieldTypeReturn;

        public getCustomFieldTypeResponse()
        {
        }

        public getCustomFieldTypeResponse(CustomFieldType getCustomFieldTypeReturn)
        {
            this.getCustomFieldTypeReturn = getCustomFieldTypeReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCustomFieldTypes", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCustomFieldTypesRequest
    {
        /// <summary>
        /// Only a work item URI. No key is sent, unlike the singular getCustomFieldType request.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getCustomFieldTypesRequest()
        {
        }

        public getCustomFieldTypesRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getCustomFieldTypesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getCustomFieldTypesResponse
    {
        /// <summary>
        /// A CustomFieldType array, one per repeated getCustomFieldTypesReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getCustomFieldTypesReturn")]
        public CustomFieldType[] getCustomFieldTypesReturn;

        public getCustomFieldTypesResponse()
        {
        }

        public getCustomFieldTypesResponse(CustomFieldType[] getCustomFieldTypesReturn)
        {
            this.getCustomFieldTypesReturn = getCustomFieldTypesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDefaultLanguageDefinition", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDefaultLanguageDefinitionRequest
    {
        /// <summary>
        /// The single projectId part.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        public getDefaultLanguageDefinitionRequest()
        {
        }

        public getDefaultLanguageDefinitionRequest(string projectId)
        {
            this.projectId = projectId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDefaultLanguageDefinitionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDefaultLanguageDefinitionResponse
    {
        /// <summary>
        /// A single LanguageDefinition. The plural operation further down returns an array of the
        /// same type.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public LanguageDefinition getDefaultLanguageDefinitionReturn;

        public getDefaultLanguageDefinitionResponse()
        {
        }

        public getDefaultLanguageDefinitionResponse(LanguageDefinition getDefaultLanguageDefinitionReturn)
        {
            this.getDefaultLanguageDefinitionReturn = getDefaultLanguageDefinitionReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDefinedCustomFieldKeys", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDefinedCustomFieldKeysRequest
    {
        /// <summary>
        /// projectID and typeID, both strings, at Order 0 and 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string typeID;

        public getDefinedCustomFieldKeysRequest()
        {
        }

        /// <summary>
        /// Stores both ids with no validation.
        /// </summary>
        public getDefinedCustomFieldKeysRequest(string projectID, string typeID)
        {
            this.projectID = projectID;
            this.typeID = typeID;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDefinedCustomFieldKeysResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDefinedCustomFieldKeysResponse
    {
        /// <summary>
        /// A string array of keys, from repeated getDefinedCustomFieldKeysReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getDefinedCustomFieldKeysReturn")]
        public string[] getDefinedCustomFieldKeysReturn;

        public getDefinedCustomFieldKeysResponse()
        {
        }

        public getDefinedCustomFieldKeysResponse(string[] getDefinedCustomFieldKeysReturn)
        {
            this.getDefinedCustomFieldKeysReturn = getDefinedCustomFieldKeysReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDefinedCustomFieldType", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDefinedCustomFieldTypeRequest
    {
        /// <summary>
        /// Three parts: projectID, typeID, then key at Order 2.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string typeID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string key;

        public getDefinedCustomFieldTypeRequest()
        {
        }

        /// <summary>
        /// Assigns the three strings in Order sequence. For example, arguments p, t and k go out as
        /// projectID=p, typeID=t and key=k.
        /// </summary>
        public getDefinedCustomFieldTypeRequest(string projectID, string typeID, string key)
        {
            this.projectID = projectID;
            this.typeID = typeID;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDefinedCustomFieldTypeResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDefinedCustomFieldTypeResponse
    {
        /// <summary>
        /// One CustomFieldType for the project, type and key that were sent.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public CustomFieldType getDefinedCustomFieldTypeReturn;

        public getDefinedCustomFieldTypeResponse()
        {
        }

        public getDefinedCustomFieldTypeResponse(CustomFieldType getDefinedCustomFieldTypeReturn)
        {
            this.getDefinedCustomFieldTypeReturn = getDefinedCustomFieldTypeReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDefinedCustomFieldTypes", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDefinedCustomFieldTypesRequest
    {
        /// <summary>
        /// Same two parts as getDefinedCustomFieldKeysRequest: projectID and typeID.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string typeID;

        public getDefinedCustomFieldTypesRequest()
        {
        }

        public getDefinedCustomFieldTypesRequest(string projectID, string typeID)
        {
            this.projectID = projectID;
            this.typeID = typeID;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDefinedCustomFieldTypesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDefinedCustomFieldTypesResponse
    {
        /// <summary>
        /// A CustomFieldType array from repeated getDefinedCustomFieldTypesReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getDefinedCustomFieldTypesReturn")]
        public CustomFieldType[] getDefinedCustomFieldTypesReturn;

        public getDefinedCustomFieldTypesResponse()
        {
        }

        public getDefinedCustomFieldTypesResponse(CustomFieldType[] getDefinedCustomFieldTypesReturn)
        {
            this.getDefinedCustomFieldTypesReturn = getDefinedCustomFieldTypesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDocumentLocations", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDocumentLocationsRequest
    {
        /// <summary>
        /// The projectId for the document locations query.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        public getDocumentLocationsRequest()
        {
        }

        public getDocumentLocationsRequest(string projectId)
        {
            this.projectId = projectId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDocumentLocationsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDocumentLocationsResponse
    {
        /// <summary>
        /// Locations come back as plain strings, one per getDocumentLocationsReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getDocumentLocationsReturn")]
        public string[] getDocumentLocationsReturn;

        public getDocumentLocationsResponse()
        {
        }

        public getDocumentLocationsResponse(string[] getDocumentLocationsReturn)
        {
            this.getDocumentLocationsReturn = getDocumentLocationsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDocumentSpaces", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDocumentSpacesRequest
    {
        /// <summary>
        /// A single projectId part, the same shape as getDocumentLocationsRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        public getDocumentSpacesRequest()
        {
        }

        public getDocumentSpacesRequest(string projectId)
        {
            this.projectId = projectId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDocumentSpacesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDocumentSpacesResponse
    {
        /// <summary>
        /// A string array of spaces from repeated elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getDocumentSpacesReturn")]
        public string[] getDocumentSpacesReturn;

        public getDocumentSpacesResponse()
        {
        }

        public getDocumentSpacesResponse(string[] getDocumentSpacesReturn)
        {
            this.getDocumentSpacesReturn = getDocumentSpacesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDurationHours", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDurationHoursRequest
    {
        /// <summary>
        /// The duration is sent as a string, so no parsing or unit handling happens on this side.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string duration;

        public getDurationHoursRequest()
        {
        }

        public getDurationHoursRequest(string duration)
        {
            this.duration = duration;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getDurationHoursResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getDurationHoursResponse
    {
        /// <summary>
        /// A float, so the hours value carries single precision and defaults to 0 in a fresh
        /// instance.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public float getDurationHoursReturn;

        public getDurationHoursResponse()
        {
        }

        public getDurationHoursResponse(float getDurationHoursReturn)
        {
            this.getDurationHoursReturn = getDurationHoursReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumControlKeyForId", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumControlKeyForIdRequest
    {
        /// <summary>
        /// projectID and enumID go out in that order.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string enumID;

        public getEnumControlKeyForIdRequest()
        {
        }

        public getEnumControlKeyForIdRequest(string projectID, string enumID)
        {
            this.projectID = projectID;
            this.enumID = enumID;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumControlKeyForIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumControlKeyForIdResponse
    {
        /// <summary>
        /// A single string result.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string getEnumControlKeyForIdReturn;

        public getEnumControlKeyForIdResponse()
        {
        }

        public getEnumControlKeyForIdResponse(string getEnumControlKeyForIdReturn)
        {
            this.getEnumControlKeyForIdReturn = getEnumControlKeyForIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumControlKeyForKey", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumControlKeyForKeyRequest
    {
        /// <summary>
        /// Same shape as the ForId request, but the second element is named key.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        public getEnumControlKeyForKeyRequest()
        {
        }

        public getEnumControlKeyForKeyRequest(string projectID, string key)
        {
            this.projectID = projectID;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumControlKeyForKeyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumControlKeyForKeyResponse
    {
        /// <summary>
        /// A string result for the key-based control lookup.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string getEnumControlKeyForKeyReturn;

        public getEnumControlKeyForKeyResponse()
        {
        }

        public getEnumControlKeyForKeyResponse(string getEnumControlKeyForKeyReturn)
        {
            this.getEnumControlKeyForKeyReturn = getEnumControlKeyForKeyReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionFromObjectUriForId", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionFromObjectUriForIdRequest
    {
        /// <summary>
        /// An object URI at Order 0 and enumId at Order 1. The field is named uri, not workitemURI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string enumId;

        public getEnumOptionFromObjectUriForIdRequest()
        {
        }

        public getEnumOptionFromObjectUriForIdRequest(string uri, string enumId)
        {
            this.uri = uri;
            this.enumId = enumId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionFromObjectUriForIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionFromObjectUriForIdResponse
    {
        /// <summary>
        /// One EnumOption object, null by default.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public EnumOption getEnumOptionFromObjectUriForIdReturn;

        public getEnumOptionFromObjectUriForIdResponse()
        {
        }

        public getEnumOptionFromObjectUriForIdResponse(EnumOption getEnumOptionFromObjectUriForIdReturn)
        {
            this.getEnumOptionFromObjectUriForIdReturn = getEnumOptionFromObjectUriForIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionFromObjectUriForKey", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionFromObjectUriForKeyRequest
    {
        /// <summary>
        /// Three parts: uri, prototypeName, then key. This key-based variant has one more part than
        /// the Id variant.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string prototypeName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string key;

        public getEnumOptionFromObjectUriForKeyRequest()
        {
        }

        /// <summary>
        /// Assigns uri, prototypeName and key in Order sequence.
        /// </summary>
        public getEnumOptionFromObjectUriForKeyRequest(string uri, string prototypeName, string key)
        {
            this.uri = uri;
            this.prototypeName = prototypeName;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionFromObjectUriForKeyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionFromObjectUriForKeyResponse
    {
        /// <summary>
        /// The single EnumOption returned for the key-based lookup.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public EnumOption getEnumOptionFromObjectUriForKeyReturn;

        public getEnumOptionFromObjectUriForKeyResponse()
        {
        }

        public getEnumOptionFromObjectUriForKeyResponse(EnumOption getEnumOptionFromObjectUriForKeyReturn)
        {
            this.getEnumOptionFromObjectUriForKeyReturn = getEnumOptionFromObjectUriForKeyReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionWithEnumId", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionWithEnumIdRequest
    {
        /// <summary>
        /// The work item URI and enumID come first. The option id follows at Order 2.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string enumID;

        /// <summary>
        /// id is an EnumOptionId, not a string, so it serializes through that type's own members.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId id;

        public getEnumOptionWithEnumIdRequest()
        {
        }

        /// <summary>
        /// Stores the URI, the enum id string and the option id reference.
        /// </summary>
        public getEnumOptionWithEnumIdRequest(string workitemURI, string enumID, EnumOptionId id)
        {
            this.workitemURI = workitemURI;
            this.enumID = enumID;
            this.id = id;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionWithEnumIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionWithEnumIdResponse
    {
        /// <summary>
        /// One EnumOption is returned.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public EnumOption getEnumOptionWithEnumIdReturn;

        public getEnumOptionWithEnumIdResponse()
        {
        }

        public getEnumOptionWithEnumIdResponse(EnumOption getEnumOptionWithEnumIdReturn)
        {
            this.getEnumOptionWithEnumIdReturn = getEnumOptionWithEnumIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionWithKey", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionWithKeyRequest
    {
        /// <summary>
        /// workitemURI, key, then id at Order 2. It mirrors getEnumOptionWithEnumIdRequest with key
        /// in place of enumID.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId id;

        public getEnumOptionWithKeyRequest()
        {
        }

        public getEnumOptionWithKeyRequest(string workitemURI, string key, EnumOptionId id)
        {
            this.workitemURI = workitemURI;
            this.key = key;
            this.id = id;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionWithKeyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionWithKeyResponse
    {
        /// <summary>
        /// The single EnumOption result of getEnumOptionWithKey.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public EnumOption getEnumOptionWithKeyReturn;

        public getEnumOptionWithKeyResponse()
        {
        }

        public getEnumOptionWithKeyResponse(EnumOption getEnumOptionWithKeyReturn)
        {
            this.getEnumOptionWithKeyReturn = getEnumOptionWithKeyReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionsForId", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionsForIdRequest
    {
        /// <summary>
        /// Two parts: the work item URI and enumID.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string enumID;

        public getEnumOptionsForIdRequest()
        {
        }

        public getEnumOptionsForIdRequest(string workitemURI, string enumID)
        {
            this.workitemURI = workitemURI;
            this.enumID = enumID;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionsForIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionsForIdResponse
    {
        /// <summary>
        /// An EnumOption array from repeated getEnumOptionsForIdReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getEnumOptionsForIdReturn")]
        public EnumOption[] getEnumOptionsForIdReturn;

        public getEnumOptionsForIdResponse()
        {
        }

        public getEnumOptionsForIdResponse(EnumOption[] getEnumOptionsForIdReturn)
        {
            this.getEnumOptionsForIdReturn = getEnumOptionsForIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionsForIdWithControl", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionsForIdWithControlRequest
    {
        /// <summary>
        /// Starts with projectID rather than a work item URI. enumID and controlValue follow.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string enumID;

        /// <summary>
        /// controlValue is a plain string at Order 2, the last element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string controlValue;

        public getEnumOptionsForIdWithControlRequest()
        {
        }

        public getEnumOptionsForIdWithControlRequest(string projectID, string enumID, string controlValue)
        {
            this.projectID = projectID;
            this.enumID = enumID;
            this.controlValue = controlValue;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionsForIdWithControlResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionsForIdWithControlResponse
    {
        /// <summary>
        /// Each repeated getEnumOptionsForIdWithControlReturn element becomes one EnumOption.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getEnumOptionsForIdWithControlReturn")]
        public EnumOption[] getEnumOptionsForIdWithControlReturn;

        public getEnumOptionsForIdWithControlResponse()
        {
        }

        public getEnumOptionsForIdWithControlResponse(EnumOption[] getEnumOptionsForIdWithControlReturn)
        {
            this.getEnumOptionsForIdWithControlReturn = getEnumOptionsForIdWithControlReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionsForKey", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionsForKeyRequest
    {
        /// <summary>
        /// The work item URI at Order 0 and key at Order 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        public getEnumOptionsForKeyRequest()
        {
        }

        public getEnumOptionsForKeyRequest(string workitemURI, string key)
        {
            this.workitemURI = workitemURI;
            this.key = key;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionsForKeyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionsForKeyResponse
    {
        /// <summary>
        /// The EnumOption array for the key-based options lookup.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getEnumOptionsForKeyReturn")]
        public EnumOption[] getEnumOptionsForKeyReturn;

        public getEnumOptionsForKeyResponse()
        {
        }

        public getEnumOptionsForKeyResponse(EnumOption[] getEnumOptionsForKeyReturn)
        {
            this.getEnumOptionsForKeyReturn = getEnumOptionsForKeyReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionsForKeyWithControl", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionsForKeyWithControlRequest
    {
        /// <summary>
        /// projectID, key and controlValue, in that order.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string controlValue;

        public getEnumOptionsForKeyWithControlRequest()
        {
        }

        /// <summary>
        /// Assigns the three strings. None of them is checked against the others.
        /// </summary>
        public getEnumOptionsForKeyWithControlRequest(string projectID, string key, string controlValue)
        {
            this.projectID = projectID;
            this.key = key;
            this.controlValue = controlValue;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getEnumOptionsForKeyWithControlResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getEnumOptionsForKeyWithControlResponse
    {
        /// <summary>
        /// An EnumOption array read from repeated getEnumOptionsForKeyWithControlReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getEnumOptionsForKeyWithControlReturn")]
        public EnumOption[] getEnumOptionsForKeyWithControlReturn;

        public getEnumOptionsForKeyWithControlResponse()
        {
        }

        public getEnumOptionsForKeyWithControlResponse(EnumOption[] getEnumOptionsForKeyWithControlReturn)
        {
            this.getEnumOptionsForKeyWithControlReturn = getEnumOptionsForKeyWithControlReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getFilteredEnumOptionsForKey", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getFilteredEnumOptionsForKeyRequest
    {
        /// <summary>
        /// The URI, key and filter are all strings, so the filter's syntax is not checked on this
        /// side.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string key;

        /// <summary>
        /// The filter goes last, at Order 2.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string filter;

        public getFilteredEnumOptionsForKeyRequest()
        {
        }

        public getFilteredEnumOptionsForKeyRequest(string uri, string key, string filter)
        {
            this.uri = uri;
            this.key = key;
            this.filter = filter;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getFilteredEnumOptionsForKeyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getFilteredEnumOptionsForKeyResponse
    {
        /// <summary>
        /// The EnumOption array for the filtered lookup.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getFilteredEnumOptionsForKeyReturn")]
        public EnumOption[] getFilteredEnumOptionsForKeyReturn;

        public getFilteredEnumOptionsForKeyResponse()
        {
        }

        public getFilteredEnumOptionsForKeyResponse(EnumOption[] getFilteredEnumOptionsForKeyReturn)
        {
            this.getFilteredEnumOptionsForKeyReturn = getFilteredEnumOptionsForKeyReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getFolder", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getFolderRequest
    {
        /// <summary>
        /// projectId and folderName, sent in that order.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string folderName;

        public getFolderRequest()
        {
        }

        public getFolderRequest(string projectId, string folderName)
        {
            this.projectId = projectId;
            this.folderName = folderName;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getFolderResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getFolderResponse
    {
        /// <summary>
        /// A single Folder, null by default.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Folder getFolderReturn;

        public getFolderResponse()
        {
        }

        public getFolderResponse(Folder getFolderReturn)
        {
            this.getFolderReturn = getFolderReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getFolderForURI", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getFolderForURIRequest
    {
        /// <summary>
        /// A single object URI, named objectURI here.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string objectURI;

        public getFolderForURIRequest()
        {
        }

        public getFolderForURIRequest(string objectURI)
        {
            this.objectURI = objectURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getFolderForURIResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getFolderForURIResponse
    {
        /// <summary>
        /// The Folder found for that URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Folder getFolderForURIReturn;

        public getFolderForURIResponse()
        {
        }

        public getFolderForURIResponse(Folder getFolderForURIReturn)
        {
            this.getFolderForURIReturn = getFolderForURIReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getFolders", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getFoldersRequest
    {
        /// <summary>
        /// The only part is the project id.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        public getFoldersRequest()
        {
        }

        public getFoldersRequest(string projectId)
        {
            this.projectId = projectId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getFoldersResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getFoldersResponse
    {
        /// <summary>
        /// A Folder array from repeated getFoldersReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getFoldersReturn")]
        public Folder[] getFoldersReturn;

        public getFoldersResponse()
        {
        }

        public getFoldersResponse(Folder[] getFoldersReturn)
        {
            this.getFoldersReturn = getFoldersReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getInitialWorkflowAction", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getInitialWorkflowActionRequest
    {
        /// <summary>
        /// The work item URI for the initial workflow action lookup.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getInitialWorkflowActionRequest()
        {
        }

        public getInitialWorkflowActionRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getInitialWorkflowActionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getInitialWorkflowActionResponse
    {
        /// <summary>
        /// A single WorkflowAction, the same type that getAvailableActionsResponse returns as an
        /// array.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkflowAction getInitialWorkflowActionReturn;

        public getInitialWorkflowActionResponse()
        {
        }

        public getInitialWorkflowActionResponse(WorkflowAction getInitialWorkflowActionReturn)
        {
            this.getInitialWorkflowActionReturn = getInitialWorkflowActionReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getInitialWorkflowActionForProjectAndType", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getInitialWorkflowActionForProjectAndTypeRequest
    {
        /// <summary>
        /// projectId at Order 0. The work item type follows as an EnumOptionId.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        /// <summary>
        /// wiType is an EnumOptionId reference, so the type travels in the same form as the link
        /// roles above.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public EnumOptionId wiType;

        public getInitialWorkflowActionForProjectAndTypeRequest()
        {
        }

        public getInitialWorkflowActionForProjectAndTypeRequest(string projectId, EnumOptionId wiType)
        {
            this.projectId = projectId;
            this.wiType = wiType;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getInitialWorkflowActionForProjectAndTypeResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getInitialWorkflowActionForProjectAndTypeResponse
    {
        /// <summary>
        /// One WorkflowAction for the given project and type.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkflowAction getInitialWorkflowActionForProjectAndTypeReturn;

        public getInitialWorkflowActionForProjectAndTypeResponse()
        {
        }

        public getInitialWorkflowActionForProjectAndTypeResponse(WorkflowAction getInitialWorkflowActionForProjectAndTypeReturn)
        {
            this.getInitialWorkflowActionForProjectAndTypeReturn = getInitialWorkflowActionForProjectAndTypeReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLanguageDefinition", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLanguageDefinitionRequest
    {
        /// <summary>
        /// projectId and language, both strings, in that order.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string language;

        public getLanguageDefinitionRequest()
        {
        }

        public getLanguageDefinitionRequest(string projectId, string language)
        {
            this.projectId = projectId;
            this.language = language;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLanguageDefinitionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLanguageDefinitionResponse
    {
        /// <summary>
        /// A single LanguageDefinition.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public LanguageDefinition getLanguageDefinitionReturn;

        public getLanguageDefinitionResponse()
        {
        }

        public getLanguageDefinitionResponse(LanguageDefinition getLanguageDefinitionReturn)
        {
            this.getLanguageDefinitionReturn = getLanguageDefinitionReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLanguageDefinitions", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLanguageDefinitionsRequest
    {
        /// <summary>
        /// Only projectId is sent, with no language, because the plural operation lists them all.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        public getLanguageDefinitionsRequest()
        {
        }

        public getLanguageDefinitionsRequest(string projectId)
        {
            this.projectId = projectId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLanguageDefinitionsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLanguageDefinitionsResponse
    {
        /// <summary>
        /// LanguageDefinition items from repeated getLanguageDefinitionsReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getLanguageDefinitionsReturn")]
        public LanguageDefinition[] getLanguageDefinitionsReturn;

        public getLanguageDefinitionsResponse()
        {
        }

        public getLanguageDefinitionsResponse(LanguageDefinition[] getLanguageDefinitionsReturn)
        {
            this.getLanguageDefinitionsReturn = getLanguageDefinitionsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLinkedResources", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLinkedResourcesRequest
    {
        /// <summary>
        /// The work item URI whose linked resources are listed.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getLinkedResourcesRequest()
        {
        }

        public getLinkedResourcesRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLinkedResourcesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLinkedResourcesResponse
    {
        /// <summary>
        /// A LinkedResource array, one per repeated element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getLinkedResourcesReturn")]
        public LinkedResource[] getLinkedResourcesReturn;

        public getLinkedResourcesResponse()
        {
        }

        public getLinkedResourcesResponse(LinkedResource[] getLinkedResourcesReturn)
        {
            this.getLinkedResourcesReturn = getLinkedResourcesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLocalizedWorkItemDescription", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLocalizedWorkItemDescriptionRequest
    {
        /// <summary>
        /// The field is named uri here, not workitemURI. language follows at Order 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string language;

        public getLocalizedWorkItemDescriptionRequest()
        {
        }

        public getLocalizedWorkItemDescriptionRequest(string uri, string language)
        {
            this.uri = uri;
            this.language = language;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLocalizedWorkItemDescriptionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLocalizedWorkItemDescriptionResponse
    {
        /// <summary>
        /// The description comes back as Text, the same type that addCommentRequest sends and
        /// setLocalizedWorkItemDescriptionRequest takes.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Text getLocalizedWorkItemDescriptionReturn;

        public getLocalizedWorkItemDescriptionResponse()
        {
        }

        public getLocalizedWorkItemDescriptionResponse(Text getLocalizedWorkItemDescriptionReturn)
        {
            this.getLocalizedWorkItemDescriptionReturn = getLocalizedWorkItemDescriptionReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLocalizedWorkItemDescriptionField", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLocalizedWorkItemDescriptionFieldRequest
    {
        /// <summary>
        /// projectId, language, then type at Order 2. This call takes a project id instead of an
        /// item URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string language;

        /// <summary>
        /// type is an EnumOptionId, the same kind of value as wiType in
        /// getInitialWorkflowActionForProjectAndTypeRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId type;

        public getLocalizedWorkItemDescriptionFieldRequest()
        {
        }

        public getLocalizedWorkItemDescriptionFieldRequest(string projectId, string language, EnumOptionId type)
        {
            this.projectId = projectId;
            this.language = language;
            this.type = type;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLocalizedWorkItemDescriptionFieldResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLocalizedWorkItemDescriptionFieldResponse
    {
        /// <summary>
        /// A plain string, unlike the Text returned by getLocalizedWorkItemDescription.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string getLocalizedWorkItemDescriptionFieldReturn;

        public getLocalizedWorkItemDescriptionFieldResponse()
        {
        }

        public getLocalizedWorkItemDescriptionFieldResponse(string getLocalizedWorkItemDescriptionFieldReturn)
        {
            this.getLocalizedWorkItemDescriptionFieldReturn = getLocalizedWorkItemDescriptionFieldReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLocalizedWorkItemTitle", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLocalizedWorkItemTitleRequest
    {
        /// <summary>
        /// uri and language, in that order.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string language;

        public getLocalizedWorkItemTitleRequest()
        {
        }

        public getLocalizedWorkItemTitleRequest(string uri, string language)
        {
            this.uri = uri;
            this.language = language;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLocalizedWorkItemTitleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLocalizedWorkItemTitleResponse
    {
        /// <summary>
        /// The localized title is a plain string.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string getLocalizedWorkItemTitleReturn;

        public getLocalizedWorkItemTitleResponse()
        {
        }

        public getLocalizedWorkItemTitleResponse(string getLocalizedWorkItemTitleReturn)
        {
            this.getLocalizedWorkItemTitleReturn = getLocalizedWorkItemTitleReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLocalizedWorkItemTitleField", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLocalizedWorkItemTitleFieldRequest
    {
        /// <summary>
        /// Same three parts as getLocalizedWorkItemDescriptionFieldRequest: projectId, language and
        /// type.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string language;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId type;

        public getLocalizedWorkItemTitleFieldRequest()
        {
        }

        public getLocalizedWorkItemTitleFieldRequest(string projectId, string language, EnumOptionId type)
        {
            this.projectId = projectId;
            this.language = language;
            this.type = type;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getLocalizedWorkItemTitleFieldResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getLocalizedWorkItemTitleFieldResponse
    {
        /// <summary>
        /// A single string result.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string getLocalizedWorkItemTitleFieldReturn;

        public getLocalizedWorkItemTitleFieldResponse()
        {
        }

        public getLocalizedWorkItemTitleFieldResponse(string getLocalizedWorkItemTitleFieldReturn)
        {
            this.getLocalizedWorkItemTitleFieldReturn = getLocalizedWorkItemTitleFieldReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleByLocation", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleByLocationRequest
    {
        /// <summary>
        /// projectId and location, both strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string location;

        public getModuleByLocationRequest()
        {
        }

        public getModuleByLocationRequest(string projectId, string location)
        {
            this.projectId = projectId;
            this.location = location;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleByLocationResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleByLocationResponse
    {
        /// <summary>
        /// A single Module, null until it is read or set.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Module getModuleByLocationReturn;

        public getModuleByLocationResponse()
        {
        }

        public getModuleByLocationResponse(Module getModuleByLocationReturn)
        {
            this.getModuleByLocationReturn = getModuleByLocationReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleByLocationWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleByLocationWithFieldsRequest
    {
        /// <summary>
        /// The same projectId and location as getModuleByLocationRequest. The fields list follows
        /// them.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string location;

        /// <summary>
        /// The field names go out as repeated fields elements directly in the wrapper.
        /// {"title","status"} becomes two fields elements, and null or empty sends none.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;

        public getModuleByLocationWithFieldsRequest()
        {
        }

        /// <summary>
        /// Stores the fields array by reference. It is not copied, deduplicated or sorted.
        /// </summary>
        public getModuleByLocationWithFieldsRequest(string projectId, string location, string[] fields)
        {
            this.projectId = projectId;
            this.location = location;
            this.fields = fields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleByLocationWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleByLocationWithFieldsResponse
    {
        /// <summary>
        /// One Module, limited by whatever fields list was sent.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Module getModuleByLocationWithFieldsReturn;

        public getModuleByLocationWithFieldsResponse()
        {
        }

        public getModuleByLocationWithFieldsResponse(Module getModuleByLocationWithFieldsReturn)
        {
            this.getModuleByLocationWithFieldsReturn = getModuleByLocationWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleByUri", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleByUriRequest
    {
        /// <summary>
        /// A single module URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        public getModuleByUriRequest()
        {
        }

        public getModuleByUriRequest(string uri)
        {
            this.uri = uri;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleByUriResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleByUriResponse
    {
        /// <summary>
        /// The Module returned for that URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Module getModuleByUriReturn;

        public getModuleByUriResponse()
        {
        }

        public getModuleByUriResponse(Module getModuleByUriReturn)
        {
            this.getModuleByUriReturn = getModuleByUriReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleByUriWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleByUriWithFieldsRequest
    {
        /// <summary>
        /// The uri at Order 0 and the fields list at Order 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        /// <summary>
        /// Written as repeated fields elements, in the same unwrapped array form as the other
        /// fields members.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;

        public getModuleByUriWithFieldsRequest()
        {
        }

        public getModuleByUriWithFieldsRequest(string uri, string[] fields)
        {
            this.uri = uri;
            this.fields = fields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleByUriWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleByUriWithFieldsResponse
    {
        /// <summary>
        /// A single Module.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Module getModuleByUriWithFieldsReturn;

        public getModuleByUriWithFieldsResponse()
        {
        }

        public getModuleByUriWithFieldsResponse(Module getModuleByUriWithFieldsReturn)
        {
            this.getModuleByUriWithFieldsReturn = getModuleByUriWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleUris", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleUrisRequest
    {
        /// <summary>
        /// projectId and location.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string location;

        public getModuleUrisRequest()
        {
        }

        public getModuleUrisRequest(string projectId, string location)
        {
            this.projectId = projectId;
            this.location = location;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleUrisResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleUrisResponse
    {
        /// <summary>
        /// URIs come back as plain strings, one per getModuleUrisReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getModuleUrisReturn")]
        public string[] getModuleUrisReturn;

        public getModuleUrisResponse()
        {
        }

        public getModuleUrisResponse(string[] getModuleUrisReturn)
        {
            this.getModuleUrisReturn = getModuleUrisReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleWorkItemUris", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleWorkItemUrisRequest
    {
        /// <summary>
        /// moduleURI, parentWorkItemURI, then the deep flag at Order 2.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string moduleURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string parentWorkItemURI;

        /// <summary>
        /// A bool, so it is always sent as true or false and can never be left unset. A fresh
        /// instance holds false.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public bool deep;

        public getModuleWorkItemUrisRequest()
        {
        }

        /// <summary>
        /// Stores both URIs and the flag in their Order sequence.
        /// </summary>
        public getModuleWorkItemUrisRequest(string moduleURI, string parentWorkItemURI, bool deep)
        {
            this.moduleURI = moduleURI;
            this.parentWorkItemURI = parentWorkItemURI;
            this.deep = deep;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleWorkItemUrisResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleWorkItemUrisResponse
    {
        /// <summary>
        /// The work item URIs as a string array.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getModuleWorkItemUrisReturn")]
        public string[] getModuleWorkItemUrisReturn;

        public getModuleWorkItemUrisResponse()
        {
        }

        public getModuleWorkItemUrisResponse(string[] getModuleWorkItemUrisReturn)
        {
            this.getModuleWorkItemUrisReturn = getModuleWorkItemUrisReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleWorkItems", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleWorkItemsRequest
    {
        /// <summary>
        /// Same first three parts as getModuleWorkItemUrisRequest, with a fields list added at
        /// Order 3.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string moduleURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string parentWorkItemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public bool deep;

        /// <summary>
        /// The repeated fields elements come after deep. A null array adds no elements after the
        /// flag.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;

        public getModuleWorkItemsRequest()
        {
        }

        /// <summary>
        /// Assigns the four arguments. The array reference is kept as is.
        /// </summary>
        public getModuleWorkItemsRequest(string moduleURI, string parentWorkItemURI, bool deep, string[] fields)
        {
            this.moduleURI = moduleURI;
            this.parentWorkItemURI = parentWorkItemURI;
            this.deep = deep;
            this.fields = fields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModuleWorkItemsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModuleWorkItemsResponse
    {
        /// <summary>
        /// A WorkItem array, one per repeated getModuleWorkItemsReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getModuleWorkItemsReturn")]
        public WorkItem[] getModuleWorkItemsReturn;

        public getModuleWorkItemsResponse()
        {
        }

        public getModuleWorkItemsResponse(WorkItem[] getModuleWorkItemsReturn)
        {
            this.getModuleWorkItemsReturn = getModuleWorkItemsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModules", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModulesRequest
    {
        /// <summary>
        /// projectId and location.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string location;

        public getModulesRequest()
        {
        }

        public getModulesRequest(string projectId, string location)
        {
            this.projectId = projectId;
            this.location = location;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModulesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModulesResponse
    {
        /// <summary>
        /// A Module array from repeated getModulesReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getModulesReturn")]
        public Module[] getModulesReturn;

        public getModulesResponse()
        {
        }

        public getModulesResponse(Module[] getModulesReturn)
        {
            this.getModulesReturn = getModulesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModulesSubFolders", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModulesSubFoldersRequest
    {
        /// <summary>
        /// projectId and location, the same two parts as getModulesRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string location;

        public getModulesSubFoldersRequest()
        {
        }

        public getModulesSubFoldersRequest(string projectId, string location)
        {
            this.projectId = projectId;
            this.location = location;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModulesSubFoldersResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModulesSubFoldersResponse
    {
        /// <summary>
        /// Subfolders are returned as plain strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getModulesSubFoldersReturn")]
        public string[] getModulesSubFoldersReturn;

        public getModulesSubFoldersResponse()
        {
        }

        public getModulesSubFoldersResponse(string[] getModulesSubFoldersReturn)
        {
            this.getModulesSubFoldersReturn = getModulesSubFoldersReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModulesWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModulesWithFieldsRequest
    {
        /// <summary>
        /// projectId, location, then fields at Order 2.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string location;

        /// <summary>
        /// Each field name becomes a separate fields element, and the list's order is kept.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;

        public getModulesWithFieldsRequest()
        {
        }

        public getModulesWithFieldsRequest(string projectId, string location, string[] fields)
        {
            this.projectId = projectId;
            this.location = location;
            this.fields = fields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getModulesWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getModulesWithFieldsResponse
    {
        /// <summary>
        /// A Module array from repeated getModulesWithFieldsReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getModulesWithFieldsReturn")]
        public Module[] getModulesWithFieldsReturn;

        public getModulesWithFieldsResponse()
        {
        }

        public getModulesWithFieldsResponse(Module[] getModulesWithFieldsReturn)
        {
            this.getModulesWithFieldsReturn = getModulesWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getOneDayLength", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getOneDayLengthRequest
    {
        /// <summary>
        /// Has no body members, so the request wrapper goes out empty and no constructor arguments
        /// are needed.
        /// </summary>
        public getOneDayLengthRequest()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getOneDayLengthResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getOneDayLengthResponse
    {
        /// <summary>
        /// A long, so the value can't be null and defaults to 0 in a fresh instance. Its unit is
        /// not stated here.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public long getOneDayLengthReturn;

        public getOneDayLengthResponse()
        {
        }

        public getOneDayLengthResponse(long getOneDayLengthReturn)
        {
            this.getOneDayLengthReturn = getOneDayLengthReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getRevision", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getRevisionRequest
    {
        /// <summary>
        /// repositoryName and revisionId, in that order, with the same names as in
        /// addExternalLinkedRevisionRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string repositoryName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string revisionId;

        public getRevisionRequest()
        {
        }

        public getRevisionRequest(string repositoryName, string revisionId)
        {
            this.repositoryName = repositoryName;
            this.revisionId = revisionId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getRevisionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getRevisionResponse
    {
        /// <summary>
        /// A single Revision object.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Revision getRevisionReturn;

        public getRevisionResponse()
        {
        }

        public getRevisionResponse(Revision getRevisionReturn)
        {
            this.getRevisionReturn = getRevisionReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getRevisionByUri", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getRevisionByUriRequest
    {
        /// <summary>
        /// A single revision URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string revisionURI;

        public getRevisionByUriRequest()
        {
        }

        public getRevisionByUriRequest(string revisionURI)
        {
            this.revisionURI = revisionURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getRevisionByUriResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getRevisionByUriResponse
    {
        /// <summary>
        /// The Revision returned for that URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Revision getRevisionByUriReturn;

        public getRevisionByUriResponse()
        {
        }

        public getRevisionByUriResponse(Revision getRevisionByUriReturn)
        {
            this.getRevisionByUriReturn = getRevisionByUriReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getRevisions", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getRevisionsRequest
    {
        /// <summary>
        /// The only part is named in0. Its name is its element name, so it must stay as written.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string in0;

        public getRevisionsRequest()
        {
        }

        public getRevisionsRequest(string in0)
        {
            this.in0 = in0;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getRevisionsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getRevisionsResponse
    {
        /// <summary>
        /// A string array, one item per getRevisionsReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getRevisionsReturn")]
        public string[] getRevisionsReturn;

        public getRevisionsResponse()
        {
        }

        public getRevisionsResponse(string[] getRevisionsReturn)
        {
            this.getRevisionsReturn = getRevisionsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getTimepoints", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getTimepointsRequest
    {
        /// <summary>
        /// A single projectId.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        public getTimepointsRequest()
        {
        }

        public getTimepointsRequest(string projectId)
        {
            this.projectId = projectId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getTimepointsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getTimepointsResponse
    {
        /// <summary>
        /// A TimePoint array from repeated getTimepointsReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getTimepointsReturn")]
        public TimePoint[] getTimepointsReturn;

        public getTimepointsResponse()
        {
        }

        public getTimepointsResponse(TimePoint[] getTimepointsReturn)
        {
            this.getTimepointsReturn = getTimepointsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getUnavailableActions", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getUnavailableActionsRequest
    {
        /// <summary>
        /// The work item URI, the same input as getAvailableActionsRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        public getUnavailableActionsRequest()
        {
        }

        public getUnavailableActionsRequest(string workitemURI)
        {
            this.workitemURI = workitemURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getUnavailableActionsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getUnavailableActionsResponse
    {
        /// <summary>
        /// A WorkflowAction array, the same element type as getAvailableActionsResponse.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getUnavailableActionsReturn")]
        public WorkflowAction[] getUnavailableActionsReturn;

        public getUnavailableActionsResponse()
        {
        }

        public getUnavailableActionsResponse(WorkflowAction[] getUnavailableActionsReturn)
        {
            this.getUnavailableActionsReturn = getUnavailableActionsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPageByUri", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPageByUriRequest
    {
        /// <summary>
        /// A single wiki page URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        public getWikiPageByUriRequest()
        {
        }

        public getWikiPageByUriRequest(string uri)
        {
            this.uri = uri;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPageByUriResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPageByUriResponse
    {
        /// <summary>
        /// One WikiPage.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WikiPage getWikiPageByUriReturn;

        public getWikiPageByUriResponse()
        {
        }

        public getWikiPageByUriResponse(WikiPage getWikiPageByUriReturn)
        {
            this.getWikiPageByUriReturn = getWikiPageByUriReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPageByUriWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPageByUriWithFieldsRequest
    {
        /// <summary>
        /// The uri at Order 0 and the fields list at Order 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;

        public getWikiPageByUriWithFieldsRequest()
        {
        }

        public getWikiPageByUriWithFieldsRequest(string uri, string[] fields)
        {
            this.uri = uri;
            this.fields = fields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPageByUriWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPageByUriWithFieldsResponse
    {
        /// <summary>
        /// One WikiPage, limited by the requested fields.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WikiPage getWikiPageByUriWithFieldsReturn;

        public getWikiPageByUriWithFieldsResponse()
        {
        }

        public getWikiPageByUriWithFieldsResponse(WikiPage getWikiPageByUriWithFieldsReturn)
        {
            this.getWikiPageByUriWithFieldsReturn = getWikiPageByUriWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPageUris", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPageUrisRequest
    {
        /// <summary>
        /// projectId and spaceId.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string spaceId;

        public getWikiPageUrisRequest()
        {
        }

        public getWikiPageUrisRequest(string projectId, string spaceId)
        {
            this.projectId = projectId;
            this.spaceId = spaceId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPageUrisResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPageUrisResponse
    {
        /// <summary>
        /// Page URIs as plain strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getWikiPageUrisReturn")]
        public string[] getWikiPageUrisReturn;

        public getWikiPageUrisResponse()
        {
        }

        public getWikiPageUrisResponse(string[] getWikiPageUrisReturn)
        {
            this.getWikiPageUrisReturn = getWikiPageUrisReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPages", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPagesRequest
    {
        /// <summary>
        /// The same two parts as getWikiPageUrisRequest, but the reply holds pages instead of URIs.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string spaceId;

        public getWikiPagesRequest()
        {
        }

        public getWikiPagesRequest(string projectId, string spaceId)
        {
            this.projectId = projectId;
            this.spaceId = spaceId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPagesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPagesResponse
    {
        /// <summary>
        /// A WikiPage array from repeated getWikiPagesReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getWikiPagesReturn")]
        public WikiPage[] getWikiPagesReturn;

        public getWikiPagesResponse()
        {
        }

        public getWikiPagesResponse(WikiPage[] getWikiPagesReturn)
        {
            this.getWikiPagesReturn = getWikiPagesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPagesWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPagesWithFieldsRequest
    {
        /// <summary>
        /// projectId, spaceId and a fields list.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string spaceId;

        /// <summary>
        /// Repeated fields elements at Order 2, the last part.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;

        public getWikiPagesWithFieldsRequest()
        {
        }

        public getWikiPagesWithFieldsRequest(string projectId, string spaceId, string[] fields)
        {
            this.projectId = projectId;
            this.spaceId = spaceId;
            this.fields = fields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiPagesWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiPagesWithFieldsResponse
    {
        /// <summary>
        /// WikiPage items from repeated getWikiPagesWithFieldsReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getWikiPagesWithFieldsReturn")]
        public WikiPage[] getWikiPagesWithFieldsReturn;

        public getWikiPagesWithFieldsResponse()
        {
        }

        public getWikiPagesWithFieldsResponse(WikiPage[] getWikiPagesWithFieldsReturn)
        {
            this.getWikiPagesWithFieldsReturn = getWikiPagesWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiSpaces", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiSpacesRequest
    {
        /// <summary>
        /// A single projectId.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        public getWikiSpacesRequest()
        {
        }

        public getWikiSpacesRequest(string projectId)
        {
            this.projectId = projectId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWikiSpacesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWikiSpacesResponse
    {
        /// <summary>
        /// Space names as plain strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getWikiSpacesReturn")]
        public string[] getWikiSpacesReturn;

        public getWikiSpacesResponse()
        {
        }

        public getWikiSpacesResponse(string[] getWikiSpacesReturn)
        {
            this.getWikiSpacesReturn = getWikiSpacesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemById", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByIdRequest
    {
        /// <summary>
        /// projectId and workitemId, where workitemId is an id and not a URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string workitemId;

        public getWorkItemByIdRequest()
        {
        }

        /// <summary>
        /// Assigns both ids.
        /// </summary>
        public getWorkItemByIdRequest(string projectId, string workitemId)
        {
            this.projectId = projectId;
            this.workitemId = workitemId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByIdResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByIdResponse
    {
        /// <summary>
        /// A single WorkItem.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkItem getWorkItemByIdReturn;

        public getWorkItemByIdResponse()
        {
        }

        public getWorkItemByIdResponse(WorkItem getWorkItemByIdReturn)
        {
            this.getWorkItemByIdReturn = getWorkItemByIdReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByIdsWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByIdsWithFieldsRequest
    {
        /// <summary>
        /// projectId and workitemId again, followed by the keys list.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string workitemId;

        /// <summary>
        /// Repeated keys elements. This member is named keys, while other requests name the same
        /// kind of list fields.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        [System.Xml.Serialization.XmlElementAttribute("keys")]
        public string[] keys;

        public getWorkItemByIdsWithFieldsRequest()
        {
        }

        public getWorkItemByIdsWithFieldsRequest(string projectId, string workitemId, string[] keys)
        {
            this.projectId = projectId;
            this.workitemId = workitemId;
            this.keys = keys;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByIdsWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByIdsWithFieldsResponse
    {
        /// <summary>
        /// A single WorkItem, not an array, even though the request holds one workitemId.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkItem getWorkItemByIdsWithFieldsReturn;

        public getWorkItemByIdsWithFieldsResponse()
        {
        }

        public getWorkItemByIdsWithFieldsResponse(WorkItem getWorkItemByIdsWithFieldsReturn)
        {
            this.getWorkItemByIdsWithFieldsReturn = getWorkItemByIdsWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByUri", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByUriRequest
    {
        /// <summary>
        /// A single URI string.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        public getWorkItemByUriRequest()
        {
        }

        public getWorkItemByUriRequest(string uri)
        {
            this.uri = uri;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByUriResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByUriResponse
    {
        /// <summary>
        /// The WorkItem returned for that URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkItem getWorkItemByUriReturn;

        public getWorkItemByUriResponse()
        {
        }

        public getWorkItemByUriResponse(WorkItem getWorkItemByUriReturn)
        {
            this.getWorkItemByUriReturn = getWorkItemByUriReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByUriInRevision", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByUriInRevisionRequest
    {
        /// <summary>
        /// uri and revision, both strings. The revision is not parsed here.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string revision;

        public getWorkItemByUriInRevisionRequest()
        {
        }

        public getWorkItemByUriInRevisionRequest(string uri, string revision)
        {
            this.uri = uri;
            this.revision = revision;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByUriInRevisionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByUriInRevisionResponse
    {
        /// <summary>
        /// One WorkItem for that uri and revision.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkItem getWorkItemByUriInRevisionReturn;

        public getWorkItemByUriInRevisionResponse()
        {
        }

        public getWorkItemByUriInRevisionResponse(WorkItem getWorkItemByUriInRevisionReturn)
        {
            this.getWorkItemByUriInRevisionReturn = getWorkItemByUriInRevisionReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByUriInRevisionWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByUriInRevisionWithFieldsRequest
    {
        /// <summary>
        /// uri, revision, then keys at Order 2.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string revision;

        /// <summary>
        /// The keys list goes last, as repeated keys elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        [System.Xml.Serialization.XmlElementAttribute("keys")]
        public string[] keys;

        public getWorkItemByUriInRevisionWithFieldsRequest()
        {
        }

        public getWorkItemByUriInRevisionWithFieldsRequest(string uri, string revision, string[] keys)
        {
            this.uri = uri;
            this.revision = revision;
            this.keys = keys;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByUriInRevisionWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByUriInRevisionWithFieldsResponse
    {
        /// <summary>
        /// A single WorkItem.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkItem getWorkItemByUriInRevisionWithFieldsReturn;

        public getWorkItemByUriInRevisionWithFieldsResponse()
        {
        }

        public getWorkItemByUriInRevisionWithFieldsResponse(WorkItem getWorkItemByUriInRevisionWithFieldsReturn)
        {
            this.getWorkItemByUriInRevisionWithFieldsReturn = getWorkItemByUriInRevisionWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByUriWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByUriWithFieldsRequest
    {
        /// <summary>
        /// The uri at Order 0, then the keys list.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        /// <summary>
        /// Repeated keys elements. Null or an empty array sends none.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        [System.Xml.Serialization.XmlElementAttribute("keys")]
        public string[] keys;

        public getWorkItemByUriWithFieldsRequest()
        {
        }

        public getWorkItemByUriWithFieldsRequest(string uri, string[] keys)
        {
            this.uri = uri;
            this.keys = keys;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemByUriWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemByUriWithFieldsResponse
    {
        /// <summary>
        /// One WorkItem.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkItem getWorkItemByUriWithFieldsReturn;

        public getWorkItemByUriWithFieldsResponse()
        {
        }

        public getWorkItemByUriWithFieldsResponse(WorkItem getWorkItemByUriWithFieldsReturn)
        {
            this.getWorkItemByUriWithFieldsReturn = getWorkItemByUriWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemsCount", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemsCountRequest
    {
        /// <summary>
        /// The query string is sent unchanged. Its syntax is not checked on this side.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string query;

        public getWorkItemsCountRequest()
        {
        }

        public getWorkItemsCountRequest(string query)
        {
            this.query = query;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemsCountResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemsCountResponse
    {
        /// <summary>
        /// An int, so counts beyond int.MaxValue can't be held, and a fresh instance holds 0.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public int getWorkItemsCountReturn;

        public getWorkItemsCountResponse()
        {
        }

        public getWorkItemsCountResponse(int getWorkItemsCountReturn)
        {
            this.getWorkItemsCountReturn = getWorkItemsCountReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemsLinkedToRevision", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemsLinkedToRevisionRequest
    {
        /// <summary>
        /// A single revision URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string revisionURI;

        public getWorkItemsLinkedToRevisionRequest()
        {
        }

        public getWorkItemsLinkedToRevisionRequest(string revisionURI)
        {
            this.revisionURI = revisionURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemsLinkedToRevisionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemsLinkedToRevisionResponse
    {
        /// <summary>
        /// A WorkItem array, one per getWorkItemsLinkedToRevisionReturn element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getWorkItemsLinkedToRevisionReturn")]
        public WorkItem[] getWorkItemsLinkedToRevisionReturn;

        public getWorkItemsLinkedToRevisionResponse()
        {
        }

        public getWorkItemsLinkedToRevisionResponse(WorkItem[] getWorkItemsLinkedToRevisionReturn)
        {
            this.getWorkItemsLinkedToRevisionReturn = getWorkItemsLinkedToRevisionReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemsLinkedToRevisionWithFields", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemsLinkedToRevisionWithFieldsRequest
    {
        /// <summary>
        /// The revision URI followed by the keys list.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string revisionURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        [System.Xml.Serialization.XmlElementAttribute("keys")]
        public string[] keys;

        public getWorkItemsLinkedToRevisionWithFieldsRequest()
        {
        }

        public getWorkItemsLinkedToRevisionWithFieldsRequest(string revisionURI, string[] keys)
        {
            this.revisionURI = revisionURI;
            this.keys = keys;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "getWorkItemsLinkedToRevisionWithFieldsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class getWorkItemsLinkedToRevisionWithFieldsResponse
    {
        /// <summary>
        /// The WorkItem array for the keyed variant.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("getWorkItemsLinkedToRevisionWithFieldsReturn")]
        public WorkItem[] getWorkItemsLinkedToRevisionWithFieldsReturn;

        public getWorkItemsLinkedToRevisionWithFieldsResponse()
        {
        }

        public getWorkItemsLinkedToRevisionWithFieldsResponse(WorkItem[] getWorkItemsLinkedToRevisionWithFieldsReturn)
        {
            this.getWorkItemsLinkedToRevisionWithFieldsReturn = getWorkItemsLinkedToRevisionWithFieldsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "isHistoryAvailable", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class isHistoryAvailableRequest
    {
        /// <summary>
        /// An empty request wrapper, since the operation takes no arguments.
        /// </summary>
        public isHistoryAvailableRequest()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "isHistoryAvailableResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class isHistoryAvailableResponse
    {
        /// <summary>
        /// A bool result, false by default.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool isHistoryAvailableReturn;

        public isHistoryAvailableResponse()
        {
        }

        public isHistoryAvailableResponse(bool isHistoryAvailableReturn)
        {
            this.isHistoryAvailableReturn = isHistoryAvailableReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "isResolvedComment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class isResolvedCommentRequest
    {
        /// <summary>
        /// A single comment URI.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string commentURI;

        public isResolvedCommentRequest()
        {
        }

        public isResolvedCommentRequest(string commentURI)
        {
            this.commentURI = commentURI;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "isResolvedCommentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class isResolvedCommentResponse
    {
        /// <summary>
        /// The resolved flag is a bool and defaults to false.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool isResolvedCommentReturn;

        public isResolvedCommentResponse()
        {
        }

        public isResolvedCommentResponse(bool isResolvedCommentReturn)
        {
            this.isResolvedCommentReturn = isResolvedCommentReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listActivitySources", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listActivitySourcesRequest
    {
        /// <summary>
        /// Takes no arguments, so the request wrapper is empty.
        /// </summary>
        public listActivitySourcesRequest()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listActivitySourcesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listActivitySourcesResponse
    {
        /// <summary>
        /// An ActivitySource array from repeated listActivitySourcesReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("listActivitySourcesReturn")]
        public ActivitySource[] listActivitySourcesReturn;

        public listActivitySourcesResponse()
        {
        }

        public listActivitySourcesResponse(ActivitySource[] listActivitySourcesReturn)
        {
            this.listActivitySourcesReturn = listActivitySourcesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listAllActivities", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listAllActivitiesRequest
    {
        /// <summary>
        /// The query at Order 0. The int count follows.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string query;

        /// <summary>
        /// count is an int with no range check here, so 0 or a negative number is sent unchanged.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public int count;

        public listAllActivitiesRequest()
        {
        }

        /// <summary>
        /// Stores the query and the count.
        /// </summary>
        public listAllActivitiesRequest(string query, int count)
        {
            this.query = query;
            this.count = count;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listAllActivitiesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listAllActivitiesResponse
    {
        /// <summary>
        /// An Activity array from repeated listAllActivitiesReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("listAllActivitiesReturn")]
        public Activity[] listAllActivitiesReturn;

        public listAllActivitiesResponse()
        {
        }

        public listAllActivitiesResponse(Activity[] listAllActivitiesReturn)
        {
            this.listAllActivitiesReturn = listAllActivitiesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listAllActivitiesGlobalIds", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listAllActivitiesGlobalIdsRequest
    {
        /// <summary>
        /// Same query and count parts as listAllActivitiesRequest, but the reply carries ids
        /// instead of activities.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string query;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public int count;

        public listAllActivitiesGlobalIdsRequest()
        {
        }

        public listAllActivitiesGlobalIdsRequest(string query, int count)
        {
            this.query = query;
            this.count = count;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listAllActivitiesGlobalIdsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listAllActivitiesGlobalIdsResponse
    {
        /// <summary>
        /// Global ids as plain strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("listAllActivitiesGlobalIdsReturn")]
        public string[] listAllActivitiesGlobalIdsReturn;

        public listAllActivitiesGlobalIdsResponse()
        {
        }

        public listAllActivitiesGlobalIdsResponse(string[] listAllActivitiesGlobalIdsReturn)
        {
            this.listAllActivitiesGlobalIdsReturn = listAllActivitiesGlobalIdsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listGroupActivities", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listGroupActivitiesRequest
    {
        /// <summary>
        /// The uri comes first, then the query and count in the same order as the All variant.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string query;

        /// <summary>
        /// Again an int with no check, placed last at Order 2.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public int count;

        public listGroupActivitiesRequest()
        {
        }

        public listGroupActivitiesRequest(string uri, string query, int count)
        {
            this.uri = uri;
            this.query = query;
            this.count = count;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listGroupActivitiesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listGroupActivitiesResponse
    {
        /// <summary>
        /// The Activity array for the given uri.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("listGroupActivitiesReturn")]
        public Activity[] listGroupActivitiesReturn;

        public listGroupActivitiesResponse()
        {
        }

        public listGroupActivitiesResponse(Activity[] listGroupActivitiesReturn)
        {
            this.listGroupActivitiesReturn = listGroupActivitiesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listGroupActivitiesGlobalIds", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listGroupActivitiesGlobalIdsRequest
    {
        /// <summary>
        /// uri, query and count, the same parts as listGroupActivitiesRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string query;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public int count;

        public listGroupActivitiesGlobalIdsRequest()
        {
        }

        public listGroupActivitiesGlobalIdsRequest(string uri, string query, int count)
        {
            this.uri = uri;
            this.query = query;
            this.count = count;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listGroupActivitiesGlobalIdsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listGroupActivitiesGlobalIdsResponse
    {
        /// <summary>
        /// Ids as strings, one per repeated element.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("listGroupActivitiesGlobalIdsReturn")]
        public string[] listGroupActivitiesGlobalIdsReturn;

        public listGroupActivitiesGlobalIdsResponse()
        {
        }

        public listGroupActivitiesGlobalIdsResponse(string[] listGroupActivitiesGlobalIdsReturn)
        {
            this.listGroupActivitiesGlobalIdsReturn = listGroupActivitiesGlobalIdsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listProjectActivities", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listProjectActivitiesRequest
    {
        /// <summary>
        /// projectId takes the place of uri. The query and count follow.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string query;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public int count;

        public listProjectActivitiesRequest()
        {
        }

        public listProjectActivitiesRequest(string projectId, string query, int count)
        {
            this.projectId = projectId;
            this.query = query;
            this.count = count;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listProjectActivitiesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listProjectActivitiesResponse
    {
        /// <summary>
        /// An Activity array.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("listProjectActivitiesReturn")]
        public Activity[] listProjectActivitiesReturn;

        public listProjectActivitiesResponse()
        {
        }

        public listProjectActivitiesResponse(Activity[] listProjectActivitiesReturn)
        {
            this.listProjectActivitiesReturn = listProjectActivitiesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listProjectActivitiesGlobalIds", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listProjectActivitiesGlobalIdsRequest
    {
        /// <summary>
        /// projectId, query and count.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string query;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public int count;

        public listProjectActivitiesGlobalIdsRequest()
        {
        }

        public listProjectActivitiesGlobalIdsRequest(string projectId, string query, int count)
        {
            this.projectId = projectId;
            this.query = query;
            this.count = count;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "listProjectActivitiesGlobalIdsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class listProjectActivitiesGlobalIdsResponse
    {
        /// <summary>
        /// String ids for project activities.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("listProjectActivitiesGlobalIdsReturn")]
        public string[] listProjectActivitiesGlobalIdsReturn;

        public listProjectActivitiesGlobalIdsResponse()
        {
        }

        public listProjectActivitiesGlobalIdsResponse(string[] listProjectActivitiesGlobalIdsReturn)
        {
            this.listProjectActivitiesGlobalIdsReturn = listProjectActivitiesGlobalIdsReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "moveWorkItemToDocument", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class moveWorkItemToDocumentRequest
    {
        /// <summary>
        /// Five parts in order: workItemURI, documentURI, parentWorkItemURI, position and
        /// retainDocumentFlow. workItemURI has a capital I, unlike workitemURI elsewhere.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workItemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string documentURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string parentWorkItemURI;

        /// <summary>
        /// position is an int with no bounds check here, so a negative value or one past the end is
        /// sent as is.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public int position;

        /// <summary>
        /// A bool at Order 4, the last part. It defaults to false.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 4)]
        public bool retainDocumentFlow;

        public moveWorkItemToDocumentRequest()
        {
        }

        /// <summary>
        /// Assigns the five arguments in Order sequence. The two value types are copied and the
        /// strings are shared.
        /// </summary>
        public moveWorkItemToDocumentRequest(string workItemURI, string documentURI, string parentWorkItemURI, int position, bool retainDocumentFlow)
        {
            this.workItemURI = workItemURI;
            this.documentURI = documentURI;
            this.parentWorkItemURI = parentWorkItemURI;
            this.position = position;
            this.retainDocumentFlow = retainDocumentFlow;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "moveWorkItemToDocumentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class moveWorkItemToDocumentResponse
    {
        /// <summary>
        /// Has no body members, so the move returns nothing.
        /// </summary>
        public moveWorkItemToDocumentResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "moveWorkItemToModule", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class moveWorkItemToModuleRequest
    {
        /// <summary>
        /// workItemURI, moduleURI, parentWorkItemURI and position. It is the same as the document
        /// move without the trailing bool.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workItemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string moduleURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string parentWorkItemURI;

        /// <summary>
        /// An int with no check, at Order 3, the last part.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public int position;

        public moveWorkItemToModuleRequest()
        {
        }

        /// <summary>
        /// Stores the four arguments.
        /// </summary>
        public moveWorkItemToModuleRequest(string workItemURI, string moduleURI, string parentWorkItemURI, int position)
        {
            this.workItemURI = workItemURI;
            this.moduleURI = moduleURI;
            this.parentWorkItemURI = parentWorkItemURI;
            this.position = position;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "moveWorkItemToModuleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class moveWorkItemToModuleResponse
    {
        /// <summary>
        /// An empty reply.
        /// </summary>
        public moveWorkItemToModuleResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "performWorkflowAction", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class performWorkflowActionRequest
    {
        /// <summary>
        /// The work item URI at Order 0 and an int action id at Order 1.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        /// <summary>
        /// actionId is an int, not a string or a WorkflowAction object, so only a number is sent.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public int actionId;

        public performWorkflowActionRequest()
        {
        }

        /// <summary>
        /// Assigns the URI and the action number.
        /// </summary>
        public performWorkflowActionRequest(string workitemURI, int actionId)
        {
            this.workitemURI = workitemURI;
            this.actionId = actionId;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "performWorkflowActionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class performWorkflowActionResponse
    {
        /// <summary>
        /// performWorkflowAction returns no value.
        /// </summary>
        public performWorkflowActionResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "queryBaselines", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class queryBaselinesRequest
    {
        /// <summary>
        /// query and sort, both strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string query;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string sort;

        public queryBaselinesRequest()
        {
        }

        public queryBaselinesRequest(string query, string sort)
        {
            this.query = query;
            this.sort = sort;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "queryBaselinesResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class queryBaselinesResponse
    {
        /// <summary>
        /// A Baseline array from repeated queryBaselinesReturn elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("queryBaselinesReturn")]
        public Baseline[] queryBaselinesReturn;

        public queryBaselinesResponse()
        {
        }

        public queryBaselinesResponse(Baseline[] queryBaselinesReturn)
        {
            this.queryBaselinesReturn = queryBaselinesReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "queryModuleUris", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class queryModuleUrisRequest
    {
        /// <summary>
        /// query, sort, then resultsLimit.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string query;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string sort;

        /// <summary>
        /// An int sent as is, with no check here for 0 or negative values.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public int resultsLimit;

        public queryModuleUrisRequest()
        {
        }

        public queryModuleUrisRequest(string query, string sort, int resultsLimit)
        {
            this.query = query;
            this.sort = sort;
            this.resultsLimit = resultsLimit;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "queryModuleUrisResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class queryModuleUrisResponse
    {
        /// <summary>
        /// Module URIs as strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("queryModuleUrisReturn")]
        public string[] queryModuleUrisReturn;

        public queryModuleUrisResponse()
        {
        }

        public queryModuleUrisResponse(string[] queryModuleUrisReturn)
        {
            this.queryModuleUrisReturn = queryModuleUrisReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "queryModuleUrisBySQL", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class queryModuleUrisBySQLRequest
    {
        /// <summary>
        /// The SQL text goes in one string, sent without any escaping or parsing on this side.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string sqlQuery;

        public queryModuleUrisBySQLRequest()
        {
        }

        public queryModuleUrisBySQLRequest(string sqlQuery)
        {
            this.sqlQuery = sqlQuery;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "queryModuleUrisBySQLResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class queryModuleUrisBySQLResponse
    {
        /// <summary>
        /// Module URIs as strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("queryModuleUrisBySQLReturn")]
        public string[] queryModuleUrisBySQLReturn;

        public queryModuleUrisBySQLResponse()
        {
        }

        public queryModuleUrisBySQLResponse(string[] queryModuleUrisBySQLReturn)
        {
            this.queryModuleUrisBySQLReturn = queryModuleUrisBySQLReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "queryModuleUrisInBaseline", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class queryModuleUrisInBaselineRequest
    {
        /// <summary>
        /// Four parts: query, sort, baselineRevision and resultsLimit.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string query;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string sort;

        /// <summary>
        /// The baseline revision is a string at Order 2, between sort and the limit.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string baselineRevision;

        /// <summary>
        /// An int limit at Order 3, the last part.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public int resultsLimit;

        public queryModuleUrisInBaselineRequest()
        {
        }

        public queryModuleUrisInBaselineRequest(string query, string sort, string baselineRevision, int resultsLimit)
        {
            this.query = query;
            this.sort = sort;
            this.baselineRevision = baselineRevision;
            this.resultsLimit = resultsLimit;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "queryModuleUrisInBaselineResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class queryModuleUrisInBaselineResponse
    {
        /// <summary>
        /// Module URIs as plain strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("queryModuleUrisInBaselineReturn")]
        public string[] queryModuleUrisInBaselineReturn;

        public queryModuleUrisInBaselineResponse()
        {
        }

        public queryModuleUrisInBaselineResponse(string[] queryModuleUrisInBaselineReturn)
        {
            this.queryModuleUrisInBaselineReturn = queryModuleUrisInBaselineReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "reuseDocument", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class reuseDocumentRequest
    {
        /// <summary>
        /// Eight parts, in order: sourceURI, targetProjectId, targetLocation, targetName,
        /// targetTitle, updateTitleInDocument, linkRole and derivedFields.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string sourceURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string targetProjectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string targetLocation;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public string targetName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 4)]
        public string targetTitle;

        /// <summary>
        /// A bool at Order 5, between the title string and the link role. It is false by default.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 5)]
        public bool updateTitleInDocument;

        /// <summary>
        /// The link role as an EnumOptionId reference at Order 6.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 6)]
        public EnumOptionId linkRole;

        /// <summary>
        /// The derived field names go last, as repeated derivedFields elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 7)]
        [System.Xml.Serialization.XmlElementAttribute("derivedFields")]
        public string[] derivedFields;

        public reuseDocumentRequest()
        {
        }

        /// <summary>
        /// Copies each of the eight arguments into its field. The derivedFields array is kept by
        /// reference.
        /// </summary>
        public reuseDocumentRequest(string sourceURI, string targetProjectId, string targetLocation, string targetName, string targetTitle, bool updateTitleInDocument, EnumOptionId linkRole, string[] derivedFields)
        {
            this.sourceURI = sourceURI;
            this.targetProjectId = targetProjectId;
            this.targetLocation = targetLocation;
            this.targetName = targetName;
            this.targetTitle = targetTitle;
            this.updateTitleInDocument = updateTitleInDocument;
            this.linkRole = linkRole;
            this.derivedFields = derivedFields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "reuseDocumentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class reuseDocumentResponse
    {
        /// <summary>
        /// The single string result of reuseDocument.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string reuseDocumentReturn;

        public reuseDocumentResponse()
        {
        }

        public reuseDocumentResponse(string reuseDocumentReturn)
        {
            this.reuseDocumentReturn = reuseDocumentReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "reuseModule", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class reuseModuleRequest
    {
        /// <summary>
        /// Eight parts, like reuseDocumentRequest, but without the title pair and with fields and
        /// exceptFields added.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string sourceURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string targetProjectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string targetLocation;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public string targetName;

        /// <summary>
        /// The link role at Order 4, right after targetName.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 4)]
        public EnumOptionId linkRole;

        /// <summary>
        /// The first of three string arrays. Each is written as repeated elements named after it,
        /// in the order fields, exceptFields, derivedFields.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 5)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;

        /// <summary>
        /// exceptFields at Order 6, between fields and derivedFields.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 6)]
        [System.Xml.Serialization.XmlElementAttribute("exceptFields")]
        public string[] exceptFields;

        /// <summary>
        /// derivedFields at Order 7, the last part.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 7)]
        [System.Xml.Serialization.XmlElementAttribute("derivedFields")]
        public string[] derivedFields;

        public reuseModuleRequest()
        {
        }

        /// <summary>
        /// Stores all eight values. The three arrays are shared with the caller, not copied.
        /// </summary>
        public reuseModuleRequest(string sourceURI, string targetProjectId, string targetLocation, string targetName, EnumOptionId linkRole, string[] fields, string[] exceptFields, string[] derivedFields)
        {
            this.sourceURI = sourceURI;
            this.targetProjectId = targetProjectId;
            this.targetLocation = targetLocation;
            this.targetName = targetName;
            this.linkRole = linkRole;
            this.fields = fields;
            this.exceptFields = exceptFields;
            this.derivedFields = derivedFields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "reuseModuleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class reuseModuleResponse
    {
        /// <summary>
        /// A string result.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string reuseModuleReturn;

        public reuseModuleResponse()
        {
        }

        public reuseModuleResponse(string reuseModuleReturn)
        {
            this.reuseModuleReturn = reuseModuleReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setCommentTags", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setCommentTagsRequest
    {
        /// <summary>
        /// The comment URI at Order 0, then the tags.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string commentURI;

        /// <summary>
        /// Each EnumOptionId becomes its own tags element. Null or an empty array sends no tags
        /// elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        [System.Xml.Serialization.XmlElementAttribute("tags")]
        public EnumOptionId[] tags;

        public setCommentTagsRequest()
        {
        }

        /// <summary>
        /// Stores the URI and the tags array reference.
        /// </summary>
        public setCommentTagsRequest(string commentURI, EnumOptionId[] tags)
        {
            this.commentURI = commentURI;
            this.tags = tags;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setCommentTagsResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setCommentTagsResponse
    {
        /// <summary>
        /// An empty reply.
        /// </summary>
        public setCommentTagsResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setCustomField", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setCustomFieldRequest
    {
        /// <summary>
        /// The whole request is one CustomField, the same type getCustomFieldResponse returns.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public CustomField customField;

        public setCustomFieldRequest()
        {
        }

        /// <summary>
        /// Stores the CustomField reference.
        /// </summary>
        public setCustomFieldRequest(CustomField customField)
        {
            this.customField = customField;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setCustomFieldResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setCustomFieldResponse
    {
        /// <summary>
        /// setCustomField returns nothing.
        /// </summary>
        public setCustomFieldResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setFieldsNull", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setFieldsNullRequest
    {
        /// <summary>
        /// The work item URI, then the list of field names.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        /// <summary>
        /// Field names go out as repeated fields elements. For example, {"a","b"} sends two
        /// elements.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;

        public setFieldsNullRequest()
        {
        }

        /// <summary>
        /// Stores the URI and the array.
        /// </summary>
        public setFieldsNullRequest(string workitemURI, string[] fields)
        {
            this.workitemURI = workitemURI;
            this.fields = fields;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setFieldsNullResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setFieldsNullResponse
    {
        /// <summary>
        /// Has no body members.
        /// </summary>
        public setFieldsNullResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setLocalizedWorkItemDescription", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setLocalizedWorkItemDescriptionRequest
    {
        /// <summary>
        /// uri, language, then the description.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string language;

        /// <summary>
        /// The description is Text, the same type getLocalizedWorkItemDescriptionResponse returns.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public Text description;

        public setLocalizedWorkItemDescriptionRequest()
        {
        }

        public setLocalizedWorkItemDescriptionRequest(string uri, string language, Text description)
        {
            this.uri = uri;
            this.language = language;
            this.description = description;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setLocalizedWorkItemDescriptionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setLocalizedWorkItemDescriptionResponse
    {
        /// <summary>
        /// An empty reply.
        /// </summary>
        public setLocalizedWorkItemDescriptionResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setLocalizedWorkItemTitle", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setLocalizedWorkItemTitleRequest
    {
        /// <summary>
        /// uri, language and title. Here the title is a plain string, not Text.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string uri;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string language;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string title;

        public setLocalizedWorkItemTitleRequest()
        {
        }

        public setLocalizedWorkItemTitleRequest(string uri, string language, string title)
        {
            this.uri = uri;
            this.language = language;
            this.title = title;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setLocalizedWorkItemTitleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setLocalizedWorkItemTitleResponse
    {
        /// <summary>
        /// No returned value.
        /// </summary>
        public setLocalizedWorkItemTitleResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setResolvedComment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setResolvedCommentRequest
    {
        /// <summary>
        /// The comment URI, then the bool flag.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string commentURI;

        /// <summary>
        /// resolved is a bool, so it is always sent as true or false. It defaults to false.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public bool resolved;

        public setResolvedCommentRequest()
        {
        }

        public setResolvedCommentRequest(string commentURI, bool resolved)
        {
            this.commentURI = commentURI;
            this.resolved = resolved;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "setResolvedCommentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class setResolvedCommentResponse
    {
        /// <summary>
        /// An empty reply.
        /// </summary>
        public setResolvedCommentResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateAttachment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateAttachmentRequest
    {
        /// <summary>
        /// Five parts: workitemURI, id, fileName, title and data.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string id;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string fileName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public string title;

        /// <summary>
        /// byte[] is written by the XmlSerializer as a single base64 element named data, not as one
        /// element per byte.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 4)]
        [System.Xml.Serialization.XmlElementAttribute("data")]
        public byte[] data;

        public updateAttachmentRequest()
        {
        }

        /// <summary>
        /// Assigns the five arguments in Order sequence.
        /// </summary>
        public updateAttachmentRequest(string workitemURI, string id, string fileName, string title, byte[] data)
        {
            this.workitemURI = workitemURI;
            this.id = id;
            this.fileName = fileName;
            this.title = title;
            // The byte array is stored by reference, so changes made to it before sending show up
            // in the message.
            this.data = data;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateAttachmentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateAttachmentResponse
    {
        /// <summary>
        /// updateAttachment returns nothing.
        /// </summary>
        public updateAttachmentResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateBaseline", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateBaselineRequest
    {
        /// <summary>
        /// One Baseline object, the same type queryBaselinesResponse returns.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Baseline baseline;

        public updateBaselineRequest()
        {
        }

        /// <summary>
        /// Stores the Baseline reference.
        /// </summary>
        public updateBaselineRequest(Baseline baseline)
        {
            this.baseline = baseline;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateBaselineResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateBaselineResponse
    {
        /// <summary>
        /// An empty reply.
        /// </summary>
        public updateBaselineResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateDerivedDocument", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateDerivedDocumentRequest
    {
        /// <summary>
        /// documentURI, revision, then the autoSuspect flag.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string documentURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string revision;

        /// <summary>
        /// A bool at Order 2, false by default.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public bool autoSuspect;

        public updateDerivedDocumentRequest()
        {
        }

        /// <summary>
        /// Assigns the URI, the revision string and the flag.
        /// </summary>
        public updateDerivedDocumentRequest(string documentURI, string revision, bool autoSuspect)
        {
            this.documentURI = documentURI;
            this.revision = revision;
            this.autoSuspect = autoSuspect;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateDerivedDocumentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateDerivedDocumentResponse
    {
        /// <summary>
        /// No returned value.
        /// </summary>
        public updateDerivedDocumentResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateDerivedModule", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateDerivedModuleRequest
    {
        /// <summary>
        /// moduleURI and revision, the module counterpart without the flag.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string moduleURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string revision;

        public updateDerivedModuleRequest()
        {
        }

        public updateDerivedModuleRequest(string moduleURI, string revision)
        {
            this.moduleURI = moduleURI;
            this.revision = revision;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateDerivedModuleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateDerivedModuleResponse
    {
        /// <summary>
        /// An empty reply.
        /// </summary>
        public updateDerivedModuleResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateModule", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateModuleRequest
    {
        /// <summary>
        /// One Module, the same type the module getters return.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Module module;

        public updateModuleRequest()
        {
        }

        /// <summary>
        /// Stores the Module reference.
        /// </summary>
        public updateModuleRequest(Module module)
        {
            this.module = module;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateModuleResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateModuleResponse
    {
        /// <summary>
        /// updateModule returns nothing.
        /// </summary>
        public updateModuleResponse()
        {
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateTitleHeadingInDocument", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateTitleHeadingInDocumentRequest
    {
        /// <summary>
        /// documentURI and title, both strings.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string documentURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string title;

        public updateTitleHeadingInDocumentRequest()
        {
        }

        public updateTitleHeadingInDocumentRequest(string documentURI, string title)
        {
            this.documentURI = documentURI;
            this.title = title;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateTitleHeadingInDocumentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateTitleHeadingInDocumentResponse
    {
        /// <summary>
        /// The single string result.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string updateTitleHeadingInDocumentReturn;

        public updateTitleHeadingInDocumentResponse()
        {
        }

        public updateTitleHeadingInDocumentResponse(string updateTitleHeadingInDocumentReturn)
        {
            this.updateTitleHeadingInDocumentReturn = updateTitleHeadingInDocumentReturn;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateWorkItem", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateWorkItemRequest
    {
        /// <summary>
        /// One WorkItem at Order 0, the same shape as createWorkItemRequest.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public WorkItem content;

        public updateWorkItemRequest()
        {
        }

        /// <summary>
        /// Stores the WorkItem reference, which is not copied.
        /// </summary>
        public updateWorkItemRequest(WorkItem content)
        {
            this.content = content;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "updateWorkItemResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal partial class updateWorkItemResponse
    {
        /// <summary>
        /// An empty reply, so updateWorkItem yields no value.
        /// </summary>
        public updateWorkItemResponse()
        {
        }
    }
}
