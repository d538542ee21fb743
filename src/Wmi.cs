/*
 * Runs WQL queries against two WMI namespaces through one helper that reads every result into a
 * list before the searcher is disposed. Any failure there becomes an SwError that keeps the
 * original as its inner exception. Property values are fetched with Prop and handed to the
 * converters, which turn null or unconvertible values into an empty string, zero, false, an empty
 * array or '\0'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace Galnevan
{
    /// <summary>
    /// WMI queries, read eagerly, with every failure turned into SwError; and converters for the
    /// values they bring back, which never throw, so one odd row cannot drop a whole disk.
    /// </summary>
    public static class Wmi
    {
        /// <summary>The storage classes (MSFT_Disk, MSFT_Partition, MSFT_Volume, MSFT_PhysicalDisk).</summary>
        public static List<ManagementObject> Query(string wql) { return Run(@"root\Microsoft\Windows\Storage", wql); }

        /// <summary>The classic classes (Win32_DiskDrive).</summary>
        public static List<ManagementObject> QueryCimv2(string wql) { return Run(@"root\cimv2", wql); }

        private static List<ManagementObject> Run(string ns, string wql)
        {
            try
            {
                // The 30-second timeout bounds the enumeration; with Rewindable false the results
                // can be walked only once, so ToList reads them while the searcher and collection
                // are still open.
                var options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(30), ReturnImmediately = true, Rewindable = false };
                using (var s = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql), options))
                using (var all = s.Get())
                    return all.Cast<ManagementObject>().ToList();
            }
            catch (Exception e)
            {
                // The message is trimmed and loses its final period so it reads as a clause after
                // the colon: "Invalid class. " becomes "Invalid class".
                throw new SwError("the WMI query failed: " + (e.Message ?? "").Trim().TrimEnd('.'), e);
            }
        }

        /// <summary>A property's value; null when it is null or the object has no such property.</summary>
        public static object Prop(ManagementBaseObject o, string name)
        {
            try { return o == null ? null : o[name]; }
            catch (Exception) { return null; }
        }

        public static string S(object v)
        {
            // The invariant culture makes numbers and dates format the same whatever the machine's
            // locale.
            try { return v == null ? "" : (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim(); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// A missing or unreadable value counts as false; callers that must tell unknown from false
        /// use Bn.
        /// </summary>
        public static bool B(object v) { return Bn(v) ?? false; }

        public static bool? Bn(object v)
        {
            try { return v == null ? null : Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }

        public static ushort U16(object v)
        {
            // A value out of range, such as 70000 or -1, overflows and gives 0, the same as a
            // missing one.
            try { return v == null ? (ushort)0 : Convert.ToUInt16(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        public static ushort[] U16s(object v)
        {
            if (v is ushort[] a) return a;
            // Each element is converted on its own, so one bad element becomes 0 without losing
            // the rest.
            if (v is Array arr) return arr.Cast<object>().Select(U16).ToArray();
            return v == null ? new ushort[0] : new[] { U16(v) };
        }

        public static uint U32(object v)
        {
            try { return v == null ? 0u : Convert.ToUInt32(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        public static ulong U64(object v)
        {
            try { return v == null ? 0UL : Convert.ToUInt64(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        public static string[] Strings(object v)
        {
            // Null elements are dropped, so the result can be shorter than the WMI array.
            if (v is string[] a) return a.Where(x => x != null).ToArray();
            if (v is Array arr) return arr.Cast<object>().Where(x => x != null).Select(S).ToArray();
            return v == null ? new string[0] : new[] { S(v) };
        }

        /// <summary>A drive letter (a Char16, a number or a string), '\0' when there is none.</summary>
        public static char Letter(object v)
        {
            char c = '\0';
            try
            {
                if (v is char ch) c = ch;
                else if (v is string s) c = s.Length > 0 ? s[0] : '\0';
                else if (v != null) c = (char)Convert.ToUInt16(v, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return '\0'; }
            // Anything that is not a letter, such as a digit or '\0', gives '\0'; a lowercase 'e'
            // comes back as 'E'.
            return char.IsLetter(c) ? char.ToUpperInvariant(c) : '\0';
        }
    }
}
