using System;
using System.Drawing;
using System.Reflection;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// A track loaded from a .trk config file. The values are read from the parsed settings; the
    /// file is written back only as its raw text.
    /// </summary>
    public class Track : ConfigFile
    {
        private Bitmap menuImage;

        public int ID { get; set; }
        public string TrackName { get; set; }
        public int CDTrack { get; set; }
        public int Division { get; set; }
        public int Laps { get; set; }
        public string Location { get; set; }
        public string Length { get; set; }
        public string LengthUS { get; set; }
        public string BasePath { get; set; }
        public string FileName { get; set; }
        public string CollisionName { get; set; }
        public string TexturePath { get; set; }
        public string SplineName { get; set; }
        /// <summary>
        /// The sky image, relative to Game.Folder.
        /// </summary>
        public string BackgroundName { get; set; }
        public Color TopColour { get; set; }
        public Color BottomColour { get; set; }
        /// <summary>
        /// The high-colour texture pack, relative to Game.Folder.
        /// </summary>
        public string Tex1Path { get; set; }
        /// <summary>
        /// The palettized texture pack, relative to Game.Folder.
        /// </summary>
        public string Tex2Path { get; set; }

        /// <summary>
        /// Loaded from the track's _menuimg.tga on first read, like Car.MenuImage.
        /// </summary>
        public Bitmap MenuImage
        {
            get
            {
                if (menuImage == null)
                {
                    menuImage = new TGA(Game.Folder + @"\" + TexturePath + @"\Data\_menuimg.tga").Image;
                }

                return menuImage;
            }
        }

        public Track(string filePath)
        {
            FilePath = filePath;
            Settings = ParseSettings();
            Parse();
        }

        /// <summary>
        /// As in Car, the first missing or malformed setting stops parsing and is only logged.
        /// </summary>
        private void Parse()
        {
            try
            {
                ID = GetSettingValue("ID").ToInt();
                TrackName = GetSettingValue("TrackName");
                CDTrack = GetSettingValue("CDTrack").ToInt();
                Division = GetSettingValue("Division").ToInt();
                Laps = GetSettingValue("Laps").ToInt();
                Location = GetSettingValue("Location");
                Length = GetSettingValue("Length");
                LengthUS = GetSettingValue("LengthUS");
                BasePath = GetSettingValue("BasePath");
                FileName = GetSettingValue("FileName");
                CollisionName = GetSettingValue("CollisionName");
                TexturePath = GetSettingValue("TexturePath");
                SplineName = GetSettingValue("SplineName");
                BackgroundName = GetSettingValue("BackgroundName");
                TopColour = GetSettingValue("TopColour").ToColor();
                BottomColour = GetSettingValue("BottomColour").ToColor();
                Tex1Path = GetSettingValue("Tex1Path");
                Tex2Path = GetSettingValue("Tex2Path");
            }
            catch (Exception e)
            {
                Log.Message(MethodBase.GetCurrentMethod(), e.Message);
            }
        }

        public string SaveRaw()
        {
            return SaveRaw(FilePath);
        }

        /// <summary>
        /// Writes RawConfig unchanged, encrypted unless told otherwise, as Car.SaveRaw does.
        /// </summary>
        public string SaveRaw(string outputPath, OutputType outputType = OutputType.Encrypted)
        {
            SaveToFile(RawConfig, outputPath, outputType);
            return RawConfig;
        }
    }
}
