/*
 * JSON shapes for issue workflow transitions. JiraTransitionAction pairs a transition with
 * optional field values. JiraTransition, with its nested status and status-category types,
 * describes one transition and the status it leads to. JiraTransitionsResult holds a list of
 * transitions.
 */
using Newtonsoft.Json;

namespace JiraPlug.Api.Serialization
{
    public class JiraTransitionAction
    {
        [JsonProperty(PropertyName = "transition")]
        public JiraTransition Transition;

        /// <summary>
        /// When Fields is null the "fields" key is omitted from the JSON entirely, rather than
        /// written as null.
        /// </summary>
        [JsonProperty(PropertyName = "fields", NullValueHandling = NullValueHandling.Ignore)]
        public JiraTransitionFields Fields;
    }

    public class JiraTransition
    {
        [JsonProperty(PropertyName = "id")]
        public int Id;

        [JsonProperty(PropertyName = "name")]
        public string Name;

        [JsonProperty(PropertyName = "to")]
        public JiraStatus To;

        /// <summary>
        /// The status a transition moves the issue to, including the category it belongs to.
        /// </summary>
        public class JiraStatus
        {
            [JsonProperty(PropertyName = "description")]
            public string Description;

            [JsonProperty(PropertyName = "name")]
            public string Name;

            [JsonProperty(PropertyName = "id")]
            public int Id;

            [JsonProperty(PropertyName = "statusCategory")]
            public JiraStatusCategory StatusCategory;

            public class JiraStatusCategory
            {
                [JsonProperty(PropertyName = "id")]
                public int Id;

                [JsonProperty(PropertyName = "key")]
                public string Key;

                [JsonProperty(PropertyName = "name")]
                public string Name;
            }
        }
    }

    /// <summary>
    /// These fields have no JsonProperty attributes; Json.NET matches names case-insensitively when
    /// reading, so "expand" and "transitions" still bind.
    /// </summary>
    public class JiraTransitionsResult
    {
        public string Expand;
        public JiraTransition[] Transitions;
    }
}
