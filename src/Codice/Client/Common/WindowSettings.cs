/*
 * Holds a window's saved placement, whether it is maximized, its width and height, and the X and Y
 * of its location, as plain get/set properties over private fields with no checks.
 */
namespace Codice.Client.Common
{
    public class WindowSettings
    {
        public bool Maximized
        {
            get { return mMaximized; }
            set { mMaximized = value; }
        }

        public int Width
        {
            get { return mWidth; }
            set { mWidth = value; }
        }

        public int Height
        {
            get { return mHeight; }
            set { mHeight = value; }
        }

        public int LocationX
        {
            get { return mLocationX; }
            set { mLocationX = value; }
        }

        public int LocationY
        {
            get { return mLocationY; }
            set { mLocationY = value; }
        }

        bool mMaximized;

        /// <summary>
        /// All fields start at zero, and false for maximized, until set.
        /// </summary>
        int mWidth;
        int mHeight;

        int mLocationX;
        int mLocationY;
    }
}
