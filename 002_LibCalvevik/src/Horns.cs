/*
 * Keeps a shared index of horns, rebuilt by Load from every .chf file in a folder, in enumeration
 * order and without sorting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public static class Horns
    {
        public static List<Horn> Index = new List<Horn>();

        public static void Load(string hornsPath)
        {
            Index.Clear();

            if (!Directory.Exists(hornsPath)) return;
            try {
                foreach (string file in Directory.EnumerateFiles(hornsPath, "*.chf"))
                    Index.Add(new Horn(file));
            } catch (Exception e) {
                Log.Message(MethodBase.GetCurrentMethod(), e.Message);
            }
        }

    }
}
