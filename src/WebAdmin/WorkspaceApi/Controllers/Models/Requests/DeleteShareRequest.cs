/*
 * Binds which users lose access to which shared items, given by numeric ids.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DeleteShareRequest
    {
        /// <summary>
        /// This property is deprecated. Use <see cref="Users"/> instead.
        /// </summary>
        [Obsolete("This property is deprecated. Use 'Users' instead.")]
        public string User { get; set; }
        /// <summary>
        /// Users and the obsolete User are separate members; nothing here merges them, so a body
        /// may fill either, both or neither.
        /// </summary>
        public List<string> Users { get; set; }
        public List<long> SharedItemIds { get; set; }
    }
}
