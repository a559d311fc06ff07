/*
 * Immutable record wrapping the failures of a batch operation as a sequence.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public record BatchResponse(IEnumerable<BatchFailure> Failures);
}
