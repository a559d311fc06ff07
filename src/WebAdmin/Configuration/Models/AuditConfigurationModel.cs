/*
 * Holds the audit log settings: the level, the target file, and size and rotation limits for log
 * files. Both limits accept any value from zero up.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class AuditConfigurationModel
    {
        /// <summary>
        /// The required modifier makes every object initializer set Level, or the code does not
        /// compile.
        /// </summary>
        [Display(Name = "Audit log level")]
        public required AuditLevel Level { get; set; }

        [Display(Name = "Audit log file")]
        public string LogFile { get; set; }

        [Display(Name = "Max log file size (in MB)")]
        [Range(0, int.MaxValue,
            ErrorMessage = "Max log file size (in MB) must be a positive number")]
        public int MaxLogFileSizeInMB { get; set; }

        [Display(Name = "Max number of rotated log files")]
        [Range(0, int.MaxValue,
            ErrorMessage = "Max number of rotated log files must be a positive number")]
        public int MaxLogFiles { get; set; }
    }
}
