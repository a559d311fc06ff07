namespace Codice.CM.Common
{
    /// <summary>
    /// Trigger event type.
    /// </summary>
    public enum EnumTriggerEventType : int
    {
        /// <summary>
        /// Called after the execution.
        /// </summary>
        after = 0,
        /// <summary>
        /// Called before an action is taken place.
        /// </summary>
        before
    };
}
