/*
 * Keeps one shared in-memory list of leagues, refilled from the .lgf files in a folder each time
 * Load runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    /// <summary>
    /// Leagues global object.
    /// </summary>
    public static class Leagues
    {
        /// <summary>
        /// Load replaces the contents of this list, not the list itself.
        /// </summary>
        public static List<League> Index = new List<League>();

        /// <summary>
        /// Load leagues from path.
        /// </summary>
        /// <param name="leaguesPath"></param>
        public static void Load(string leaguesPath)
        {
            // Cleared before the directory check, so a missing folder leaves the index empty
            // rather than stale.
            Index.Clear();

            if (!Directory.Exists(leaguesPath)) { return; }

            try
            {
                // Only files directly in the folder are matched, not files in subfolders.
                var files = Directory.EnumerateFiles(leaguesPath, "*.lgf");

                foreach (var file in files)
                {
                    Index.Add(new League(file));
                }
            }
            catch (System.Exception ex)
            {
                // A failure while listing or loading stops the loop and is logged; leagues added
                // before it stay in Index.
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }
    }
}
