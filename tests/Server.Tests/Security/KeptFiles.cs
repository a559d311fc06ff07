using System;
using System.Collections.Generic;
using System.IO;

namespace Server.Tests.Security
{
    // The files a test changes, put back as they were (or deleted, if there were none) when it ends.
    sealed class KeptFiles : IDisposable
    {
        internal KeptFiles(params string[] files)
        {
            foreach (string file in files)
                mSaved[file] = File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> saved in mSaved)
            {
                if (saved.Value == null)
                    File.Delete(saved.Key);
                else
                    File.WriteAllText(saved.Key, saved.Value);
            }
        }

        readonly Dictionary<string, string> mSaved = new Dictionary<string, string>();
    }
}
