/*
 * Message types that name an issue by project key and task number, and add a field name and, for
 * updates, the new value.
 */
namespace PolarionPlug
{
    public class GetIssueUrlMessage
    {
        public string ProjectKey;
        public string TaskNumber;
    }

    public class GetIssueFieldValueMessage
    {
        public string ProjectKey;
        public string TaskNumber;
        public string FieldName;
    }

    public class SetIssueFieldValueMessage
    {
        public string ProjectKey;
        public string TaskNumber;
        public string FieldName;
        public string NewValue;
    }
}
