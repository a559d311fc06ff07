using System;

namespace WebAdmin.Controllers
{
    /// <summary>
    /// Data of a checkin that the server does not hold: the uploaded file id and, when only part
    /// of it is missing, the number of the missing segment. A null segment means the whole file.
    /// </summary>
    public readonly record struct MissingData(Guid DataId, int? Segment);
}
