namespace Codice.Tree
{
    /// <summary>
    /// A parsing error of a file, as the parser describes it: "(line,column): message".
    /// </summary>
    public class Error
    {
        public string Info { get; private set; }

        public Error(string info)
        {
            Info = info;
        }

        public override string ToString()
        {
            return Info;
        }
    }
}
