using System;
using System.Text;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Represents a single segment of difference between two compared sequences.
    /// Each ItemDiff contains the positions and data for a block of content that
    /// differs between the base sequence and the compare sequence.
    /// </summary>
    /// <remarks>
    /// It encapsulates the information needed to represent a difference point,
    /// including whether the difference is an insertion, deletion, or replacement.
    /// </remarks>
    [Serializable]
    public class ItemDiff
    {
        public int BasePosition
        {
            get { return m_basePosition; }
            set { m_basePosition = value; }
        }

        public int ComparePosition
        {
            get { return m_comparePosition; }
            set { m_comparePosition = value; }
        }

        public object OldData
        {
            get { return m_oldData; }
            set { m_oldData = value; }
        }

        public object NewData
        {
            get { return m_newData; }
            set { m_newData = value; }
        }

        public DifferenceType DiffType
        {
            get { return m_diffType; }
            set { m_diffType = value; }
        }

        public DiffCollection DifferencesInsideDiff
        {
            get { return mDifferencesInsideDiff; }
            set { mDifferencesInsideDiff = value; }
        }

        /// <summary>
        /// Initializes a new instance of the ItemDiff class for a deletion operation.
        /// Represents content that exists in the base sequence but not in the compare sequence.
        /// </summary>
        /// <param name="basePosition">Position in the base sequence where the removed content starts</param>
        /// <param name="oldData">The content that was removed (oldData)</param>
        public ItemDiff(int basePosition, object oldData)
        {
            // A removal has no place in the compare sequence, so ComparePosition is set to -1.
            // ToString uses that value to leave the compare position out.
            m_basePosition = basePosition;
            m_comparePosition = -1;
            m_newData = null;
            m_oldData = oldData;
            m_diffType = DifferenceType.Removed;
        }

        /// <summary>
        /// Initializes a new instance of the ItemDiff class for an addition operation.
        /// Represents content that exists in the compare sequence but not in the base sequence.
        /// </summary>
        /// <param name="basePosition">Position in the base sequence where the added content would be inserted</param>
        /// <param name="comparePosition">Position in the compare sequence where the added content starts</param>
        /// <param name="newData">The content that was added (newData)</param>
        public ItemDiff(int basePosition, int comparePosition, object newData)
        {
            m_basePosition = basePosition;
            m_comparePosition = comparePosition;
            m_newData = newData;
            // OldData is null here. The five-argument constructor stores "" for the same case, and
            // code that tests the data against null treats the two differently.
            m_oldData = null;
            m_diffType = DifferenceType.Added;
        }

        /// <summary>
        /// Initializes a new instance of the ItemDiff class for a replacement operation.
        /// Represents content that differs between both sequences.
        /// </summary>
        /// <param name="basePosition">Position in the base sequence where the original content was</param>
        /// <param name="comparePosition">Position in the compare sequence where the new content is</param>
        /// <param name="newData">The new content</param>
        /// <param name="oldData">The original content</param>
        public ItemDiff(int basePosition, int comparePosition, object newData, object oldData)
        {
            m_basePosition = basePosition;
            m_comparePosition = comparePosition;
            m_newData = newData;
            m_oldData = oldData;
            m_diffType = DifferenceType.Replaced;
        }

        /// <summary>
        /// Initializes a new instance of the ItemDiff class with an explicit difference type.
        /// Depending on the difference type, some parameters are ignored or replaced with empty strings.
        /// </summary>
        /// <param name="basePosition">Position in the base sequence</param>
        /// <param name="comparePosition">Position in the compare sequence</param>
        /// <param name="type">The type of difference: Removed, Added, or Replaced</param>
        /// <param name="oldData">Content from the base sequence (or empty string for Added type)</param>
        /// <param name="newData">Content from the compare sequence (or empty string for Removed type)</param>
        /// <exception cref="System.Exception">Thrown when an undefined DifferenceType is provided</exception>
        public ItemDiff(int basePosition, int comparePosition, DifferenceType type, object oldData, object newData)
        {
            // Enum.IsDefined rejects values cast from integers that match no named DifferenceType
            // member, so a diff is never built with an unknown type.
            if (Enum.IsDefined(typeof(DifferenceType), type))
            {
                switch (type)
                {
                    case DifferenceType.Added:
                        m_basePosition = basePosition;
                        m_comparePosition = comparePosition;
                        m_newData = newData;
                        // The missing side is stored as an empty string, not null. ToString
                        // therefore still prints an OldData label, and null checks treat this side
                        // as present.
                        m_oldData = "";
                        break;

                    case DifferenceType.Removed:
                        m_basePosition = basePosition;
                        // For a removal the comparePosition and newData arguments are ignored.
                        // ComparePosition becomes -1, which matches the two-argument constructor.
                        m_comparePosition = -1;
                        m_newData = "";
                        m_oldData = oldData;
                        break;

                    case DifferenceType.Replaced:
                        m_basePosition = basePosition;
                        m_comparePosition = comparePosition;
                        m_newData = newData;
                        m_oldData = oldData;
                        break;
                }

                m_diffType = type;
            }
            else
            {
                // An undefined type throws before any field is set, with a localized message.
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.InvalidDifferenceType));
            }
        }

        /// <summary>
        /// Returns a string representation of this difference for debugging purposes.
        /// Format includes base position, compare position (if not -1), old/new data (if not null), and difference type.
        /// Uses localized strings for field labels.
        /// </summary>
        /// <returns>A formatted string describing this difference</returns>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.Diff)).Append("\n");
            stringBuilder.Append(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.BasePosition)).Append(BasePosition).Append("\n");

            // -1 marks a removal, which has no compare position to print.
            if (ComparePosition != -1)
            {
                stringBuilder.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.CompPosition)).Append(ComparePosition).Append("\n");
            }

            if (OldData != null)
            {
                stringBuilder.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.OldData)).Append(OldData).Append("\n");
            }

            if (NewData != null)
            {
                stringBuilder.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NewData)).Append(NewData).Append("\n");
            }

            stringBuilder.Append(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.Type)).Append(DiffType.ToString()).Append("\n");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Determines whether this ItemDiff is equal to another ItemDiff instance.
        /// Equality is determined by comparing the DiffType, BasePosition, OldData, and NewData properties.
        /// </summary>
        /// <param name="difference">The ItemDiff to compare with this instance</param>
        /// <returns>True if all properties are equal; otherwise false</returns>
        public bool Equals(ItemDiff difference)
        {
            // Equality ignores ComparePosition and DifferencesInsideDiff. Two diffs with the same
            // type, base position and data are equal even when their compare positions differ.
            if (difference == null)
            {
                return false;
            }

            if (DiffType != difference.DiffType)
            {
                return false;
            }

            if (BasePosition != difference.BasePosition)
            {
                return false;
            }

            // Null matches only null. Otherwise the data's own Equals decides, so "" and null are
            // not equal.
            if (OldData == null)
            {
                if (difference.OldData != null)
                {
                    return false;
                }
            }
            else if (!OldData.Equals(difference.OldData))
            {
                return false;
            }

            if (NewData == null)
            {
                if (difference.NewData != null)
                {
                    return false;
                }
            }
            else if (!NewData.Equals(difference.NewData))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Base position in the base sequence where this difference starts.
        /// </summary>
        private int m_basePosition;

        /// <summary>
        /// Position in the compare sequence where this difference starts.
        /// Will be -1 for Removed type differences.
        /// </summary>
        private int m_comparePosition;

        /// <summary>
        /// The original content from the base sequence that differs.
        /// Will be empty string (or null) for Added type differences.
        /// </summary>
        private object m_oldData;

        /// <summary>
        /// The new content from the compare sequence that differs.
        /// Will be empty string (or null) for Removed type differences.
        /// </summary>
        private object m_newData;

        /// <summary>
        /// Indicates whether this is an Added, Removed, or Replaced difference.
        /// </summary>
        private DifferenceType m_diffType;

        /// <summary>
        /// Collection of nested differences within this difference.
        /// </summary>
        private DiffCollection mDifferencesInsideDiff;
    }
}
