/*
 * Dashboard row for one plug, with its builtin flag and connection status.
 */
namespace WebAdmin.DevOps.Models
{
    public class PlugModel
    {
        public string Id { get; private set; }

        public string Name { get; set; }

        public string TypeName { get; set; }

        public bool IsBuiltin { get; set; }

        public PlugStatus PlugStatus { get; set; }

        public PlugModel(string name, string typeName, bool isBuiltin, PlugStatus status)
        {
            // As in the mergebot row, Id comes from ValidId once and does not follow later changes
            // to Name.
            Id = ValidId.GetId(name);
            Name = name;
            TypeName = typeName;
            IsBuiltin = isBuiltin;
            PlugStatus = status;
        }
    }
}
