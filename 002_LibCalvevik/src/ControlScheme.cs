/*
 * Holds a controller setup as one string per key, with defaults for a new layout. Loading fills
 * Settings through ParseSettings, and Parse copies each key into its property. Saving goes the
 * other way: it builds the text from the properties, writes it, and reloads RawConfig and Settings
 * from the written file. SaveRaw instead writes RawConfig as it stands, so property edits made
 * since the last load or save are not in it. FromScratch and CopyOf build schemes without setting
 * FilePath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// A controller setup (.clo), held like Profile: Parse fills the properties from the parsed
    /// Settings, and CreateFromTemplate writes them back, one key per property.
    /// </summary>
    public class ControlScheme : ConfigFile
    {
        /// <summary>
        /// FromScratch and the parameterless constructor keep these defaults; loading overwrites
        /// each key that Parse reaches.
        /// </summary>
        public string LayoutName { get; set; } = "NewLayout";
        public string Accelerate { get; set; } = "";
        public string Brake { get; set; } = "";
        public string TurnLeft { get; set; } = "";
        public string TurnRight { get; set; } = "";
        public string ForceFeedback { get; set; } = "Off";
        public string MouseSpeedX { get; set; } = "1";
        public string MouseSpeedY { get; set; } = "1";
        public string MouseSpeedZ { get; set; } = "1";
        public string ShiftGearUp { get; set; } = "";
        public string ShiftGearDown { get; set; } = "";
        public string InCarView { get; set; } = "";
        public string OutCarView { get; set; } = "";
        public string CameraView { get; set; } = "";
        public string CyclePlayers { get; set; } = "";
        public string RearView { get; set; } = "";
        public string RearMirror { get; set; } = "";
        public string ChatMode { get; set; } = "";
        public string GameMenu { get; set; } = "";
        public string HandBrake { get; set; } = "";
        public string Horn { get; set; } = "";
        public string Info { get; set; } = "";
        public string ScreenShot { get; set; } = "";

        public ControlScheme() { }

        /// <summary>
        /// Settings must be filled before Parse reads its keys.
        /// </summary>
        public ControlScheme(string filePath)
        {
            FilePath = filePath;
            Settings = ParseSettings();
            Parse();
        }

        /// <summary>
        /// As in Profile, the first failing key stops the rest and is only logged.
        /// </summary>
        private void Parse()
        {
            // If a key fails, that property and every one after it keep their earlier values. For
            // example, a failure at Brake leaves Brake through ScreenShot at their defaults, while
            // LayoutName and Accelerate are set.
            try
            {
                LayoutName = GetSettingValue("LayoutName");
                Accelerate = GetSettingValue("Accelerate");
                Brake = GetSettingValue("Brake");
                TurnLeft = GetSettingValue("TurnLeft");
                TurnRight = GetSettingValue("TurnRight");
                ForceFeedback = GetSettingValue("ForceFeedback");
                MouseSpeedX = GetSettingValue("MouseSpeedX");
                MouseSpeedY = GetSettingValue("MouseSpeedY");
                MouseSpeedZ = GetSettingValue("MouseSpeedZ");
                ShiftGearUp = GetSettingValue("ShiftGearUp");
                ShiftGearDown = GetSettingValue("ShiftGearDown");
                InCarView = GetSettingValue("InCarView");
                OutCarView = GetSettingValue("OutCarView");
                CameraView = GetSettingValue("CameraView");
                CyclePlayers = GetSettingValue("CyclePlayers");
                RearView = GetSettingValue("RearView");
                RearMirror = GetSettingValue("RearMirror");
                ChatMode = GetSettingValue("ChatMode");
                GameMenu = GetSettingValue("GameMenu");
                HandBrake = GetSettingValue("HandBrake");
                Horn = GetSettingValue("Horn");
                Info = GetSettingValue("Info");
                ScreenShot = GetSettingValue("ScreenShot");
            }
            catch (Exception e)
            {
                Log.Message(MethodBase.GetCurrentMethod(), e.Message ?? "");
            }
        }

        /// <summary>
        /// Writes back to the path the scheme was loaded from, unencrypted. A scheme from
        /// FromScratch or CopyOf needs the overload that takes a path.
        /// </summary>
        public string Save()
        {
            return Save(FilePath);
        }
        /// <summary>
        /// As Profile.Save: writes the template, points FilePath at the new file and reloads
        /// RawConfig and Settings from it.
        /// </summary>
        public string Save(string outputPath, OutputType outputType = OutputType.Unencrypted)
        {
            string generatedConfString = CreateFromTemplate();
            SaveToFile(generatedConfString, outputPath, outputType);
            FilePath = outputPath;
            // Reading the file back makes RawConfig and Settings match what is on disk, so a later
            // SaveRaw or CopyOf works from the saved text.
            RawConfig = ReadFileContents();
            Settings = ParseSettingsFromString(RawConfig);
            // The generated text is returned, not the reread RawConfig.
            return generatedConfString;
        }
        public string SaveRaw()
        {
            return SaveRaw(FilePath);
        }
        /// <summary>
        /// Writes RawConfig unchanged and ignores the properties; unlike Save, it leaves FilePath
        /// as it was.
        /// </summary>
        public string SaveRaw(string outputPath, OutputType outputType = OutputType.Unencrypted)
        {
            SaveToFile(RawConfig, outputPath, outputType);
            return RawConfig;
        }

        /// <summary>
        /// Keys are written in the same order Parse reads them, each as the name, two tabs and the
        /// value, with lines ending in CRLF. A property set to null writes its key with nothing
        /// after the tabs.
        /// </summary>
        private string CreateFromTemplate()
        {
            string text = "";
            text += "//	Calvevik control layout" + "\r\n";
            text += "" + "\r\n";
            text += "LayoutName		" + LayoutName + "\r\n";
            text += "Accelerate		" + Accelerate + "\r\n";
            text += "Brake		" + Brake + "\r\n";
            text += "TurnLeft		" + TurnLeft + "\r\n";
            text += "TurnRight		" + TurnRight + "\r\n";
            text += "ForceFeedback		" + ForceFeedback + "\r\n";
            text += "MouseSpeedX		" + MouseSpeedX + "\r\n";
            text += "MouseSpeedY		" + MouseSpeedY + "\r\n";
            text += "MouseSpeedZ		" + MouseSpeedZ + "\r\n";
            text += "ShiftGearUp		" + ShiftGearUp + "\r\n";
            text += "ShiftGearDown		" + ShiftGearDown + "\r\n";
            text += "InCarView		" + InCarView + "\r\n";
            text += "OutCarView		" + OutCarView + "\r\n";
            text += "CameraView		" + CameraView + "\r\n";
            text += "CyclePlayers		" + CyclePlayers + "\r\n";
            text += "RearView		" + RearView + "\r\n";
            text += "RearMirror		" + RearMirror + "\r\n";
            text += "ChatMode		" + ChatMode + "\r\n";
            text += "GameMenu		" + GameMenu + "\r\n";
            text += "HandBrake		" + HandBrake + "\r\n";
            text += "Horn		" + Horn + "\r\n";
            text += "Info		" + Info + "\r\n";
            text += "ScreenShot		" + ScreenShot + "\r\n";
            return text;
        }

        /// <summary>
        /// Gives the same result as new ControlScheme(), since LayoutName already defaults to
        /// NewLayout; every other key keeps its default.
        /// </summary>
        public static ControlScheme FromScratch()
        {
            return new ControlScheme() { LayoutName = "NewLayout" };
        }

        /// <summary>
        /// Copies settings, not properties, as Profile.CopyOf does; the copy has no FilePath.
        /// </summary>
        public static ControlScheme CopyOf(ControlScheme template)
        {
            var controlScheme = new ControlScheme();
            var newSettings = new Dictionary<string, List<string>>();
            // Each value list is copied with ToList, so changing the copy's settings leaves the
            // template's lists alone.
            foreach (KeyValuePair<string, List<string>> setting in template.Settings)
            {
                newSettings.Add(setting.Key, setting.Value.ToList());
            }
            controlScheme.Settings = newSettings;
            // Parse runs on the copied settings, so the copy follows the template's last loaded or
            // saved settings, not any unsaved property edits on the template.
            controlScheme.Parse();
            return controlScheme;
        }
    }
}
