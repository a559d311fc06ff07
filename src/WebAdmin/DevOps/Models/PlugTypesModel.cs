/*
 * Groups the built-in and custom plug types for one listing, exposed as public fields.
 */
using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    public class PlugTypesModel
    {
        public IEnumerable<BuiltInPlugTypeModel> BuiltInPlugTypes;
        public IEnumerable<CustomPlugTypeModel> CustomPlugTypes;
    }
}
