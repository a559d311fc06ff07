/*
 * Holds the advanced server settings edited in the admin UI, plus a list of trigger variables.
 * Display names label the form fields and Range attributes drive model validation. JsonRequired
 * makes System.Text.Json deserialization fail when that property is absent from the payload.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WebAdmin.Configuration.Models
{
    public class AdvancedConfigurationModel
    {
        [JsonRequired]
        [Display(Name = "Force client build number")]
        public bool ForceClientBuildNumber { get; set; }

        /// <summary>
        /// The value is text, so Range converts it to int when validating. Null or empty passes,
        /// and text that cannot be converted fails with the message shown.
        /// </summary>
        [Display(Name = "Min build number")]
        [Range(0, int.MaxValue,
            ErrorMessage = "Min build number must be a positive number")]
        public string MinClientBuildNumber { get; set; }

        [JsonRequired]
        [Display(Name = "Abort request if socket closes")]
        public bool AbortRequestIfSocketCloses { get; set; }

        /// <summary>
        /// Zero is inside the accepted range.
        /// </summary>
        [Display(Name = "Transaction timeout (seconds)")]
        [Range(0, int.MaxValue,
            ErrorMessage = "Transaction timeout must be a positive number")]
        public int TransactionTimeout { get; set; }

        [JsonRequired]
        [Display(Name = "FIPS compliance")]
        public bool FIPSCompliance { get; set; }

        [JsonRequired]
        [Display(Name = "Enforce secured paths")]
        public bool EnforceSecuredPaths { get; set; }

        [JsonRequired]
        [Display(Name = "Enable full WebUI encryption support")]
        public bool EnableWebUiEncryption { get; set; }

        [Display(Name = "Custom client message")]
        public string CustomClientMessage { get; set; }

        /// <summary>
        /// Has no Display or Range attribute, so it is not validated like the editable thread
        /// limits. It must still be present when JSON is deserialized.
        /// </summary>
        [JsonRequired]
        public int RecommendedMaxThreads { get; set; }

        [JsonRequired]
        [Display(Name = "Max threads")]
        [Range(0, int.MaxValue,
            ErrorMessage = "Max threads must be a positive number")]
        public int MaxThreads { get; set; }

        [JsonRequired]
        [Display(Name = "Min threads")]
        [Range(0, int.MaxValue,
            ErrorMessage = "Min threads must be a positive number")]
        public int MinThreads { get; set; }

        /// <summary>
        /// This range starts at 8, unlike the others, so 7 is rejected and 8 is accepted.
        /// </summary>
        [JsonRequired]
        [Display(Name = "Max buffer size (in MB)")]
        [Range(8, int.MaxValue,
            ErrorMessage = "Max buffer size must be at least 8 MB")]
        public int MaxBufferSizeInMB { get; set; }

        [JsonRequired]
        [Display(Name = "Number of Blob buffers")]
        [Range(0, int.MaxValue,
            ErrorMessage = "Number of Blob buffers must be a positive number")]
        public int BlobBuffersCount { get; set; }

        /// <summary>
        /// Rows flagged IsDeleted stay in the list. Consumers have to skip them.
        /// </summary>
        public List<TriggerVariableModel> TriggerVariables { get; set; }
    }

    public class TriggerVariableModel
    {
        [Required]
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Display(Name = "Value")]
        public string Value { get; set; }

        public bool IsDeleted { get; set; }
    }
}
