namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Tells a reader whether a live row replaces the best row selected so far.
    /// </summary>
    public interface ISelectFunction<T> where T : struct
    {
        bool IsSelected(ref T current, ref T selected);
    }
}
