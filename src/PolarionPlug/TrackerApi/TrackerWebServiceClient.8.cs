/*
 * Wraps the Tracker service operations in a WCF client. Each operation has two members: an
 * explicit interface implementation that hands a request message straight to the channel supplied
 * by ClientBase, and a public overload that takes loose parameters. The public overload builds a
 * fresh request object and casts the client to TrackerWebService to reach the explicit member.
 * Synchronous overloads then unwrap the single return member of the response message, while
 * asynchronous overloads return the channel's task of the whole response. Nothing here validates
 * arguments or catches exceptions, so values reach the service unchanged and channel failures
 * reach the caller.
 */
namespace PolarionPlug.TrackerApi
{
    internal partial class TrackerWebServiceClient : System.ServiceModel.ClientBase<TrackerWebService>, TrackerWebService
    {
        /// <summary>
        /// Forwards the baseline-limited query message to the channel exactly as received. The
        /// EditorBrowsable attribute hides it from default code completion, which steers callers
        /// toward the parameter overload that follows.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemsInBaselineLimitedResponse> TrackerWebService.queryWorkItemsInBaselineLimitedAsync(queryWorkItemsInBaselineLimitedRequest request)
        {
            // The call goes through base.Channel rather than through a TrackerWebService cast of
            // this. That cast would land back on this same explicit member and recurse without
            // end.
            return base.Channel.queryWorkItemsInBaselineLimitedAsync(request);
        }

        /// <summary>
        /// Builds the request from the five arguments and returns the channel's task without
        /// awaiting it. The task therefore completes with the whole response message, and the
        /// caller must read the work item array out of it. resultsLimit is stored as given, so zero
        /// or a negative number reaches the service unchanged.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemsInBaselineLimitedResponse> queryWorkItemsInBaselineLimitedAsync(string query, string sort, string baselineRevision, string[] fields, int resultsLimit)
        {
            // The request is a local created on every call, so no message object is shared between
            // calls or threads.
            queryWorkItemsInBaselineLimitedRequest inValue = new queryWorkItemsInBaselineLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.baselineRevision = baselineRevision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            // The cast is what lets this call reach the explicit interface implementation above,
            // because explicit members can be invoked only through a TrackerWebService reference
            // and not through the class type.
            return ((TrackerWebService)(this)).queryWorkItemsInBaselineLimitedAsync(inValue);
        }
        
        /// <summary>
        /// Synchronous member for the revision query. The channel call blocks the current thread
        /// until the reply arrives or the channel throws.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInRevisionResponse TrackerWebService.queryWorkItemsInRevision(queryWorkItemsInRevisionRequest request)
        {
            return base.Channel.queryWorkItemsInRevision(request);
        }

        /// <summary>
        /// Fills a request with the query text, sort, revision and field list, sends it through the
        /// explicit member and returns only the work item array. Callers never see the response
        /// wrapper.
        /// </summary>
        public WorkItem[] queryWorkItemsInRevision(string query, string sort, string revision, string[] fields)
        {
            queryWorkItemsInRevisionRequest inValue = new queryWorkItemsInRevisionRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.revision = revision;
            inValue.fields = fields;
            // Any failure in the channel call leaves this method as an exception, since nothing
            // here catches it, and no array is returned in that case.
            queryWorkItemsInRevisionResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInRevision(inValue);
            // The response member is returned as it stands, so a null array in the reply comes
            // back as null rather than as an empty array.
            return retVal.queryWorkItemsInRevisionReturn;
        }
        
        /// <summary>
        /// Asynchronous revision query member. It returns the channel's task as it is, with no
        /// continuation added here.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemsInRevisionResponse> TrackerWebService.queryWorkItemsInRevisionAsync(queryWorkItemsInRevisionRequest request)
        {
            return base.Channel.queryWorkItemsInRevisionAsync(request);
        }

        /// <summary>
        /// Takes the same four arguments as the synchronous overload, but the result is the task of
        /// the full response. To get the work items, await it and read
        /// queryWorkItemsInRevisionReturn.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemsInRevisionResponse> queryWorkItemsInRevisionAsync(string query, string sort, string revision, string[] fields)
        {
            queryWorkItemsInRevisionRequest inValue = new queryWorkItemsInRevisionRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.revision = revision;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).queryWorkItemsInRevisionAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for the revision query with a result cap. It only forwards the request
        /// to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsInRevisionLimitedResponse TrackerWebService.queryWorkItemsInRevisionLimited(queryWorkItemsInRevisionLimitedRequest request)
        {
            return base.Channel.queryWorkItemsInRevisionLimited(request);
        }

