/*
 * Holds dot-prefixed file extensions as string constants, one per format, most matching a pattern
 * in the FileDialogFilters strings alongside others such as temporary, configuration, car and
 * track files; values are lowercase and used as written, since nothing here normalises case.
 */
namespace LibCalvevik
{
    public static class FileExtensions
    {
        public const string ZIP = ".zip";
        public const string JPG = ".jpg";
        public const string TMP = ".tmp";
        public const string WAV = ".wav";
        public const string TGA = ".tga";
        public const string IFF = ".iff";
        public const string PAK = ".pak";
        public const string PDI = ".pdi";
        public const string SMK = ".smk";
        public const string MDE = ".mde";
        public const string CL = ".cl";
        public const string CR = ".cr";
        public const string MHI = ".mhi";
        public const string CHF = ".chf";
        public const string NPC = ".npc";
        public const string CLO = ".clo";
        public const string CFG = ".cfg";
        public const string ADP = ".adp";
        public const string CAR = ".car";
        public const string TRK = ".trk";
        public const string LGF = ".lgf";
    }
}
