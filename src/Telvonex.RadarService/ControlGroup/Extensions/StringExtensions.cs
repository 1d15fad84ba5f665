/*
 * Extracts a Guid from the start of a string, returning Guid.Empty for null, short or unparsable
 * input.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Telvonex.RadarService.ControlGroup.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The length of a Guid in hyphenated form: 32 hex digits plus four hyphens.
        /// </summary>
        private const int GuidLength = 36;

        public static Guid ParseGuidFromString(this string guidString)
        {
            if (string.IsNullOrEmpty(guidString) || guidString.Length < GuidLength)
            {
                return Guid.Empty;
            }

            // Only the first 36 characters are parsed, so any text after a hyphenated Guid is
            // ignored.
            if (!Guid.TryParse(guidString.Substring(0, GuidLength), out var id))
            {
                return Guid.Empty;
            }

            return id;
        }
    }
}
