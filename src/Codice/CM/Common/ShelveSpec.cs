/*
 * Names a shelve by shNumber, which starts at -1 until it is set.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ShelveSpec : RepObjectSpec
    {
        public long shNumber = -1;
    }
}
