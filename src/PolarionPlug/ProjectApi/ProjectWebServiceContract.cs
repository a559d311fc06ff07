// The SOAP service contract of the Polarion ProjectWebService that the generated client implements and
// the tree lacks, written from the client's operations (document/literal, wrapped messages).
namespace PolarionPlug.ProjectApi
{
    /// <summary>
    /// The Namespace sets the XML namespace of every operation's wrapper elements, so it has to
    /// stay equal to the service's own namespace. ConfigurationName is the contract name an
    /// endpoint entry in a WCF client configuration would refer to.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://ws.polarion.com/ProjectWebService", ConfigurationName = "PolarionPlug.ProjectApi.ProjectWebService")]
    internal interface ProjectWebService
    {
        /// <summary>
        /// Every operation carries these same attributes. Action "" sends an empty SOAPAction, so
        /// operations are told apart only by the body's wrapper element, and ReplyAction "*"
        /// accepts a reply with any action. XmlSerializerFormat makes WCF use XmlSerializer, which
        /// honours the XmlType namespaces on types such as Project, and SupportFaults has it read
        /// and write SOAP faults with XmlSerializer as well.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        createUserResponse createUser(createUserRequest request);

        /// <summary>
        /// Each operation comes as a pair, a synchronous method and a Task-returning one with the
        /// Async suffix, which take the same request and response classes. WCF treats such a pair
        /// as a single operation, so the two must keep matching message types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<createUserResponse> createUserAsync(createUserRequest request);

        /// <summary>
        /// The request and response classes named in each signature are the wrapped messages; their
        /// element names and namespaces must match what the service expects for that operation.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getContainedGroupsResponse getContainedGroups(getContainedGroupsRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getContainedGroupsResponse> getContainedGroupsAsync(getContainedGroupsRequest request);

        /// <summary>
        /// The contained-projects operations follow the same pattern, each with its own request and
        /// response class even where the arguments look alike.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getContainedProjectsResponse getContainedProjects(getContainedProjectsRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getContainedProjectsResponse> getContainedProjectsAsync(getContainedProjectsRequest request);

        /// <summary>
        /// The deep variant is a separate operation with its own message pair rather than a flag on
        /// getContainedProjects.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getDeepContainedProjectsResponse getDeepContainedProjects(getDeepContainedProjectsRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getDeepContainedProjectsResponse> getDeepContainedProjectsAsync(getDeepContainedProjectsRequest request);

        /// <summary>
        /// getProject and the two lookups below, by location and by URI, are three distinct
        /// operations, each with its own wrapper element.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getProjectResponse getProject(getProjectRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getProjectResponse> getProjectAsync(getProjectRequest request);

        /// <summary>
        /// Because Action is empty on every operation, a request class with the wrong wrapper
        /// element name would reach the wrong operation or none, not a different SOAPAction.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getProjectAtLocationResponse getProjectAtLocation(getProjectAtLocationRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getProjectAtLocationResponse> getProjectAtLocationAsync(getProjectAtLocationRequest request);

        /// <summary>
        /// The URI in this operation's name is spelled in capitals, as the message class names are;
        /// the class names must stay in step with the operation names.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getProjectByURIResponse getProjectByURI(getProjectByURIRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getProjectByURIResponse> getProjectByURIAsync(getProjectByURIRequest request);

        /// <summary>
        /// The project group operations mirror the project ones: a plain lookup, a lookup at a
        /// location, and the root group further below.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getProjectGroupResponse getProjectGroup(getProjectGroupRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getProjectGroupResponse> getProjectGroupAsync(getProjectGroupRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getProjectGroupAtLocationResponse getProjectGroupAtLocation(getProjectGroupAtLocationRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getProjectGroupAtLocationResponse> getProjectGroupAtLocationAsync(getProjectGroupAtLocationRequest request);

        /// <summary>
        /// User operations start here and share the same attributes and the same pairing of
        /// synchronous and asynchronous methods.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getProjectUsersResponse getProjectUsers(getProjectUsersRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getProjectUsersResponse> getProjectUsersAsync(getProjectUsersRequest request);

        /// <summary>
        /// Takes its own request class like the other operations, so a call with no real arguments
        /// still sends a wrapper element.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getRootProjectGroupResponse getRootProjectGroup(getRootProjectGroupRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getRootProjectGroupResponse> getRootProjectGroupAsync(getRootProjectGroupRequest request);

        /// <summary>
        /// The single-user lookups come in three forms: getUser, getUserAvatarURL and getUserByUri,
        /// each with its own message pair.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getUserResponse getUser(getUserRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getUserResponse> getUserAsync(getUserRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getUserAvatarURLResponse getUserAvatarURL(getUserAvatarURLRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getUserAvatarURLResponse> getUserAvatarURLAsync(getUserAvatarURLRequest request);

        /// <summary>
        /// Uri is spelled in mixed case here, unlike getProjectByURI, and the message classes
        /// follow the same spelling.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getUserByUriResponse getUserByUri(getUserByUriRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getUserByUriResponse> getUserByUriAsync(getUserByUriRequest request);

        /// <summary>
        /// getUsers has its own request and response messages like the rest.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        getUsersResponse getUsers(getUsersRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<getUsersResponse> getUsersAsync(getUsersRequest request);

        /// <summary>
        /// createUser and updateUser are the operations here that change data on the server; they
        /// use the same attributes as the lookups.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        updateUserResponse updateUser(updateUserRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Threading.Tasks.Task<updateUserResponse> updateUserAsync(updateUserRequest request);
    }
}
