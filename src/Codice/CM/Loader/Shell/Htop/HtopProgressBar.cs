using Terminal.Gui;

namespace Codice.CM.Loader.Shell.Htop
{
    /// <summary>
    /// One-line gauge of the htop load area.
    /// </summary>
    class HtopProgressBar : ProgressBar
    {
    }
}
