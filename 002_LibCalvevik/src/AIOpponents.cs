/*
 * Keeps a shared static list of AI opponents, rebuilt by Load from each .adp file in a folder. A
 * missing folder leaves it empty, and since each AIOpponent logs its own parse errors, a bad file
 * is still added with default fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public static class AIOpponents
    {
        public static List<AIOpponent> Index = new List<AIOpponent>();
        public static void Load(string aiOpponentsPath)
        {
            Index.Clear();
            if (!Directory.Exists(aiOpponentsPath))
                return;
            try
            {
                foreach (string filePath in Directory.EnumerateFiles(aiOpponentsPath, "*.adp"))
                {
                    Index.Add(new AIOpponent(filePath));
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message ?? "");
            }
        }
    }
}
