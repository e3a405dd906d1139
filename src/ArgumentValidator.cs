using System;

namespace Encore.Utilities
{
    public static class ArgumentValidator
    {
        public static void CheckForEmptyString(string value, string argumentName)
        {
            if (String.IsNullOrEmpty(value))
            {
                throw new ArgumentException(argumentName + " must not be null or empty.", argumentName);
            }
        }
    }
}
