/*
 * Reads a materials config into a shared static table of Material objects keyed by name, and
 * writes it back either rebuilt from that table or as the text last read. Load empties the table
 * and builds an instance from the game's materials file; the constructor records the path and
 * parses at once. Parse walks the file line by line: each MaterialName line starts a new Material,
 * and each following key line sets one of its fields until the next MaterialName. Save rebuilds
 * the text from every entry in the table, so edits made to Index after loading appear in the
 * output, and then rereads the written file into RawConfig.
 */
using Extensions;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LibCalvevik
{
    /// <summary>
    /// Index is static, so every instance reads and writes the same table; two instances parsed
    /// without a Load in between merge their materials into it.
    /// </summary>
    public class Materials : ConfigFile
    {
        /// <summary>
        /// Lookup is keyed by the material name as written in the file, so name case is preserved.
        /// Parse only ever adds; Load clears it first.
        /// </summary>
        public static Dictionary<string, Material> Index = new Dictionary<string, Material>();

        /// <summary>
        /// Clearing first matters because Parse uses Index.Add: reloading the same file without it
        /// would hit a duplicate name at the first material, and parsing would stop there.
        /// </summary>
        public static Materials Load()
        {
            Index.Clear();
            return new Materials(Game.MaterialsFile);
        }

        /// <summary>
        /// Parsing runs inside the constructor, so the caller gets an instance whose materials are
        /// already in Index, or only partly there if parsing failed midway.
        /// </summary>
        public Materials(string filePath)
        {
            FilePath = filePath;
            Parse();
        }

        public void Parse()
        {
            try
            {
                string fileContents = ReadFileContents();
                // RawConfig is stored before any line is parsed, so the raw text is kept for
                // SaveRaw even when a later line throws.
                RawConfig = fileContents;
                // Holds the material that property lines apply to. It stays null until the first
                // MaterialName line, so a property line before that throws and ends parsing in the
                // catch below.
                Material current = null;

                // Splitting on '\n' leaves a trailing '\r' on CRLF files; the Trim on the next
                // line removes it.
                foreach (string untrimmedLine in fileContents.Split('\n'))
                {
                    string line = untrimmedLine.Trim().IgnoreComments().FlattenWhitespace();
                    // Lines with no space, such as a bare key with no value, are skipped, so a
                    // lone "MaterialName" does not start a material.
                    if (line.Length > 0 && line.Contains(" "))
                    {
                        // Lowercasing makes keys case-insensitive, so "MaterialName Ice" and
                        // "materialname Ice" reach the same case; the value keeps its case, so
                        // "Ice" and "ice" become separate entries.
                        var key = line.BeforeSpace().ToLower();
                        var value = line.AfterSpace();

                        // Keys that match no case are ignored, including the Materials count line
                        // and any separator line that CreateFromTemplate writes.
                        switch (key)
                        {
                            case "materialname":
                                current = new Material(value);
                                // Add throws on a name already present. The exception is caught
                                // below, so that material's remaining lines and every later
                                // material are not read, while entries added so far stay in Index.
                                Index.Add(value, current);
                                break;

                            case "spinspeedlimit":
                                // Each property case writes into the most recent material, so a
                                // key repeated within one block keeps its last value.
                                current.SpinSpeedLimit = value.ToFloat();
                                break;

                            case "spinrotlimit":
                                current.SpinRotLimit = value.ToFloat();
                                break;

                            case "xspinfriction":
                                current.XSpinFriction = value.ToFloat();
                                break;

                            case "xnospinfriction":
                                current.XNoSpinFriction = value.ToFloat();
                                break;

                            case "zspinfriction":
                                current.ZSpinFriction = value.ToFloat();
                                break;

                            case "znospinfriction":
                                current.ZNoSpinFriction = value.ToFloat();
                                break;

                            case "rotspinfriction":
                                current.RotSpinFriction = value.ToFloat();
                                break;

                            case "rotnospinfriction":
                                current.RotNoSpinFriction = value.ToFloat();
                                break;

                            case "spinturnreduce":
                                current.SpinTurnReduce = value.ToFloat();
                                break;

                            case "nospinturnreduce":
                                current.NoSpinTurnReduce = value.ToFloat();
                                break;

                            case "bumpy":
                                current.Bumpy = value.ToFloat();
                                break;

                            case "spinwheellimit":
                                current.SpinWheelLimit = value.ToFloat();
                                break;

                            case "nospinwheellimit":
                                current.NoSpinWheelLimit = value.ToFloat();
                                break;

                            case "sndcontact":
                                current.SndContact = value;
                                break;

                            case "sndweakimpulse":
                                current.SndWeakImpulse = value;
                                break;

                            case "sndhardimpulse":
                                current.SndHardImpulse = value;
                                break;

                            case "sndslide":
                                current.SndSlide = value;
                                break;

                            case "sndspin":
                                current.SndSpin = value;
                                break;

                            case "sndscratch":
                                current.SndScratch = value;
                                break;

                            case "sparkanimid":
                                // Animation IDs, skid mark and slide type are read as integers;
                                // the other numeric keys are read as floats.
                                current.SparkAnimID = value.ToInt();
                                break;

                            case "contactanimid":
                                current.ContactAnimID = value.ToInt();
                                break;

                            case "skidmark":
                                current.SkidMark = value.ToInt();
                                break;

                            case "slidetype":
                                current.SlideType = value.ToInt();
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with its message and swallowed, so Index keeps whatever
                // was parsed before it and the caller gets no exception.
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message ?? "");
            }
        }

        public string Save()
        {
            // Writes back to the path last read or saved, using the default Encrypted output.
            return Save(FilePath);
        }

        public string Save(string outputPath, OutputType outputType = OutputType.Encrypted)
        {
            // The text is rebuilt from Index, not from RawConfig.
            string content = CreateFromTemplate();
            SaveToFile(content, outputPath, outputType);
            // FilePath moves to the new path before the reread, so ReadFileContents loads the file
            // just written and RawConfig matches it; a later SaveRaw then writes this saved text.
            FilePath = outputPath;

            RawConfig = ReadFileContents();
            // Returns the text as generated, not the text read back.
            return content;
        }

        public string SaveRaw()
        {
            return SaveRaw(FilePath);
        }

        /// <summary>
        /// A successful write moves FilePath to outputPath. It writes the text as last read, so
        /// edits made to Index are not included.
        /// </summary>
        public string SaveRaw(string outputPath, OutputType outputType = OutputType.Encrypted)
        {
            // Unlike Save, this leaves FilePath and RawConfig as they were, so the no-argument
            // SaveRaw keeps writing to the path last read.
            string content = RawConfig;
            SaveToFile(content, outputPath, outputType);

            return content;
        }

        private string CreateFromTemplate()
        {
            string config = "";
            config += "//-------------- Material list ---------\n";
            // The count is Index.Count at save time. Parse ignores this line, so it carries no
            // weight on reload.
            config += $"Materials\t\t{Index.Count}\n";
            config += "//------------------------------------\n";

            // Entries come out in Dictionary enumeration order, one block per material, each
            // closed by a separator line.
            foreach (var material in Index)
            {
                config += $"MaterialName\t\t{material.Value.MaterialName}\n";

                // Each field line is written only when the value's text is non-empty. Float fields
                // go through ToSetting, while integers and sound names are written as they are.
                if (material.Value.SpinSpeedLimit.ToString().Length > 0)
                {
                    config += $"SpinSpeedLimit\t\t{material.Value.SpinSpeedLimit.ToSetting()}\n";
                }

                if (material.Value.SpinRotLimit.ToString().Length > 0)
                {
                    config += $"SpinRotLimit\t\t{material.Value.SpinRotLimit.ToSetting()}\n";
                }

                if (material.Value.XSpinFriction.ToString().Length > 0)
                {
                    config += $"XSpinFriction\t\t{material.Value.XSpinFriction.ToSetting()}\n";
                }

                if (material.Value.XNoSpinFriction.ToString().Length > 0)
                {
                    config += $"XNoSpinFriction\t\t{material.Value.XNoSpinFriction.ToSetting()}\n";
                }

                if (material.Value.ZSpinFriction.ToString().Length > 0)
                {
                    config += $"ZSpinFriction\t\t{material.Value.ZSpinFriction.ToSetting()}\n";
                }

                if (material.Value.ZNoSpinFriction.ToString().Length > 0)
                {
                    config += $"ZNoSpinFriction\t\t{material.Value.ZNoSpinFriction.ToSetting()}\n";
                }

                if (material.Value.RotSpinFriction.ToString().Length > 0)
                {
                    config += $"RotSpinFriction\t\t{material.Value.RotSpinFriction.ToSetting()}\n";
                }

                if (material.Value.RotNoSpinFriction.ToString().Length > 0)
                {
                    // Longer names get fewer tabs, so the values stay roughly in one column;
                    // RotNoSpinFriction, at seventeen characters, takes a single tab.
                    config += $"RotNoSpinFriction\t{material.Value.RotNoSpinFriction.ToSetting()}\n";
                }

                if (material.Value.SpinTurnReduce.ToString().Length > 0)
                {
                    config += $"SpinTurnReduce\t\t{material.Value.SpinTurnReduce.ToSetting()}\n";
                }

                if (material.Value.NoSpinTurnReduce.ToString().Length > 0)
                {
                    config += $"NoSpinTurnReduce\t{material.Value.NoSpinTurnReduce.ToSetting()}\n";
                }

                if (material.Value.Bumpy.ToString().Length > 0)
                {
                    config += $"Bumpy\t\t\t{material.Value.Bumpy.ToSetting()}\n";
                }

                if (material.Value.SpinWheelLimit.ToString().Length > 0)
                {
                    config += $"SpinWheelLimit\t\t{material.Value.SpinWheelLimit.ToSetting()}\n";
                }

                if (material.Value.NoSpinWheelLimit.ToString().Length > 0)
                {
                    config += $"NoSpinWheelLimit\t{material.Value.NoSpinWheelLimit.ToSetting()}\n";
                }

                if (material.Value.SndContact.ToString().Length > 0)
                {
                    config += $"SndContact\t\t{material.Value.SndContact}\n";
                }

                if (material.Value.SndWeakImpulse.ToString().Length > 0)
                {
                    config += $"SndWeakImpulse\t\t{material.Value.SndWeakImpulse}\n";
                }

                if (material.Value.SndHardImpulse.ToString().Length > 0)
                {
                    config += $"SndHardImpulse\t\t{material.Value.SndHardImpulse}\n";
                }

                // SlideType is written between the impulse and slide sounds. Parse accepts keys in
                // any order within a block, so this order does not affect reloading.
                if (material.Value.SlideType.ToString().Length > 0)
                {
                    config += $"SlideType\t\t{material.Value.SlideType}\n";
                }

                if (material.Value.SndSlide.ToString().Length > 0)
                {
                    config += $"SndSlide\t\t{material.Value.SndSlide}\n";
                }

                if (material.Value.SndSpin.ToString().Length > 0)
                {
                    config += $"SndSpin\t\t\t{material.Value.SndSpin}\n";
                }

                if (material.Value.SndScratch.ToString().Length > 0)
                {
                    config += $"SndScratch\t\t{material.Value.SndScratch}\n";
                }

                if (material.Value.SparkAnimID.ToString().Length > 0)
                {
                    config += $"SparkAnimID\t\t{material.Value.SparkAnimID}\n";
                }

                if (material.Value.ContactAnimID.ToString().Length > 0)
                {
                    config += $"ContactAnimID\t\t{material.Value.ContactAnimID}\n";
                }

                if (material.Value.SkidMark.ToString().Length > 0)
                {
                    config += $"SkidMark\t\t{material.Value.SkidMark}\n";
                }

                config += "//------------------------------------\n";
            }

            // A trailing blank line ends the generated text.
            config += "\n";

            return config;
        }
    }
}
