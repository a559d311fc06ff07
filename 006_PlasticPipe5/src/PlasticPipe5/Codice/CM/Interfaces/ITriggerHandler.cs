using System;

using PlasticPipe5.Codice.CM.Common;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Trigger contract; a trigger is found by type, event subtype and position.
    /// </summary>
    public interface ITriggerHandler
    {
        //----- Triggers ------//

        TriggerInfo CreateTrigger(TriggerInfo trigger);

        void DeleteTrigger(TriggerInfo trigger);

        void UpdateTrigger(TriggerInfo trigger);

        TriggerInfo GetTrigger(EnumTriggerType type, EnumTriggerEventType subtype, int position);

        TriggerInfo[] GetTriggerList(EnumTriggerType type, EnumTriggerEventType subtype);

        /// <summary>
        /// Returns the triggers for several types at once.
        /// </summary>
        TriggerInfo[] GetTriggerList(EnumTriggerType[] type);
       
        TriggerInfo[] GetFullTriggerList();

        /// <summary>
        /// Runs the after-triggers tied to the transaction trId.
        /// </summary>
        void ExecuteAfterTrigger(Guid trId);
    }
}
