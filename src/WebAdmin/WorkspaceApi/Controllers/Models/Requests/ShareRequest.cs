/*
 * Binds a share Name together with the users it grants and the numeric ids of shared items.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ShareRequest
    {
        public string Name { get; set; }

        /// <summary>
        /// This property is deprecated. Use <see cref="Users"/> instead.
        /// </summary>
        [Obsolete("This property is deprecated. Use 'Users' instead.")]
        public string User { get; set; }
        /// <summary>
        /// This list is independent of the obsolete User property; neither is filled from the other
        /// here.
        /// </summary>
        public List<string> Users { get; set; }
        public List<long> SharedItemIds { get; set; }
    }
}
