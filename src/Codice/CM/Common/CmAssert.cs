/*
 * Every Assert method funnels into AssertTrue(bool, string), which calls Fail. Fail throws a
 * CmException with the key "ASSERTION_FAILED" and the message as its argument. The Check methods
 * instead throw ArgumentNullException or ArgumentException, except CheckNull, which throws a
 * CmException that uses the message as its key.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Checks of conditions the code relies on. A failed check throws, so the
    /// operation stops instead of going on with wrong data.
    /// </summary>
    public static class CmAssert
    {
        public static void AssertTrue(bool condition)
        {
            AssertTrue(condition, null);
        }

        public static void AssertTrue(bool condition, string message)
        {
            if (condition)
                return;

            Fail(message);
        }

        public static void AssertFalse(bool condition)
        {
            AssertTrue(!condition, null);
        }

        public static void AssertFalse(bool condition, string message)
        {
            AssertTrue(!condition, message);
        }

        public static void AssertIsNotNull(object value)
        {
            AssertTrue(value != null, null);
        }

        public static void AssertIsNotNull(object value, string message)
        {
            AssertTrue(value != null, message);
        }

        public static void AssertIsNull(object value, string message)
        {
            AssertTrue(value == null, message);
        }

        public static void AssertAreEqual(object expected, object actual, string message)
        {
            // The static object.Equals treats two nulls as equal, returns false when exactly one
            // is null, and otherwise uses the Equals of expected.
            AssertTrue(Equals(expected, actual), message);
        }

        /// <summary>
        /// Throws when the value is null, telling what was missing.
        /// </summary>
        public static void CheckNull(object value, string message)
        {
            if (value != null)
                return;

            // Here the message becomes the key message of the exception, not an argument.
            throw new CmException(message);
        }

        public static void CheckForNullParam(object param)
        {
            if (param == null)
                throw new ArgumentNullException();
        }

        public static void CheckForNullParams(params object[] parameters)
        {
            // An explicit null array is rejected. Otherwise each element is checked in order, and
            // the first null throws.
            if (parameters == null)
                throw new ArgumentNullException();

            foreach (object param in parameters)
                CheckForNullParam(param);
        }

        public static void CheckForEmptyStringParam(string param)
        {
            // Both null and "" are rejected, while a whitespace-only string passes.
            if (string.IsNullOrEmpty(param))
                throw new ArgumentException("Empty string parameter");
        }

        /// <summary>
        /// Each id is compared with UNASSIGNED_ID, and an empty list passes.
        /// </summary>
        public static void CheckForInvalidIds(params long[] ids)
        {
            foreach (long id in ids)
            {
                if (id == RepObjectInfo.UNASSIGNED_ID)
                    throw new ArgumentException("Invalid id: " + id);
            }
        }

        static void Fail(string message)
        {
            // A null or empty message is replaced by "Assertion failed", so the argument always
            // has text.
            throw new CmException(
                "ASSERTION_FAILED",
                string.IsNullOrEmpty(message) ? "Assertion failed" : message);
        }
    }
}
