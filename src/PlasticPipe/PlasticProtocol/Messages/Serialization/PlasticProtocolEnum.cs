namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Type tags written before an ObjectInfo on the wire. RepObjectInfo tags and the tags of the
    /// other ObjectInfo types share one byte space, so every value is distinct.
    /// </summary>
    public static class PlasticProtocolEnum
    {
        public const byte ObjectInfo_Null = 0;
        public const byte ObjectInfo_RepObjectInfo = 1;
        public const byte ObjectInfo_BranchInfo = 2;
        public const byte ObjectInfo_ItemInfo = 3;
        public const byte ObjectInfo_RevisionInfo = 4;
        public const byte ObjectInfo_MarkerInfo = 5;
        public const byte ObjectInfo_LinkInfo = 6;
        public const byte ObjectInfo_LinkRealizationInfo = 7;
        public const byte ObjectInfo_AttributeInfo = 8;
        public const byte ObjectInfo_AttributeRealizationInfo = 9;
        public const byte ObjectInfo_ChangesetInfo = 10;
        public const byte ObjectInfo_MoveRealizationInfo = 11;
        public const byte ObjectInfo_ReviewInfo = 12;
        public const byte ObjectInfo_ReviewCommentInfo = 13;
        public const byte ObjectInfo_SecuredPathInfo = 14;
        public const byte ObjectInfo_RepositoryServerInfo = 15;
        public const byte ObjectInfo_RepositoryInfo = 16;
        public const byte ObjectInfo_TriggerInfo = 17;
    }
}
