using System;

using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Internal
{
    /// <summary>
    /// Utility methods for assertion during runtime.
    ///
    /// The methods will throw an exception if the
    /// condition asserted does not hold. These utility
    /// methods can be used after method invokation
    /// safeguard filling in of the parameters etc.
    ///
    /// The main use are for internal usage inside the
    /// API.
    /// </summary>
    public static class APIAssert
    {
        /// <summary>
        /// Throws InvalidOperationException unless the API has been initialized.
        /// </summary>
        public static void Initialized()
        {
            if (!RobotStudioAPI.Initialized)
                throw new InvalidOperationException("API not initialized");
        }

        /// Tests wether an object is null or not.
        ///
        /// Throws an ArgumentNullException if the object is null.
        ///
        /// parameter"anObject">The object to assert to be non null</param>
        [System.Diagnostics.DebuggerHidden]
        public static void IsNotNull(Object anObject)
        {
            // The exception then carries an empty string as its parameter name.
            IsNotNull(anObject, string.Empty);
        }

        /// Tests wether an object is null or not.
        ///
        /// Throws an ArgumentNullException if the object is null.
        ///
        /// parameter"anObject">The object to assert to be non null</param>
        /// parameter"message">The message used to initialize the exception</param>
        [System.Diagnostics.DebuggerHidden]
        public static void IsNotNull(Object anObject, string message)
        {
            // The message is passed as the paramName argument of ArgumentNullException, not as its
            // message text.
            if (anObject == null)
                throw new ArgumentNullException(message);
        }

        /// Tests wether an string is empty or not.
        ///
        /// Throws an ArgumentException if the string is empty.
        ///
        /// parameter"aString">The string to assert to be non empty</param>
        [System.Diagnostics.DebuggerHidden]
        public static void IsNotEmpty(string aString)
        {
            // With an empty message, the ArgumentException has no text.
            IsNotEmpty(aString, string.Empty);
        }

        /// Tests wether an string is empty or not.
        ///
        /// Throws an ArgumentException if the string is empty.
        ///
        /// parameter"aString">The string to assert to be non empty</param>
        /// parameter"message">The message used to initialize the exception</param>
        [System.Diagnostics.DebuggerHidden]
        public static void IsNotEmpty(string aString, string message)
        {
            // A null string gives ArgumentNullException, not ArgumentException, so callers see two
            // different exception types.
            IsNotNull(aString);
            // Only the exact empty string fails; whitespace passes.
            if (aString == string.Empty)
                throw new ArgumentException(message);
        }

        /// Tests wether an argument are equal
        ///
        /// Throws an ArgumentException if they are not.
        ///
        /// parameter"expected">The expected result of the statement.</param>
        /// parameter"actual">The actual result of the statement.</param>
        [System.Diagnostics.DebuggerHidden]
        public static void AreEqual(Object expected, Object actual)
        {
            // With an empty message, the ArgumentException has no text.
            AreEqual(expected, actual, string.Empty);
        }

        /// Tests wether an argument are equal
        ///
        /// Throws an ArgumentException if they are not.
        ///
        /// parameter"expected">The expected result of the statement.</param>
        /// parameter"actual">The actual result of the statement.</param>
        /// parameter"message">The message used to initialize the exception</param>
        [System.Diagnostics.DebuggerHidden]
        public static void AreEqual(Object expected, Object actual, string message)
        {
            // Compares by value through Equals, so two separate boxed 5s, or equal strings built
            // apart, are equal.
            if (!Equals(expected, actual))
                throw new ArgumentException(message);
        }
    }
}
