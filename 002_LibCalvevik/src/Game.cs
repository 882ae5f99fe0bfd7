/*
 * Holds static settings for one game install. Folder paths are built by adding fixed subpaths to
 * Folder, and the hiscore and address-book folders come from the active profile when one is set.
 * It also holds the race-mode codes and the table that turns finishing positions into points, and
 * it starts or detects the motor.exe process.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace LibCalvevik
{
    public static class Game
    {
        public static Dictionary<string, string> RaceModes { get; set; } = new Dictionary<string, string>
        {
            { "Best Lap", "BLMM" },
            { "Best Race", "BRMM" },
            { "Single Race Easy", "SREM" },
            { "Single Race Medium", "SRMM" },
            { "Single Race Hard", "SRHM" }
        };

        /// <summary>
        /// Positions 1 to 8 score 12, 10, 8, 6, 4, 3, 2 and 1; positions 9 to 12 and -1 (DNF) score
        /// nothing.
        /// </summary>
        public static Dictionary<int, int> PointScale { get; set; } = new Dictionary<int, int>
        {
            {  1, 12 },
            {  2, 10 },
            {  3, 8 },
            {  4, 6 },
            {  5, 4 },
            {  6, 3 },
            {  7, 2 },
            {  8, 1 },
            {  9, 0 },
            { 10, 0 },
            { 11, 0 },
            { 12, 0 },
            {-1, 0 } // For DNF.
        };

        private const string DEFAULT_HISCORES_PATH = @"HiScores\";
        private const string DEFAULT_ADDRESSBOOK_PATH = @"AddressBook\";

        /// <summary>
        /// Folder must be set before any path below is read; while it is null the paths start with
        /// a bare backslash, such as "\motor.exe".
        /// </summary>
        public static string Folder { get; set; }
        public static string Version { get; set; }

        public static string ExePath { get { return Folder + @"\motor.exe"; } }

        /// <summary>
        /// With Folder "C:\Game" and no active profile, this gives "C:\Game\HiScores\", keeping the
        /// default's trailing backslash.
        /// </summary>
        public static string HiScoresFolder { get { return Folder + @"\" + (Profiles.activeProfile?.HiscoresPath ?? DEFAULT_HISCORES_PATH); } }

        public static string AddressbookFolder { get { return Folder + @"\" + (Profiles.activeProfile?.AddressBookPath ?? DEFAULT_ADDRESSBOOK_PATH); } }

        public static string GhostsFolder { get { return Folder + @"\Demos"; } }

        /// <summary>
        /// Profiles, cars, tracks and controller setups all share the same Game subfolder.
        /// </summary>
        public static string ProfilesFolder { get { return Folder + @"\Game"; } }
        public static string CarsFolder { get { return Folder + @"\Game"; } }
        public static string TracksFolder { get { return Folder + @"\Game"; } }
        public static string ControllerSetupsFolder { get { return Folder + @"\Game"; } }
        public static string HornsFolder { get { return Folder + @"\Sounds\CarHorns"; } }
        public static string SoundsFolder { get { return Folder + @"\Sounds"; } }


        public static string AIOpponentsFolder { get { return Folder + @"\League\Profiles"; } }

        public static string LeaguesFolder { get { return Folder + @"\League"; } }

        public static string MaterialsFile { get { return Folder + @"\Data\Material.mat"; } }

        public static string MoviesFiles { get { return Folder + @"\Movies\movies.pak"; } }

        public static int PointsFor(int position)
        {
            int val = 0;
            // TryGetValue sets val to 0 when the key is missing, so unlisted positions such as 0
            // or 13 score 0.
            PointScale.TryGetValue(position, out val);
            return val;
        }

        /// <summary>
        /// Returns whether motor.exe is running.
        /// </summary>
        public static bool IsRunning()
        {
            // Process names are matched without the .exe extension, so "motor" finds motor.exe.
            return Process.GetProcessesByName("motor").Length > 0;
        }

        public static void JoinLobby(string ipAddress, int port)
        {
            // The game receives "host:port" as its only argument.
            Run(string.Format("{0}:{1}", ipAddress, port));
        }

        /// <summary>
        /// Runs the game in a new process.
        /// </summary>
        /// <param name="args">The arguments for the game executable.</param>
        public static void Run(string args = "")
        {
            Shell.Run(Folder + @"\motor.exe", args, false);
        }
    }
}
