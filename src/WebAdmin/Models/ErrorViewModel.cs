/*
 * Carries the request id for the error page; both methods report true only when that id is neither
 * null nor empty.
 */
using System;

namespace WebAdmin.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId()
        {
            return !String.IsNullOrEmpty(RequestId);
        }

        public bool ShouldShowRequestId()
        {
            return !String.IsNullOrEmpty(RequestId);
        }
    }
}
