/*
 * Keeps a shared index of cars. Load rebuilds it from every .car file in a folder and sorts it by
 * Division. DiceCars is a fixed list of car names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public static class Cars
    {
        public static List<Car> Index = new List<Car>();

        public static List<string> DiceCars { get; } = new List<string>() {
            "Adder Mk2",
            "Resonic",
            "ASC",
            "Python V12",
            "ASC II",
            "R-build 2",
            "Kobra X3",
            "Avalanche",
            "Titan",
            "Serpent",
            "SuperBee",
            "Python Menace",
            "Venom",
            "Dominator"
        };

        public static void Load(string carsPath)
        {
            // The index is cleared first, so a missing folder leaves it empty.
            Index.Clear();

            if (!Directory.Exists(carsPath)) return;
            try {
                foreach (string file in Directory.EnumerateFiles(carsPath, "*.car"))
                    Index.Add(new Car(file));
                Index.Sort((c1, c2) => c1.Division.CompareTo(c2.Division));
            } catch (Exception e) {
                Log.Message(MethodBase.GetCurrentMethod(), e.Message);
            }

        }
    }
}
