namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService {
        
        public TrackerWebServiceClient() : 
                base(TrackerWebServiceClient.GetDefaultBinding(), TrackerWebServiceClient.GetDefaultEndpointAddress()) {
            this.Endpoint.Name = EndpointConfiguration.TrackerWebService.ToString();
        }
        
        public TrackerWebServiceClient(EndpointConfiguration endpointConfiguration) : 
                base(TrackerWebServiceClient.GetBindingForEndpoint(endpointConfiguration), TrackerWebServiceClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public TrackerWebServiceClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(TrackerWebServiceClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public TrackerWebServiceClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(TrackerWebServiceClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public TrackerWebServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addApproveeResponse TrackerWebService.addApprovee(addApproveeRequest request) {
            return base.Channel.addApprovee(request);
        }
        
        public void addApprovee(string workitemURI, string approveeId) {
            addApproveeRequest inValue = new addApproveeRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            addApproveeResponse retVal = ((TrackerWebService)(this)).addApprovee(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addApproveeResponse> TrackerWebService.addApproveeAsync(addApproveeRequest request) {
            return base.Channel.addApproveeAsync(request);
        }
        
        public System.Threading.Tasks.Task<addApproveeResponse> addApproveeAsync(string workitemURI, string approveeId) {
            addApproveeRequest inValue = new addApproveeRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            return ((TrackerWebService)(this)).addApproveeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addAssigneeResponse TrackerWebService.addAssignee(addAssigneeRequest request) {
            return base.Channel.addAssignee(request);
        }
        
        public bool addAssignee(string workitemURI, string assigneeId) {
            addAssigneeRequest inValue = new addAssigneeRequest();
            inValue.workitemURI = workitemURI;
            inValue.assigneeId = assigneeId;
            addAssigneeResponse retVal = ((TrackerWebService)(this)).addAssignee(inValue);
            return retVal.addAssigneeReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addAssigneeResponse> TrackerWebService.addAssigneeAsync(addAssigneeRequest request) {
            return base.Channel.addAssigneeAsync(request);
        }
        
        public System.Threading.Tasks.Task<addAssigneeResponse> addAssigneeAsync(string workitemURI, string assigneeId) {
            addAssigneeRequest inValue = new addAssigneeRequest();
            inValue.workitemURI = workitemURI;
            inValue.assigneeId = assigneeId;
            return ((TrackerWebService)(this)).addAssigneeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addCategoryResponse TrackerWebService.addCategory(addCategoryRequest request) {
            return base.Channel.addCategory(request);
        }
        
        public bool addCategory(string workitemURI, string categoryId) {
            addCategoryRequest inValue = new addCategoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.categoryId = categoryId;
            addCategoryResponse retVal = ((TrackerWebService)(this)).addCategory(inValue);
            return retVal.addCategoryReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addCategoryResponse> TrackerWebService.addCategoryAsync(addCategoryRequest request) {
            return base.Channel.addCategoryAsync(request);
        }
        
        public System.Threading.Tasks.Task<addCategoryResponse> addCategoryAsync(string workitemURI, string categoryId) {
            addCategoryRequest inValue = new addCategoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.categoryId = categoryId;
            return ((TrackerWebService)(this)).addCategoryAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addCommentResponse TrackerWebService.addComment(addCommentRequest request) {
            return base.Channel.addComment(request);
        }
        
        public string addComment(string parentObjectUri, string title, Text content) {
            addCommentRequest inValue = new addCommentRequest();
            inValue.parentObjectUri = parentObjectUri;
            inValue.title = title;
            inValue.content = content;
            addCommentResponse retVal = ((TrackerWebService)(this)).addComment(inValue);
            return retVal.addCommentReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addCommentResponse> TrackerWebService.addCommentAsync(addCommentRequest request) {
            return base.Channel.addCommentAsync(request);
        }
        
        public System.Threading.Tasks.Task<addCommentResponse> addCommentAsync(string parentObjectUri, string title, Text content) {
            addCommentRequest inValue = new addCommentRequest();
            inValue.parentObjectUri = parentObjectUri;
            inValue.title = title;
            inValue.content = content;
            return ((TrackerWebService)(this)).addCommentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addCommentToActivityResponse TrackerWebService.addCommentToActivity(addCommentToActivityRequest request) {
            return base.Channel.addCommentToActivity(request);
        }
        
        public void addCommentToActivity(string activityGlobalId, Text commentText) {
            addCommentToActivityRequest inValue = new addCommentToActivityRequest();
            inValue.activityGlobalId = activityGlobalId;
            inValue.commentText = commentText;
            addCommentToActivityResponse retVal = ((TrackerWebService)(this)).addCommentToActivity(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addCommentToActivityResponse> TrackerWebService.addCommentToActivityAsync(addCommentToActivityRequest request) {
            return base.Channel.addCommentToActivityAsync(request);
        }
        
        public System.Threading.Tasks.Task<addCommentToActivityResponse> addCommentToActivityAsync(string activityGlobalId, Text commentText) {
            addCommentToActivityRequest inValue = new addCommentToActivityRequest();
            inValue.activityGlobalId = activityGlobalId;
            inValue.commentText = commentText;
            return ((TrackerWebService)(this)).addCommentToActivityAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addExternalLinkedRevisionResponse TrackerWebService.addExternalLinkedRevision(addExternalLinkedRevisionRequest request) {
            return base.Channel.addExternalLinkedRevision(request);
        }
        
        public bool addExternalLinkedRevision(string workitemURI, string repositoryName, string revisionId) {
            addExternalLinkedRevisionRequest inValue = new addExternalLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            addExternalLinkedRevisionResponse retVal = ((TrackerWebService)(this)).addExternalLinkedRevision(inValue);
            return retVal.addExternalLinkedRevisionReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addExternalLinkedRevisionResponse> TrackerWebService.addExternalLinkedRevisionAsync(addExternalLinkedRevisionRequest request) {
            return base.Channel.addExternalLinkedRevisionAsync(request);
        }
        
        public System.Threading.Tasks.Task<addExternalLinkedRevisionResponse> addExternalLinkedRevisionAsync(string workitemURI, string repositoryName, string revisionId) {
            addExternalLinkedRevisionRequest inValue = new addExternalLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            return ((TrackerWebService)(this)).addExternalLinkedRevisionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addExternallyLinkedItemResponse TrackerWebService.addExternallyLinkedItem(addExternallyLinkedItemRequest request) {
            return base.Channel.addExternallyLinkedItem(request);
        }
        
        public bool addExternallyLinkedItem(string workitemURI, string linkedExternalWorkitemURI, EnumOptionId role) {
            addExternallyLinkedItemRequest inValue = new addExternallyLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedExternalWorkitemURI = linkedExternalWorkitemURI;
            inValue.role = role;
            addExternallyLinkedItemResponse retVal = ((TrackerWebService)(this)).addExternallyLinkedItem(inValue);
            return retVal.addExternallyLinkedItemReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addExternallyLinkedItemResponse> TrackerWebService.addExternallyLinkedItemAsync(addExternallyLinkedItemRequest request) {
            return base.Channel.addExternallyLinkedItemAsync(request);
        }
        
        public System.Threading.Tasks.Task<addExternallyLinkedItemResponse> addExternallyLinkedItemAsync(string workitemURI, string linkedExternalWorkitemURI, EnumOptionId role) {
            addExternallyLinkedItemRequest inValue = new addExternallyLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedExternalWorkitemURI = linkedExternalWorkitemURI;
            inValue.role = role;
            return ((TrackerWebService)(this)).addExternallyLinkedItemAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addHyperlinkResponse TrackerWebService.addHyperlink(addHyperlinkRequest request) {
            return base.Channel.addHyperlink(request);
        }
        
        public bool addHyperlink(string workitemURI, string url, EnumOptionId role) {
            addHyperlinkRequest inValue = new addHyperlinkRequest();
            inValue.workitemURI = workitemURI;
            inValue.url = url;
            inValue.role = role;
            addHyperlinkResponse retVal = ((TrackerWebService)(this)).addHyperlink(inValue);
            return retVal.addHyperlinkReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addHyperlinkResponse> TrackerWebService.addHyperlinkAsync(addHyperlinkRequest request) {
            return base.Channel.addHyperlinkAsync(request);
        }
        
        public System.Threading.Tasks.Task<addHyperlinkResponse> addHyperlinkAsync(string workitemURI, string url, EnumOptionId role) {
            addHyperlinkRequest inValue = new addHyperlinkRequest();
            inValue.workitemURI = workitemURI;
            inValue.url = url;
            inValue.role = role;
            return ((TrackerWebService)(this)).addHyperlinkAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addLinkedItemResponse TrackerWebService.addLinkedItem(addLinkedItemRequest request) {
            return base.Channel.addLinkedItem(request);
        }
        
        public bool addLinkedItem(string workitemURI, string linkedWorkitemURI, EnumOptionId role) {
            addLinkedItemRequest inValue = new addLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedWorkitemURI = linkedWorkitemURI;
            inValue.role = role;
            addLinkedItemResponse retVal = ((TrackerWebService)(this)).addLinkedItem(inValue);
            return retVal.addLinkedItemReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addLinkedItemResponse> TrackerWebService.addLinkedItemAsync(addLinkedItemRequest request) {
            return base.Channel.addLinkedItemAsync(request);
        }
        
        public System.Threading.Tasks.Task<addLinkedItemResponse> addLinkedItemAsync(string workitemURI, string linkedWorkitemURI, EnumOptionId role) {
            addLinkedItemRequest inValue = new addLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedWorkitemURI = linkedWorkitemURI;
            inValue.role = role;
            return ((TrackerWebService)(this)).addLinkedItemAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addLinkedItemWithRevResponse TrackerWebService.addLinkedItemWithRev(addLinkedItemWithRevRequest request) {
            return base.Channel.addLinkedItemWithRev(request);
        }
        
        public bool addLinkedItemWithRev(string in0, string in1, EnumOptionId in2, string in3, bool in4) {
            addLinkedItemWithRevRequest inValue = new addLinkedItemWithRevRequest();
            inValue.in0 = in0;
            inValue.in1 = in1;
            inValue.in2 = in2;
            inValue.in3 = in3;
            inValue.in4 = in4;
            addLinkedItemWithRevResponse retVal = ((TrackerWebService)(this)).addLinkedItemWithRev(inValue);
            return retVal.addLinkedItemWithRevReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addLinkedItemWithRevResponse> TrackerWebService.addLinkedItemWithRevAsync(addLinkedItemWithRevRequest request) {
            return base.Channel.addLinkedItemWithRevAsync(request);
        }
        
        public System.Threading.Tasks.Task<addLinkedItemWithRevResponse> addLinkedItemWithRevAsync(string in0, string in1, EnumOptionId in2, string in3, bool in4) {
            addLinkedItemWithRevRequest inValue = new addLinkedItemWithRevRequest();
            inValue.in0 = in0;
            inValue.in1 = in1;
            inValue.in2 = in2;
            inValue.in3 = in3;
            inValue.in4 = in4;
            return ((TrackerWebService)(this)).addLinkedItemWithRevAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addLinkedOslcItemResponse TrackerWebService.addLinkedOslcItem(addLinkedOslcItemRequest request) {
            return base.Channel.addLinkedOslcItem(request);
        }
        
        public bool addLinkedOslcItem(string workitemURI, string linkedOslcItemURI, EnumOptionId role, string label) {
            addLinkedOslcItemRequest inValue = new addLinkedOslcItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedOslcItemURI = linkedOslcItemURI;
            inValue.role = role;
            inValue.label = label;
            addLinkedOslcItemResponse retVal = ((TrackerWebService)(this)).addLinkedOslcItem(inValue);
            return retVal.addLinkedOslcItemReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addLinkedOslcItemResponse> TrackerWebService.addLinkedOslcItemAsync(addLinkedOslcItemRequest request) {
            return base.Channel.addLinkedOslcItemAsync(request);
        }
        
        public System.Threading.Tasks.Task<addLinkedOslcItemResponse> addLinkedOslcItemAsync(string workitemURI, string linkedOslcItemURI, EnumOptionId role, string label) {
            addLinkedOslcItemRequest inValue = new addLinkedOslcItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedOslcItemURI = linkedOslcItemURI;
            inValue.role = role;
            inValue.label = label;
            return ((TrackerWebService)(this)).addLinkedOslcItemAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addLinkedRevisionResponse TrackerWebService.addLinkedRevision(addLinkedRevisionRequest request) {
            return base.Channel.addLinkedRevision(request);
        }
        
        public bool addLinkedRevision(string workitemURI, string revisionId) {
            addLinkedRevisionRequest inValue = new addLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.revisionId = revisionId;
            addLinkedRevisionResponse retVal = ((TrackerWebService)(this)).addLinkedRevision(inValue);
            return retVal.addLinkedRevisionReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addLinkedRevisionResponse> TrackerWebService.addLinkedRevisionAsync(addLinkedRevisionRequest request) {
            return base.Channel.addLinkedRevisionAsync(request);
        }
        
        public System.Threading.Tasks.Task<addLinkedRevisionResponse> addLinkedRevisionAsync(string workitemURI, string revisionId) {
            addLinkedRevisionRequest inValue = new addLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.revisionId = revisionId;
            return ((TrackerWebService)(this)).addLinkedRevisionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addPlaningContraintResponse TrackerWebService.addPlaningContraint(addPlaningContraintRequest request) {
            return base.Channel.addPlaningContraint(request);
        }
        
        public bool addPlaningContraint(string workitemURI, System.DateTime date, EnumOptionId constraint) {
            addPlaningContraintRequest inValue = new addPlaningContraintRequest();
            inValue.workitemURI = workitemURI;
            inValue.date = date;
            inValue.constraint = constraint;
            addPlaningContraintResponse retVal = ((TrackerWebService)(this)).addPlaningContraint(inValue);
            return retVal.addPlaningContraintReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addPlaningContraintResponse> TrackerWebService.addPlaningContraintAsync(addPlaningContraintRequest request) {
            return base.Channel.addPlaningContraintAsync(request);
        }
        
        public System.Threading.Tasks.Task<addPlaningContraintResponse> addPlaningContraintAsync(string workitemURI, System.DateTime date, EnumOptionId constraint) {
            addPlaningContraintRequest inValue = new addPlaningContraintRequest();
            inValue.workitemURI = workitemURI;
            inValue.date = date;
            inValue.constraint = constraint;
            return ((TrackerWebService)(this)).addPlaningContraintAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        canCommentActivityResponse TrackerWebService.canCommentActivity(canCommentActivityRequest request) {
            return base.Channel.canCommentActivity(request);
        }
        
        public bool canCommentActivity(string activityGlobalId) {
            canCommentActivityRequest inValue = new canCommentActivityRequest();
            inValue.activityGlobalId = activityGlobalId;
            canCommentActivityResponse retVal = ((TrackerWebService)(this)).canCommentActivity(inValue);
            return retVal.canCommentActivityReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<canCommentActivityResponse> TrackerWebService.canCommentActivityAsync(canCommentActivityRequest request) {
            return base.Channel.canCommentActivityAsync(request);
        }
        
        public System.Threading.Tasks.Task<canCommentActivityResponse> canCommentActivityAsync(string activityGlobalId) {
            canCommentActivityRequest inValue = new canCommentActivityRequest();
            inValue.activityGlobalId = activityGlobalId;
            return ((TrackerWebService)(this)).canCommentActivityAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        canCurrentUserAddCommentToActivityResponse TrackerWebService.canCurrentUserAddCommentToActivity(canCurrentUserAddCommentToActivityRequest request) {
            return base.Channel.canCurrentUserAddCommentToActivity(request);
        }
        
        public bool canCurrentUserAddCommentToActivity(string activityGlobalId) {
            canCurrentUserAddCommentToActivityRequest inValue = new canCurrentUserAddCommentToActivityRequest();
            inValue.activityGlobalId = activityGlobalId;
            canCurrentUserAddCommentToActivityResponse retVal = ((TrackerWebService)(this)).canCurrentUserAddCommentToActivity(inValue);
            return retVal.canCurrentUserAddCommentToActivityReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<canCurrentUserAddCommentToActivityResponse> TrackerWebService.canCurrentUserAddCommentToActivityAsync(canCurrentUserAddCommentToActivityRequest request) {
            return base.Channel.canCurrentUserAddCommentToActivityAsync(request);
        }
        
        public System.Threading.Tasks.Task<canCurrentUserAddCommentToActivityResponse> canCurrentUserAddCommentToActivityAsync(string activityGlobalId) {
            canCurrentUserAddCommentToActivityRequest inValue = new canCurrentUserAddCommentToActivityRequest();
            inValue.activityGlobalId = activityGlobalId;
            return ((TrackerWebService)(this)).canCurrentUserAddCommentToActivityAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createAttachmentResponse TrackerWebService.createAttachment(createAttachmentRequest request) {
            return base.Channel.createAttachment(request);
        }
        
        public void createAttachment(string workitemURI, string fileName, string title, byte[] data) {
            createAttachmentRequest inValue = new createAttachmentRequest();
            inValue.workitemURI = workitemURI;
            inValue.fileName = fileName;
            inValue.title = title;
            inValue.data = data;
            createAttachmentResponse retVal = ((TrackerWebService)(this)).createAttachment(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createAttachmentResponse> TrackerWebService.createAttachmentAsync(createAttachmentRequest request) {
            return base.Channel.createAttachmentAsync(request);
        }
        
        public System.Threading.Tasks.Task<createAttachmentResponse> createAttachmentAsync(string workitemURI, string fileName, string title, byte[] data) {
            createAttachmentRequest inValue = new createAttachmentRequest();
            inValue.workitemURI = workitemURI;
            inValue.fileName = fileName;
            inValue.title = title;
            inValue.data = data;
            return ((TrackerWebService)(this)).createAttachmentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createBaselineResponse TrackerWebService.createBaseline(createBaselineRequest request) {
            return base.Channel.createBaseline(request);
        }
        
        public Baseline createBaseline(string projectId, string name, string description, string revision) {
            createBaselineRequest inValue = new createBaselineRequest();
            inValue.projectId = projectId;
            inValue.name = name;
            inValue.description = description;
            inValue.revision = revision;
            createBaselineResponse retVal = ((TrackerWebService)(this)).createBaseline(inValue);
            return retVal.createBaselineReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createBaselineResponse> TrackerWebService.createBaselineAsync(createBaselineRequest request) {
            return base.Channel.createBaselineAsync(request);
        }
        
        public System.Threading.Tasks.Task<createBaselineResponse> createBaselineAsync(string projectId, string name, string description, string revision) {
            createBaselineRequest inValue = new createBaselineRequest();
            inValue.projectId = projectId;
            inValue.name = name;
            inValue.description = description;
            inValue.revision = revision;
            return ((TrackerWebService)(this)).createBaselineAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createCommentResponse TrackerWebService.createComment(createCommentRequest request) {
            return base.Channel.createComment(request);
        }
        
        public void createComment(string workitemURI, Text content) {
            createCommentRequest inValue = new createCommentRequest();
            inValue.workitemURI = workitemURI;
            inValue.content = content;
            createCommentResponse retVal = ((TrackerWebService)(this)).createComment(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createCommentResponse> TrackerWebService.createCommentAsync(createCommentRequest request) {
            return base.Channel.createCommentAsync(request);
        }
        
        public System.Threading.Tasks.Task<createCommentResponse> createCommentAsync(string workitemURI, Text content) {
            createCommentRequest inValue = new createCommentRequest();
            inValue.workitemURI = workitemURI;
            inValue.content = content;
            return ((TrackerWebService)(this)).createCommentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createCommentNewResponse TrackerWebService.createCommentNew(createCommentNewRequest request) {
            return base.Channel.createCommentNew(request);
        }
        
        public string createCommentNew(string parentURI, string title, Text content, string[] visibleTo) {
            createCommentNewRequest inValue = new createCommentNewRequest();
            inValue.parentURI = parentURI;
            inValue.title = title;
            inValue.content = content;
            inValue.visibleTo = visibleTo;
            createCommentNewResponse retVal = ((TrackerWebService)(this)).createCommentNew(inValue);
            return retVal.createCommentNewReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createCommentNewResponse> TrackerWebService.createCommentNewAsync(createCommentNewRequest request) {
            return base.Channel.createCommentNewAsync(request);
        }
        
        public System.Threading.Tasks.Task<createCommentNewResponse> createCommentNewAsync(string parentURI, string title, Text content, string[] visibleTo) {
            createCommentNewRequest inValue = new createCommentNewRequest();
            inValue.parentURI = parentURI;
            inValue.title = title;
            inValue.content = content;
            inValue.visibleTo = visibleTo;
            return ((TrackerWebService)(this)).createCommentNewAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createDocumentResponse TrackerWebService.createDocument(createDocumentRequest request) {
            return base.Channel.createDocument(request);
        }
        
        public string createDocument(string projectId, string location, string documentName, string documentTitle, EnumOptionId[] allowedWITypes, EnumOptionId structureLinkRole, string homePageContent) {
            createDocumentRequest inValue = new createDocumentRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.documentName = documentName;
            inValue.documentTitle = documentTitle;
            inValue.allowedWITypes = allowedWITypes;
            inValue.structureLinkRole = structureLinkRole;
            inValue.homePageContent = homePageContent;
            createDocumentResponse retVal = ((TrackerWebService)(this)).createDocument(inValue);
            return retVal.createDocumentReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createDocumentResponse> TrackerWebService.createDocumentAsync(createDocumentRequest request) {
            return base.Channel.createDocumentAsync(request);
        }
        
        public System.Threading.Tasks.Task<createDocumentResponse> createDocumentAsync(string projectId, string location, string documentName, string documentTitle, EnumOptionId[] allowedWITypes, EnumOptionId structureLinkRole, string homePageContent) {
            createDocumentRequest inValue = new createDocumentRequest();
            inValue.projectId = projectId;
            inValue.location = location;
            inValue.documentName = documentName;
            inValue.documentTitle = documentTitle;
            inValue.allowedWITypes = allowedWITypes;
            inValue.structureLinkRole = structureLinkRole;
            inValue.homePageContent = homePageContent;
            return ((TrackerWebService)(this)).createDocumentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createDocumentCommentResponse TrackerWebService.createDocumentComment(createDocumentCommentRequest request) {
            return base.Channel.createDocumentComment(request);
        }
        
        public string createDocumentComment(string documentURI, Text text) {
            createDocumentCommentRequest inValue = new createDocumentCommentRequest();
            inValue.documentURI = documentURI;
            inValue.text = text;
            createDocumentCommentResponse retVal = ((TrackerWebService)(this)).createDocumentComment(inValue);
            return retVal.createDocumentCommentReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createDocumentCommentResponse> TrackerWebService.createDocumentCommentAsync(createDocumentCommentRequest request) {
            return base.Channel.createDocumentCommentAsync(request);
        }
        
        public System.Threading.Tasks.Task<createDocumentCommentResponse> createDocumentCommentAsync(string documentURI, Text text) {
            createDocumentCommentRequest inValue = new createDocumentCommentRequest();
            inValue.documentURI = documentURI;
            inValue.text = text;
            return ((TrackerWebService)(this)).createDocumentCommentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createDocumentCommentReferringWIResponse TrackerWebService.createDocumentCommentReferringWI(createDocumentCommentReferringWIRequest request) {
            return base.Channel.createDocumentCommentReferringWI(request);
        }
        
        public string createDocumentCommentReferringWI(string documentURI, string workItemURI, Text text) {
            createDocumentCommentReferringWIRequest inValue = new createDocumentCommentReferringWIRequest();
            inValue.documentURI = documentURI;
            inValue.workItemURI = workItemURI;
            inValue.text = text;
            createDocumentCommentReferringWIResponse retVal = ((TrackerWebService)(this)).createDocumentCommentReferringWI(inValue);
            return retVal.createDocumentCommentReferringWIReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createDocumentCommentReferringWIResponse> TrackerWebService.createDocumentCommentReferringWIAsync(createDocumentCommentReferringWIRequest request) {
            return base.Channel.createDocumentCommentReferringWIAsync(request);
        }
        
        public System.Threading.Tasks.Task<createDocumentCommentReferringWIResponse> createDocumentCommentReferringWIAsync(string documentURI, string workItemURI, Text text) {
            createDocumentCommentReferringWIRequest inValue = new createDocumentCommentReferringWIRequest();
            inValue.documentURI = documentURI;
            inValue.workItemURI = workItemURI;
            inValue.text = text;
            return ((TrackerWebService)(this)).createDocumentCommentReferringWIAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createDocumentCommentReplyResponse TrackerWebService.createDocumentCommentReply(createDocumentCommentReplyRequest request) {
            return base.Channel.createDocumentCommentReply(request);
        }
        
        public string createDocumentCommentReply(string parentURI, Text text) {
            createDocumentCommentReplyRequest inValue = new createDocumentCommentReplyRequest();
            inValue.parentURI = parentURI;
            inValue.text = text;
            createDocumentCommentReplyResponse retVal = ((TrackerWebService)(this)).createDocumentCommentReply(inValue);
            return retVal.createDocumentCommentReplyReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createDocumentCommentReplyResponse> TrackerWebService.createDocumentCommentReplyAsync(createDocumentCommentReplyRequest request) {
            return base.Channel.createDocumentCommentReplyAsync(request);
        }
        
        public System.Threading.Tasks.Task<createDocumentCommentReplyResponse> createDocumentCommentReplyAsync(string parentURI, Text text) {
            createDocumentCommentReplyRequest inValue = new createDocumentCommentReplyRequest();
            inValue.parentURI = parentURI;
            inValue.text = text;
            return ((TrackerWebService)(this)).createDocumentCommentReplyAsync(inValue);
        }
    }
}
