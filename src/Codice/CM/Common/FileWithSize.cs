using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A file name and its size in bytes.
    /// </summary>
    [Serializable]
    public class FileWithSize
    {
        public FileWithSize(string name, ulong size)
        {
            Name = name;
            Size = size;
        }

        public string Name { get; private set; }

        public ulong Size { get; private set; }
    }
}
