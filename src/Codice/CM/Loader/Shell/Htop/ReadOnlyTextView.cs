using Terminal.Gui;

namespace Codice.CM.Loader.Shell.Htop
{
    /// <summary>
    /// Text view of the htop lists: the user scrolls it but doesn't edit it, and the updater
    /// puts the selected row back after each refresh of its text.
    /// </summary>
    class ReadOnlyTextView : TextView
    {
        internal ReadOnlyTextView()
        {
            ReadOnly = true;
        }

        internal new int CurrentRow
        {
            get { return base.CurrentRow; }
            set { CursorPosition = new Point(0, value); }
        }
    }
}
