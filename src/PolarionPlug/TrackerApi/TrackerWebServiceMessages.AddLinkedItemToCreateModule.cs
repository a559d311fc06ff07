namespace PolarionPlug.TrackerApi
{
    using System.Diagnostics;
    using System.ServiceModel;
    using System;

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "addLinkedItemWithRevResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class addLinkedItemWithRevResponse
    {

        [MessageBodyMember(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addLinkedItemWithRevReturn;

        public addLinkedItemWithRevResponse()
        {
        }

        public addLinkedItemWithRevResponse(bool addLinkedItemWithRevReturn)
        {
            this.addLinkedItemWithRevReturn = addLinkedItemWithRevReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "addLinkedOslcItem", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class addLinkedOslcItemRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string linkedOslcItemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId role;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public string label;

        public addLinkedOslcItemRequest()
        {
        }

        public addLinkedOslcItemRequest(string workitemURI, string linkedOslcItemURI, EnumOptionId role, string label)
        {
            this.workitemURI = workitemURI;
            this.linkedOslcItemURI = linkedOslcItemURI;
            this.role = role;
            this.label = label;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "addLinkedOslcItemResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class addLinkedOslcItemResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addLinkedOslcItemReturn;

        public addLinkedOslcItemResponse()
        {
        }

        public addLinkedOslcItemResponse(bool addLinkedOslcItemReturn)
        {
            this.addLinkedOslcItemReturn = addLinkedOslcItemReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "addLinkedRevision", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class addLinkedRevisionRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string revisionId;

        public addLinkedRevisionRequest()
        {
        }

        public addLinkedRevisionRequest(string workitemURI, string revisionId)
        {
            this.workitemURI = workitemURI;
            this.revisionId = revisionId;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "addLinkedRevisionResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class addLinkedRevisionResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addLinkedRevisionReturn;

        public addLinkedRevisionResponse()
        {
        }

        public addLinkedRevisionResponse(bool addLinkedRevisionReturn)
        {
            this.addLinkedRevisionReturn = addLinkedRevisionReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "addPlaningContraint", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class addPlaningContraintRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public System.DateTime date;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public EnumOptionId constraint;

        public addPlaningContraintRequest()
        {
        }

        public addPlaningContraintRequest(string workitemURI, System.DateTime date, EnumOptionId constraint)
        {
            this.workitemURI = workitemURI;
            this.date = date;
            this.constraint = constraint;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "addPlaningContraintResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class addPlaningContraintResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool addPlaningContraintReturn;

        public addPlaningContraintResponse()
        {
        }

        public addPlaningContraintResponse(bool addPlaningContraintReturn)
        {
            this.addPlaningContraintReturn = addPlaningContraintReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "canCommentActivity", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class canCommentActivityRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string activityGlobalId;

        public canCommentActivityRequest()
        {
        }

        public canCommentActivityRequest(string activityGlobalId)
        {
            this.activityGlobalId = activityGlobalId;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "canCommentActivityResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class canCommentActivityResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool canCommentActivityReturn;

        public canCommentActivityResponse()
        {
        }

        public canCommentActivityResponse(bool canCommentActivityReturn)
        {
            this.canCommentActivityReturn = canCommentActivityReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "canCurrentUserAddCommentToActivity", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class canCurrentUserAddCommentToActivityRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string activityGlobalId;

        public canCurrentUserAddCommentToActivityRequest()
        {
        }

        public canCurrentUserAddCommentToActivityRequest(string activityGlobalId)
        {
            this.activityGlobalId = activityGlobalId;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "canCurrentUserAddCommentToActivityResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class canCurrentUserAddCommentToActivityResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public bool canCurrentUserAddCommentToActivityReturn;

        public canCurrentUserAddCommentToActivityResponse()
        {
        }

        public canCurrentUserAddCommentToActivityResponse(bool canCurrentUserAddCommentToActivityReturn)
        {
            this.canCurrentUserAddCommentToActivityReturn = canCurrentUserAddCommentToActivityReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createAttachment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createAttachmentRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string fileName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string title;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        [System.Xml.Serialization.XmlElementAttribute(DataType = "base64Binary")]
        public byte[] data;

        public createAttachmentRequest()
        {
        }

        public createAttachmentRequest(string workitemURI, string fileName, string title, byte[] data)
        {
            this.workitemURI = workitemURI;
            this.fileName = fileName;
            this.title = title;
            this.data = data;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createAttachmentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createAttachmentResponse
    {

        public createAttachmentResponse()
        {
        }
    }

#pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createBaseline", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createBaselineRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string name;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string description;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public string revision;

        public createBaselineRequest()
        {
        }

        public createBaselineRequest(string projectId, string name, string description, string revision)
        {
            this.projectId = projectId;
            this.name = name;
            this.description = description;
            this.revision = revision;
        }
    }

#pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createBaselineResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createBaselineResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public Baseline createBaselineReturn;

        public createBaselineResponse()
        {
        }

        public createBaselineResponse(Baseline createBaselineReturn)
        {
            this.createBaselineReturn = createBaselineReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createComment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createCommentRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public Text content;

        public createCommentRequest()
        {
        }

        public createCommentRequest(string workitemURI, Text content)
        {
            this.workitemURI = workitemURI;
            this.content = content;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createCommentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createCommentResponse
    {

        public createCommentResponse()
        {
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createCommentNew", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createCommentNewRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string parentURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string title;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public Text content;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        [System.Xml.Serialization.XmlElementAttribute("visibleTo")]
        public string[] visibleTo;

        public createCommentNewRequest()
        {
        }

        public createCommentNewRequest(string parentURI, string title, Text content, string[] visibleTo)
        {
            this.parentURI = parentURI;
            this.title = title;
            this.content = content;
            this.visibleTo = visibleTo;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createCommentNewResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createCommentNewResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string createCommentNewReturn;

        public createCommentNewResponse()
        {
        }

        public createCommentNewResponse(string createCommentNewReturn)
        {
            this.createCommentNewReturn = createCommentNewReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createDocument", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createDocumentRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string location;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string documentName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        public string documentTitle;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 4)]
        [System.Xml.Serialization.XmlElementAttribute("allowedWITypes")]
        public EnumOptionId[] allowedWITypes;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 5)]
        public EnumOptionId structureLinkRole;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 6)]
        public string homePageContent;

        public createDocumentRequest()
        {
        }

        public createDocumentRequest(string projectId, string location, string documentName, string documentTitle, EnumOptionId[] allowedWITypes, EnumOptionId structureLinkRole, string homePageContent)
        {
            this.projectId = projectId;
            this.location = location;
            this.documentName = documentName;
            this.documentTitle = documentTitle;
            this.allowedWITypes = allowedWITypes;
            this.structureLinkRole = structureLinkRole;
            this.homePageContent = homePageContent;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createDocumentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createDocumentResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string createDocumentReturn;

        public createDocumentResponse()
        {
        }

        public createDocumentResponse(string createDocumentReturn)
        {
            this.createDocumentReturn = createDocumentReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createDocumentComment", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createDocumentCommentRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string documentURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public Text text;

        public createDocumentCommentRequest()
        {
        }

        public createDocumentCommentRequest(string documentURI, Text text)
        {
            this.documentURI = documentURI;
            this.text = text;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createDocumentCommentResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createDocumentCommentResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string createDocumentCommentReturn;

        public createDocumentCommentResponse()
        {
        }

        public createDocumentCommentResponse(string createDocumentCommentReturn)
        {
            this.createDocumentCommentReturn = createDocumentCommentReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createDocumentCommentReferringWI", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createDocumentCommentReferringWIRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string documentURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string workItemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public Text text;

        public createDocumentCommentReferringWIRequest()
        {
        }

        public createDocumentCommentReferringWIRequest(string documentURI, string workItemURI, Text text)
        {
            this.documentURI = documentURI;
            this.workItemURI = workItemURI;
            this.text = text;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createDocumentCommentReferringWIResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createDocumentCommentReferringWIResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string createDocumentCommentReferringWIReturn;

        public createDocumentCommentReferringWIResponse()
        {
        }

        public createDocumentCommentReferringWIResponse(string createDocumentCommentReferringWIReturn)
        {
            this.createDocumentCommentReferringWIReturn = createDocumentCommentReferringWIReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createDocumentCommentReply", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createDocumentCommentReplyRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string parentURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public Text text;

        public createDocumentCommentReplyRequest()
        {
        }

        public createDocumentCommentReplyRequest(string parentURI, Text text)
        {
            this.parentURI = parentURI;
            this.text = text;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createDocumentCommentReplyResponse", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createDocumentCommentReplyResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string createDocumentCommentReplyReturn;

        public createDocumentCommentReplyResponse()
        {
        }

        public createDocumentCommentReplyResponse(string createDocumentCommentReplyReturn)
        {
            this.createDocumentCommentReplyReturn = createDocumentCommentReplyReturn;
        }
    }

    #pragma warning restore 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "createModule", WrapperNamespace = "http://ws.polarion.com/TrackerWebService-impl", IsWrapped = true)]
    internal class createModuleRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 0)]
        public string projectId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 1)]
        public string location;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 2)]
        public string moduleName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 3)]
        [System.Xml.Serialization.XmlElementAttribute("allowedWITypes")]
        public EnumOptionId[] allowedWITypes;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 4)]
        public EnumOptionId structureLinkRole;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 5)]
        public bool parentToChild;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/TrackerWebService-impl", Order = 6)]
        public string homePageContent;

        public createModuleRequest()
        {
        }

        public createModuleRequest(string projectId, string location, string moduleName, EnumOptionId[] allowedWITypes, EnumOptionId structureLinkRole, bool parentToChild, string homePageContent)
        {
            this.projectId = projectId;
            this.location = location;
            this.moduleName = moduleName;
            this.allowedWITypes = allowedWITypes;
            this.structureLinkRole = structureLinkRole;
            this.parentToChild = parentToChild;
            this.homePageContent = homePageContent;
        }
    }
}
