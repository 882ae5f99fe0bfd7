/*
 * Holds one player configuration and keeps its settings as properties with defaults, filled from a
 * key and value config file and written back as text in a fixed layout. Loading goes through the
 * file constructor: the base class parses the file into Settings, then Parse copies each value
 * into its property and converts numbers, colours and lists on the way. Saving goes through Save,
 * which builds the whole file text from the properties with CreateFromTemplate, writes it and
 * reloads Settings from the written file, while SaveRaw writes RawConfig untouched. FromScratch
 * and CopyOf build profiles without reading a file, and MakeActive records one in Profiles as the
 * active profile.
 */
using System.Drawing;
using System.Collections.Generic;
using static Extensions.ExtensionMethods;
using System;
using System.Linq;
using System.Reflection;

namespace LibCalvevik
{
    public class Profile : ConfigFile
    {
        /// <summary>
        /// Not read from or written to the config file; Profiles.Load sets it from profiles.conf or
        /// a generated name, and FromScratch and CopyOf set it to "NewProfile".
        /// </summary>
        public string ProfileName { get; set; }

        private CarColorScheme colorScheme;

        public string PlayerName { get; set; } = "PlayerName";
        public string AgentLobbyName { get { return "@_" + PlayerName; } }
        private Color playerColor = Color.Black;
        /// <summary>
        /// Raised only by the PlayerColor setter; Parse writes the backing field directly, so
        /// loading a file never raises it.
        /// </summary>
        public event EventHandler PlayerColorChanged;
        public Color PlayerColor
        {
            get
            {
                return playerColor;
            }
            set
            {
                // The field is assigned before the event fires, so handlers that read PlayerColor
                // see the new value; the event fires even when the value is unchanged.
                playerColor = value;
                PlayerColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public string TeamName { get; set; } = "TEAM";
        public string ControlName { get; set; } = "Keyboard";
        /// <summary>
        /// Looked up on every read by matching ControlName against each scheme's LayoutName with
        /// EqualsNoCase; FirstOrDefault gives the type's default when no layout matches, so an
        /// unknown ControlName does not throw here.
        /// </summary>
        public ControlScheme Control
        {
            get
            {
                return ControlSchemes.Index.Where(c => c.LayoutName.EqualsNoCase(ControlName)).FirstOrDefault();
            }
        }
        /// <summary>
        /// The ten short keys start empty, and an empty value is written by the template as the
        /// bare key followed by tabs.
        /// </summary>
        public string ShortKey0 { get; set; } = "";
        public string ShortKey1 { get; set; } = "";
        public string ShortKey2 { get; set; } = "";
        public string ShortKey3 { get; set; } = "";
        public string ShortKey4 { get; set; } = "";
        public string ShortKey5 { get; set; } = "";
        public string ShortKey6 { get; set; } = "";
        public string ShortKey7 { get; set; } = "";
        public string ShortKey8 { get; set; } = "";
        public string ShortKey9 { get; set; } = "";
        public string CustomCarColours { get; set; } = "Off";
        /// <summary>
        /// Raised only by the ColorScheme setter; Parse builds colorScheme into the field directly,
        /// so loading does not raise it.
        /// </summary>
        public event EventHandler CarColorSchemeChanged;
        public CarColorScheme ColorScheme
        {
            get
            {
                return colorScheme;
            }
            set
            {
                // As with PlayerColor, the field is set first and the event fires on every
                // assignment, equal value or not.
                colorScheme = value;
                CarColorSchemeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Inside Profile, a simple name lookup for System finds this string property before the
        /// namespace, so a fully qualified name beginning with System. in this class binds to the
        /// property.
        /// </summary>
        public string System { get; set; } = "Metric";
        public string CarName { get; set; } = "Adder Mk2";
        public string CarTransmission { get; set; } = "Auto";
        public string CarView { get; set; } = "Outside";
        public string CarHorn { get; set; } = "Honker1";

        public string GameType { get; set; } = "TimeAttack";
        public string Difficulty { get; set; } = "Medium";
        public string TrackName { get; set; } = "Goldbridge";
        public int TrackLaps { get; set; } = 5;
        public string CatchUp { get; set; } = "Off";
        public string LeagueName { get; set; } = "Default";
        public string RecordRace { get; set; } = "Off";
        public string DemoFileName { get; set; } = "Bench1";

        public string Renderer { get; set; } = "display";
        public string AGPMemory { get; set; } = "Off";
        public string TrueColour { get; set; } = "Off";
        public string TrippleBuffer { get; set; } = "Off";
        public string TriLinearFiltering { get; set; } = "Off";
        public int TextureFormat { get; set; } = 32;
        /// <summary>
        /// Kept as the raw text written to the file; width and height are not parsed apart here.
        /// </summary>
        public string ScreenDimension { get; set; } = "1024 768";
        /// <summary>
        /// Has no initializer, so it stays null until Parse or FromScratch sets it, and
        /// CreateFromTemplate reads it.
        /// </summary>
        public List<float> Brightness { get; set; }

        public string InfoDetail { get; set; } = "All";
        public string CheckpointInfo { get; set; } = "All";
        public float CheckpointDelay { get; set; } = 4;
        public string RoadMap { get; set; } = "All";
        public string DetailMode { get; set; } = "Custom";
        public string FoVAspect { get; set; } = "1.3333";
        public string LensFlares { get; set; } = "Off";
        public string Sparks { get; set; } = "Off";
        public string Smoke { get; set; } = "Off";
        public string Halos { get; set; } = "Off";
        public string Shadow { get; set; } = "Off";
        public string SkidMarks { get; set; } = "Off";
        public string NamePlates { get; set; } = "Off";
        public string SkyImage { get; set; } = "Off";
        public string TrackDetail { get; set; } = "High";
        public string CarDetail { get; set; } = "High";
        public string CarShading { get; set; } = "Reflection";
        public string PerspectiveOn { get; set; } = "All";
        public string Perspective { get; set; } = "Good";
        public float ViewDistance { get; set; } = 100;
        public string MotionBlur { get; set; } = "Off";
        public string ZRead { get; set; } = "Off";

        public string Sounder { get; set; } = "DirectSound";
        public float SFXVolume { get; set; } = 50;
        public float MusicVolume { get; set; } = 50;
        public string CDLoop { get; set; } = "On";
        /// <summary>
        /// Holds only the per-track CD overrides read by Parse from CDTrack_ keys, keyed by track
        /// ID; tracks without an entry fall back to their own CDTrack when saved.
        /// </summary>
        public Dictionary<int, int> CDTracks { get; set; } = new Dictionary<int, int>();
        public int MenuCDTrack { get; set; } = 3;

        public string SessionName { get; set; } = "Session1";
        public string SessionPassword { get; set; } = "";
        public string ProtocolNew { get; set; } = "WinSock";
        public int SerialPort { get; set; } = 2;
        public int BaudRate { get; set; } = 57600;
        public string Parity { get; set; } = "None";
        public string StopBits { get; set; } = "1";
        public string FlowControl { get; set; } = "RTSDTR";
        public int WinSockPort { get; set; } = 16000;
        public int PredictionMin { get; set; } = 1;
        public int PredictionMax { get; set; } = 5;
        public int RateIPX { get; set; } = 30;
        public int RateTCP { get; set; } = 15;
        public int RateDialUp { get; set; } = 15;
        public int RateSerial { get; set; } = 15;
        public int RateWinSock { get; set; } = 15;

        /// <summary>
        /// Defaults end in a backslash and are written to the file as given.
        /// </summary>
        public string HiscoresPath { get; set; } = "HiScores\\";
        public string AddressBookPath { get; set; } = "AddressBook\\";

        public string MenuConfirmation { get; set; } = "On";
        public string MenuMouse { get; set; } = "On";
        public string MenuJoystick { get; set; } = "On";
        public int DemoLength { get; set; } = 40;
        public byte[] TGAData { get; set; }

        /// <summary>
        /// Leaves Settings, colorScheme and Brightness unset; FromScratch and CopyOf fill what they
        /// need after calling it.
        /// </summary>
        public Profile() { }

        public Profile(string filePath)
        {
            this.FilePath = filePath;
            // Settings is filled before Parse, which reads from it, including the direct walk over
            // it for the CDTrack_ keys.
            Settings = ParseSettings();
            Parse();
        }

        /// <summary>
        /// One try wraps every assignment, so the first exception stops the rest: properties
        /// already assigned keep their loaded values, and the later ones keep whatever they held
        /// before, which for a new object are the initializer defaults.
        /// </summary>
        private void Parse()
        {
            try
            {
                PlayerName = GetSettingValue("PlayerName");
                // Writes the field rather than PlayerColor, so PlayerColorChanged is not raised
                // during loading.
                playerColor = GetSettingValue("PlayerColour").ToColor();
                TeamName = GetSettingValue("TeamName");
                ControlName = GetSettingValue("ControlName");
                ShortKey0 = GetSettingValue("ShortKey0");
                ShortKey1 = GetSettingValue("ShortKey1");
                ShortKey2 = GetSettingValue("ShortKey2");
                ShortKey3 = GetSettingValue("ShortKey3");
                ShortKey4 = GetSettingValue("ShortKey4");
                ShortKey5 = GetSettingValue("ShortKey5");
                ShortKey6 = GetSettingValue("ShortKey6");
                ShortKey7 = GetSettingValue("ShortKey7");
                ShortKey8 = GetSettingValue("ShortKey8");
                ShortKey9 = GetSettingValue("ShortKey9");
                CustomCarColours = GetSettingValue("CustomCarColours");
                // The three car colours map to CarColour1, CarColour2 and CarColour3 in order, the
                // same order CreateFromTemplate writes Color1, Color2 and Color3, so a save and
                // reload keeps them in place.
                Color primaryColor = GetSettingValue("CarColour1").ToColor();
                Color secondaryColor = GetSettingValue("CarColour2").ToColor();
                Color stripesColor = GetSettingValue("CarColour3").ToColor();
                // Assigned to the field, bypassing the ColorScheme setter and its event.
                colorScheme = new CarColorScheme(primaryColor, secondaryColor, stripesColor);
                System = GetSettingValue("System");
                CarName = GetSettingValue("CarName");
                CarTransmission = GetSettingValue("CarTransmission");
                CarView = GetSettingValue("CarView");
                CarHorn = GetSettingValue("CarHorn");

                GameType = GetSettingValue("GameType");
                Difficulty = GetSettingValue("Difficulty");
                TrackName = GetSettingValue("TrackName");
                TrackLaps = GetSettingValue("TrackLaps").ToInt();
                CatchUp = GetSettingValue("CatchUp");
                LeagueName = GetSettingValue("LeagueName");
                RecordRace = GetSettingValue("RecordRace");
                DemoFileName = GetSettingValue("DemoFileName");

                Renderer = GetSettingValue("Renderer");
                AGPMemory = GetSettingValue("AGPMemory");
                TrueColour = GetSettingValue("TrueColour");
                TrippleBuffer = GetSettingValue("TrippleBuffer");
                TriLinearFiltering = GetSettingValue("TriLinearFiltering");
                TextureFormat = GetSettingValue("TextureFormat").ToInt();
                ScreenDimension = GetSettingValue("ScreenDimension");
                // Converted to a list of floats, and written back as a single setting by
                // Brightness.ToSetting in the template.
                Brightness = GetSettingValue("Brightness").ToFloatList();
                InfoDetail = GetSettingValue("InfoDetail");
                CheckpointInfo = GetSettingValue("CheckpointInfo");
                CheckpointDelay = GetSettingValue("CheckpointDelay").ToFloat();
                RoadMap = GetSettingValue("RoadMap");
                DetailMode = GetSettingValue("DetailMode");
                FoVAspect = GetSettingValue("FoVAspect");
                LensFlares = GetSettingValue("LensFlares");
                Sparks = GetSettingValue("Sparks");
                Smoke = GetSettingValue("Smoke");
                Halos = GetSettingValue("Halos");
                Shadow = GetSettingValue("Shadow");
                SkidMarks = GetSettingValue("SkidMarks");
                NamePlates = GetSettingValue("NamePlates");
                SkyImage = GetSettingValue("SkyImage");
                TrackDetail = GetSettingValue("TrackDetail");
                CarDetail = GetSettingValue("CarDetail");
                CarShading = GetSettingValue("CarShading");
                PerspectiveOn = GetSettingValue("PerspectiveOn");
                Perspective = GetSettingValue("Perspective");
                ViewDistance = GetSettingValue("ViewDistance").ToFloat();
                MotionBlur = GetSettingValue("MotionBlur");
                ZRead = GetSettingValue("ZRead");

                Sounder = GetSettingValue("Sounder");
                SFXVolume = GetSettingValue("SFXVolume").ToFloat();
                MusicVolume = GetSettingValue("MusicVolume").ToFloat();
                CDLoop = GetSettingValue("CDLoop");

                // CD track overrides have one key per track rather than a fixed name, so they are
                // found by scanning every setting for the CDTrack_ prefix.
                foreach (KeyValuePair<string, List<string>> setting in Settings)
                {
                    if (setting.Key.StartsWithCaseIns("CDTrack_"))
                    {
                        // The prefix "CDTrack_" is eight characters, so Substring(8, 3) takes the
                        // three digits after it: "CDTrack_004" gives 4. A key shorter than eleven
                        // characters, or one without digits there, throws and ends Parse at the
                        // catch.
                        int trackID = int.Parse(setting.Key.Substring(8, 3));
                        // Only the first value of the setting is used. Two keys whose three digits
                        // give the same number make Add throw, since CDTracks does not take
                        // duplicate IDs.
                        CDTracks.Add(trackID, setting.Value.First().ToInt());
                    }
                }
                MenuCDTrack = GetSettingValue("MenuCDTrack").ToInt();

                SessionName = GetSettingValue("SessionName");
                SessionPassword = GetSettingValue("SessionPassword");
                ProtocolNew = GetSettingValue("ProtocolNew");
                SerialPort = GetSettingValue("SerialPort").ToInt();
                BaudRate = GetSettingValue("BaudRate").ToInt();
                Parity = GetSettingValue("Parity");
                StopBits = GetSettingValue("StopBits");
                FlowControl = GetSettingValue("FlowControl");
                WinSockPort = GetSettingValue("WinSockPort").ToInt();
                PredictionMin = GetSettingValue("PredictionMin").ToInt();
                PredictionMax = GetSettingValue("PredictionMax").ToInt();
                RateIPX = GetSettingValue("RateIPX").ToInt();
                RateTCP = GetSettingValue("RateTCP").ToInt();
                RateDialUp = GetSettingValue("RateDialUp").ToInt();
                RateSerial = GetSettingValue("RateSerial").ToInt();
                RateWinSock = GetSettingValue("RateWinSock").ToInt();
                // The file key is HiscorePath, without the s in the property name;
                // CreateFromTemplate writes the same key, so the round trip matches.
                HiscoresPath = GetSettingValue("HiscorePath");
                AddressBookPath = GetSettingValue("AddressBookPath");
                MenuConfirmation = GetSettingValue("MenuConfirmation");
                MenuMouse = GetSettingValue("MenuMouse");
                MenuJoystick = GetSettingValue("MenuJoystick");
                DemoLength = GetSettingValue("DemoLength").ToInt();
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the constructor and CopyOf return a
                // profile even when parsing stopped partway.
                Log.Message(MethodBase.GetCurrentMethod(), e.Message ?? "");
            }
        }

        /// <summary>
        /// Writes unencrypted to the current FilePath, rebuilding the text from the properties.
        /// </summary>
        public string Save()
        {
            return Save(FilePath);
        }
        /// <summary>
        /// Writes the text generated from the properties, then points FilePath at the new file and
        /// reloads RawConfig and Settings from it, so a later SaveRaw or CopyOf uses exactly what was saved here.
        /// </summary>
        public string Save(string outputPath, OutputType outputType = OutputType.Unencrypted)
        {
            string generatedConfString = CreateFromTemplate();
            SaveToFile(generatedConfString, outputPath, outputType);
            FilePath = outputPath;
            RawConfig = ReadFileContents();
            Settings = ParseSettingsFromString(RawConfig);
            return generatedConfString;
        }
        /// <summary>
        /// Property edits do not reach RawConfig until Save reloads it, so this writes the text as
        /// it was last read or saved.
        /// </summary>
        public string SaveRaw()
        {
            return SaveRaw(FilePath);
        }
        /// <summary>
        /// Writes RawConfig as it is, skipping the template; a successful write moves FilePath to
        /// outputPath.
        /// </summary>
        public string SaveRaw(string outputPath, OutputType outputType = OutputType.Unencrypted)
        {
            string content = RawConfig;
            SaveToFile(content, outputPath, outputType);
            return content;
        }

        private string CreateFromTemplate()
        {
            // Every line ends in "\r\n", and each setting line has the key, tabs, the value, tabs,
            // then an inline // comment.
            string text = "";
            text += "//	Calvevik configuration file" + "\r\n";
            text += "//	Copyright Digital Illusions CE AB 1998" + "\r\n";
            text += "" + "\r\n";

            text += "//	Personal" + "\r\n";
            text += "" + "\r\n";
            // With a PlayerName of "Ace" this line reads "PlayerName\t\tAce\t\t\t// Player
            // name\r\n"; Parse later reads back only the value part, through the base class.
            text += "PlayerName		" + PlayerName + "			// Player name" + "\r\n";
            // Colours, floats and the brightness list go through ToSetting, and ints are
            // interpolated directly.
            text += "PlayerColour		" + playerColor.ToSetting() + "		// Red[0,255] Green[0,255] Blue[0,255]" + "\r\n";
            text += "TeamName		" + TeamName + "			// Team name <5 chars" + "\r\n";
            text += "ControlName		" + ControlName + "		// Control layout name" + "\r\n";
            text += "ShortKey0		" + ShortKey0 + "" + "\r\n";
            text += "ShortKey1		" + ShortKey1 + "" + "\r\n";
            text += "ShortKey2		" + ShortKey2 + "" + "\r\n";
            text += "ShortKey3		" + ShortKey3 + "" + "\r\n";
            text += "ShortKey4		" + ShortKey4 + "" + "\r\n";
            text += "ShortKey5		" + ShortKey5 + "" + "\r\n";
            text += "ShortKey6		" + ShortKey6 + "" + "\r\n";
            text += "ShortKey7		" + ShortKey7 + "" + "\r\n";
            text += "ShortKey8		" + ShortKey8 + "" + "\r\n";
            text += "ShortKey9		" + ShortKey9 + "" + "\r\n";
            text += "CustomCarColours		" + CustomCarColours + "			// Off/On Use custom colours on car" + "\r\n";
            // Reads the colorScheme field, which the parameterless constructor does not set; Parse
            // and FromScratch both set it before a profile is saved.
            text += "CarColour1		" + colorScheme.Color1.ToSetting() + "		// Red[0,255] Green[0,255] Blue[0,255]" + "\r\n";
            text += "CarColour2		" + colorScheme.Color2.ToSetting() + "		// Red[0,255] Green[0,255] Blue[0,255]" + "\r\n";
            text += "CarColour3		" + colorScheme.Color3.ToSetting() + "		// Red[0,255] Green[0,255] Blue[0,255]" + "\r\n";
            text += "System		" + System + "		// Metric/Imperial System" + "\r\n";
            text += "" + "\r\n";

            text += "//	Car" + "\r\n";
            text += "" + "\r\n";
            text += "CarName		" + CarName + "			// Name of car" + "\r\n";
            text += "CarTransmission		" + CarTransmission + "			// Manual/Auto" + "\r\n";
            text += "CarView		" + CarView + "			// Inside/Outside" + "\r\n";
            text += "CarHorn		" + CarHorn + "			// Car horn name" + "\r\n";
            text += "" + "\r\n";

            text += "//	Game" + "\r\n";
            text += "" + "\r\n";
            text += "GameType		" + GameType + "			// Single/League/TimeAttack/GhostMode" + "\r\n";
            text += "Difficulty		" + Difficulty + "			// Easy/Medium/Hard" + "\r\n";
            text += "TrackName		" + TrackName + "			// Name of track" + "\r\n";
            text += $"TrackLaps		{TrackLaps}			// 1/3/5/10/15/25 Number of laps for a race" + "\r\n";
            text += "CatchUp		" + CatchUp + "			// Off/On" + "\r\n";
            text += "LeagueName		" + LeagueName + "		// Name of the current league" + "\r\n";
            text += "RecordRace		" + RecordRace + "			// Off/On Record race to disc" + "\r\n";
            text += "DemoFileName		" + DemoFileName + "		// Name of last played race" + "\r\n";
            text += "" + "\r\n";

            text += "//	Visual" + "\r\n";
            text += "" + "\r\n";
            text += "Renderer		" + Renderer + "			// cliff/voodoo/display Render device" + "\r\n";
            text += "AGPMemory		" + AGPMemory + "			// Off/On Use AGP memory (if present)" + "\r\n";
            text += "TrueColour		" + TrueColour + "			// Off/On Use 32 bits truecolour rendering" + "\r\n";
            text += "TrippleBuffer		" + TrippleBuffer + "			// Off/On Use tripple buffering" + "\r\n";
            text += "TriLinearFiltering		" + TriLinearFiltering + "		// Off/On Use trilinear filtering" + "\r\n";
            text += $"TextureFormat		{TextureFormat}			// 8/16/32 Texture format (bits)" + "\r\n";
            text += "ScreenDimension		" + ScreenDimension + "			// Width Height (pixels)" + "\r\n";
            // Needs Brightness to be set, as FromScratch and Parse do.
            text += "Brightness		" + Brightness.ToSetting() + "	// Red Green Blue (Percent)" + "\r\n";
            text += "InfoDetail		" + InfoDetail + "			// None/Selective/All How much info you want?" + "\r\n";
            text += "CheckpointInfo		" + CheckpointInfo + "			// None/Selective/All Info on checkpoint" + "\r\n";
            text += "CheckpointDelay		" + CheckpointDelay.ToSetting() + "			// (s) [0,10] Number of seconds to show checkpoint info" + "\r\n";
            text += "RoadMap		" + RoadMap + "			// None/Selective/All Map info" + "\r\n";
            text += "DetailMode		" + DetailMode + "			// Low/Medium/High/Max/Custom" + "\r\n";
            text += "FoVAspect		" + FoVAspect + "			// Low/Medium/High/Max/Custom" + "\r\n";
            text += "" + "\r\n";

            text += "//	Custom visuals" + "\r\n";
            text += "" + "\r\n";
            text += "LensFlares		" + LensFlares + "			// Off/On Camera lens reflections" + "\r\n";
            text += "Sparks		" + Sparks + "			// Off/On Sparks on collision" + "\r\n";
            text += "Smoke		" + Smoke + "			// Off/On Smoke from tyres" + "\r\n";
            text += "Halos		" + Halos + "			// Off/On Halos on lights" + "\r\n";
            text += "Shadow		" + Shadow + "			// Off/On Shadow under cars" + "\r\n";
            text += "SkidMarks		" + SkidMarks + "			// Off/On Skidmarks" + "\r\n";
            text += "NamePlates		" + NamePlates + "			// None/Flat/Transparent Text over other cars" + "\r\n";
            text += "SkyImage		" + SkyImage + "			// Off/On Scrolling background image" + "\r\n";
            text += "TrackDetail		" + TrackDetail + "			// Medium/High Detail of environment" + "\r\n";
            text += "CarDetail		" + CarDetail + "			// Low/Medium/High Detail of cars" + "\r\n";
            text += "CarShading		" + CarShading + "			// Flat/Gouraud/Reflection/Glenz Surface of cars" + "\r\n";
            text += "PerspectiveOn		" + PerspectiveOn + "			// Selective/All Perspective correction on polygons" + "\r\n";
            text += "Perspective		" + Perspective + "			// Normal/Good Perspective correction accuracy" + "\r\n";
            text += "ViewDistance		" + ViewDistance.ToSetting() + "			// View distance (%) [30,100]" + "\r\n";
            text += "MotionBlur		" + MotionBlur + "			// Off/On Motion blur" + "\r\n";
            text += "ZRead		" + ZRead + "			// Off/On Z Read" + "\r\n";
            text += "" + "\r\n";

            text += "//	Audio" + "\r\n";
            text += "" + "\r\n";
            text += "Sounder		" + Sounder + "			// Nosound/DirectSound/Aureal3D1.2/Aureal3D2.0 Sound device" + "\r\n";
            text += "SFXVolume		" + SFXVolume.ToSetting() + "			// Sound effect volume (Percent)" + "\r\n";
            text += "MusicVolume		" + MusicVolume.ToSetting() + "			// Music volume (Percent)" + "\r\n";
            text += "CDLoop		" + CDLoop + "			// On/Off" + "\r\n";
            // Writes one CDTrack line for each track in Tracks.Index, in that order, not one for
            // each CDTracks entry. An override whose ID is missing from Tracks.Index is not
            // written, so Save's reload drops it. With CDTracks {4: 7}, track 4 writes 7 and every
            // other track writes its own CDTrack.
            foreach (Track track in Tracks.Index)
            {
                if (CDTracks.ContainsKey(track.ID))
                {
                    // The ID is padded to the three digits that Parse reads after the prefix.
                    text += $"CDTrack_{track.ID:D3}		{CDTracks[track.ID]}			// [2,11] {track.TrackName} CD Track" + "\r\n";
                }
                else
                {
                    // Tracks with no override fall back to the CD track stored on the track
                    // itself.
                    text += $"CDTrack_{track.ID:D3}		{track.CDTrack}			// [2,11] {track.TrackName} CD Track" + "\r\n";
                }
            }
            text += $"MenuCDTrack		{MenuCDTrack}			// [2,11] Which CD track to use in menu" + "\r\n";
            text += "" + "\r\n";

            text += "//	Multiplayer" + "\r\n";
            text += "" + "\r\n";
            text += "SessionName		" + SessionName + "		// Create session name" + "\r\n";
            text += "SessionPassword		" + SessionPassword + "			// Default password" + "\r\n";
            text += "ProtocolNew		" + ProtocolNew + "			// WinSock/IPX/TCP/DialUp/Serial - Protocol type" + "\r\n";
            text += $"SerialPort		{SerialPort}			// 1/2/3/4 - Null modem serial port number" + "\r\n";
            text += $"BaudRate		{BaudRate}			// Null modem serial baud rate" + "\r\n";
            text += "Parity		" + Parity + "			// None/Odd/Even/Mark - Parity" + "\r\n";
            text += "StopBits		" + StopBits + "			// 1/2/1-5 - Number of stop bits" + "\r\n";
            text += "FlowControl		" + FlowControl + "			// None/DTR/RTSDTR/RTS/XONXOFF - Flow control" + "\r\n";
            text += $"WinSockPort		{WinSockPort}			// WinSock portnumber" + "\r\n";
            text += $"PredictionMin		{PredictionMin}			// Minimum player prediction [0,10]" + "\r\n";
            text += $"PredictionMax		{PredictionMax}			// Maximum player prediction [0,10]" + "\r\n";
            text += $"RateIPX		{RateIPX}			// Updates/second" + "\r\n";
            text += $"RateTCP		{RateTCP}			// Updates/second" + "\r\n";
            text += $"RateDialUp		{RateDialUp}			// Updates/second" + "\r\n";
            text += $"RateSerial		{RateSerial}			// Updates/second" + "\r\n";
            text += $"RateWinSock		{RateWinSock}			// Updates/second" + "\r\n";
            text += "" + "\r\n";

            text += "//	Hiscore" + "\r\n";
            text += "" + "\r\n";
            // The key is HiscorePath, matching what Parse reads into HiscoresPath.
            text += "HiscorePath		" + HiscoresPath + "		// Where to load/save hiscores" + "\r\n";
            text += "" + "\r\n";

            text += "//	Address book" + "\r\n";
            text += "" + "\r\n";
            text += "AddressBookPath		" + AddressBookPath + "		// Where to load/save addressbook" + "\r\n";
            text += "" + "\r\n";

            text += "//	Menu stuff" + "\r\n";
            text += "" + "\r\n";
            text += "MenuConfirmation		" + MenuConfirmation + "		// Off/On/NoExit - Requesters on/off" + "\r\n";
            text += "MenuMouse		" + MenuMouse + "		// Off/On - Enable/Disable mouse support in menues" + "\r\n";
            text += "MenuJoystick		" + MenuJoystick + "		// Off/On - Enable/Disable joystick support in menues" + "\r\n";
            text += $"DemoLength		{DemoLength}		// [10,600] seconds. Demo length" + "\r\n";
            text += "" + "\r\n";
            text += "" + "\r\n";
            // A fixed trailer line closes the generated text after two blank lines.
            text += "/////////////////////////////////////////// EOF CONFIG FILE //////////" + "\r\n";
            text += "" + "\r\n";

            return text;
        }

        /// <summary>
        /// Uses the property initializer defaults for all but the values set below; FilePath and
        /// Settings are not assigned, so the result is saved with an explicit output path.
        /// </summary>
        public static Profile FromScratch()
        {
            // Setting ColorScheme through the initializer goes through the setter and its event,
            // but no handler can be attached to this new object yet, so nothing is notified.
            // Brightness gets three values of 100, one for each colour channel.
            var profile = new Profile()
            {
                ProfileName = "NewProfile",
                PlayerName = "Player1",
                TeamName = "TEAM",
                System = "Metric",
                ColorScheme = new CarColorScheme(Color.Black, Color.Black, Color.Black),
                Brightness = new List<float>() { 100, 100, 100 }
            };

            return profile;
        }

        /// <summary>
        /// Copies settings, not properties: edits made to template since it was last loaded or saved are not
        /// carried over. FilePath and RawConfig stay unset, so the copy needs an explicit path when
        /// saved.
        /// </summary>
        public static Profile CopyOf(Profile template)
        {
            var profile = new Profile();

            // Each value list is copied with ToArray().ToList(), so later edits to the copy's
            // lists do not change the template's Settings.
            var newSettings = new Dictionary<string, List<string>>();
            foreach (KeyValuePair<string, List<string>> setting in template.Settings)
            {
                newSettings.Add(setting.Key, setting.Value.ToArray().ToList());
            }
            profile.Settings = newSettings;

            // Set after the copy and before Parse; Parse does not touch ProfileName, so it stays
            // "NewProfile" until Profiles assigns a real name.
            profile.ProfileName = "NewProfile";
            // Fills the properties from the copied settings, so the copy reflects the template's
            // file contents, not its in-memory edits.
            profile.Parse();
            return profile;
        }

        /// <summary>
        /// Only replaces Profiles.activeProfile; Index, profileNames and defaultProfile are left as
        /// they are.
        /// </summary>
        public void MakeActive()
        {
            Profiles.activeProfile = this;
        }
    }
}
