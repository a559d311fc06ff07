namespace Codice.CM.Client.Differences.Graphic
{
    public class ArgbColor
    {
        public byte A { get; private set; }
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }

        public ArgbColor(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public ArgbColor(byte r, byte g, byte b) : this(255, r, g, b)
        {
        }

        /// <summary>
        /// The same color with another alpha, e.g. a light fill under a solid border.
        /// </summary>
        public ArgbColor WithAlpha(byte a)
        {
            return new ArgbColor(a, R, G, B);
        }
    }
}
