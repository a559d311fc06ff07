namespace PolarionPlug.ProjectApi {
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="getUserAvatarURL", WrapperNamespace="http://ws.polarion.com/ProjectWebService-impl", IsWrapped=true)]
    internal class getUserAvatarURLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/ProjectWebService-impl", Order=0)]
        public string userURI;
        
        public getUserAvatarURLRequest() {
        }
        
        public getUserAvatarURLRequest(string userURI) {
            this.userURI = userURI;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="getUserAvatarURLResponse", WrapperNamespace="http://ws.polarion.com/ProjectWebService-impl", IsWrapped=true)]
    internal class getUserAvatarURLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/ProjectWebService-impl", Order=0)]
        public string getUserAvatarURLReturn;
        
        public getUserAvatarURLResponse() {
        }
        
        public getUserAvatarURLResponse(string getUserAvatarURLReturn) {
            this.getUserAvatarURLReturn = getUserAvatarURLReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="getUserByUri", WrapperNamespace="http://ws.polarion.com/ProjectWebService-impl", IsWrapped=true)]
    internal class getUserByUriRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/ProjectWebService-impl", Order=0)]
        public string userURI;
        
        public getUserByUriRequest() {
        }
        
        public getUserByUriRequest(string userURI) {
            this.userURI = userURI;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="getUserByUriResponse", WrapperNamespace="http://ws.polarion.com/ProjectWebService-impl", IsWrapped=true)]
    internal class getUserByUriResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/ProjectWebService-impl", Order=0)]
        public User getUserByUriReturn;
        
        public getUserByUriResponse() {
        }
        
        public getUserByUriResponse(User getUserByUriReturn) {
            this.getUserByUriReturn = getUserByUriReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="getUsers", WrapperNamespace="http://ws.polarion.com/ProjectWebService-impl", IsWrapped=true)]
    internal class getUsersRequest {
        
        public getUsersRequest() {
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="getUsersResponse", WrapperNamespace="http://ws.polarion.com/ProjectWebService-impl", IsWrapped=true)]
    internal class getUsersResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/ProjectWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("getUsersReturn")]
        public User[] getUsersReturn;
        
        public getUsersResponse() {
        }
        
        public getUsersResponse(User[] getUsersReturn) {
            this.getUsersReturn = getUsersReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="updateUser", WrapperNamespace="http://ws.polarion.com/ProjectWebService-impl", IsWrapped=true)]
    internal class updateUserRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/ProjectWebService-impl", Order=0)]
        public User in0;
        
        public updateUserRequest() {
        }
        
        public updateUserRequest(User in0) {
            this.in0 = in0;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="updateUserResponse", WrapperNamespace="http://ws.polarion.com/ProjectWebService-impl", IsWrapped=true)]
    internal class updateUserResponse {
        
        public updateUserResponse() {
        }
    }
}
namespace PolarionPlug.ProjectApi {
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    internal class ProjectWebServiceClient : System.ServiceModel.ClientBase<ProjectWebService>, ProjectWebService {
        
        public ProjectWebServiceClient() : 
                base(ProjectWebServiceClient.GetDefaultBinding(), ProjectWebServiceClient.GetDefaultEndpointAddress()) {
            this.Endpoint.Name = EndpointConfiguration.ProjectWebService.ToString();
        }
        
        public ProjectWebServiceClient(EndpointConfiguration endpointConfiguration) : 
                base(ProjectWebServiceClient.GetBindingForEndpoint(endpointConfiguration), ProjectWebServiceClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public ProjectWebServiceClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(ProjectWebServiceClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public ProjectWebServiceClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(ProjectWebServiceClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public ProjectWebServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createUserResponse ProjectWebService.createUser(createUserRequest request) {
            return base.Channel.createUser(request);
        }
        
        public User createUser(string in0) {
            createUserRequest inValue = new createUserRequest();
            inValue.in0 = in0;
            createUserResponse retVal = ((ProjectWebService)(this)).createUser(inValue);
            return retVal.createUserReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createUserResponse> ProjectWebService.createUserAsync(createUserRequest request) {
            return base.Channel.createUserAsync(request);
        }
        
        public System.Threading.Tasks.Task<createUserResponse> createUserAsync(string in0) {
            createUserRequest inValue = new createUserRequest();
            inValue.in0 = in0;
            return ((ProjectWebService)(this)).createUserAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getContainedGroupsResponse ProjectWebService.getContainedGroups(getContainedGroupsRequest request) {
            return base.Channel.getContainedGroups(request);
        }
        
        public ProjectGroup[] getContainedGroups(string projectGroupURI) {
            getContainedGroupsRequest inValue = new getContainedGroupsRequest();
            inValue.projectGroupURI = projectGroupURI;
            getContainedGroupsResponse retVal = ((ProjectWebService)(this)).getContainedGroups(inValue);
            return retVal.getContainedGroupsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getContainedGroupsResponse> ProjectWebService.getContainedGroupsAsync(getContainedGroupsRequest request) {
            return base.Channel.getContainedGroupsAsync(request);
        }
        
        public System.Threading.Tasks.Task<getContainedGroupsResponse> getContainedGroupsAsync(string projectGroupURI) {
            getContainedGroupsRequest inValue = new getContainedGroupsRequest();
            inValue.projectGroupURI = projectGroupURI;
            return ((ProjectWebService)(this)).getContainedGroupsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getContainedProjectsResponse ProjectWebService.getContainedProjects(getContainedProjectsRequest request) {
            return base.Channel.getContainedProjects(request);
        }
        
        public Project[] getContainedProjects(string projectGroupURI) {
            getContainedProjectsRequest inValue = new getContainedProjectsRequest();
            inValue.projectGroupURI = projectGroupURI;
            getContainedProjectsResponse retVal = ((ProjectWebService)(this)).getContainedProjects(inValue);
            return retVal.getContainedProjectsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getContainedProjectsResponse> ProjectWebService.getContainedProjectsAsync(getContainedProjectsRequest request) {
            return base.Channel.getContainedProjectsAsync(request);
        }
        
        public System.Threading.Tasks.Task<getContainedProjectsResponse> getContainedProjectsAsync(string projectGroupURI) {
            getContainedProjectsRequest inValue = new getContainedProjectsRequest();
            inValue.projectGroupURI = projectGroupURI;
            return ((ProjectWebService)(this)).getContainedProjectsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getDeepContainedProjectsResponse ProjectWebService.getDeepContainedProjects(getDeepContainedProjectsRequest request) {
            return base.Channel.getDeepContainedProjects(request);
        }
        
        public Project[] getDeepContainedProjects(string projectGroupURI) {
            getDeepContainedProjectsRequest inValue = new getDeepContainedProjectsRequest();
            inValue.projectGroupURI = projectGroupURI;
            getDeepContainedProjectsResponse retVal = ((ProjectWebService)(this)).getDeepContainedProjects(inValue);
            return retVal.getDeepContainedProjectsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getDeepContainedProjectsResponse> ProjectWebService.getDeepContainedProjectsAsync(getDeepContainedProjectsRequest request) {
            return base.Channel.getDeepContainedProjectsAsync(request);
        }
        
        public System.Threading.Tasks.Task<getDeepContainedProjectsResponse> getDeepContainedProjectsAsync(string projectGroupURI) {
            getDeepContainedProjectsRequest inValue = new getDeepContainedProjectsRequest();
            inValue.projectGroupURI = projectGroupURI;
            return ((ProjectWebService)(this)).getDeepContainedProjectsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getProjectResponse ProjectWebService.getProject(getProjectRequest request) {
            return base.Channel.getProject(request);
        }
        
        public Project getProject(string projectID) {
            getProjectRequest inValue = new getProjectRequest();
            inValue.projectID = projectID;
            getProjectResponse retVal = ((ProjectWebService)(this)).getProject(inValue);
            return retVal.getProjectReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getProjectResponse> ProjectWebService.getProjectAsync(getProjectRequest request) {
            return base.Channel.getProjectAsync(request);
        }
        
        public System.Threading.Tasks.Task<getProjectResponse> getProjectAsync(string projectID) {
            getProjectRequest inValue = new getProjectRequest();
            inValue.projectID = projectID;
            return ((ProjectWebService)(this)).getProjectAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getProjectAtLocationResponse ProjectWebService.getProjectAtLocation(getProjectAtLocationRequest request) {
            return base.Channel.getProjectAtLocation(request);
        }
        
        public Project getProjectAtLocation(string location) {
            getProjectAtLocationRequest inValue = new getProjectAtLocationRequest();
            inValue.location = location;
            getProjectAtLocationResponse retVal = ((ProjectWebService)(this)).getProjectAtLocation(inValue);
            return retVal.getProjectAtLocationReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getProjectAtLocationResponse> ProjectWebService.getProjectAtLocationAsync(getProjectAtLocationRequest request) {
            return base.Channel.getProjectAtLocationAsync(request);
        }
        
        public System.Threading.Tasks.Task<getProjectAtLocationResponse> getProjectAtLocationAsync(string location) {
            getProjectAtLocationRequest inValue = new getProjectAtLocationRequest();
            inValue.location = location;
            return ((ProjectWebService)(this)).getProjectAtLocationAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getProjectByURIResponse ProjectWebService.getProjectByURI(getProjectByURIRequest request) {
            return base.Channel.getProjectByURI(request);
        }
        
        public Project getProjectByURI(string projectURI) {
            getProjectByURIRequest inValue = new getProjectByURIRequest();
            inValue.projectURI = projectURI;
            getProjectByURIResponse retVal = ((ProjectWebService)(this)).getProjectByURI(inValue);
            return retVal.getProjectByURIReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getProjectByURIResponse> ProjectWebService.getProjectByURIAsync(getProjectByURIRequest request) {
            return base.Channel.getProjectByURIAsync(request);
        }
        
        public System.Threading.Tasks.Task<getProjectByURIResponse> getProjectByURIAsync(string projectURI) {
            getProjectByURIRequest inValue = new getProjectByURIRequest();
            inValue.projectURI = projectURI;
            return ((ProjectWebService)(this)).getProjectByURIAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getProjectGroupResponse ProjectWebService.getProjectGroup(getProjectGroupRequest request) {
            return base.Channel.getProjectGroup(request);
        }
        
        public ProjectGroup getProjectGroup(string projectGroupURI) {
            getProjectGroupRequest inValue = new getProjectGroupRequest();
            inValue.projectGroupURI = projectGroupURI;
            getProjectGroupResponse retVal = ((ProjectWebService)(this)).getProjectGroup(inValue);
            return retVal.getProjectGroupReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getProjectGroupResponse> ProjectWebService.getProjectGroupAsync(getProjectGroupRequest request) {
            return base.Channel.getProjectGroupAsync(request);
        }
        
        public System.Threading.Tasks.Task<getProjectGroupResponse> getProjectGroupAsync(string projectGroupURI) {
            getProjectGroupRequest inValue = new getProjectGroupRequest();
            inValue.projectGroupURI = projectGroupURI;
            return ((ProjectWebService)(this)).getProjectGroupAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getProjectGroupAtLocationResponse ProjectWebService.getProjectGroupAtLocation(getProjectGroupAtLocationRequest request) {
            return base.Channel.getProjectGroupAtLocation(request);
        }
        
        public ProjectGroup getProjectGroupAtLocation(string location) {
            getProjectGroupAtLocationRequest inValue = new getProjectGroupAtLocationRequest();
            inValue.location = location;
            getProjectGroupAtLocationResponse retVal = ((ProjectWebService)(this)).getProjectGroupAtLocation(inValue);
            return retVal.getProjectGroupAtLocationReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getProjectGroupAtLocationResponse> ProjectWebService.getProjectGroupAtLocationAsync(getProjectGroupAtLocationRequest request) {
            return base.Channel.getProjectGroupAtLocationAsync(request);
        }
        
        public System.Threading.Tasks.Task<getProjectGroupAtLocationResponse> getProjectGroupAtLocationAsync(string location) {
            getProjectGroupAtLocationRequest inValue = new getProjectGroupAtLocationRequest();
            inValue.location = location;
            return ((ProjectWebService)(this)).getProjectGroupAtLocationAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getProjectUsersResponse ProjectWebService.getProjectUsers(getProjectUsersRequest request) {
            return base.Channel.getProjectUsers(request);
        }
        
        public User[] getProjectUsers(string projectID) {
            getProjectUsersRequest inValue = new getProjectUsersRequest();
            inValue.projectID = projectID;
            getProjectUsersResponse retVal = ((ProjectWebService)(this)).getProjectUsers(inValue);
            return retVal.getProjectUsersReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getProjectUsersResponse> ProjectWebService.getProjectUsersAsync(getProjectUsersRequest request) {
            return base.Channel.getProjectUsersAsync(request);
        }
        
        public System.Threading.Tasks.Task<getProjectUsersResponse> getProjectUsersAsync(string projectID) {
            getProjectUsersRequest inValue = new getProjectUsersRequest();
            inValue.projectID = projectID;
            return ((ProjectWebService)(this)).getProjectUsersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getRootProjectGroupResponse ProjectWebService.getRootProjectGroup(getRootProjectGroupRequest request) {
            return base.Channel.getRootProjectGroup(request);
        }
        
        public ProjectGroup getRootProjectGroup() {
            getRootProjectGroupRequest inValue = new getRootProjectGroupRequest();
            getRootProjectGroupResponse retVal = ((ProjectWebService)(this)).getRootProjectGroup(inValue);
            return retVal.getRootProjectGroupReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getRootProjectGroupResponse> ProjectWebService.getRootProjectGroupAsync(getRootProjectGroupRequest request) {
            return base.Channel.getRootProjectGroupAsync(request);
        }
        
        public System.Threading.Tasks.Task<getRootProjectGroupResponse> getRootProjectGroupAsync() {
            getRootProjectGroupRequest inValue = new getRootProjectGroupRequest();
            return ((ProjectWebService)(this)).getRootProjectGroupAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getUserResponse ProjectWebService.getUser(getUserRequest request) {
            return base.Channel.getUser(request);
        }
        
        public User getUser(string userID) {
            getUserRequest inValue = new getUserRequest();
            inValue.userID = userID;
            getUserResponse retVal = ((ProjectWebService)(this)).getUser(inValue);
            return retVal.getUserReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getUserResponse> ProjectWebService.getUserAsync(getUserRequest request) {
            return base.Channel.getUserAsync(request);
        }
        
        public System.Threading.Tasks.Task<getUserResponse> getUserAsync(string userID) {
            getUserRequest inValue = new getUserRequest();
            inValue.userID = userID;
            return ((ProjectWebService)(this)).getUserAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getUserAvatarURLResponse ProjectWebService.getUserAvatarURL(getUserAvatarURLRequest request) {
            return base.Channel.getUserAvatarURL(request);
        }
        
        public string getUserAvatarURL(string userURI) {
            getUserAvatarURLRequest inValue = new getUserAvatarURLRequest();
            inValue.userURI = userURI;
            getUserAvatarURLResponse retVal = ((ProjectWebService)(this)).getUserAvatarURL(inValue);
            return retVal.getUserAvatarURLReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getUserAvatarURLResponse> ProjectWebService.getUserAvatarURLAsync(getUserAvatarURLRequest request) {
            return base.Channel.getUserAvatarURLAsync(request);
        }
        
        public System.Threading.Tasks.Task<getUserAvatarURLResponse> getUserAvatarURLAsync(string userURI) {
            getUserAvatarURLRequest inValue = new getUserAvatarURLRequest();
            inValue.userURI = userURI;
            return ((ProjectWebService)(this)).getUserAvatarURLAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getUserByUriResponse ProjectWebService.getUserByUri(getUserByUriRequest request) {
            return base.Channel.getUserByUri(request);
        }
        
        public User getUserByUri(string userURI) {
            getUserByUriRequest inValue = new getUserByUriRequest();
            inValue.userURI = userURI;
            getUserByUriResponse retVal = ((ProjectWebService)(this)).getUserByUri(inValue);
            return retVal.getUserByUriReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getUserByUriResponse> ProjectWebService.getUserByUriAsync(getUserByUriRequest request) {
            return base.Channel.getUserByUriAsync(request);
        }
        
        public System.Threading.Tasks.Task<getUserByUriResponse> getUserByUriAsync(string userURI) {
            getUserByUriRequest inValue = new getUserByUriRequest();
            inValue.userURI = userURI;
            return ((ProjectWebService)(this)).getUserByUriAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getUsersResponse ProjectWebService.getUsers(getUsersRequest request) {
            return base.Channel.getUsers(request);
        }
        
        public User[] getUsers() {
            getUsersRequest inValue = new getUsersRequest();
            getUsersResponse retVal = ((ProjectWebService)(this)).getUsers(inValue);
            return retVal.getUsersReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getUsersResponse> ProjectWebService.getUsersAsync(getUsersRequest request) {
            return base.Channel.getUsersAsync(request);
        }
        
        public System.Threading.Tasks.Task<getUsersResponse> getUsersAsync() {
            getUsersRequest inValue = new getUsersRequest();
            return ((ProjectWebService)(this)).getUsersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        updateUserResponse ProjectWebService.updateUser(updateUserRequest request) {
            return base.Channel.updateUser(request);
        }
        
        public void updateUser(User in0) {
            updateUserRequest inValue = new updateUserRequest();
            inValue.in0 = in0;
            updateUserResponse retVal = ((ProjectWebService)(this)).updateUser(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<updateUserResponse> ProjectWebService.updateUserAsync(updateUserRequest request) {
            return base.Channel.updateUserAsync(request);
        }
        
        public System.Threading.Tasks.Task<updateUserResponse> updateUserAsync(User in0) {
            updateUserRequest inValue = new updateUserRequest();
            inValue.in0 = in0;
            return ((ProjectWebService)(this)).updateUserAsync(inValue);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.ProjectWebService)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.ProjectWebService)) {
                return new System.ServiceModel.EndpointAddress("http://203.0.113.10/polarion/ws/services/ProjectWebService");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding() {
            return ProjectWebServiceClient.GetBindingForEndpoint(EndpointConfiguration.ProjectWebService);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress() {
            return ProjectWebServiceClient.GetEndpointAddress(EndpointConfiguration.ProjectWebService);
        }

        public enum EndpointConfiguration {            
            ProjectWebService,
        }
    }
}
