using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// Global state shared by the whole process: the loaded profiles, a display name to file name
    /// map (names match without regard to case), and the default and active profile.
    /// </summary>
    public static class Profiles
    {
        public const string PROFILES_CONF = "profiles.conf";
        public static List<Profile> Index = new List<Profile>();
        public static Dictionary<string, string> profileNames = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        public static Profile defaultProfile;
        public static Profile activeProfile;
        public const string DEFAULT_PROFILE_NAME = "calvevik";

        /// <summary>
        /// Clears the index, name map and default profile before anything else, so a missing
        /// folder leaves them empty. activeProfile is not cleared; the caller sets it.
        /// </summary>
        public static void Load(string profilesPath)
        {
            profileNames.Clear();
            Index.Clear();
            defaultProfile = null;
            if (!Directory.Exists(profilesPath))
            {
                return;
            }

            try
            {
                string profileNamesPath = profilesPath + "\\" + PROFILES_CONF;
                if (File.Exists(profileNamesPath))
                {
                    foreach (string s in File.ReadAllLines(profileNamesPath))
                    {
                        // Lines without a tab are skipped. Only the first two fields are used, and
                        // a line whose file no longer exists is dropped.
                        if (s.Contains('\t'))
                        {
                            string[] split = s.Split('\t');
                            string profileName = split[0];
                            string fileName = split[1];
                            // A display name already in the map, in any case, keeps its first
                            // file; the later file is named as an unlisted one below.
                            if (File.Exists(profilesPath + "\\" + fileName) && !profileNames.ContainsKey(profileName))
                            {
                                profileNames.Add(profileName, fileName);
                            }
                        }
                    }
                }

                // Every .cfg file becomes a profile, even when profiles.conf does not list it.
                foreach (string profilePath in Directory.EnumerateFiles(profilesPath, "*.cfg"))
                {
                    Profile profile = new Profile(profilePath);
                    FileInfo fileInfo = new FileInfo(profilePath);
                    string profileName = null;
                    if (profileNames.ContainsValue(fileInfo.Name))
                    {
                        // Where several names point to the same file, the first one found wins.
                        profileName = profileNames.Where(item => item.Value == fileInfo.Name).FirstOrDefault().Key;
                    }
                    else
                    {
                        // Unlisted files get a name made from the player name and file name, with
                        // a counter added until it is free; e.g. "Ace_calvevik", then
                        // "Ace_calvevik1".
                        string baseName = profile.PlayerName + "_" + Path.GetFileNameWithoutExtension(profilePath);
                        int i = 0;
                        do
                        {
                            profileName = i == 0 ? baseName : $"{baseName}{i}";
                            i++;
                        } while (profileNames.ContainsKey(profileName));

                        profileNames.Add(profileName, Path.GetFileName(profilePath));
                    }
                    profile.ProfileName = profileName;
                    Index.Add(profile);

                    // The file named calvevik.cfg, in any case, becomes the default profile.
                    if (Path.GetFileNameWithoutExtension(profilePath).EqualsNoCase(DEFAULT_PROFILE_NAME))
                    {
                        defaultProfile = profile;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Message(MethodBase.GetCurrentMethod(), e.Message ?? "");
            }
        }

        /// <summary>
        /// Writes the name map, not the index; call UpdateProfileNames first so renamed profiles
        /// are included. The path comes from Game.ProfilesFolder, not from the path passed to Load.
        /// </summary>
        public static void WriteProfilesConf()
        {
            List<string> profileNamesConfLines = new List<string>();
            foreach (KeyValuePair<string, string> entry in profileNames)
            {
                profileNamesConfLines.Add(entry.Key + "\t" + entry.Value);
            }
            File.WriteAllLines(Game.ProfilesFolder + "\\" + PROFILES_CONF, profileNamesConfLines);
        }

        public static void UpdateProfileNames()
        {
            profileNames.Clear();
            foreach (Profile profile in Index)
            {
                // Two profiles whose names differ only in case make Add throw, and the map is left
                // partly rebuilt.
                profileNames.Add(profile.ProfileName, Path.GetFileName(profile.FilePath));
            }
        }
    }
}
