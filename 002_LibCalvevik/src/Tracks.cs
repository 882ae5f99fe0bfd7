using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// Process-wide list of the installed tracks, rebuilt by Load, and the game's own track codes.
    /// </summary>
    public static class Tracks
    {
        private const int DEFAULT_LAPS = 5;

        public static List<Track> Index = new List<Track>();

        /// <summary>
        /// Track codes of the game's own track set, as hiscore ids and the hub name them; a
        /// trailing "R" is the reversed track.
        /// </summary>
        public static List<string> diceTracks { get; } = new List<string>() {
            "Goldbridge", "GoldbridgeR",
            "Atlantika", "AtlantikaR",
            "Ruhrstadt", "RuhrstadtR",
            "RedRock", "RedRockR",
            "NolbyHills", "NolbyHillsR",
            "Olympos", "OlymposR",
            "NeoCity", "NeoCityR",
            "OkkunSpeedway", "OkkunSpeedwayR"
        };

        public static void Load(string tracksPath)
        {
            // Cleared first, as in Cars.Load.
            Index.Clear();

            if (!Directory.Exists(tracksPath)) return;
            try {
                foreach (string file in Directory.EnumerateFiles(tracksPath, "*" + FileExtensions.TRK))
                    Index.Add(new Track(file));
                Index.Sort((t1, t2) => t1.Division.CompareTo(t2.Division));
            } catch (Exception e) {
                Log.Message(MethodBase.GetCurrentMethod(), e.Message);
            }
        }

        /// <summary>
        /// The display name of a track code, for example "NolbyHillsR" gives "Nolby Hills
        /// Reverse". The lap digits that end a best race time id are dropped first.
        /// </summary>
        public static string normalizedTrackName(string trackCode)
        {
            string code = trackCode.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            bool reverse = code.Length > 1 && code.EndsWithCaseIns("R");
            string baseCode = reverse ? code.Substring(0, code.Length - 1) : code;
            string name = diceTracks.FirstOrDefault(t => t.EqualsNoCase(baseCode)) ?? baseCode;
            name = string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
            return reverse ? name + " Reverse" : name;
        }

        /// <summary>
        /// The laps the installed track file sets for a track code, or 5 when no loaded track has
        /// that name.
        /// </summary>
        public static int GetTSLDefaultLaps(string trackCode)
        {
            string name = normalizedTrackName(trackCode).Replace(" Reverse", "").Replace(" ", "");
            Track track = Index.FirstOrDefault(t => t.TrackName != null && t.TrackName.Replace(" ", "").EqualsNoCase(name));
            return track != null ? track.Laps : DEFAULT_LAPS;
        }
    }
}
