/*
 * Immutable record of a label: its name, a date, and the changeset number it is attached to.
 */
using System;

namespace Codice.CM.Server.Devops
{
    public class Label
    {
        internal readonly string Name;
        internal readonly DateTime Date;
        internal readonly int Changeset;

        public Label(string name, DateTime date, int changeset)
        {
            Name = name;
            Date = date;
            Changeset = changeset;
        }
    }
}
