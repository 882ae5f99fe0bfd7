/*
 * Holds a racing league read from config text. League takes its header values from the parsed
 * Settings and rebuilds its LeaguePlayers list by scanning RawConfig line by line: each AIPlayer
 * or HumanPlayer line opens a player, and the key lines after it fill that player in. A player's
 * position in that list is its place in the league: slots 0–1 are division 0, 2–9 division 1,
 * 10–17 division 2 and 18–25 division 3. LeaguePlayer works out its division, standing and car by
 * finding itself by name in its ParentLeague's list. Save writes the league back in the same
 * layout, division by division, then reloads RawConfig and Settings from the written file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Extensions;
using System.Drawing;
using System.Reflection;

namespace LibCalvevik
{
    /// <summary>
    /// A player in a league.
    /// </summary>
    public class LeaguePlayer
    {
        /// <summary>
        /// Matched case-insensitively by PlayerDivision, PlayerStanding and PlayerCar to find this
        /// player in ParentLeague, so two players with the same name both resolve to the later
        /// one's slot.
        /// </summary>
        public string Name { get; set; }    // Player Name [name]

        public string Type { get; set; }    // AIPlayer | HumanPlayer [first]

        public string CarDivision0 { get; set; }    // Fast AI car [second]

        public string CarDivision1 { get; set; }    // Fast Human player car [third]

        public string CarDivision2 { get; set; }    // Slow AI car [fourth]

        public string CarDivision3 { get; set; }    // Slow Human player car [fourth]

        public string CarHorn { get; set; } // Horn filePath [fifth]

        public Color Colour { get; set; }   // Force a colour on the player [sixth]

        public int Score { get; set; }  // Score in league

        public int Wins { get; set; }

        public int Seconds { get; set; }

        public int Thirds { get; set; }

        /// <summary>
        /// Set by Parse to the league that read this player; every position-based property below
        /// dereferences it, so a player built by hand needs it set before those are read.
        /// </summary>
        public League ParentLeague { get; set; }

        /// <summary>
        /// The player's division.
        /// </summary>
        public int PlayerDivision { 
            get
            {
                // Stays -1 if no player in the parent list has this name, which falls through
                // every range below and returns -1.
                int division = -1;

                // The loop does not stop at a match, so the last player with this name decides the
                // slot.
                for (int i = 0; i < ParentLeague.LeaguePlayers.Count; i++)
                {
                    if (ParentLeague.LeaguePlayers[i].Name.EqualsNoCase(Name))
                    {
                        division = i;
                    }
                }

                // The slot ranges give divisions of 2, 8, 8 and 8 players; for example slot 12
                // lies in 10–17 and returns 2, while slots of 26 and above return -1.
                if (division >= 0 && division < 2)
                {
                    return 0;
                }
                else if (division >= 2 && division < 10)
                {
                    return 1;
                }
                else if (division >= 10 && division < 18)
                {
                    return 2;
                }
                else if (division >= 18 && division < 26)
                {
                    return 3;
                }

                return -1;
            }
        }

        /// <summary>
        /// The player's standing.
        /// </summary>
        public int PlayerStanding
        {
            get
            {
                int index = 0;

                for (int i = 0; i < ParentLeague.LeaguePlayers.Count; i++)
                {
                    if (ParentLeague.LeaguePlayers[i].Name.EqualsNoCase(Name))
                    {
                        index = i;
                    }
                }

                // Turns the slot into a 1-based place inside its division by peeling off earlier
                // divisions: slot 20 becomes 18, then 10, then 2, giving standing 3; slot 5
                // becomes 3, giving 4; slot 1 is left alone, giving 2.
                if (index > 1) { index -= 2; }
                if (index > 7) { index -= 8; }
                if (index > 7) { index -= 8; }

                return index + 1;
            }
        }

        /// <summary>
        /// The player's car.
        /// </summary>
        public string PlayerCar
        {
            get
            {
                int division = -1;

                for (int i = 0; i < ParentLeague.LeaguePlayers.Count; i++)
                {
                    if (ParentLeague.LeaguePlayers[i].Name.EqualsNoCase(Name))
                    {
                        division = i;
                    }
                }

                // Uses the same slot ranges as PlayerDivision, but each range returns the matching
                // CarDivision value, so a player in slot 5 (division 1) gets CarDivision1; a name
                // that is not found or a slot past 25 gives an empty string.
                if (division >= 0 && division < 2)
                {
                    return CarDivision0;
                }
                else if (division >= 2 && division < 10)
                {
                    return CarDivision1;
                }
                else if (division >= 10 && division < 18)
                {
                    return CarDivision2;
                }
                else if (division >= 18 && division < 26)
                {
                    return CarDivision3;
                }

                return "";
            }
        }
    }

    /// <summary>
    /// A league object.
    /// </summary>
    public class League : ConfigFile
    {
        public string LeagueName { get; set; }          // Name of league [first]

        public string CreateDate { get; set; }          // Time of league creation, timestamp format [second]

        public int RaceNumber { get; set; }             // Active track number [third]

        public int RacesDone { get; set; }              // Number of completed races in the league [fourth]

        public int LapsDone { get; set; }               // Number of completed laps in the league [fifth]

        public List<LeaguePlayer> LeaguePlayers { get; set; } = new List<LeaguePlayer>();       // Players

        /// <summary>
        /// The human player's division.
        /// </summary>
        public int HumanPlayerDivision
        {
            get
            {
                // Matches on Type rather than Name; if several players are HumanPlayer the last
                // one's slot is used, and with none the result is -1.
                int division = -1;

                for (int i = 0; i < LeaguePlayers.Count; i++)
                {
                    if (LeaguePlayers[i].Type.EqualsNoCase("HumanPlayer"))
                    {
                        division = i;
                    }
                }

                if (division >= 0 && division < 2)
                {
                    return 0;
                }
                else if (division >= 2 && division < 10)
                {
                    return 1;
                }
                else if (division >= 10 && division < 18)
                {
                    return 2;
                }
                else if (division >= 18 && division < 26)
                {
                    return 3;
                }

                return -1;
            }
        }

        /// <summary>
        /// Leaves every property at its default and LeaguePlayers empty; FromScratch and CopyOf
        /// fill it in themselves.
        /// </summary>
        public League()
        {
        }

        /// <summary>
        /// Settings must be loaded before Parse, because Parse reads its header values through
        /// GetSettingValue.
        /// </summary>
        public League(string filePath)
        {
            FilePath = filePath;

            Settings = ParseSettings();

            Parse();
        }

        /// <summary>
        /// Re-reads a league whose RawConfig was set from outside; with no RawConfig it does
        /// nothing and the current values stay.
        /// </summary>
        public void ParseRawConfig()
        {
            if (RawConfig == null) { return; }

            Settings = ParseSettingsFromString(RawConfig);

            Parse();
        }

        /// <summary>
        /// Header values come from Settings while players come from scanning RawConfig directly, so
        /// both must reflect the same text before this runs.
        /// </summary>
        private void Parse()
        {
            try
            {
                LeagueName = GetSettingValue("LeagueName");
                CreateDate = GetSettingValue("CreateDate");
                RaceNumber = GetSettingValue("RaceNumber").ToInt();
                RacesDone = GetSettingValue("RacesDone").ToInt();
                LapsDone = GetSettingValue("LapsDone").ToInt();

                // Clearing first lets Parse run more than once without duplicating players.
                LeaguePlayers.Clear();

                // Holds the player currently being filled; a car, colour or score line before any
                // player line hits this null and throws, and the catch below logs it, leaving only
                // the players read so far.
                var leaguePlayer = default(LeaguePlayer);

                var lines = RawConfig.Split('\n');

                foreach (var line in lines)
                {
                    var thisLine = line.Trim().IgnoreComments().FlattenWhitespace();

                    // Lines without a space are skipped, so a key with no value leaves its field
                    // untouched.
                    if (thisLine.Length > 0 && thisLine.Contains(" "))
                    {
                        // Keys not matched below, such as the header keys already read from
                        // Settings, fall through and are ignored.
                        var key = thisLine.BeforeSpace();
                        var rest = thisLine.AfterSpace();

                        // Type and name share one line, e.g. "AIPlayer Alpha" gives key AIPlayer
                        // and Name Alpha; players are appended in file order, and that order fixes
                        // their division slots.
                        if (key.EqualsNoCase("AIPlayer") || key.EqualsNoCase("HumanPlayer"))
                        {
                            // Add new player
                            leaguePlayer = new LeaguePlayer();

                            leaguePlayer.Name = rest;
                            leaguePlayer.Type = key;
                            leaguePlayer.ParentLeague = this;

                            LeaguePlayers.Add(leaguePlayer);
                        }
                        else if (key.EqualsNoCase("CarDivision0"))
                        {
                            leaguePlayer.CarDivision0 = rest;
                        }
                        else if (key.EqualsNoCase("CarDivision1"))
                        {
                            leaguePlayer.CarDivision1 = rest;
                        }
                        else if (key.EqualsNoCase("CarDivision2"))
                        {
                            leaguePlayer.CarDivision2 = rest;
                        }
                        else if (key.EqualsNoCase("CarDivision3"))
                        {
                            leaguePlayer.CarDivision3 = rest;
                        }
                        else if (key.EqualsNoCase("Colour"))
                        {
                            leaguePlayer.Colour = rest.ToColor();
                        }
                        else if (key.EqualsNoCase("CarHorn"))
                        {
                            leaguePlayer.CarHorn = rest;
                        }
                        else if (key.EqualsNoCase("Score"))
                        {
                            leaguePlayer.Score = rest.ToInt();
                        }
                        else if (key.EqualsNoCase("Wins"))
                        {
                            leaguePlayer.Wins = rest.ToInt();
                        }
                        else if (key.EqualsNoCase("Seconds"))
                        {
                            leaguePlayer.Seconds = rest.ToInt();
                        }
                        else if (key.EqualsNoCase("Thirds"))
                        {
                            leaguePlayer.Thirds = rest.ToInt();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so the caller may get a League that is only
                // partly filled.
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }

        public string Save()
        {
            // Writes back over the current FilePath, encrypted by default.
            return Save(FilePath, OutputType.Encrypted);
        }

        /// <summary>
        /// Save the league.
        /// </summary>
        /// <param name="outputPath"></param>
        /// <param name="outputType"></param>
        /// <returns></returns>
        public string Save(string outputPath, OutputType outputType = OutputType.Encrypted)
        {
            // The text is built from the properties, not from RawConfig, so edits made to the
            // properties are what get saved.
            var leagueFile = CreateFromTemplate();

            SaveToFile(leagueFile, outputPath, outputType);

            // Later saves made without a path then go to this new location.
            FilePath = outputPath;

            // Update in-memory raw config
            RawConfig = ReadFileContents();
            // Refreshed from the file just written so that RawConfig and Settings agree with the
            // properties; LeaguePlayers is not rebuilt here because it already matches what was
            // written.
            Settings = ParseSettingsFromString(RawConfig);

            return leagueFile;
        }

        /// <summary>
        /// Writes RawConfig unchanged back to FilePath, encrypted.
        /// </summary>
        public string SaveRaw()
        {
            return SaveRaw(FilePath, OutputType.Encrypted);
        }

        public string SaveRaw(string outputPath, OutputType outputType = OutputType.Encrypted)
        {
            // This writes RawConfig as-is and leaves the parsed properties unchanged; SaveToFile
            // moves FilePath to outputPath.
            var leagueFile = RawConfig;

            SaveToFile(leagueFile, outputPath, outputType);

            return leagueFile;
        }

        /// <summary>
        /// Lays out the same keys Parse reads, with each key and value separated by tabs.
        /// </summary>
        private string CreateFromTemplate()
        {
            var leagueFile = "";

            // Copyright.
            leagueFile += "//" + "\t" + "LeagueFile" + "\n";
            leagueFile += "//" + "\t" + "(C) Copyright Digital Illusions CE AB 1998" + "\n";
            leagueFile += "\n";

            leagueFile += "//---------- League ---------" + "\n";
            leagueFile += "LeagueName" + "\t\t" + LeagueName + "\n";
            leagueFile += "CreateDate" + "\t\t" + CreateDate + "\n";

            leagueFile += string.Format("RaceNumber{0}{1}\n", "\t\t", RaceNumber);
            leagueFile += string.Format("RacesDone{0}{1}\n", "\t\t", RacesDone);
            leagueFile += string.Format("LapsDone{0}{1}\n", "\t\t", LapsDone);

            leagueFile += "\n";
            leagueFile += "\n";

            // Players are written only when exactly 26 are present, the total of the four
            // divisions; with any other count the file holds the header alone.
            if (LeaguePlayers.Count == 26)
            {
                // Players.
                leagueFile += "//---------- Players --------" + "\n";
                leagueFile += "\n";

                leagueFile += "//---------- Division 0 --------" + "\n";
                // Writing slots in order under division headings keeps each player's index, so
                // reloading puts every player back in the same division and standing.
                for (int i = 0; i < 2; i++)
                {
                    leagueFile += GetLeaguePlayerChunk(LeaguePlayers[i]);
                }

                leagueFile += "\n";
                leagueFile += "//---------- Division 1 --------" + "\n";
                for (int i = 2; i < 10; i++)
                {
                    leagueFile += GetLeaguePlayerChunk(LeaguePlayers[i]);
                }

                leagueFile += "\n";
                leagueFile += "//---------- Division 2 --------" + "\n";
                for (int i = 10; i < 18; i++)
                {
                    leagueFile += GetLeaguePlayerChunk(LeaguePlayers[i]);
                }

                leagueFile += "\n";
                leagueFile += "//---------- Division 3 --------" + "\n";
                for (int i = 18; i < 26; i++)
                {
                    leagueFile += GetLeaguePlayerChunk(LeaguePlayers[i]);
                }

                leagueFile += "\n";
            }

            return leagueFile;
        }

        private string GetLeaguePlayerChunk(LeaguePlayer leaguePlayer)
        {
            // Starts with the Type line so that Parse opens a new player there, then lists the
            // fields under the keys Parse recognises; Colour is turned into text with ToSetting so
            // that ToColor can read it back.
            var chunk = "";

            chunk += leaguePlayer.Type + "\t\t" + leaguePlayer.Name + "\n";
            chunk += "CarDivision0" + "\t\t" + leaguePlayer.CarDivision0 + "\n";
            chunk += "CarDivision1" + "\t\t" + leaguePlayer.CarDivision1 + "\n";
            chunk += "CarDivision2" + "\t\t" + leaguePlayer.CarDivision2 + "\n";
            chunk += "CarDivision3" + "\t\t" + leaguePlayer.CarDivision3 + "\n";
            chunk += "Colour" + "\t\t" + leaguePlayer.Colour.ToSetting() + "\n";
            chunk += "CarHorn" + "\t\t" + leaguePlayer.CarHorn + "\n";
            chunk += string.Format("Score{0}{1}\n", "\t\t", leaguePlayer.Score);
            chunk += string.Format("Wins{0}{1}\n", "\t\t", leaguePlayer.Wins);
            chunk += string.Format("Seconds{0}{1}\n", "\t\t", leaguePlayer.Seconds);
            chunk += string.Format("Thirds{0}{1}\n", "\t\t", leaguePlayer.Thirds);

            return chunk;
        }

        public static League FromScratch()
        {
            // Gives a league with no players and no RawConfig, so HumanPlayerDivision returns -1
            // and Save writes only the header.
            var league = new League();

            league.LeagueName = "NewLeague";

            return league;
        }

        /// <summary>
        /// Make a new object from another object.
        /// </summary>
        /// <param name="template"></param>
        /// <returns></returns>
        public static League CopyOf(League template)
        {
            // Players are not copied; Parse rebuilds them from the same RawConfig, so they are new
            // objects whose ParentLeague is the copy.
            var league = new League();

            var newDict = new Dictionary<string, List<string>>();

            foreach (var item in template.Settings)
            {
                // Each settings list is copied into a new list, so changing the copy's Settings
                // does not touch the template's.
                newDict.Add(item.Key, item.Value.ToArray().ToList());
            }

            // Copy settings
            league.Settings = newDict;
            // Parse reads the players from the raw text.
            league.RawConfig = template.RawConfig;

            // Parse settings
            league.Parse();

            // Set after Parse, which would otherwise restore the template's name from Settings;
            // FilePath is not copied and stays unset.
            league.LeagueName = "NewLeague";

            return league;
        }
    }
}
