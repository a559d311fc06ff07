namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// A sequence the diff compares element by element: the lines of a file, the words of a line.
    /// </summary>
    public interface IDiffComparable
    {
        int NumElements { get; }

        object GetElement(int index);

        bool Equals(IDiffComparable other);
    }
}
