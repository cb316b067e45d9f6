using System.Text.RegularExpressions;

namespace Ralmelix.Core
{
    public static class InputValidator
    {
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>
        /// One "@", no spaces, and a dot in the domain part.
        /// </summary>
        public static bool IsValidEmail(string? email)
        {
            return !string.IsNullOrEmpty(email) && EmailPattern.IsMatch(email);
        }
    }
}
