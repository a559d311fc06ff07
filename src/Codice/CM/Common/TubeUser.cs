#if !UNITY_EDITOR
#endif

namespace Codice.CM.Common
{
    public class TubeUser
    {
        public string Name;
        public bool Connected;
    }
}
