using System;
using System.IO;
using System.Reflection;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// A car horn config (.chf) and its loaded WAV sample; horn files are saved unencrypted by
    /// default.
    /// </summary>
    public class Horn : ConfigFile
    {
        
        public string Name { get; set; }
        public string SampleName { get; set; }
        public float VolumeChange { get; set; }
        public float PitchChange { get; set; }
        public WAV Wav { get; set; }

        public Horn() { }

        public Horn(string filePath)
        {
            FilePath = filePath;
            Settings = ParseSettings();
            Parse();
        }

        /// <summary>
        /// The sample path is relative to the sounds folder; a missing WAV throws and is only
        /// logged, leaving Wav null.
        /// </summary>
        private void Parse()
        {
            try {
                Name = GetSettingValue("Name");
                SampleName = GetSettingValue("SampleName");
                VolumeChange = GetSettingValue("VolumeChange").ToFloat();
                PitchChange = GetSettingValue("PitchChange").ToFloat();
                string sampleWavPath = Game.SoundsFolder + @"\" + SampleName;
                Wav = new WAV(sampleWavPath);
            } catch (Exception e) {
                Log.Message(MethodBase.GetCurrentMethod(), e.Message);
            }
        }

        public void ChangeSampleTo(string filePath) {
            var s = new FileInfo(filePath).Name;
        }

        /// <summary>
        /// Saves according to settings from SoundEditor.
        /// </summary>
        /// <returns>The horn file contents as a string.</returns>
        public string Save() {
            // Returns null without writing when the horn was never loaded from or saved to a file.
            return this.FilePath == null ? null : Save(this.FilePath, OutputType.Unencrypted);
        }

        /// <summary>
        /// Based on CreateFromTemplate.
        /// </summary>
        /// <param name="outputPath">The path to save the config.</param>
        /// <param name="outputType">Whether to output an encrypted or unencrypted file.</param>
        /// <returns>The file content as a string.</returns>
        public string Save(string outputPath, OutputType outputType = OutputType.Unencrypted)
        {
            string content = CreateFromTemplate();
            SaveToFile(content, outputPath, outputType);
            // Refresh the sample wav
            string sampleWavPath = Game.SoundsFolder + @"\" + SampleName;
            Wav = new WAV(sampleWavPath);
            return content;
        }

        /// <summary>
        /// Saves the horn from RawConfig (the file's content as it was read when loaded).
        /// </summary>
        /// <returns>The file content as a string.</returns>
        public string SaveRaw()
        {
            return SaveRaw(this.FilePath, OutputType.Unencrypted);
        }

        /// <summary>
        /// Saves the horn from RawConfig (the file's content as it was read when loaded).
        /// </summary>
        /// <param name="outputPath">The path to save the config.</param>
        /// <param name="outputType">Whether to output an encrypted or unencrypted file.</param>
        /// <returns>The file content as a string.</returns>
        public string SaveRaw(string outputPath, OutputType outputType = OutputType.Unencrypted)
        {
            string content = RawConfig;
            SaveToFile(content, outputPath, outputType);
            return content;
        }

        public string CreateFromTemplate()
        {
            string output = "";
            output += "//\tCarHorn config file\r\n";
            output += "//\t(C) Copyright Bonnier Digital Illusions AB 1997\r\n";
            output += "\r\n";
            output += "\r\n";
            // Names longer than 14 characters are not rejected here.
            output += "Name\t\t\t" + Name + "\t\t\t// Name in menu <15 chars\r\n";
            output += "SampleName\t\t" + SampleName + "\t\t// Sample name\r\n";
            output += "VolumeChange\t" + VolumeChange.ToSetting() + "\t\t// Volume change in percent\r\n";
            output += "PitchChange\t\t" + PitchChange.ToSetting() + "\t\t// Pitch change in percent\r\n";
            return output;
        }

        /// <summary>
        /// Creates a horn from the default template.
        /// </summary>
        public static Horn FromScratch()
        {
            return new Horn {
                Name = "NewHorn",
                SampleName = "",
                VolumeChange = 0,
                PitchChange = 0
            };
        }

        /// <summary>
        /// Creates a horn from a WAV file.
        /// </summary>
        /// <param name="wavPath">The path to the source WAV file.</param>
        public static Horn FromWAV(string wavPath)
        {
            FileInfo finf = new FileInfo(wavPath);
            // Drops a four-character extension such as ".wav"; file names shorter than four
            // characters throw.
            string name = finf.Name.Substring(0, (finf.Name.Length - 4));
            return new Horn
            {
                Name = name,
                SampleName = @"CarHorns\" + finf.Name,
                VolumeChange = 0,
                PitchChange = 0,
                Wav = new WAV(wavPath)
            };
        }
    }
}
