/*
 * Holds one AI driver profile read from a settings file through the ConfigFile base: typed
 * properties for the driver's name, picture, birth value, traits, per-division cars, horn and
 * three car colours. The file-path constructor fills the base Settings dictionary first, and Parse
 * then copies each value into a property, so Parse depends on ParseSettings having run. Save and
 * CreateFromTemplate rebuild the text from the properties under the same keys Parse reads. SaveRaw
 * writes back the untouched text kept in RawConfig. MenuImage loads the picture lazily from the
 * Gfx subfolder of Game.AIOpponentsFolder.
 */
using System;
using System.Drawing;
using System.Reflection;
using Extensions;

namespace LibCalvevik
{
    public class AIOpponent : ConfigFile
    {
        /// <summary>
        /// Cache for MenuImage, filled by LoadImage on first access. It is not cleared when
        /// PlayerPicture changes, so a new picture needs an explicit LoadImage call.
        /// </summary>
        private Bitmap menuImage = null;

        public string PlayerName { get; set; }
        public string PlayerNickname { get; set; }
        public string PlayerPicture { get; set; }
        public int PlayerBorn { get; set; }
        public Color PlayerColour { get; set; }
        public float Aggressivness { get; set; }
        public float Eagerness { get; set; }
        public string CarDivision0 { get; set; }
        public string CarDivision1 { get; set; }
        public string CarDivision2 { get; set; }
        public string CarDivision3 { get; set; }
        public string CarHorn { get; set; }
        public CarColorScheme ColorScheme { get; set; }
        public Bitmap MenuImage
        {
            get
            {
                if (menuImage == null)
                    LoadImage();

                return menuImage;
            }
        }
        public byte[] TGAData { get; set; }

        public AIOpponent()
        {

        }
        public AIOpponent(string filePath)
        {
            this.FilePath = filePath;
            // Settings must be filled before Parse. If reading or parsing fails, ParseSettings
            // returns null, the first GetSettingValue then throws inside Parse, and Parse logs it,
            // leaving the properties at their defaults.
            base.Settings = base.ParseSettings();
            Parse();
        }
        /// <summary>
        /// All assignments share one try block, so the first conversion that throws stops the rest:
        /// properties set before it keep their values and later ones stay at their defaults. Absent
        /// keys come back as an empty string, and a repeated key resolves to its last occurrence.
        /// </summary>
        private void Parse()
        {
            try
            {
                PlayerName = GetSettingValue("PlayerName");
                // The file key is PlayerNick, not PlayerNickname; CreateFromTemplate writes the
                // same key so the value round-trips.
                PlayerNickname = GetSettingValue("PlayerNick");
                PlayerPicture = GetSettingValue("PlayerPicture");
                PlayerBorn = GetSettingValue("PlayerBorn").ToInt();
                PlayerColour = GetSettingValue("PlayerColour").ToColor();
                Aggressivness = GetSettingValue("Aggressivness").ToFloat();
                Eagerness = GetSettingValue("Eagerness").ToFloat();
                CarDivision0 = GetSettingValue("CarDivision0");
                CarDivision1 = GetSettingValue("CarDivision1");
                CarDivision2 = GetSettingValue("CarDivision2");
                CarDivision3 = GetSettingValue("CarDivision3");
                CarHorn = GetSettingValue("CarHorn");
                ColorScheme = new CarColorScheme(GetSettingValue("CarColour1").ToColor(), GetSettingValue("CarColour2").ToColor(), GetSettingValue("CarColour3").ToColor());
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), $"{FilePath}: {ex.Message}");
            }
        }
        public void LoadImage()
        {
            string fullPath = Game.AIOpponentsFolder + "\\Gfx\\" + PlayerPicture;
            menuImage = (new TGA(fullPath)).Image;
        }
        public string Save()
        {
            // Writes back to the path the profile was loaded from, encrypted. The generated text
            // is returned whether or not SaveToFile succeeded; a successful write also updates
            // FilePath.
            return Save(this.FilePath, OutputType.Encrypted);
        }
        public string Save(string outputPath, ConfigFile.OutputType outputType = ConfigFile.OutputType.Encrypted)
        {
            string saveThis = this.CreateFromTemplate();
            base.SaveToFile(saveThis, outputPath, outputType);
            return saveThis;
        }
        public string SaveRaw()
        {
            return SaveRaw(this.FilePath);
        }
        public string SaveRaw(string outputPath, ConfigFile.OutputType outputType = ConfigFile.OutputType.Encrypted)
        {
            // RawConfig is the text read by ParseSettings, so property changes made since loading
            // are not in this output.
            string content = base.RawConfig;
            base.SaveToFile(content, outputPath, outputType);
            return content;
        }
        public string CreateFromTemplate()
        {
            // Keys match those read by Parse, so a saved file reloads to the same values; each
            // line ends with CRLF except the last.
            string newAdp = "";
            newAdp += "//\tAI Driver profile file" + "\r\n";
            newAdp += "//\t(C) Copyright Bonnier Digital Illusions 1997" + "\r\n";
            newAdp += "\r\n";
            newAdp += "\r\n";
            newAdp += "PlayerName\t\t" + this.PlayerName + "\r\n";
            newAdp += "PlayerNick\t\t" + this.PlayerNickname + "\r\n";
            newAdp += "PlayerPicture\t\t" + this.PlayerPicture + "\r\n";
            newAdp += $"PlayerBorn\t\t{this.PlayerBorn}" + "\r\n";
            newAdp += "PlayerColour\t\t" + this.PlayerColour.ToSetting() + "\r\n";
            newAdp += "Aggressivness\t\t" + this.Aggressivness.ToSetting() + "\r\n";
            newAdp += "Eagerness\t\t" + this.Eagerness.ToSetting() + "\r\n";
            newAdp += "CarDivision0\t\t" + this.CarDivision0 + "\r\n";
            newAdp += "CarDivision1\t\t" + this.CarDivision1 + "\r\n";
            newAdp += "CarDivision2\t\t" + this.CarDivision2 + "\r\n";
            newAdp += "CarDivision3\t\t" + this.CarDivision3 + "\r\n";
            newAdp += "CarHorn\t\t\t" + this.CarHorn + "\r\n";
            newAdp += "CarColour1\t\t" + this.ColorScheme.Color1.ToSetting() + "\r\n";
            newAdp += "CarColour2\t\t" + this.ColorScheme.Color2.ToSetting() + "\r\n";
            newAdp += "CarColour3\t\t" + this.ColorScheme.Color3.ToSetting();
            return newAdp;
        }
        public static AIOpponent FromScratch()
        {
            // The new object has no FilePath, so it must first be saved through Save(string, ...)
            // with an explicit path before the parameterless Save has a target.
            AIOpponent tempOpp = new AIOpponent();
            tempOpp.PlayerName = "New AI Opponent";
            tempOpp.PlayerNickname = "AI Dude";
            tempOpp.Aggressivness = 50.0f;
            tempOpp.Eagerness = 50.0f;
            tempOpp.PlayerBorn = 19850101;
            tempOpp.PlayerColour = Color.Black;
            tempOpp.ColorScheme = new CarColorScheme(Color.Red, Color.Green, Color.Blue);
            tempOpp.CarDivision3 = "Adder Mk2";
            tempOpp.CarDivision2 = "Python V12";
            tempOpp.CarDivision1 = "Kobra X3";
            tempOpp.CarDivision0 = "Venom";
            tempOpp.PlayerPicture = "abe.tga";
            return tempOpp;
        }
    }
}
