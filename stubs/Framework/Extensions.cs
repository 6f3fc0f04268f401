// Stand-in for the application framework's string, collection and object extension methods that
// the extension calls.
using System.Text.RegularExpressions;

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string? str) => string.IsNullOrWhiteSpace(str);

        public static string RemovePostFix(this string str, params string[] postFixes)
            => str.RemovePostFix(StringComparison.Ordinal, postFixes);

        /// <summary>Removes the first of the given postfixes that the string ends with.</summary>
        public static string RemovePostFix(this string str, StringComparison comparisonType, params string[] postFixes)
        {
            // In this stub a null string throws here once a non-empty postfix is tried. The
            // framework instead returns a null or empty string unchanged before it looks at the
            // postfixes.
            foreach (var postFix in postFixes)
            {
                if (!string.IsNullOrEmpty(postFix) && str.EndsWith(postFix, comparisonType))
                {
                    return str[..^postFix.Length];
                }
            }

            return str;
        }

        /// <summary>"OrderingService" gives "ordering-service".</summary>
        public static string ToKebabCase(this string str, bool useCurrentCulture = false)
        {
            var dashed = Regex.Replace(str, "(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", "-$1$2");
            return useCurrentCulture ? dashed.ToLower() : dashed.ToLowerInvariant();
        }

        public static string[] SplitToLines(this string str) => str.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
    }

    public static class AbpCollectionExtensions
    {
        public static string JoinAsString<T>(this IEnumerable<T> source, string separator) => string.Join(separator, source);

        public static bool AddIfNotContains<T>(this ICollection<T> source, T item)
        {
            if (source.Contains(item))
            {
                return false;
            }

            source.Add(item);
            return true;
        }
    }

    public static class AbpObjectExtensions
    {
        public static T As<T>(this object obj) where T : class => (T)obj;
    }
}
