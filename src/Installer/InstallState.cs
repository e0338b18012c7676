/*
 * Shares two static string-to-integer dictionaries within the assembly.
 */
using System.Collections.Generic;

namespace Installer
{
    internal class InstallState
    {
        /// <summary>
        /// Both fields start null until something assigns them.
        /// </summary>
        internal static Dictionary<string,int> Changes;
		internal static Dictionary<string,int> Additions;
    }
}
