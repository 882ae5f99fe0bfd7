/*
 * Reads a best-race record, a binary file of 32-bit millisecond ints, into a total race time and a
 * list of BLT laps, each holding its checkpoint times in seconds. Progress is reported through the
 * static StatusChanged event as text messages inside LoadingEventArgs. Parse and Save log failures
 * and return false.
 */
using Extensions;
using System;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public class BRT : Race
    {
        public static event EventHandler StatusChanged;

        private static void SetStatus(string status)
        {
            LoadingEventArgs e = new LoadingEventArgs(status);
            StatusChanged?.Invoke(typeof(HiScores), e);
        }

        public string FilePath { get; set; }

        public string HiscoreID
        {
            get { return Path.GetFileNameWithoutExtension(FilePath); }
        }

        public string TrackName
        {
            // Drops the two-digit lap count that ends the name, so "oval03" gives "oval". A name
            // shorter than two characters throws.
            get { return HiscoreID.Substring(0, HiscoreID.Length - 2); } // The last two chars are a number indentifying the number of laps taken in the race.
        }

        public BRT()
        {
        }

        public BRT(string filePath)
        {
            FilePath = filePath;
            Parse();
        }

        private bool Parse()
        {
            // A missing file returns false before any status message is sent.
            if (!File.Exists(FilePath))
                return false;

            try
            {
                SetStatus(string.Format("Loading {0}...", HiscoreID));
                using (var input = File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var br = new BinaryReader(input))
                {
                    // The first int is skipped; reading starts with the total race time.
                    br.BaseStream.Seek(4, SeekOrigin.Begin);
                    Time = br.ReadInt32().MillisecondsToSeconds();
                    // There are 26 fixed lap slots of five ints each (a lap time and four
                    // checkpoint times), so a full read covers 4 + 4 + 26 × 20 = 528 bytes.
                    for (int i = 0; i < 26; i++)
                    {
                        BLT lap = new BLT();
                        lap.Time = br.ReadInt32().MillisecondsToSeconds();
                        for (int c = 0; c < 4; c++)
                        {
                            decimal cpTime = br.ReadInt32().MillisecondsToSeconds();
                            // Zero slots mark unused checkpoints and are dropped.
                            if (cpTime > 0)
                                lap.Checkpoints.Add(cpTime);
                        }
                        // Sorted ascending, so checkpoints come out in time order whatever order
                        // they were stored in.
                        lap.Checkpoints.Sort();
                        // Slots with no time are not laps, so laps ends up holding only the laps
                        // that were driven.
                        if (lap.Time > 0)
                            laps.Add(lap);
                    }
                }
                SetStatus(string.Format("Loaded {0}.", HiscoreID));
                return true;
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
            return false;
        }

        public bool Save()
        {
            return Save(FilePath);
        }

        public bool Save(string outputPath)
        {
            try
            {
                SetStatus(string.Format("Saving {0}...", HiscoreID));
                using (var output = File.Open(outputPath, FileMode.Create, FileAccess.Write))
                using (var bw = new BinaryWriter(output))
                {
                    bw.Write(0); // Don't know what this is.
                }
                SetStatus(string.Format("Saved {0}.", HiscoreID));
                return true;
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
            return false;
        }
    }
}
