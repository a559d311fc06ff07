using System;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Carries a localized message. The constructors are internal, so only this assembly raises it,
    /// optionally keeping an OutOfMemoryException as InnerException.
    /// </summary>
    public class TooManyDifferencesException : Exception
    {
        // Constructors ---------------------------------------------------

        /// <summary>
        /// Initializes a new instance of the TooManyDifferencesException class
        /// with localized description error.
        /// </summary>
        internal TooManyDifferencesException(
            OutOfMemoryException innerException) :
            base(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.TooManyDifferences), innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the TooManyDifferencesException class
        /// with localized description error.
        /// </summary>
        internal TooManyDifferencesException() :
            base(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.TooManyDifferences))
        {
        }
    }
}
