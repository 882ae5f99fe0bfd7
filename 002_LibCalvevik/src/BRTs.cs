/*
 * Indexes best-race records from the *.cr files in a folder, keyed by lower-cased file name, which
 * ends in a two-digit lap count. Load replaces the index from one folder and LoadFolder adds to
 * it. LoadFile keeps the faster record when two files share a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public static class BRTs
    {
        public static Dictionary<string, BRT> Index = new Dictionary<string, BRT>();

        public static BRT GetBRT(string trackName, int lapNum)
        {
            // Builds the same key as the file name: ("Oval", 3) gives "oval03". A lap count of 100
            // or more gives three digits and matches no two-digit name.
            string key = string.Format("{0}{1:D2}", trackName.ToLower(), lapNum);
            if (Index.ContainsKey(key))
                return Index[key];
            return null;
        }

        public static void Load(string hiScoresFolder)
        {
            Index.Clear();
            LoadFolder(hiScoresFolder);
        }

        public static void LoadFolder(string path)
        {
            if (!Directory.Exists(path))
                return;

            try
            {
                foreach (string filePath in Directory.EnumerateFiles(path, "*.cr"))
                    LoadFile(filePath);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }

        public static BRT LoadFile(string filePath)
        {
            BRT brt = new BRT(filePath);
            string id = Path.GetFileNameWithoutExtension(filePath);
            id = id.ToLower();
            if (Index.ContainsKey(id))
            {
                // Only a strictly faster time replaces the indexed record; a tie or a slower one
                // keeps it and returns null.
                if (Index[id].Time > brt.Time)
                    Index[id] = brt;
                else
                    return null;
            }
            else
            {
                Index.Add(id, brt);
            }
            return brt;
        }
    }
}
