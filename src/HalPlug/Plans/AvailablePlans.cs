namespace HalPlug.Plans
{
    /// <summary>
    /// The plans the Hal plug runs: the three Plastic build cycles PlanRunner knows and the
    /// server upgrade deployment.
    /// </summary>
    internal static class AvailablePlans
    {
        internal static readonly string[] AllPlans = new string[]
        {
            "plastic-task-cycle",
            "plastic-release-cycle",
            "plastic-release-carnage-cycle",
            "upgrade-server"
        };
    }
}
