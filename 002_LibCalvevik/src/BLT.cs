/*
 * Reads and writes a single best-lap record. The file is a run of 32-bit millisecond ints: the lap
 * time, two unused ints and two checkpoint slots, turned to and from decimal seconds by the
 * Extensions helpers. Loading and saving raise paired before and after events. Failures are logged
 * and reported as false instead of thrown. A file name ending in R marks a reversed track, and for
 * those the two stored checkpoints are swapped on both read and write.
 */
using Extensions;
using System;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public class BLT : Lap
    {
        public event EventHandler Loading;
        public event EventHandler Loaded;
        public event EventHandler Saving;
        public event EventHandler Saved;

        public string FilePath { get; set; }

        /// <summary>
        /// The file name without its extension, so "Oval2R.cl" gives "Oval2R"; TrackName returns
        /// this same string.
        /// </summary>
        public string HiscoreID { get { return Path.GetFileNameWithoutExtension(FilePath); } }

        public string TrackName { get { return HiscoreID; } }

        public BLT()
        {
        }

        /// <summary>
        /// Parse's result is dropped here, so a missing or unreadable file just leaves an empty lap
        /// with no checkpoints.
        /// </summary>
        public BLT(string filePath)
        {
            FilePath = filePath;
            Parse();
        }

        private bool Parse()
        {
            // A missing file returns before Loading is raised, so no event fires at all.
            if (!File.Exists(FilePath))
                return false;

            try
            {
                Loading?.Invoke(this, EventArgs.Empty);
                using (var input = File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var br = new BinaryReader(input))
                {
                    Time = br.ReadInt32().MillisecondsToSeconds();

                    // The second and third ints are skipped.
                    br.ReadInt32();
                    br.ReadInt32();

                    decimal cpU = br.ReadInt32().MillisecondsToSeconds();
                    decimal cpV = br.ReadInt32().MillisecondsToSeconds();
                    // ToUpper makes the check case-insensitive: "oval2r" and "OVAL2R" both count
                    // as reversed.
                    bool isReverse = Path.GetFileNameWithoutExtension(FilePath).ToUpper().EndsWith("R");
                    // A zero or negative second slot is read as empty, so only the first time is
                    // kept.
                    bool isValidCpV = cpV > 0;
                    if (!isValidCpV) // Only one checkpoint is stored.
                    {
                        Checkpoints.Add(cpU);
                    }
                    else if (!isReverse && isValidCpV)
                    {
                        Checkpoints.Add(cpU);
                        Checkpoints.Add(cpV);
                    }
                    else if (isReverse && isValidCpV) // Reversed tracks store the checkpoints in the opposite order.
                    {
                        Checkpoints.Add(cpV);
                        Checkpoints.Add(cpU);
                    }
                }
                // Loaded is raised only after a complete read; an exception after Loading leaves
                // Loading raised without a matching Loaded.
                Loaded?.Invoke(this, EventArgs.Empty);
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
            // An object built with the empty constructor has no path and cannot be saved this way.
            if (FilePath == null)
                return false;

            return Save(FilePath);
        }

        public bool Save(string outputFilePath)
        {
            try
            {
                Saving?.Invoke(this, EventArgs.Empty);
                // FileMode.Create truncates an existing file, so the old record is replaced in
                // full.
                using (var output = File.Open(outputFilePath, FileMode.Create, FileAccess.Write))
                using (var bw = new BinaryWriter(output))
                {
                    bw.Write(this.Time.SecondsToMilliseconds());

                    // Zeros fill the two slots that Parse skips, so the checkpoints land at the
                    // same offsets that Parse reads.
                    bw.Write(0);
                    bw.Write(0);

                    // Reversal is judged from the output name, so saving under a name with or
                    // without a trailing R changes the order the checkpoints are written in.
                    bool isReverse = Path.GetFileNameWithoutExtension(outputFilePath).ToUpper().EndsWith("R");
                    // With two or more checkpoints, only the first two are written. With none, the
                    // other branches index Checkpoints[0], which throws; the catch logs it and
                    // Save returns false after the file has already been created.
                    bool isOneCheckpoint = Checkpoints.Count == 1;
                    if (isOneCheckpoint)
                    {
                        bw.Write(Checkpoints[0].SecondsToMilliseconds());
                        bw.Write(0);
                    }
                    else if (!isReverse && !isOneCheckpoint)
                    {
                        bw.Write(Checkpoints[0].SecondsToMilliseconds());
                        bw.Write(Checkpoints[1].SecondsToMilliseconds());
                    }
                    else if (isReverse && !isOneCheckpoint)
                    {
                        bw.Write(Checkpoints[1].SecondsToMilliseconds());
                        bw.Write(Checkpoints[0].SecondsToMilliseconds());
                    }
                    bw.WriteZeros(16);
                }
                Saved?.Invoke(this, EventArgs.Empty);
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
