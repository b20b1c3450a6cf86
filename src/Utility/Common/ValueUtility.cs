/*
 * Provides argument guards, the current thread id, an object's assembly version, and a DateTime to
 * nullable conversion.
 */
using System;

namespace TrackIt.Utility.Common
{
    public static class ValueUtility
    {
        public static void AssertNotNullObject(string name, object value)
        {
            // A null Nullable<T> boxes to null, so an empty DateTime? also throws here.
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void AssertNotEmptyOrNullString(string name, string value)
        {
            // Only null and "" fail; a whitespace string such as " " passes.
            if (IsEmptyOrNullString(value))
            {
                throw new ArgumentException("Value must not be null or empty.", name);
            }
        }

        public static bool IsEmptyOrNullString(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }

    public static class SystemUtility
    {
        public static int CurrentThreadId
        {
            get
            {
                return Environment.CurrentManagedThreadId;
            }
        }

        public static string GetAssemblyVersionAsString(object value)
        {
            ValueUtility.AssertNotNullObject("value", value);

            // Returns the version of the assembly that defines the value's runtime type, in four
            // parts such as 1.2.0.0.
            return value.GetType().Assembly.GetName().Version.ToString();
        }
    }

    public static class DateUtility
    {
        public static DateTime? ConvertNullableDateTime(DateTime value)
        {
            // The result always has a value and is never null.
            return value;
        }
    }
}
