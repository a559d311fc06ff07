/*
 * Dashboard row for one mergebot, whose Id is derived from its name.
 */
namespace WebAdmin.DevOps.Models
{
    public class MergebotModel
    {
        public string Id { get; private set; }

        public string Name { get; set; }

        public string TypeName { get; set; }

        public string Description { get; set; }

        public MergebotStatus MergebotStatus { get; set; }

        public int BranchesMergedToday { get; set; }

        public MergebotModel(
            string name, string typeName, string description,
            MergebotStatus status, int branchesMergedToday)
        {
            // Id is computed once here and has a private setter, so changing Name later leaves Id
            // unchanged; "Bot A" gives "bot-a".
            Id = ValidId.GetId(name);

            Name = name;
            TypeName = typeName;
            Description = description;
            MergebotStatus = status;
            BranchesMergedToday = branchesMergedToday;
        }
    }
}
