/*
 * Base for settings files: ReadFileContents loads text either plainly or through TBL decryption,
 * ParseSettingsFromString turns it into a map from lowercased setting names to lists of values,
 * and GetSettingValue and GetSettingValues look values up. Subclasses set FilePath, assign
 * ParseSettings' result to Settings, and then read their fields. SaveToFile writes text back,
 * optionally encrypted, and repoints FilePath at the written file.
 */
using Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LibCalvevik
{
    public class ConfigFile
    {
        public enum OutputType
        {
            Encrypted, Unencrypted
        };
        /// <summary>
        /// The unparsed file text as last read by ParseSettings; subclass SaveRaw methods write it
        /// back unchanged.
        /// </summary>
        public string RawConfig { get; set; }
        public string FilePath { get; set; }
        public Dictionary<string, List<string>> Settings { get; set; } = new Dictionary<string, List<string>>();

        public Dictionary<string, List<string>> ParseSettings()
        {
            try
            {
                RawConfig = ReadFileContents();
                return ParseSettingsFromString(RawConfig);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), $"{FilePath}: {ex.Message}");
                // Subclass constructors store this null in Settings, after which any
                // GetSettingValue call throws.
                return null;
            }
        }
        public Dictionary<string, List<string>> ParseSettingsFromString(string fileContents)
        {
            Dictionary<string, List<string>> settings = new Dictionary<string, List<string>>();
            // Splitting on LF alone leaves a CR on CRLF lines, which Trim removes; lines with no
            // space after cleanup are skipped. Example: lines "Eagerness 40" and "EAGERNESS 60"
            // both land under key "eagerness" as ["40", "60"].
            foreach (string untrimmedLine in fileContents.Split('\n'))
            {
                string line = untrimmedLine.Trim().IgnoreComments().FlattenWhitespace();

                if (line.Length > 0 && line.Contains(" "))
                {
                    string settingName = line.BeforeSpace().ToLower();
                    string settingValue = line.AfterSpace();

                    if (settings.ContainsKey(settingName))
                    {
                        settings[settingName].Add(settingValue);
                    }
                    else
                    {
                        List<string> settingValues = new List<string> { settingValue };
                        settings.Add(settingName, settingValues);
                    }
                }
            }
            return settings;
        }
        public bool IsEncrypted()
        {
            return TBL.IsEncrypted(this.FilePath);
        }
        public string ReadFileContents()
        {
            try
            {
                // Encrypted files ending in .LGF (case-insensitive) go through the TBL file
                // decryptor and are converted from bytes; other encrypted files are decrypted from
                // their raw bytes; all other files are read as text.
                if (this.IsEncrypted())
                    if (this.FilePath.EndsWithCaseIns(".LGF"))
                        return TBL.DecryptTBLFile(this.FilePath).ToASCIIString();
                    else
                        return TBL.DecryptGeneric(File.ReadAllBytes(this.FilePath));
                else
                    return File.ReadAllText(this.FilePath);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), $"{FilePath}: {ex.Message}");
                return null;
            }
        }
        public string GetSettingValue(string settingName)
        {
            // The name is lowercased to match how keys are stored. With repeated keys the last
            // value in the file wins, and a missing key yields an empty string rather than null.
            if (Settings.ContainsKey(settingName.ToLower()))
                return Settings[settingName.ToLower()].Last();
            else
                return "";
        }
        public List<string> GetSettingValues(string settingName)
        {
            // Unlike GetSettingValue, a missing key gives null here. The returned list is the
            // stored one, so changing it changes Settings.
            if (Settings.ContainsKey(settingName.ToLower()))
                return Settings[settingName.ToLower()];
            else
                return null;
        }
        public string SaveToFile(string outputString, string outputPath, OutputType outputType)
        {
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    byte[] contentBytes = outputString.ToByteArray();
                    if (outputType == OutputType.Encrypted)
                    {
                        // The encryption receives only the output file's name, not its folder.
                        byte[] output = TBL.EncryptTBL(contentBytes, Path.GetFileName(outputPath));
                        writer.Write(output);
                    }
                    else
                    {
                        writer.Write(contentBytes);
                    }
                }
                // Set only after a successful write, so later parameterless saves go to this new
                // location.
                FilePath = outputPath;
                return outputString;
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), $"{FilePath}: {ex.Message}");
                return null;
            }
        }
    }    
}
