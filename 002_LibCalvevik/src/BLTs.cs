/*
 * Keeps a case-insensitive index of best-lap records from the *.cl files in a folder, keyed by
 * lower-cased file name. Load clears the index and fills it from one folder, and LoadFolder adds
 * further folders. When two files share a key, the faster time wins. AddedNewBLT is raised each
 * time a record is added or replaces another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public static class BLTs
    {
        public static EventHandler AddedNewBLT;
        public static Dictionary<string, BLT> Index = new Dictionary<string, BLT>();

        public static BLT GetBLT(string highScoreID)
        {
            // Lower-casing matches the keys that LoadFile stores, so "OVAL2" and "oval2" find the
            // same record.
            if (!Index.ContainsKey(highScoreID.ToLower()))
                return null;
            return Index[highScoreID.ToLower()];
        }

        public static void Load(string folderPath)
        {
            Index.Clear();
            LoadFolder(folderPath);
        }

        public static void LoadFolder(string folderPath)
        {
            if (!Directory.Exists(folderPath))
                return;

            try
            {
                // An exception while enumerating stops the remaining files from loading; it is
                // logged, not thrown.
                foreach (string filePath in Directory.EnumerateFiles(folderPath, "*.cl"))
                    LoadFile(filePath);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }

        public static BLT LoadFile(string filePath)
        {
            BLT blt = new BLT(filePath);
            string id = Path.GetFileNameWithoutExtension(filePath);
            id = id.ToLower();
            if (Index.ContainsKey(id)) // Keep only the faster of the two.
            {
                // A tie keeps the record already indexed, and null tells the caller that nothing
                // changed and no event was raised.
                if (blt.Time >= Index[id].Time)
                    return null;
                Index[id] = blt;
            }
            else
            {
                Index.Add(id, blt);
            }
            AddedNewBLT?.Invoke(typeof(BLTs), EventArgs.Empty);
            return blt;
        }
    }
}
