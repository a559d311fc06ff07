/*
 * Width and height of a dialog, as two settable integer properties.
 */
namespace Codice.Client.Common
{
    public class DialogSettings
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
