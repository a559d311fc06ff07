namespace PolarionPlug.ProjectApi {
    using System.Diagnostics;
    using System.ServiceModel;
    using System.Threading.Tasks;
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    internal class ProjectWebServiceClient : System.ServiceModel.ClientBase<PolarionPlug.ProjectApi.ProjectWebService>, PolarionPlug.ProjectApi.ProjectWebService {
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
        PolarionPlug.ProjectApi.createUserResponse PolarionPlug.ProjectApi.ProjectWebService.createUser(PolarionPlug.ProjectApi.createUserRequest request) {
            return base.Channel.createUser(request);
        }
        
        public PolarionPlug.ProjectApi.User createUser(string in0) {
            PolarionPlug.ProjectApi.createUserRequest inValue = new PolarionPlug.ProjectApi.createUserRequest();
            inValue.in0 = in0;
            PolarionPlug.ProjectApi.createUserResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).createUser(inValue);
            return retVal.createUserReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.createUserResponse> PolarionPlug.ProjectApi.ProjectWebService.createUserAsync(PolarionPlug.ProjectApi.createUserRequest request) {
            return base.Channel.createUserAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.createUserResponse> createUserAsync(string in0) {
            PolarionPlug.ProjectApi.createUserRequest inValue = new PolarionPlug.ProjectApi.createUserRequest();
            inValue.in0 = in0;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).createUserAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getContainedGroupsResponse PolarionPlug.ProjectApi.ProjectWebService.getContainedGroups(PolarionPlug.ProjectApi.getContainedGroupsRequest request) {
            return base.Channel.getContainedGroups(request);
        }
        
        public PolarionPlug.ProjectApi.ProjectGroup[] getContainedGroups(string projectGroupURI) {
            PolarionPlug.ProjectApi.getContainedGroupsRequest inValue = new PolarionPlug.ProjectApi.getContainedGroupsRequest();
            inValue.projectGroupURI = projectGroupURI;
            PolarionPlug.ProjectApi.getContainedGroupsResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getContainedGroups(inValue);
            return retVal.getContainedGroupsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getContainedGroupsResponse> PolarionPlug.ProjectApi.ProjectWebService.getContainedGroupsAsync(PolarionPlug.ProjectApi.getContainedGroupsRequest request) {
            return base.Channel.getContainedGroupsAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getContainedGroupsResponse> getContainedGroupsAsync(string projectGroupURI) {
            PolarionPlug.ProjectApi.getContainedGroupsRequest inValue = new PolarionPlug.ProjectApi.getContainedGroupsRequest();
            inValue.projectGroupURI = projectGroupURI;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getContainedGroupsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getContainedProjectsResponse PolarionPlug.ProjectApi.ProjectWebService.getContainedProjects(PolarionPlug.ProjectApi.getContainedProjectsRequest request) {
            return base.Channel.getContainedProjects(request);
        }
        
        public PolarionPlug.ProjectApi.Project[] getContainedProjects(string projectGroupURI) {
            PolarionPlug.ProjectApi.getContainedProjectsRequest inValue = new PolarionPlug.ProjectApi.getContainedProjectsRequest();
            inValue.projectGroupURI = projectGroupURI;
            PolarionPlug.ProjectApi.getContainedProjectsResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getContainedProjects(inValue);
            return retVal.getContainedProjectsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getContainedProjectsResponse> PolarionPlug.ProjectApi.ProjectWebService.getContainedProjectsAsync(PolarionPlug.ProjectApi.getContainedProjectsRequest request) {
            return base.Channel.getContainedProjectsAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getContainedProjectsResponse> getContainedProjectsAsync(string projectGroupURI) {
            PolarionPlug.ProjectApi.getContainedProjectsRequest inValue = new PolarionPlug.ProjectApi.getContainedProjectsRequest();
            inValue.projectGroupURI = projectGroupURI;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getContainedProjectsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getDeepContainedProjectsResponse PolarionPlug.ProjectApi.ProjectWebService.getDeepContainedProjects(PolarionPlug.ProjectApi.getDeepContainedProjectsRequest request) {
            return base.Channel.getDeepContainedProjects(request);
        }
        
        public PolarionPlug.ProjectApi.Project[] getDeepContainedProjects(string projectGroupURI) {
            PolarionPlug.ProjectApi.getDeepContainedProjectsRequest inValue = new PolarionPlug.ProjectApi.getDeepContainedProjectsRequest();
            inValue.projectGroupURI = projectGroupURI;
            PolarionPlug.ProjectApi.getDeepContainedProjectsResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getDeepContainedProjects(inValue);
            return retVal.getDeepContainedProjectsReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getDeepContainedProjectsResponse> PolarionPlug.ProjectApi.ProjectWebService.getDeepContainedProjectsAsync(PolarionPlug.ProjectApi.getDeepContainedProjectsRequest request) {
            return base.Channel.getDeepContainedProjectsAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getDeepContainedProjectsResponse> getDeepContainedProjectsAsync(string projectGroupURI) {
            PolarionPlug.ProjectApi.getDeepContainedProjectsRequest inValue = new PolarionPlug.ProjectApi.getDeepContainedProjectsRequest();
            inValue.projectGroupURI = projectGroupURI;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getDeepContainedProjectsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getProjectResponse PolarionPlug.ProjectApi.ProjectWebService.getProject(PolarionPlug.ProjectApi.getProjectRequest request) {
            return base.Channel.getProject(request);
        }
        
        public PolarionPlug.ProjectApi.Project getProject(string projectID) {
            PolarionPlug.ProjectApi.getProjectRequest inValue = new PolarionPlug.ProjectApi.getProjectRequest();
            inValue.projectID = projectID;
            PolarionPlug.ProjectApi.getProjectResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProject(inValue);
            return retVal.getProjectReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectResponse> PolarionPlug.ProjectApi.ProjectWebService.getProjectAsync(PolarionPlug.ProjectApi.getProjectRequest request) {
            return base.Channel.getProjectAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectResponse> getProjectAsync(string projectID) {
            PolarionPlug.ProjectApi.getProjectRequest inValue = new PolarionPlug.ProjectApi.getProjectRequest();
            inValue.projectID = projectID;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getProjectAtLocationResponse PolarionPlug.ProjectApi.ProjectWebService.getProjectAtLocation(PolarionPlug.ProjectApi.getProjectAtLocationRequest request) {
            return base.Channel.getProjectAtLocation(request);
        }
        
        public PolarionPlug.ProjectApi.Project getProjectAtLocation(string location) {
            PolarionPlug.ProjectApi.getProjectAtLocationRequest inValue = new PolarionPlug.ProjectApi.getProjectAtLocationRequest();
            inValue.location = location;
            PolarionPlug.ProjectApi.getProjectAtLocationResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectAtLocation(inValue);
            return retVal.getProjectAtLocationReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectAtLocationResponse> PolarionPlug.ProjectApi.ProjectWebService.getProjectAtLocationAsync(PolarionPlug.ProjectApi.getProjectAtLocationRequest request) {
            return base.Channel.getProjectAtLocationAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectAtLocationResponse> getProjectAtLocationAsync(string location) {
            PolarionPlug.ProjectApi.getProjectAtLocationRequest inValue = new PolarionPlug.ProjectApi.getProjectAtLocationRequest();
            inValue.location = location;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectAtLocationAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getProjectByURIResponse PolarionPlug.ProjectApi.ProjectWebService.getProjectByURI(PolarionPlug.ProjectApi.getProjectByURIRequest request) {
            return base.Channel.getProjectByURI(request);
        }
        
        public PolarionPlug.ProjectApi.Project getProjectByURI(string projectURI) {
            PolarionPlug.ProjectApi.getProjectByURIRequest inValue = new PolarionPlug.ProjectApi.getProjectByURIRequest();
            inValue.projectURI = projectURI;
            PolarionPlug.ProjectApi.getProjectByURIResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectByURI(inValue);
            return retVal.getProjectByURIReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectByURIResponse> PolarionPlug.ProjectApi.ProjectWebService.getProjectByURIAsync(PolarionPlug.ProjectApi.getProjectByURIRequest request) {
            return base.Channel.getProjectByURIAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectByURIResponse> getProjectByURIAsync(string projectURI) {
            PolarionPlug.ProjectApi.getProjectByURIRequest inValue = new PolarionPlug.ProjectApi.getProjectByURIRequest();
            inValue.projectURI = projectURI;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectByURIAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getProjectGroupResponse PolarionPlug.ProjectApi.ProjectWebService.getProjectGroup(PolarionPlug.ProjectApi.getProjectGroupRequest request) {
            return base.Channel.getProjectGroup(request);
        }
        
        public PolarionPlug.ProjectApi.ProjectGroup getProjectGroup(string projectGroupURI) {
            PolarionPlug.ProjectApi.getProjectGroupRequest inValue = new PolarionPlug.ProjectApi.getProjectGroupRequest();
            inValue.projectGroupURI = projectGroupURI;
            PolarionPlug.ProjectApi.getProjectGroupResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectGroup(inValue);
            return retVal.getProjectGroupReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectGroupResponse> PolarionPlug.ProjectApi.ProjectWebService.getProjectGroupAsync(PolarionPlug.ProjectApi.getProjectGroupRequest request) {
            return base.Channel.getProjectGroupAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectGroupResponse> getProjectGroupAsync(string projectGroupURI) {
            PolarionPlug.ProjectApi.getProjectGroupRequest inValue = new PolarionPlug.ProjectApi.getProjectGroupRequest();
            inValue.projectGroupURI = projectGroupURI;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectGroupAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getProjectGroupAtLocationResponse PolarionPlug.ProjectApi.ProjectWebService.getProjectGroupAtLocation(PolarionPlug.ProjectApi.getProjectGroupAtLocationRequest request) {
            return base.Channel.getProjectGroupAtLocation(request);
        }
        
        public PolarionPlug.ProjectApi.ProjectGroup getProjectGroupAtLocation(string location) {
            PolarionPlug.ProjectApi.getProjectGroupAtLocationRequest inValue = new PolarionPlug.ProjectApi.getProjectGroupAtLocationRequest();
            inValue.location = location;
            PolarionPlug.ProjectApi.getProjectGroupAtLocationResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectGroupAtLocation(inValue);
            return retVal.getProjectGroupAtLocationReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectGroupAtLocationResponse> PolarionPlug.ProjectApi.ProjectWebService.getProjectGroupAtLocationAsync(PolarionPlug.ProjectApi.getProjectGroupAtLocationRequest request) {
            return base.Channel.getProjectGroupAtLocationAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectGroupAtLocationResponse> getProjectGroupAtLocationAsync(string location) {
            PolarionPlug.ProjectApi.getProjectGroupAtLocationRequest inValue = new PolarionPlug.ProjectApi.getProjectGroupAtLocationRequest();
            inValue.location = location;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectGroupAtLocationAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getProjectUsersResponse PolarionPlug.ProjectApi.ProjectWebService.getProjectUsers(PolarionPlug.ProjectApi.getProjectUsersRequest request) {
            return base.Channel.getProjectUsers(request);
        }
        
        public PolarionPlug.ProjectApi.User[] getProjectUsers(string projectID) {
            PolarionPlug.ProjectApi.getProjectUsersRequest inValue = new PolarionPlug.ProjectApi.getProjectUsersRequest();
            inValue.projectID = projectID;
            PolarionPlug.ProjectApi.getProjectUsersResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectUsers(inValue);
            return retVal.getProjectUsersReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectUsersResponse> PolarionPlug.ProjectApi.ProjectWebService.getProjectUsersAsync(PolarionPlug.ProjectApi.getProjectUsersRequest request) {
            return base.Channel.getProjectUsersAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getProjectUsersResponse> getProjectUsersAsync(string projectID) {
            PolarionPlug.ProjectApi.getProjectUsersRequest inValue = new PolarionPlug.ProjectApi.getProjectUsersRequest();
            inValue.projectID = projectID;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getProjectUsersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getRootProjectGroupResponse PolarionPlug.ProjectApi.ProjectWebService.getRootProjectGroup(PolarionPlug.ProjectApi.getRootProjectGroupRequest request) {
            return base.Channel.getRootProjectGroup(request);
        }
        
        public PolarionPlug.ProjectApi.ProjectGroup getRootProjectGroup() {
            PolarionPlug.ProjectApi.getRootProjectGroupRequest inValue = new PolarionPlug.ProjectApi.getRootProjectGroupRequest();
            PolarionPlug.ProjectApi.getRootProjectGroupResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getRootProjectGroup(inValue);
            return retVal.getRootProjectGroupReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getRootProjectGroupResponse> PolarionPlug.ProjectApi.ProjectWebService.getRootProjectGroupAsync(PolarionPlug.ProjectApi.getRootProjectGroupRequest request) {
            return base.Channel.getRootProjectGroupAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getRootProjectGroupResponse> getRootProjectGroupAsync() {
            PolarionPlug.ProjectApi.getRootProjectGroupRequest inValue = new PolarionPlug.ProjectApi.getRootProjectGroupRequest();
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getRootProjectGroupAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getUserResponse PolarionPlug.ProjectApi.ProjectWebService.getUser(PolarionPlug.ProjectApi.getUserRequest request) {
            return base.Channel.getUser(request);
        }
        
        public PolarionPlug.ProjectApi.User getUser(string userID) {
            PolarionPlug.ProjectApi.getUserRequest inValue = new PolarionPlug.ProjectApi.getUserRequest();
            inValue.userID = userID;
            PolarionPlug.ProjectApi.getUserResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getUser(inValue);
            return retVal.getUserReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getUserResponse> PolarionPlug.ProjectApi.ProjectWebService.getUserAsync(PolarionPlug.ProjectApi.getUserRequest request) {
            return base.Channel.getUserAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getUserResponse> getUserAsync(string userID) {
            PolarionPlug.ProjectApi.getUserRequest inValue = new PolarionPlug.ProjectApi.getUserRequest();
            inValue.userID = userID;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getUserAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getUserAvatarURLResponse PolarionPlug.ProjectApi.ProjectWebService.getUserAvatarURL(PolarionPlug.ProjectApi.getUserAvatarURLRequest request) {
            return base.Channel.getUserAvatarURL(request);
        }
        
        public string getUserAvatarURL(string userURI) {
            PolarionPlug.ProjectApi.getUserAvatarURLRequest inValue = new PolarionPlug.ProjectApi.getUserAvatarURLRequest();
            inValue.userURI = userURI;
            PolarionPlug.ProjectApi.getUserAvatarURLResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getUserAvatarURL(inValue);
            return retVal.getUserAvatarURLReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getUserAvatarURLResponse> PolarionPlug.ProjectApi.ProjectWebService.getUserAvatarURLAsync(PolarionPlug.ProjectApi.getUserAvatarURLRequest request) {
            return base.Channel.getUserAvatarURLAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getUserAvatarURLResponse> getUserAvatarURLAsync(string userURI) {
            PolarionPlug.ProjectApi.getUserAvatarURLRequest inValue = new PolarionPlug.ProjectApi.getUserAvatarURLRequest();
            inValue.userURI = userURI;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getUserAvatarURLAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getUserByUriResponse PolarionPlug.ProjectApi.ProjectWebService.getUserByUri(PolarionPlug.ProjectApi.getUserByUriRequest request) {
            return base.Channel.getUserByUri(request);
        }
        
        public PolarionPlug.ProjectApi.User getUserByUri(string userURI) {
            PolarionPlug.ProjectApi.getUserByUriRequest inValue = new PolarionPlug.ProjectApi.getUserByUriRequest();
            inValue.userURI = userURI;
            PolarionPlug.ProjectApi.getUserByUriResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getUserByUri(inValue);
            return retVal.getUserByUriReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getUserByUriResponse> PolarionPlug.ProjectApi.ProjectWebService.getUserByUriAsync(PolarionPlug.ProjectApi.getUserByUriRequest request) {
            return base.Channel.getUserByUriAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getUserByUriResponse> getUserByUriAsync(string userURI) {
            PolarionPlug.ProjectApi.getUserByUriRequest inValue = new PolarionPlug.ProjectApi.getUserByUriRequest();
            inValue.userURI = userURI;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getUserByUriAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.getUsersResponse PolarionPlug.ProjectApi.ProjectWebService.getUsers(PolarionPlug.ProjectApi.getUsersRequest request) {
            return base.Channel.getUsers(request);
        }
        
        public PolarionPlug.ProjectApi.User[] getUsers() {
            PolarionPlug.ProjectApi.getUsersRequest inValue = new PolarionPlug.ProjectApi.getUsersRequest();
            PolarionPlug.ProjectApi.getUsersResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getUsers(inValue);
            return retVal.getUsersReturn;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getUsersResponse> PolarionPlug.ProjectApi.ProjectWebService.getUsersAsync(PolarionPlug.ProjectApi.getUsersRequest request) {
            return base.Channel.getUsersAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.getUsersResponse> getUsersAsync() {
            PolarionPlug.ProjectApi.getUsersRequest inValue = new PolarionPlug.ProjectApi.getUsersRequest();
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).getUsersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        PolarionPlug.ProjectApi.updateUserResponse PolarionPlug.ProjectApi.ProjectWebService.updateUser(PolarionPlug.ProjectApi.updateUserRequest request) {
            return base.Channel.updateUser(request);
        }
        
        public void updateUser(PolarionPlug.ProjectApi.User in0) {
            PolarionPlug.ProjectApi.updateUserRequest inValue = new PolarionPlug.ProjectApi.updateUserRequest();
            inValue.in0 = in0;
            PolarionPlug.ProjectApi.updateUserResponse retVal = ((PolarionPlug.ProjectApi.ProjectWebService)(this)).updateUser(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PolarionPlug.ProjectApi.updateUserResponse> PolarionPlug.ProjectApi.ProjectWebService.updateUserAsync(PolarionPlug.ProjectApi.updateUserRequest request) {
            return base.Channel.updateUserAsync(request);
        }
        
        public System.Threading.Tasks.Task<PolarionPlug.ProjectApi.updateUserResponse> updateUserAsync(PolarionPlug.ProjectApi.User in0) {
            PolarionPlug.ProjectApi.updateUserRequest inValue = new PolarionPlug.ProjectApi.updateUserRequest();
            inValue.in0 = in0;
            return ((PolarionPlug.ProjectApi.ProjectWebService)(this)).updateUserAsync(inValue);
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
                result.MaxReceivedMessageSize = ((long)(2147483647));
                result.AllowCookies = true;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.ProjectWebService)) {
                return new System.ServiceModel.EndpointAddress("http://192.168.13.141/polarion/ws/services/ProjectWebService");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding() {
            return ProjectWebServiceClient.GetBindingForEndpoint(EndpointConfiguration.ProjectWebService);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress() {
            return ProjectWebServiceClient.GetEndpointAddress(EndpointConfiguration.ProjectWebService);
        }

        public enum EndpointConfiguration
        {
            ProjectWebService,
        }
    }
}
