namespace LibCalvevik
{
    public static class FileDialogFilters
    {
        public const string All = "All files (*.*)|*.*";
        public const string Highscores = "Calvevik Highscores (*.cl;*.cr;*.mhi)|*.cl;*.cr;*.mhi";
        public const string Ghosts = "Calvevik Ghosts (*.mde)|*.mde";
        public const string MoviePacks = "Calvevik Movie Packs (*.pak)|*.pak";
        public const string TexturePacks = "Calvevik Texture Packs (*.pdi)|*.pdi";
        public const string Horns = "Calvevik Horns (*.chf)|*.chf";
        public const string Leagues = "Calvevik Leagues (*.lgf)|*.lgf";
        public const string Bookmarks = "Calvevik Server Bookmarks (*.npc)|*.npc";
        public const string ModPacks = "Calvevik Mod Packages (*.mhpk)|*.mhpk";
        public const string Backups = "Calvevik Backups (*.mhbak)|*.mhbak";

        //other filters
        public const string ColorTables = "Color Tables (*.act)|*.act";
        public const string SmackerVideo = "Smacker videos (*.smk)|*.smk";
        public const string Targa = "TGA files (*.tga)|*.tga";
        public const string IFF = "IFF textures (*.iff)|*.iff";
        public const string JPG = "Image files (*.jpg)|*.jpg";
        public const string WaveAudio = "PCM Audio files (*.wav)|*.wav";
        public const string ZIP = "Zip files (*.zip)|*.zip";
        public const string Images = "Image files (*.jpg;*.png;*.gif;*.tga)|*.jpg;*.png;*.gif;*.tga";

    }
}
