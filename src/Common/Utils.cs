/*
 * Checks and converts MAC address text and turns a PLC endpoint into its IP text, or null when
 * there is no endpoint.
 */
using ESG.Drivers.SscpParser;
using System;
using System.Text.RegularExpressions;

namespace Alrator.CloudbowTool.Common {
    static class Utils {
        public static bool IsMacAddress(string text) {
            return text != null && Regex.IsMatch(text, "^[0-9A-Fa-f]{2}([:-][0-9A-Fa-f]{2}){5}$");
        }

        public static ulong ParseMacAddress(string text) {
            // Only removes separators and reads hex, so "00:1A:2B:3C:4D:5E" gives 0x001A2B3C4D5E;
            // check with IsMacAddress first.
            return Convert.ToUInt64(text.Replace(":", string.Empty).Replace("-", string.Empty), 16);
        }

        public static string ParseIpAddress(PlcIPEndpoint endpoint) {
            return endpoint?.Address.ToString();
        }
    }
}
