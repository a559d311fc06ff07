/*
 * Groups the built-in and custom mergebot types for one listing, exposed as public fields.
 */
using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    public class MergebotTypesModel
    {
        public IEnumerable<BuiltInMergebotTypeModel> BuiltInMergebotTypes;
        public IEnumerable<CustomMergebotTypeModel> CustomMergebotTypes;
    }
}
