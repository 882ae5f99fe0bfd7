/*
 * Loads a binary table of doubles with nine rows: a 32-bit count n comes first, then n groups of
 * nine 32-bit ints, and each group fills one column. The path constructor stores the path and
 * parses at once. Any read or open failure is logged, and W is left null on a fresh object.
 */
using Extensions;
using System;
using System.IO;
using System.Reflection;

namespace LibCalvevik
{
    public class AI
    {
        public string FilePath { get; set; }

        /// <summary>
        /// Raw data.
        /// </summary>
        public double[,] W { get; set; }

        public AI()
        {
        }

        public AI(string path)
        {
            FilePath = path;
            Parse();
        }

        private void Parse()
        {
            try
            {
                using (BinaryReader br = new BinaryReader(File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    int n = br.ReadInt32();
                    // The table is filled in a local copy, so a file that ends partway leaves the
                    // W property unchanged instead of half filled. A negative n makes this
                    // allocation throw, and the catch logs it.
                    double[,] W = new double[9, n];

                    for (int i = 0; i < n; i++)
                    {
                        W[0, i] = br.ReadInt32();
                        W[1, i] = br.ReadInt32();
                        W[2, i] = br.ReadInt32();
                        W[3, i] = br.ReadInt32();
                        W[4, i] = br.ReadInt32();
                        W[5, i] = br.ReadInt32();
                        W[6, i] = br.ReadInt32();
                        W[7, i] = br.ReadInt32();
                        W[8, i] = br.ReadInt32();
                    }
                    this.W = W;
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }
    }
}
