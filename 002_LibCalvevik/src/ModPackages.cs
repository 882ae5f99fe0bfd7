/*
 * Keeps the list of mod packages found in a folder and marks each one installed or not by checking
 * the disk as it loads.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;

namespace LibCalvevik
{
    public static class ModPackages
    {
        /// <summary>
        /// Read by the undo checks to find other installed packages.
        /// </summary>
        public static List<ModPack> Index { get; set; } = new List<ModPack>();

        /// <summary>
        /// Loads (instantiates) all .mhpk mod packages in the folder provided in the modsPath parameter.
        /// </summary>
        public static void Load(string modsPath)
        {
            Index.Clear();
            if (!Directory.Exists(modsPath))
                return;
            try
            {
                foreach (string filename in Directory.EnumerateFiles(modsPath, "*.mhpk"))
                {
                    ModPack pack = new ModPack(filename);
                    pack.Installed = pack.IsInstalled();
                    Index.Add(pack);
                }
            }
            catch (Exception ex)
            {
                // An exception ends enumeration and is only logged. Packages loaded before it stay
                // in Index, and later files are skipped.
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }
    }
}
