/*
 * Holds a trigger message text with created, edited, deleted flags and whether a checkin section
 * is needed.
 */
namespace Codice.CM.Triggers
{
    public class TriggersMessageDetails
    {
        public string Message { get; set; }
        public bool NeedsCheckinSection { get; set; }
        public bool IsCreated { get; set; }
        public bool IsEdited { get; set; }
        public bool IsDeleted { get; set; }
    }
}
