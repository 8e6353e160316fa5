/*
 * Encodes strings as Base64 of their UTF-8 bytes and decodes such Base64 back, so any Unicode text
 * survives a round trip.
 */
using System;
using System.Text;

namespace CMS.Core.Extensions
{
    public static class StringExtensions
    {
        public static string Base64Encode(this string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Base64Decode(this string base64Text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Text));
        }
    }
}
