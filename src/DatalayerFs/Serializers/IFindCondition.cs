namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A filter that the readers apply to each live row of a data file.
    /// </summary>
    public interface IFindCondition<T> where T : struct
    {
        bool Matches(ref T current);
    }
}