        /// <summary>
        /// Adds resultsLimit to the revision query arguments and unwraps the work item array from
        /// the reply. The cap is passed through without checks, so how zero, negative or very large
        /// values behave depends entirely on the service.
        /// </summary>
        public WorkItem[] queryWorkItemsInRevisionLimited(string query, string sort, string revision, string[] fields, int resultsLimit)
        {
            queryWorkItemsInRevisionLimitedRequest inValue = new queryWorkItemsInRevisionLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.revision = revision;
            inValue.fields = fields;
            // Each member is assigned separately onto a new request, and none reads another, so
            // the order of these assignments does not affect the message sent.
            inValue.resultsLimit = resultsLimit;
            queryWorkItemsInRevisionLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemsInRevisionLimited(inValue);
            return retVal.queryWorkItemsInRevisionLimitedReturn;
        }
        
        /// <summary>
        /// Asynchronous revision-limited member that returns the channel's task untouched.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemsInRevisionLimitedResponse> TrackerWebService.queryWorkItemsInRevisionLimitedAsync(queryWorkItemsInRevisionLimitedRequest request)
        {
            return base.Channel.queryWorkItemsInRevisionLimitedAsync(request);
        }

        /// <summary>
        /// Builds the same request as the synchronous capped revision overload, but returns the
        /// pending task of the response message rather than the array.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemsInRevisionLimitedResponse> queryWorkItemsInRevisionLimitedAsync(string query, string sort, string revision, string[] fields, int resultsLimit)
        {
            queryWorkItemsInRevisionLimitedRequest inValue = new queryWorkItemsInRevisionLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.revision = revision;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemsInRevisionLimitedAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for the capped query that has no baseline or revision argument. It is
        /// forwarded unchanged to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        queryWorkItemsLimitedResponse TrackerWebService.queryWorkItemsLimited(queryWorkItemsLimitedRequest request)
        {
            return base.Channel.queryWorkItemsLimited(request);
        }

        /// <summary>
        /// Unlike the baseline and revision variants, this sends only query, sort, fields and
        /// resultsLimit. It returns the work item array taken from the response, or lets channel
        /// exceptions propagate.
        /// </summary>
        public WorkItem[] queryWorkItemsLimited(string query, string sort, string[] fields, int resultsLimit)
        {
            queryWorkItemsLimitedRequest inValue = new queryWorkItemsLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            queryWorkItemsLimitedResponse retVal = ((TrackerWebService)(this)).queryWorkItemsLimited(inValue);
            return retVal.queryWorkItemsLimitedReturn;
        }
        
        /// <summary>
        /// Asynchronous member for the capped query, returning the channel's task directly.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<queryWorkItemsLimitedResponse> TrackerWebService.queryWorkItemsLimitedAsync(queryWorkItemsLimitedRequest request)
        {
            return base.Channel.queryWorkItemsLimitedAsync(request);
        }

        /// <summary>
        /// Returns the task of the full capped-query response. Because this overload does not
        /// unwrap, callers read queryWorkItemsLimitedReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<queryWorkItemsLimitedResponse> queryWorkItemsLimitedAsync(string query, string sort, string[] fields, int resultsLimit)
        {
            queryWorkItemsLimitedRequest inValue = new queryWorkItemsLimitedRequest();
            inValue.query = query;
            inValue.sort = sort;
            inValue.fields = fields;
            inValue.resultsLimit = resultsLimit;
            return ((TrackerWebService)(this)).queryWorkItemsLimitedAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for removing an approvee, forwarded unchanged to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removeApproveeResponse TrackerWebService.removeApprovee(removeApproveeRequest request)
        {
            return base.Channel.removeApprovee(request);
        }

        /// <summary>
        /// Sends the work item URI and approvee id and returns nothing. Unlike the remove overloads
        /// that follow, it passes no boolean back, so a completed call without an exception is the
        /// only sign the request went through.
        /// </summary>
        public void removeApprovee(string workitemURI, string approveeId)
        {
            removeApproveeRequest inValue = new removeApproveeRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            removeApproveeResponse retVal = ((TrackerWebService)(this)).removeApprovee(inValue);
        }
        
        /// <summary>
        /// Asynchronous removeApprovee member, handed to the channel as it is.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeApproveeResponse> TrackerWebService.removeApproveeAsync(removeApproveeRequest request)
        {
            return base.Channel.removeApproveeAsync(request);
        }

        /// <summary>
        /// Asynchronous form of removeApprovee. Awaiting the returned task is the only way for a
        /// caller to know the call finished.
        /// </summary>
        public System.Threading.Tasks.Task<removeApproveeResponse> removeApproveeAsync(string workitemURI, string approveeId)
        {
            removeApproveeRequest inValue = new removeApproveeRequest();
            inValue.workitemURI = workitemURI;
            inValue.approveeId = approveeId;
            return ((TrackerWebService)(this)).removeApproveeAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for removing an assignee, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removeAssigneeResponse TrackerWebService.removeAssignee(removeAssigneeRequest request)
        {
            return base.Channel.removeAssignee(request);
        }

        /// <summary>
        /// Removes one assignee from the work item named by the URI. It returns the boolean the
        /// service placed in the response, unwrapped from the message.
        /// </summary>
        public bool removeAssignee(string workitemURI, string assigneeId)
        {
            removeAssigneeRequest inValue = new removeAssigneeRequest();
            inValue.workitemURI = workitemURI;
            inValue.assigneeId = assigneeId;
            removeAssigneeResponse retVal = ((TrackerWebService)(this)).removeAssignee(inValue);
            return retVal.removeAssigneeReturn;
        }
        
        /// <summary>
        /// Asynchronous removeAssignee member passed straight to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeAssigneeResponse> TrackerWebService.removeAssigneeAsync(removeAssigneeRequest request)
        {
            return base.Channel.removeAssigneeAsync(request);
        }

        /// <summary>
        /// Returns the task of the full removeAssignee response. The boolean sits in
        /// removeAssigneeReturn once the task completes.
        /// </summary>
        public System.Threading.Tasks.Task<removeAssigneeResponse> removeAssigneeAsync(string workitemURI, string assigneeId)
        {
            removeAssigneeRequest inValue = new removeAssigneeRequest();
            inValue.workitemURI = workitemURI;
            inValue.assigneeId = assigneeId;
            return ((TrackerWebService)(this)).removeAssigneeAsync(inValue);
        }
        
        /// <summary>
        /// Explicit category-removal member, forwarded unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removeCategoryResponse TrackerWebService.removeCategory(removeCategoryRequest request)
        {
            return base.Channel.removeCategory(request);
        }

        /// <summary>
        /// Same shape as removeAssignee: a work item URI plus one id, answered by the boolean
        /// unwrapped from the response.
        /// </summary>
        public bool removeCategory(string workitemURI, string categoryId)
        {
            removeCategoryRequest inValue = new removeCategoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.categoryId = categoryId;
            removeCategoryResponse retVal = ((TrackerWebService)(this)).removeCategory(inValue);
            return retVal.removeCategoryReturn;
        }
        
        /// <summary>
        /// Asynchronous category-removal member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeCategoryResponse> TrackerWebService.removeCategoryAsync(removeCategoryRequest request)
        {
            return base.Channel.removeCategoryAsync(request);
        }

        /// <summary>
        /// Asynchronous category removal. The caller reads removeCategoryReturn from the awaited
        /// response.
        /// </summary>
        public System.Threading.Tasks.Task<removeCategoryResponse> removeCategoryAsync(string workitemURI, string categoryId)
        {
            removeCategoryRequest inValue = new removeCategoryRequest();
            inValue.workitemURI = workitemURI;
            inValue.categoryId = categoryId;
            return ((TrackerWebService)(this)).removeCategoryAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for unlinking an external revision, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removeExternalLinkedRevisionResponse TrackerWebService.removeExternalLinkedRevision(removeExternalLinkedRevisionRequest request)
        {
            return base.Channel.removeExternalLinkedRevision(request);
        }

        /// <summary>
        /// Three strings name what to unlink: the work item URI, the repository name and the
        /// revision id. All three go into the request unchanged, and the service's boolean reply is
        /// returned.
        /// </summary>
        public bool removeExternalLinkedRevision(string workitemURI, string repositoryName, string revisionId)
        {
            removeExternalLinkedRevisionRequest inValue = new removeExternalLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            removeExternalLinkedRevisionResponse retVal = ((TrackerWebService)(this)).removeExternalLinkedRevision(inValue);
            return retVal.removeExternalLinkedRevisionReturn;
        }
        
        /// <summary>
        /// Asynchronous member for unlinking an external revision, returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeExternalLinkedRevisionResponse> TrackerWebService.removeExternalLinkedRevisionAsync(removeExternalLinkedRevisionRequest request)
        {
            return base.Channel.removeExternalLinkedRevisionAsync(request);
        }

        /// <summary>
        /// Asynchronous form that returns the task of the full response instead of the boolean.
        /// </summary>
        public System.Threading.Tasks.Task<removeExternalLinkedRevisionResponse> removeExternalLinkedRevisionAsync(string workitemURI, string repositoryName, string revisionId)
        {
            removeExternalLinkedRevisionRequest inValue = new removeExternalLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.repositoryName = repositoryName;
            inValue.revisionId = revisionId;
            return ((TrackerWebService)(this)).removeExternalLinkedRevisionAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for removing an externally linked item.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removeExternallyLinkedItemResponse TrackerWebService.removeExternallyLinkedItem(removeExternallyLinkedItemRequest request)
        {
            return base.Channel.removeExternallyLinkedItem(request);
        }

        /// <summary>
        /// Sends the work item URI, the external item's URI and the link role as one request, and
        /// returns the boolean from the response. The role is passed through as the EnumOptionId
        /// object the caller supplied.
        /// </summary>
        public bool removeExternallyLinkedItem(string workitemURI, string linkedExternalWorkitemURI, EnumOptionId role)
        {
            removeExternallyLinkedItemRequest inValue = new removeExternallyLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedExternalWorkitemURI = linkedExternalWorkitemURI;
            inValue.role = role;
            removeExternallyLinkedItemResponse retVal = ((TrackerWebService)(this)).removeExternallyLinkedItem(inValue);
            return retVal.removeExternallyLinkedItemReturn;
        }
        
        /// <summary>
        /// Asynchronous external-link removal member, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeExternallyLinkedItemResponse> TrackerWebService.removeExternallyLinkedItemAsync(removeExternallyLinkedItemRequest request)
        {
            return base.Channel.removeExternallyLinkedItemAsync(request);
        }

        /// <summary>
        /// Asynchronous version that returns the task of the removal response. The boolean is in
        /// removeExternallyLinkedItemReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<removeExternallyLinkedItemResponse> removeExternallyLinkedItemAsync(string workitemURI, string linkedExternalWorkitemURI, EnumOptionId role)
        {
            removeExternallyLinkedItemRequest inValue = new removeExternallyLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedExternalWorkitemURI = linkedExternalWorkitemURI;
            inValue.role = role;
            return ((TrackerWebService)(this)).removeExternallyLinkedItemAsync(inValue);
        }
        
        /// <summary>
        /// Explicit hyperlink-removal member, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removeHyperlinkResponse TrackerWebService.removeHyperlink(removeHyperlinkRequest request)
        {
            return base.Channel.removeHyperlink(request);
        }

        /// <summary>
        /// Identifies the hyperlink by its url string together with the work item URI. The string
        /// is sent as given, with no normalising here, and the boolean reply is unwrapped.
        /// </summary>
        public bool removeHyperlink(string workitemURI, string url)
        {
            removeHyperlinkRequest inValue = new removeHyperlinkRequest();
            inValue.workitemURI = workitemURI;
            inValue.url = url;
            removeHyperlinkResponse retVal = ((TrackerWebService)(this)).removeHyperlink(inValue);
            return retVal.removeHyperlinkReturn;
        }
        
        /// <summary>
        /// Asynchronous hyperlink-removal member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeHyperlinkResponse> TrackerWebService.removeHyperlinkAsync(removeHyperlinkRequest request)
        {
            return base.Channel.removeHyperlinkAsync(request);
        }

        /// <summary>
        /// Asynchronous hyperlink removal. Read removeHyperlinkReturn from the awaited response.
        /// </summary>
        public System.Threading.Tasks.Task<removeHyperlinkResponse> removeHyperlinkAsync(string workitemURI, string url)
        {
            removeHyperlinkRequest inValue = new removeHyperlinkRequest();
            inValue.workitemURI = workitemURI;
            inValue.url = url;
            return ((TrackerWebService)(this)).removeHyperlinkAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for removing a linked item, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removeLinkedItemResponse TrackerWebService.removeLinkedItem(removeLinkedItemRequest request)
        {
            return base.Channel.removeLinkedItem(request);
        }

        /// <summary>
        /// Mirrors removeExternallyLinkedItem, with linkedItemURI in place of the external item's
        /// URI. It returns the boolean from the response.
        /// </summary>
        public bool removeLinkedItem(string workitemURI, string linkedItemURI, EnumOptionId role)
        {
            removeLinkedItemRequest inValue = new removeLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedItemURI = linkedItemURI;
            inValue.role = role;
            removeLinkedItemResponse retVal = ((TrackerWebService)(this)).removeLinkedItem(inValue);
            return retVal.removeLinkedItemReturn;
        }
        
        /// <summary>
        /// Asynchronous linked-item removal member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeLinkedItemResponse> TrackerWebService.removeLinkedItemAsync(removeLinkedItemRequest request)
        {
            return base.Channel.removeLinkedItemAsync(request);
        }

        /// <summary>
        /// Asynchronous form of removeLinkedItem. It returns the response task, not the boolean.
        /// </summary>
        public System.Threading.Tasks.Task<removeLinkedItemResponse> removeLinkedItemAsync(string workitemURI, string linkedItemURI, EnumOptionId role)
        {
            removeLinkedItemRequest inValue = new removeLinkedItemRequest();
            inValue.workitemURI = workitemURI;
            inValue.linkedItemURI = linkedItemURI;
            inValue.role = role;
            return ((TrackerWebService)(this)).removeLinkedItemAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for removing a linked revision.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removeLinkedRevisionResponse TrackerWebService.removeLinkedRevision(removeLinkedRevisionRequest request)
        {
            return base.Channel.removeLinkedRevision(request);
        }

        /// <summary>
        /// Takes only a revision id with no repository name, unlike removeExternalLinkedRevision,
        /// and returns the service's boolean.
        /// </summary>
        public bool removeLinkedRevision(string workitemURI, string revisionId)
        {
            removeLinkedRevisionRequest inValue = new removeLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.revisionId = revisionId;
            removeLinkedRevisionResponse retVal = ((TrackerWebService)(this)).removeLinkedRevision(inValue);
            return retVal.removeLinkedRevisionReturn;
        }
        
        /// <summary>
        /// Asynchronous linked-revision removal member, forwarded unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removeLinkedRevisionResponse> TrackerWebService.removeLinkedRevisionAsync(removeLinkedRevisionRequest request)
        {
            return base.Channel.removeLinkedRevisionAsync(request);
        }

        /// <summary>
        /// Asynchronous form of removeLinkedRevision. The result is read from
        /// removeLinkedRevisionReturn after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<removeLinkedRevisionResponse> removeLinkedRevisionAsync(string workitemURI, string revisionId)
        {
            removeLinkedRevisionRequest inValue = new removeLinkedRevisionRequest();
            inValue.workitemURI = workitemURI;
            inValue.revisionId = revisionId;
            return ((TrackerWebService)(this)).removeLinkedRevisionAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for removing a planning constraint, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        removePlaningConstraintResponse TrackerWebService.removePlaningConstraint(removePlaningConstraintRequest request)
        {
            return base.Channel.removePlaningConstraint(request);
        }

        /// <summary>
        /// The constraint is described by a DateTime and an EnumOptionId. The DateTime goes onto
        /// the request as given, so its Kind and offset are whatever the caller built, and
        /// serialisation decides how it is written.
        /// </summary>
        public bool removePlaningConstraint(string workitemURI, System.DateTime date, EnumOptionId constraint)
        {
            removePlaningConstraintRequest inValue = new removePlaningConstraintRequest();
            inValue.workitemURI = workitemURI;
            inValue.date = date;
            inValue.constraint = constraint;
            removePlaningConstraintResponse retVal = ((TrackerWebService)(this)).removePlaningConstraint(inValue);
            return retVal.removePlaningConstraintReturn;
        }
        
        /// <summary>
        /// Asynchronous planning-constraint removal member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<removePlaningConstraintResponse> TrackerWebService.removePlaningConstraintAsync(removePlaningConstraintRequest request)
        {
            return base.Channel.removePlaningConstraintAsync(request);
        }

        /// <summary>
        /// Asynchronous form. It returns the response task, whose removePlaningConstraintReturn
        /// holds the boolean.
        /// </summary>
        public System.Threading.Tasks.Task<removePlaningConstraintResponse> removePlaningConstraintAsync(string workitemURI, System.DateTime date, EnumOptionId constraint)
        {
            removePlaningConstraintRequest inValue = new removePlaningConstraintRequest();
            inValue.workitemURI = workitemURI;
            inValue.date = date;
            inValue.constraint = constraint;
            return ((TrackerWebService)(this)).removePlaningConstraintAsync(inValue);
        }
        
        /// <summary>
        /// Explicit workflow-reset member, forwarded unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        resetWorkflowResponse TrackerWebService.resetWorkflow(resetWorkflowRequest request)
        {
            return base.Channel.resetWorkflow(request);
        }

        /// <summary>
        /// Sends only workflowObjectURI and returns nothing, so a call that completes without an
        /// exception is the only signal it went through.
        /// </summary>
        public void resetWorkflow(string workflowObjectURI)
        {
            resetWorkflowRequest inValue = new resetWorkflowRequest();
            inValue.workflowObjectURI = workflowObjectURI;
            resetWorkflowResponse retVal = ((TrackerWebService)(this)).resetWorkflow(inValue);
        }
        
        /// <summary>
        /// Asynchronous workflow-reset member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<resetWorkflowResponse> TrackerWebService.resetWorkflowAsync(resetWorkflowRequest request)
        {
            return base.Channel.resetWorkflowAsync(request);
        }

        /// <summary>
        /// Asynchronous form of resetWorkflow. The caller awaits the task to learn when the reply
        /// has arrived.
        /// </summary>
        public System.Threading.Tasks.Task<resetWorkflowResponse> resetWorkflowAsync(string workflowObjectURI)
        {
            resetWorkflowRequest inValue = new resetWorkflowRequest();
            inValue.workflowObjectURI = workflowObjectURI;
            return ((TrackerWebService)(this)).resetWorkflowAsync(inValue);
        }
        
        /// <summary>
        /// Explicit document-reuse member, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        reuseDocumentResponse TrackerWebService.reuseDocument(reuseDocumentRequest request)
        {
            return base.Channel.reuseDocument(request);
        }

        /// <summary>
        /// Packs eight arguments into one request and returns the string from the response.
        /// updateTitleInDocument and linkRole are sent as given, and a null derivedFields array is
        /// placed on the request as null, since nothing here checks it.
        /// </summary>
        public string reuseDocument(string sourceURI, string targetProjectId, string targetLocation, string targetName, string targetTitle, bool updateTitleInDocument, EnumOptionId linkRole, string[] derivedFields)
        {
            reuseDocumentRequest inValue = new reuseDocumentRequest();
            inValue.sourceURI = sourceURI;
            inValue.targetProjectId = targetProjectId;
            inValue.targetLocation = targetLocation;
            inValue.targetName = targetName;
            inValue.targetTitle = targetTitle;
            inValue.updateTitleInDocument = updateTitleInDocument;
            inValue.linkRole = linkRole;
            inValue.derivedFields = derivedFields;
            // A channel exception here skips the return below, so callers get either the service's
            // string or an exception, never a partial result.
            reuseDocumentResponse retVal = ((TrackerWebService)(this)).reuseDocument(inValue);
            return retVal.reuseDocumentReturn;
        }
        
        /// <summary>
        /// Asynchronous document-reuse member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<reuseDocumentResponse> TrackerWebService.reuseDocumentAsync(reuseDocumentRequest request)
        {
            return base.Channel.reuseDocumentAsync(request);
        }

        /// <summary>
        /// Asynchronous reuse. It returns the task, and the string result is in reuseDocumentReturn
        /// after awaiting.
        /// </summary>
        public System.Threading.Tasks.Task<reuseDocumentResponse> reuseDocumentAsync(string sourceURI, string targetProjectId, string targetLocation, string targetName, string targetTitle, bool updateTitleInDocument, EnumOptionId linkRole, string[] derivedFields)
        {
            reuseDocumentRequest inValue = new reuseDocumentRequest();
            inValue.sourceURI = sourceURI;
            inValue.targetProjectId = targetProjectId;
            inValue.targetLocation = targetLocation;
            inValue.targetName = targetName;
            inValue.targetTitle = targetTitle;
            inValue.updateTitleInDocument = updateTitleInDocument;
            inValue.linkRole = linkRole;
            inValue.derivedFields = derivedFields;
            return ((TrackerWebService)(this)).reuseDocumentAsync(inValue);
        }
        
        /// <summary>
        /// Explicit module-reuse member, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        reuseModuleResponse TrackerWebService.reuseModule(reuseModuleRequest request)
        {
            return base.Channel.reuseModule(request);
        }

        /// <summary>
        /// Unlike reuseDocument, this takes no title or title flag but three field arrays: fields,
        /// exceptFields and derivedFields. They are sent side by side without being merged or
        /// compared here, so any overlap between them is left to the service.
        /// </summary>
        public string reuseModule(string sourceURI, string targetProjectId, string targetLocation, string targetName, EnumOptionId linkRole, string[] fields, string[] exceptFields, string[] derivedFields)
        {
            reuseModuleRequest inValue = new reuseModuleRequest();
            inValue.sourceURI = sourceURI;
            inValue.targetProjectId = targetProjectId;
            inValue.targetLocation = targetLocation;
            inValue.targetName = targetName;
            inValue.linkRole = linkRole;
            inValue.fields = fields;
            inValue.exceptFields = exceptFields;
            inValue.derivedFields = derivedFields;
            reuseModuleResponse retVal = ((TrackerWebService)(this)).reuseModule(inValue);
            return retVal.reuseModuleReturn;
        }
        
        /// <summary>
        /// Asynchronous module-reuse member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<reuseModuleResponse> TrackerWebService.reuseModuleAsync(reuseModuleRequest request)
        {
            return base.Channel.reuseModuleAsync(request);
        }

        /// <summary>
        /// Asynchronous form of reuseModule, building the same eight-member request and returning
        /// the pending response.
        /// </summary>
        public System.Threading.Tasks.Task<reuseModuleResponse> reuseModuleAsync(string sourceURI, string targetProjectId, string targetLocation, string targetName, EnumOptionId linkRole, string[] fields, string[] exceptFields, string[] derivedFields)
        {
            reuseModuleRequest inValue = new reuseModuleRequest();
            inValue.sourceURI = sourceURI;
            inValue.targetProjectId = targetProjectId;
            inValue.targetLocation = targetLocation;
            inValue.targetName = targetName;
            inValue.linkRole = linkRole;
            inValue.fields = fields;
            inValue.exceptFields = exceptFields;
            inValue.derivedFields = derivedFields;
            return ((TrackerWebService)(this)).reuseModuleAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for setting comment tags, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        setCommentTagsResponse TrackerWebService.setCommentTags(setCommentTagsRequest request)
        {
            return base.Channel.setCommentTags(request);
        }

        /// <summary>
        /// Sends the comment URI with an array of EnumOptionId tags and returns nothing. The array
        /// is placed on the request as a whole, with no filtering of duplicates or null entries
        /// here.
        /// </summary>
        public void setCommentTags(string commentURI, EnumOptionId[] tags)
        {
            setCommentTagsRequest inValue = new setCommentTagsRequest();
            inValue.commentURI = commentURI;
            inValue.tags = tags;
            setCommentTagsResponse retVal = ((TrackerWebService)(this)).setCommentTags(inValue);
        }
        
        /// <summary>
        /// Asynchronous comment-tag member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setCommentTagsResponse> TrackerWebService.setCommentTagsAsync(setCommentTagsRequest request)
        {
            return base.Channel.setCommentTagsAsync(request);
        }

        /// <summary>
        /// Asynchronous tag setter. Awaiting the task is the only completion signal.
        /// </summary>
        public System.Threading.Tasks.Task<setCommentTagsResponse> setCommentTagsAsync(string commentURI, EnumOptionId[] tags)
        {
            setCommentTagsRequest inValue = new setCommentTagsRequest();
            inValue.commentURI = commentURI;
            inValue.tags = tags;
            return ((TrackerWebService)(this)).setCommentTagsAsync(inValue);
        }
        
        /// <summary>
        /// Explicit custom-field member, forwarded unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        setCustomFieldResponse TrackerWebService.setCustomField(setCustomFieldRequest request)
        {
            return base.Channel.setCustomField(request);
        }

        /// <summary>
        /// The single CustomField object is the entire payload. This method wraps it in a request,
        /// sends it and returns nothing.
        /// </summary>
        public void setCustomField(CustomField customField)
        {
            setCustomFieldRequest inValue = new setCustomFieldRequest();
            inValue.customField = customField;
            setCustomFieldResponse retVal = ((TrackerWebService)(this)).setCustomField(inValue);
        }
        
        /// <summary>
        /// Asynchronous custom-field member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setCustomFieldResponse> TrackerWebService.setCustomFieldAsync(setCustomFieldRequest request)
        {
            return base.Channel.setCustomFieldAsync(request);
        }

        /// <summary>
        /// Asynchronous form of setCustomField, wrapping the same single object.
        /// </summary>
        public System.Threading.Tasks.Task<setCustomFieldResponse> setCustomFieldAsync(CustomField customField)
        {
            setCustomFieldRequest inValue = new setCustomFieldRequest();
            inValue.customField = customField;
            return ((TrackerWebService)(this)).setCustomFieldAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for clearing fields, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        setFieldsNullResponse TrackerWebService.setFieldsNull(setFieldsNullRequest request)
        {
            return base.Channel.setFieldsNull(request);
        }

        /// <summary>
        /// Sends a work item URI and a list of field names in one request and returns nothing. An
        /// empty or null array is still sent, since no length or null check happens here.
        /// </summary>
        public void setFieldsNull(string workitemURI, string[] fields)
        {
            setFieldsNullRequest inValue = new setFieldsNullRequest();
            inValue.workitemURI = workitemURI;
            inValue.fields = fields;
            setFieldsNullResponse retVal = ((TrackerWebService)(this)).setFieldsNull(inValue);
        }
        
        /// <summary>
        /// Asynchronous field-clearing member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setFieldsNullResponse> TrackerWebService.setFieldsNullAsync(setFieldsNullRequest request)
        {
            return base.Channel.setFieldsNullAsync(request);
        }

        /// <summary>
        /// Asynchronous form of setFieldsNull, building the same two-member request.
        /// </summary>
        public System.Threading.Tasks.Task<setFieldsNullResponse> setFieldsNullAsync(string workitemURI, string[] fields)
        {
            setFieldsNullRequest inValue = new setFieldsNullRequest();
            inValue.workitemURI = workitemURI;
            inValue.fields = fields;
            return ((TrackerWebService)(this)).setFieldsNullAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for a localized description, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        setLocalizedWorkItemDescriptionResponse TrackerWebService.setLocalizedWorkItemDescription(setLocalizedWorkItemDescriptionRequest request)
        {
            return base.Channel.setLocalizedWorkItemDescription(request);
        }

        /// <summary>
        /// Takes the target uri, a language string and a Text description. The language string is
        /// not validated here, so whatever form the caller supplies is sent.
        /// </summary>
        public void setLocalizedWorkItemDescription(string uri, string language, Text description)
        {
            setLocalizedWorkItemDescriptionRequest inValue = new setLocalizedWorkItemDescriptionRequest();
            inValue.uri = uri;
            inValue.language = language;
            inValue.description = description;
            setLocalizedWorkItemDescriptionResponse retVal = ((TrackerWebService)(this)).setLocalizedWorkItemDescription(inValue);
        }
        
        /// <summary>
        /// Asynchronous localized-description member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setLocalizedWorkItemDescriptionResponse> TrackerWebService.setLocalizedWorkItemDescriptionAsync(setLocalizedWorkItemDescriptionRequest request)
        {
            return base.Channel.setLocalizedWorkItemDescriptionAsync(request);
        }

        /// <summary>
        /// Asynchronous form of setLocalizedWorkItemDescription.
        /// </summary>
        public System.Threading.Tasks.Task<setLocalizedWorkItemDescriptionResponse> setLocalizedWorkItemDescriptionAsync(string uri, string language, Text description)
        {
            setLocalizedWorkItemDescriptionRequest inValue = new setLocalizedWorkItemDescriptionRequest();
            inValue.uri = uri;
            inValue.language = language;
            inValue.description = description;
            return ((TrackerWebService)(this)).setLocalizedWorkItemDescriptionAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for a localized title, forwarded unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        setLocalizedWorkItemTitleResponse TrackerWebService.setLocalizedWorkItemTitle(setLocalizedWorkItemTitleRequest request)
        {
            return base.Channel.setLocalizedWorkItemTitle(request);
        }

        /// <summary>
        /// Same shape as setLocalizedWorkItemDescription, but the title is a plain string rather
        /// than a Text object. Nothing is returned.
        /// </summary>
        public void setLocalizedWorkItemTitle(string uri, string language, string title)
        {
            setLocalizedWorkItemTitleRequest inValue = new setLocalizedWorkItemTitleRequest();
            inValue.uri = uri;
            inValue.language = language;
            inValue.title = title;
            setLocalizedWorkItemTitleResponse retVal = ((TrackerWebService)(this)).setLocalizedWorkItemTitle(inValue);
        }
        
        /// <summary>
        /// Asynchronous localized-title member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setLocalizedWorkItemTitleResponse> TrackerWebService.setLocalizedWorkItemTitleAsync(setLocalizedWorkItemTitleRequest request)
        {
            return base.Channel.setLocalizedWorkItemTitleAsync(request);
        }

        /// <summary>
        /// Asynchronous form of setLocalizedWorkItemTitle.
        /// </summary>
        public System.Threading.Tasks.Task<setLocalizedWorkItemTitleResponse> setLocalizedWorkItemTitleAsync(string uri, string language, string title)
        {
            setLocalizedWorkItemTitleRequest inValue = new setLocalizedWorkItemTitleRequest();
            inValue.uri = uri;
            inValue.language = language;
            inValue.title = title;
            return ((TrackerWebService)(this)).setLocalizedWorkItemTitleAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for a comment's resolved flag, forwarded to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        setResolvedCommentResponse TrackerWebService.setResolvedComment(setResolvedCommentRequest request)
        {
            return base.Channel.setResolvedComment(request);
        }

        /// <summary>
        /// The resolved flag is sent as given, so this one overload covers both true and false.
        /// Nothing is returned.
        /// </summary>
        public void setResolvedComment(string commentURI, bool resolved)
        {
            setResolvedCommentRequest inValue = new setResolvedCommentRequest();
            inValue.commentURI = commentURI;
            inValue.resolved = resolved;
            setResolvedCommentResponse retVal = ((TrackerWebService)(this)).setResolvedComment(inValue);
        }
        
        /// <summary>
        /// Asynchronous resolved-flag member returning the channel's task.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<setResolvedCommentResponse> TrackerWebService.setResolvedCommentAsync(setResolvedCommentRequest request)
        {
            return base.Channel.setResolvedCommentAsync(request);
        }

        /// <summary>
        /// Asynchronous form of setResolvedComment, building the same two-member request.
        /// </summary>
        public System.Threading.Tasks.Task<setResolvedCommentResponse> setResolvedCommentAsync(string commentURI, bool resolved)
        {
            setResolvedCommentRequest inValue = new setResolvedCommentRequest();
            inValue.commentURI = commentURI;
            inValue.resolved = resolved;
            return ((TrackerWebService)(this)).setResolvedCommentAsync(inValue);
        }
        
        /// <summary>
        /// Explicit member for updating an attachment. Like the others, it forwards the request
        /// message to the channel untouched.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        updateAttachmentResponse TrackerWebService.updateAttachment(updateAttachmentRequest request)
        {
            // base.Channel is the typed proxy supplied by ClientBase. Calling it sends the request
            // over the client's configured binding and endpoint and blocks until the reply or a
            // failure.
            return base.Channel.updateAttachment(request);
        }
    }

}
