/*
 * Keeps a shared static list of server bookmarks, rebuilt by Load from each .npc file in a folder.
 * The list is cleared first, so a missing folder leaves it empty; an enumeration error keeps the
 * bookmarks added so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public static class ServerBookmarks
    {
        public static List<ServerBookmark> Index { get; set; } = new List<ServerBookmark>();
        public static void Load(string serverBookmarkPath)
        {
            Index.Clear();
            if (!Directory.Exists(serverBookmarkPath))
                return;
            try
            {
                foreach (string filePath in Directory.EnumerateFiles(serverBookmarkPath, "*.npc"))
                {
                    Index.Add(new ServerBookmark(filePath));
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message ?? "");
            }
        }
    }
}
