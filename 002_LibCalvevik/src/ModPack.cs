/*
 * Reads and writes a binary mod package, and installs, checks and removes its contents in the game
 * folder. A package holds header fields and a list of ModAction entries. Each action either writes
 * one file's bytes, or injects named textures into a pack at a fixed path or into every track's
 * Tex1 or Tex2 pack. IsDoable runs the same Do code with dryRun set, so checks follow install
 * logic without writing. Undo consults other installed packages in ModPackages.Index through
 * FlatActions, so a file or texture still holding their version is left in place. OwnerPackage
 * must be set before Do, because written files take its Date.
 */
using Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace LibCalvevik
{
    public class ModPack
    {
        /// <summary>
        /// One destination and its bytes per entry. Texture entries also carry the texture name,
        /// while file entries leave TextureName null. Entries are built by FlatActions and compared
        /// by the still-needed checks during undo.
        /// </summary>
        public class FlatAction
        {
            public string DestinationPath { get; set; }
            public string TextureName { get; set; }
            public byte[] Data { get; set; }
        }

        /// <summary>
        /// A single step of a package. Which of DestinationFilePath, Data and Textures matter
        /// depends on Type, matching what Parse reads and SaveAs writes for each type.
        /// </summary>
        public class ModAction
        {
            /// <summary>
            /// Passed as the dryRun argument by the Is...Doable helpers, so the Do methods check
            /// without writing.
            /// </summary>
            const bool DRY_RUN = true;

            /// <summary>
            /// Stored as one byte in the package file. Parse stops on a type it has no branch for.
            /// </summary>
            public enum ActionType : byte
            {
                PlaceFile = 0x01,
                ReplaceFile = 0x02,
                InjectTexturesIntoStandAlonePack = 0x11,
                InjectTexturesIntoHighColorPacks = 0x12,
                InjectTexturesIntoPalettizedPacks = 0x13
            }

            /// <summary>
            /// Supplies Date for file timestamps, and is skipped by reference in the still-needed
            /// checks. If it is null, this action's own package is not skipped there. Parse,
            /// Install and Uninstall set it; the constructors do not.
            /// </summary>
            public ModPack OwnerPackage { get; set; }
            public ActionType Type { get; set; }
            public string DestinationFilePath { get; set; }
            public byte[] Data { get; set; }
            public List<IFF> Textures { get; set; } = new List<IFF>();

            public ModAction() { }

            public ModAction(string destRelPath, byte[] data)
            {
                Type = ActionType.PlaceFile;
                DestinationFilePath = destRelPath;
                Data = data;
            }

            public ModAction(string destRelPath, List<IFF> textures)
            {
                Type = ActionType.InjectTexturesIntoStandAlonePack;
                DestinationFilePath = destRelPath;
                Textures = textures;
            }

            /// <summary>
            /// Track-wide injection types take no path, since their packs come from each track's
            /// Tex1Path or Tex2Path.
            /// </summary>
            public ModAction(ActionType type, List<IFF> textures)
            {
                Type = type;
                Textures = textures;
            }

            /// <summary>
            /// Each branch runs the matching Do method as a dry run, so nothing is written. A type
            /// with no branch counts as doable.
            /// </summary>
            public bool IsDoable()
            {
                if (Type == ActionType.PlaceFile)
                    return IsFilePlacementDoable();
                if (Type == ActionType.ReplaceFile)
                    return IsFileReplacementDoable();
                if (Type == ActionType.InjectTexturesIntoStandAlonePack)
                    return IsStandAloneTextureInjectionDoable();
                if (Type == ActionType.InjectTexturesIntoPalettizedPacks)
                    return IsPalettizedTextureInjectionDoable();
                if (Type == ActionType.InjectTexturesIntoHighColorPacks)
                    return IsHighColorTextureInjectionDoable();
                return true;
            }

            /// <summary>
            /// The boolean results of the Do methods are dropped. A placement that finds a
            /// different file already there therefore silently does nothing, and IsDoable reports
            /// that case beforehand.
            /// </summary>
            public void Do()
            {
                if (Type == ActionType.PlaceFile)
                    DoFilePlacement();
                else if (Type == ActionType.ReplaceFile)
                    DoFileReplacement();
                else if (Type == ActionType.InjectTexturesIntoStandAlonePack)
                    DoStandAloneTextureInjections();
                else if (Type == ActionType.InjectTexturesIntoPalettizedPacks)
                    DoPalettizedTextureInjection();
                else if (Type == ActionType.InjectTexturesIntoHighColorPacks)
                    DoHighColorTextureInjection();
            }

            /// <summary>
            /// If the destination is absent, it is created. If it exists with the same SHA-256 as
            /// Data, it is rewritten and true is returned. If the hashes differ, nothing is written
            /// and false is returned.
            /// </summary>
            private bool DoFilePlacement(bool dryRun = false)
            {
                // For example, "C:\Game\" plus "\" plus "cars\a.dat" gives "C:\Game\\cars\a.dat",
                // and the Replace collapses the doubled separator to "C:\Game\cars\a.dat".
                string destinationPath = (Game.Folder + "\\" + DestinationFilePath).Replace("\\\\", "\\");
                if (File.Exists(destinationPath))
                {
                    // Check if the file to be placed is already where it needs to be
                    string fileChecksum = GetSHA256Checksum(destinationPath);
                    string dataChecksum = GetSHA256Checksum(Data);
                    // Both hashes come from GetSHA256Checksum in the same hex form.
                    if (! fileChecksum.EqualsNoCase(dataChecksum))
                        // A different version is already there
                        return false;
                }

                if (!dryRun)
                    WriteFile(destinationPath);
                return true;
            }

            private bool IsFilePlacementDoable()
            {
                return DoFilePlacement(DRY_RUN);
            }

            /// <summary>
            /// Unlike placement, a differing existing file does not block the write, so this always
            /// returns true. The first replacement copies the existing file to a sibling with
            /// ".original" appended, so UnDoFileReplacement can bring it back.
            /// </summary>
            private bool DoFileReplacement(bool dryRun = false)
            {
                string destinationPath = (Game.Folder + "\\" + DestinationFilePath).Replace("\\\\", "\\");
                if (File.Exists(destinationPath))
                {
                    string originalFilePath = (Game.Folder + "\\" + DestinationFilePath + ".original").Replace("\\\\", "\\");
                    // An existing backup is never overwritten, so the earliest version is kept
                    // when several packages replace the same file.
                    if (!File.Exists(originalFilePath) && !dryRun)
                    {
                        File.Copy(destinationPath, originalFilePath, overwrite: true);
                    }
                }

                if (!dryRun)
                    WriteFile(destinationPath);
                return true;
            }

            /// <summary>
            /// For "C:\Game\cars\x\car.dat", the last segment "car.dat" is cut off. That leaves
            /// "C:\Game\cars\x\", which CreateDirectory makes along with any missing parents. The
            /// split works only on backslash-separated paths.
            /// </summary>
            private void WriteFile(string destinationPath)
            {
                string filename = destinationPath.Split('\\').Last();
                Directory.CreateDirectory(destinationPath.Substring(0, destinationPath.Length - filename.Length));
                // OwnerPackage must be set here, since the timestamp step that follows reads its
                // Date.
                File.WriteAllBytes(destinationPath, Data);
                // Keep file dates in sync with Calvevik to have explorer sorting match in-game picker
                File.SetLastWriteTime(destinationPath, OwnerPackage.Date);
            }

            private bool IsFileReplacementDoable()
            {
                // Do files get replaced by default. Therefore this operation can always be done
                return true;
            }

            /// <summary>
            /// Loads the pack at DestinationFilePath, or starts an empty one for that path. It
            /// returns false at the first texture already present under the same name with
            /// different bytes. A texture with the same name and bytes is injected again. Save is
            /// reached only after every texture has passed.
            /// </summary>
            private bool DoStandAloneTextureInjections(bool dryRun = false)
            {
                string filePath = (Game.Folder + "\\" + DestinationFilePath).Replace("\\\\", "\\");
                TexturePack pack = null;
                if (File.Exists(filePath))
                {
                    // check if file content matches this mod action's expectations
                    pack = new TexturePack(filePath);
                }
                else
                {
                    // No packfile at this location, bad user!
                    pack = new TexturePack();
                    // Save writes to FilePath, so a new pack needs it set in order to be created
                    // at the destination.
                    pack.FilePath = filePath;
                }

                foreach (IFF texture in Textures)
                {
                    if (pack.Contains(texture.Name))
                    {
                        // check if texture in pack is the same texture.
                        if (!pack.Textures[texture.Name].Data.SequenceEqual<byte>(texture.Data))
                            // This texture does not match, therefore this Action cannot be completed.
                            return false;
                    }
                    if (!dryRun)
                    {
                        IFF tex = new IFF(texture.Name, texture.Data, false);
                        pack.InjectTexture(texture.Name, tex);
                    }
                }
                if (!dryRun)
                {
                    pack.Save();
                    // Keep file dates in sync with Calvevik to have explorer sorting match in-game picker
                    File.SetLastWriteTime(filePath, OwnerPackage.Date);
                    pack.DeleteRemaps();
                }
                return true;
            }

            private bool IsStandAloneTextureInjectionDoable()
            {
                return DoStandAloneTextureInjections(DRY_RUN);
            }

            /// <summary>
            /// For each track, the first texture in the Tex2 pack supplies the reference palette.
            /// Only modded textures with identical palette bytes are checked and injected there;
            /// the others are skipped for that track. For example, with two tracks where only the
            /// first shares the palette, the texture goes into the first track's pack alone. Each
            /// track's pack is saved in turn.
            /// </summary>
            private bool DoPalettizedTextureInjection(bool dryRun = false)
            {
                foreach (Track track in Tracks.Index)
                {
                    string texture2Path = Path.Combine(Game.Folder, track.Tex2Path);

                    TexturePack texture2Pack = new TexturePack(texture2Path);

                    // The Tex2 pack must hold at least one texture, since First throws on an empty
                    // collection.
                    byte[] texture2Palette = texture2Pack.Textures.First().Value.PaletteBytes;

                    foreach (IFF moddedTexture in Textures)
                    {
                        IFF t = new IFF(moddedTexture.Name, moddedTexture.Data, false);
                        // If the palette-bytes of the texture match those of the track, then the texture is apt.
                        // The test is necessary because some palettized textures may not have the same palette as the rest of the tracks.
                        if (t.PaletteBytes.SequenceEqual<byte>(texture2Palette))
                        {
                            if (texture2Pack.Contains(t.Name))
                            {
                                // check if texture in pack is the same texture.
                                if (!texture2Pack.Textures[t.Name].Data.SequenceEqual<byte>(t.Data))
                                    // This texture does not match, therefore this Action cannot be completed.
                                    return false;
                            }
                            if (!dryRun)
                                texture2Pack.InjectTexture(t.Name, t);
                        }
                    }
                    if (!dryRun)
                    {
                        texture2Pack.Save();
                        // Keep file dates in sync with Calvevik to have explorer sorting match in-game picker
                        File.SetLastWriteTime(texture2Path, OwnerPackage.Date);
                        texture2Pack.DeleteRemaps();
                    }
                }
                return true;
            }

            private bool IsPalettizedTextureInjectionDoable()
            {
                return DoPalettizedTextureInjection(DRY_RUN);
            }

            /// <summary>
            /// Every texture goes into every track's Tex1 pack, with no palette test and no check
            /// of textures already stored under the same name. The result is therefore always true,
            /// and its dry run only loads each pack.
            /// </summary>
            private bool DoHighColorTextureInjection(bool dryRun = false)
            {
                foreach (Track track in Tracks.Index)
                {
                    string texture1Path = Path.Combine(Game.Folder, track.Tex1Path);

                    TexturePack texture1Pack = new TexturePack(texture1Path);
                    foreach (IFF moddedTexture in Textures)
                    {
                        IFF t = new IFF(moddedTexture.Name, moddedTexture.Data, false);
                        if (!dryRun)
                        {
                            texture1Pack.InjectTexture(t.Name, t);
                        }
                    }
                    if (!dryRun)
                    {
                        texture1Pack.Save();
                        // Keep file dates in sync with Calvevik to have explorer sorting match in-game picker
                        File.SetLastWriteTime(texture1Path, OwnerPackage.Date);
                        texture1Pack.DeleteRemaps();
                    }
                }
                return true;
            }

            private bool IsHighColorTextureInjectionDoable()
            {
                return DoHighColorTextureInjection(DRY_RUN);
            }

            /// <summary>
            /// Return values are dropped. Each undo leaves a file or texture in place when another
            /// installed package still has its version there.
            /// </summary>
            public void UnDo()
            {
                if (Type == ActionType.PlaceFile)
                    UnDoFilePlacement();
                else if (Type == ActionType.ReplaceFile)
                    UnDoFileReplacement();
                else if (Type == ActionType.InjectTexturesIntoStandAlonePack)
                    UnDoStandAloneTextureInjections();
                else if (Type == ActionType.InjectTexturesIntoPalettizedPacks)
                    UnDoPalettizedTextureInjections();
                else if (Type == ActionType.InjectTexturesIntoHighColorPacks)
                    UnDoHighColorTextureInjections();
            }

            /// <summary>
            /// Returns false when the file is already gone or another installed package's version
            /// is on disk; otherwise the file is deleted. Any folder left empty is removed later by
            /// CleanUp.
            /// </summary>
            private bool UnDoFilePlacement()
            {
                string destinationPath = (Game.Folder + "\\" + DestinationFilePath).Replace("\\\\", "\\");
                if (!File.Exists(destinationPath))
                    return false;
                // Check if the file is still needed
                if (IsFileStillNeeded(destinationPath))
                    return false;
                File.Delete(destinationPath);
                return true;
            }

            /// <summary>
            /// Deletes this package's file and then copies the ".original" backup back over it. The
            /// backup itself stays on disk. Without a backup, the path is left empty after the
            /// delete.
            /// </summary>
            private bool UnDoFileReplacement()
            {
                string destinationPath = (Game.Folder + "\\" + DestinationFilePath).Replace("\\\\", "\\");
                if (!File.Exists(destinationPath))
                    return false;
                // Check if the file is still needed
                if (IsFileStillNeeded(destinationPath))
                    return false;
                File.Delete(destinationPath);
                string originalFilePath = (Game.Folder + "\\" + DestinationFilePath + ".original").Replace("\\\\", "\\");
                if (File.Exists(originalFilePath))
                {
                    File.Copy(originalFilePath, destinationPath, overwrite: true);
                }
                return true;
            }

            /// <summary>
            /// Check if any currently installed mod still needs a version of a file from the modpack.
            /// If the file is needed by a mod, we may not delete it or restore its original version
            /// as it would break the mods that need it.
            /// </summary>
            /// <returns>True if an installed mod still requires this file, else false</returns>
            private bool IsFileStillNeeded(string destinationPath)
            {
                // The current file is read once and compared byte for byte with each other
                // package's flat entries for the same path. A match means the disk holds that
                // package's version.
                byte[] current = File.ReadAllBytes(destinationPath);
                // Uses Installed, which ModPackages.Load sets. Packages outside ModPackages.Index
                // are not consulted.
                foreach (ModPack pack in ModPackages.Index)
                {
                    // Skip self package
                    if (pack == this.OwnerPackage)
                        continue;

                    // Skip not-installed packs
                    if (!pack.Installed)
                        continue;

                    // Relative paths are resolved the same way as in the Do methods and then
                    // compared with EqualsNoCase against the full destination.
                    foreach (FlatAction flatAction in pack.FlatActions
                        .Where(a => (Game.Folder + "\\" + a.DestinationPath).Replace("\\\\", "\\").EqualsNoCase(destinationPath)).ToList())
                    {
                        // The file on disk is that mod's version
                        if (flatAction.Data.SequenceEqual<byte>(current))
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Removes each of this action's textures by name unless another installed package
            /// needs that name and those bytes in this pack. The pack is saved only if something
            /// was removed, and the file is deleted when no textures remain. For example, with
            /// three textures of which one is still needed, two are removed and the file stays.
            /// </summary>
            private bool UnDoStandAloneTextureInjections()
            {
                string destinationPath = (Game.Folder + "\\" + DestinationFilePath).Replace("\\\\", "\\");
                if (!File.Exists(destinationPath))
                    return false;

                TexturePack pack = new TexturePack(destinationPath);
                int removedCount = 0;
                foreach (IFF texture in Textures)
                {
                    // Check if texture is still needed
                    if (IsTextureStillNeeded(destinationPath, texture))
                        continue;
                    pack.RemoveTexture(texture.Name);
                    removedCount++;
                }
                if (removedCount > 0)
                {
                    pack.Save();
                    pack.DeleteRemaps();
                    if (pack.Textures.Count == 0)
                    {
                        // The userfile no longer contains textures. Delete the file
                        File.Delete(destinationPath);
                    }
                }
                return true;
            }

            /// <summary>
            /// Check if any currently installed mod still needs a version of a texture from the modpack.
            /// If the texture is needed by a mod, we may not delete it or restore its original version
            /// as it would break the mods that need it.
            /// </summary>
            /// <returns>True if an installed mod still requires this file, else false</returns>
            private bool IsTextureStillNeeded(string destinationPath, IFF actionTexture)
            {
                // An entry counts only when its path, texture name and bytes all match. A package
                // holding the same name with different bytes does not keep the texture.
                foreach (ModPack pack in ModPackages.Index)
                {
                    // Skip self package
                    if (pack == this.OwnerPackage)
                        continue;

                    // Skip not-installed packs
                    if (!pack.Installed)
                        continue;

                    foreach (FlatAction flatAction in pack.FlatActions
                        .Where(a => (Game.Folder + "\\" + a.DestinationPath).Replace("\\\\", "\\").EqualsNoCase(destinationPath)).ToList())
                    {
                        if (flatAction.Data.SequenceEqual<byte>(actionTexture.Data) && flatAction.TextureName.EqualsNoCase(actionTexture.Name))
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Walks the tracks in Tracks.Index order and returns false at the first track whose
            /// Tex2 file is missing. The packs of later tracks are then left untouched.
            /// </summary>
            private bool UnDoPalettizedTextureInjections()
            {
                foreach (Track track in Tracks.Index)
                {
                    string destPath = (Game.Folder + "\\" + track.Tex2Path).Replace("\\\\", "\\");
                    if (!File.Exists(destPath))
                        return false;

                    TexturePack pack = new TexturePack(destPath);
                    int removedCount = 0;
                    foreach (IFF texture in Textures)
                    {
                        // Check if texture is still needed
                        if (IsTextureStillNeeded(destPath, texture))
                            continue;
                        pack.RemoveTexture(texture.Name);
                        removedCount++;
                    }
                    if (removedCount > 0)
                    {
                        pack.Save();
                        pack.DeleteRemaps();
                        if (pack.Textures.Count == 0)
                        {
                            // The userfile no longer contains textures. Delete the file
                            File.Delete(destPath);
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Same walk over each track's Tex1 pack, stopping at the first missing file.
            /// </summary>
            private bool UnDoHighColorTextureInjections()
            {
                foreach (Track track in Tracks.Index)
                {
                    string destPath = (Game.Folder + "\\" + track.Tex1Path).Replace("\\\\", "\\");
                    if (!File.Exists(destPath))
                        return false;

                    TexturePack pack = new TexturePack(destPath);
                    int removedCount = 0;
                    foreach (IFF texture in Textures)
                    {
                        // Check if texture is still needed
                        if (IsTextureStillNeeded(destPath, texture))
                            continue;
                        pack.RemoveTexture(texture.Name);
                        removedCount++;
                    }
                    if (removedCount > 0)
                    {
                        pack.Save();
                        pack.DeleteRemaps();
                        if (pack.Textures.Count == 0)
                        {
                            // The userfile no longer contains textures. Delete the file
                            File.Delete(destPath);
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// PlaceFile and ReplaceFile both count as done when the file on disk hashes the same
            /// as Data. A type with no branch is never done, so a package containing one never
            /// reports as installed.
            /// </summary>
            public bool IsDone()
            {
                if (Type == ActionType.PlaceFile || Type == ActionType.ReplaceFile)
                    return IsFilePlaced();
                if (Type == ActionType.InjectTexturesIntoStandAlonePack)
                    return AreTexturesInjectedIntoStandAlonePack();
                if (Type == ActionType.InjectTexturesIntoPalettizedPacks)
                    return AreTexturesInjectedIntoPalettizedPacks();
                if (Type == ActionType.InjectTexturesIntoHighColorPacks)
                    return AreTexturesInjectedIntoHighColorPacks();
                return false;
            }

            /// <summary>
            /// A missing file gives false. Both hashes share one format, so plain == works here.
            /// </summary>
            private bool IsFilePlaced()
            {
                string destinationPath = (Game.Folder + "\\" + DestinationFilePath).Replace("\\\\", "\\");
                if (File.Exists(destinationPath))
                {
                    string fileChecksum = GetSHA256Checksum(destinationPath);
                    string dataChecksum = GetSHA256Checksum(this.Data);
                    if (fileChecksum == dataChecksum)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Every texture must be present with both its name and its bytes.
            /// </summary>
            private bool AreTexturesInjectedIntoStandAlonePack()
            {
                TexturePack pack = new TexturePack((Game.Folder + "\\" + DestinationFilePath).Replace("\\\\", "\\"));
                foreach (IFF texture in Textures)
                {
                    if (!pack.Contains(texture.Name, texture.Data))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Mirrors DoPalettizedTextureInjection: a texture is required only in the Tex2 packs
            /// whose reference palette it matches. A texture that matches no track's palette is
            /// required nowhere.
            /// </summary>
            private bool AreTexturesInjectedIntoPalettizedPacks()
            {
                // If the modaction has no textures to inject... Skip it.
                if (Textures.Count == 0)
                    return true;

                foreach (Track track in Tracks.Index)
                {
                    TexturePack texture2Pack = new TexturePack((Game.Folder + "\\" + track.Tex2Path).Replace("\\\\", "\\"));

                    byte[] texture2Palette = texture2Pack.Textures.First().Value.PaletteBytes;

                    foreach (IFF moddedTexture in Textures)
                    {
                        IFF t = new IFF(moddedTexture.Name, moddedTexture.Data, false);
                        // If the palette-bytes of the texture match those of the track, then the texture is apt and should be injected.
                        // The test is necessary because some palettized textures may not have the same palette as the rest of the tracks.
                        if (t.PaletteBytes.SequenceEqual<byte>(texture2Palette))
                        {
                            if (!texture2Pack.Contains(t.Name, t.Data))
                                return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Every texture must be in every track's Tex1 pack, matched by name and bytes.
            /// </summary>
            private bool AreTexturesInjectedIntoHighColorPacks()
            {
                // If the modaction has no textures to inject... Skip it.
                if (Textures.Count == 0)
                    return true;

                // Texture1 packs contain everything. If the files are here, the mods are inside
                foreach (Track track in Tracks.Index)
                {
                    TexturePack texture1Pack = new TexturePack((Game.Folder + "\\" + track.Tex1Path).Replace("\\\\", "\\"));

                    foreach (IFF moddedTexture in Textures)
                    {
                        if (!texture1Pack.Contains(moddedTexture.Name, moddedTexture.Data))
                            return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Hashes the file as a stream without loading it into memory. BitConverter gives text
            /// like "AB-01-...", and removing the dashes leaves 64 uppercase hex characters for the
            /// 32-byte hash.
            /// </summary>
            private static string GetSHA256Checksum(string filePath)
            {
                using (FileStream fs = File.OpenRead(filePath))
                using (System.Security.Cryptography.SHA256Managed sha = new System.Security.Cryptography.SHA256Managed())
                {
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty);
                }
            }

            /// <summary>
            /// Produces the same 64-character form from bytes in memory, so the result can be
            /// compared with the file overload.
            /// </summary>
            private static string GetSHA256Checksum(byte[] bytes)
            {
                using (System.Security.Cryptography.SHA256Managed sha = new System.Security.Cryptography.SHA256Managed())
                {
                    return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
                }
            }
        }

        /// <summary>
        /// Stored as the byte after the header. Parse casts it without a check, so any byte value
        /// is accepted.
        /// </summary>
        public enum ModType : byte
        {
            Car = 0x01,
            Track = 0x02,
            Profile = 0x03,
            Horn = 0x04,
            Bookmark = 0x05,
            Other = 0xFF
        }

        /// <summary>
        /// The first four bytes of a package file must read back as this text, or Parse stops
        /// before reading anything else.
        /// </summary>
        private const string MHPK_HEADER = "MHPK";

        /// <summary>
        /// Not stored in the file. ModPackages.Load sets it, and the still-needed checks ignore
        /// packages where it is false.
        /// </summary>
        public bool Installed { get; set; }
        public string FilePath { get; set; }
        public ModType Type { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Saved as "yyyyMMdd" text, so the time of day is lost on a round trip. Every file the
        /// package writes is stamped with this value.
        /// </summary>
        public DateTime Date { get; set; }
        /// <summary>
        /// Each get decodes ThumbnailData into a new Image from a new stream, so two reads give two
        /// separate objects.
        /// </summary>
        public Image Thumbnail
        {
            get
            {
                return Image.FromStream(new MemoryStream(this.ThumbnailData));
            }
        }
        public byte[] ThumbnailData { get; set; } = new byte[0];
        public List<ModAction> Actions { get; set; } = new List<ModAction>();
        public ModPack() { }
        /// <summary>
        /// Parses at once. If parsing stops early, the pack keeps whatever fields and actions were
        /// read before the stop.
        /// </summary>
        public ModPack(string path)
        {
            FilePath = path;
            Parse();
        }

        /// <summary>
        /// The file holds 4 header bytes, a type byte, then length-prefixed strings for name, date,
        /// author and description. Next come an Int32 thumbnail length with its bytes, an Int32
        /// action count, and for each action a type byte and its payload. File actions carry a
        /// path, a length and bytes. Stand-alone injections carry a path and a texture list.
        /// Track-wide injections carry only the texture list, with each texture as name, length and
        /// bytes.
        /// </summary>
        private bool Parse()
        {
            // FileShare.ReadWrite lets the package be read while another handle has it open for
            // writing.
            using (FileStream fs = File.Open(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                if (reader.ReadBytes(MHPK_HEADER.Length).ToUTF8String().Equals(MHPK_HEADER) == false) { return false; }
                Type = (ModType)reader.ReadByte();
                Name = reader.ReadString();
                string dateString = reader.ReadString();
                // SaveAs writes this field as "yyyyMMdd".
                Date = dateString.ToDate();
                Author = reader.ReadString();
                Description = reader.ReadString();
                int thumbnailLength = reader.ReadInt32();
                this.ThumbnailData = reader.ReadBytes(thumbnailLength);
                int actionCount = reader.ReadInt32();
                for (int i = 0; i < actionCount; i++)
                {
                    ModAction action = new ModAction();
                    // Set here so that install code can read this pack's Date and the still-needed
                    // checks can skip this pack.
                    action.OwnerPackage = this;
                    action.Type = (ModAction.ActionType)reader.ReadByte();
                    if (action.Type == ModAction.ActionType.PlaceFile || action.Type == ModAction.ActionType.ReplaceFile)
                    {
                        action.DestinationFilePath = reader.ReadString();
                        // A destination resolving outside the game folder ends parsing, so neither
                        // this action nor any later one is added.
                        if (!IsInGameFolder(action.DestinationFilePath))
                            return false;
                        int length = reader.ReadInt32();
                        // BinaryReader.ReadBytes returns fewer bytes than asked at the end of the
                        // stream rather than throwing, so a short file can yield shorter Data.
                        action.Data = reader.ReadBytes(length);
                    }
                    else if (action.Type == ModAction.ActionType.InjectTexturesIntoStandAlonePack)
                    {
                        action.DestinationFilePath = reader.ReadString();
                        if (!IsInGameFolder(action.DestinationFilePath))
                            return false;
                        int texcount = reader.ReadInt32();
                        for (int texidx = 0; texidx < texcount; texidx++)
                        {
                            IFF texture = new IFF();
                            texture.Name = reader.ReadString();
                            int length = reader.ReadInt32();
                            texture.Data = reader.ReadBytes(length);
                            action.Textures.Add(texture);
                        }
                    }
                    else if (action.Type == ModAction.ActionType.InjectTexturesIntoHighColorPacks || action.Type == ModAction.ActionType.InjectTexturesIntoPalettizedPacks)
                    {
                        int texcount = reader.ReadInt32();
                        for (int texidx = 0; texidx < texcount; texidx++)
                        {
                            IFF texture = new IFF();
                            texture.Name = reader.ReadString();
                            int length = reader.ReadInt32();
                            texture.Data = reader.ReadBytes(length);
                            action.Textures.Add(texture);
                        }
                    }
                    else
                    {
                        // Unknown or unimplemented ModAction or short file
                        return false;
                    }
                    this.Actions.Add(action);
                }
            }
            return true;
        }

        /// <summary>
        /// A destination from a package file must stay inside the game folder: no ".." may lead out of it.
        /// </summary>
        private static bool IsInGameFolder(string destRelPath)
        {
            // The separator is appended so that "C:\Game" does not match "C:\GameX". For example,
            // with the folder "C:\Game", the relative path "..\Other\x" resolves to "C:\Other\x",
            // which does not start with "C:\Game\", so the result is false.
            string folder = Path.GetFullPath(Game.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(Game.Folder + "\\" + destRelPath).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        public void Save()
        {
            SaveAs(this.FilePath);
        }

        /// <summary>
        /// Mirrors Parse field for field, and FileMode.Create truncates any existing file. A null
        /// path returns without writing.
        /// </summary>
        public void SaveAs(string filePath)
        {
            if (filePath is null)
                return;
            using (FileStream fs = File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                writer.Write(MHPK_HEADER.ToByteArray());
                writer.Write((byte)this.Type);
                writer.Write(this.Name);
                // Only the date is kept, in the form Parse reads back with ToDate.
                writer.Write(this.Date.ToString("yyyyMMdd"));
                writer.Write(this.Author);
                writer.Write(this.Description);
                writer.Write(this.ThumbnailData.Length);
                writer.Write(this.ThumbnailData);
                writer.Write(this.Actions.Count);
                foreach (ModAction action in this.Actions)
                {
                    writer.Write((byte)action.Type);
                    switch (action.Type)
                    {
                        case ModAction.ActionType.PlaceFile:
                        case ModAction.ActionType.ReplaceFile:
                            writer.Write(action.DestinationFilePath);
                            writer.Write(action.Data.Length);
                            writer.Write(action.Data);
                            break;
                        case ModAction.ActionType.InjectTexturesIntoStandAlonePack:
                            writer.Write(action.DestinationFilePath);
                            writer.Write(action.Textures.Count);
                            foreach (IFF texture in action.Textures)
                            {
                                writer.Write(texture.Name);
                                writer.Write(texture.Data.Length);
                                writer.Write(texture.Data);
                            }
                            break;
                        case ModAction.ActionType.InjectTexturesIntoHighColorPacks:
                        case ModAction.ActionType.InjectTexturesIntoPalettizedPacks:
                            writer.Write(action.Textures.Count);
                            foreach (IFF texture in action.Textures)
                            {
                                writer.Write(texture.Name);
                                writer.Write(texture.Data.Length);
                                writer.Write(texture.Data);
                            }
                            break;
                        // An unknown type gets only its type byte, and Parse stops when it reads
                        // one.
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs each action's dry run in list order and stops at the first one that fails.
        /// </summary>
        public bool IsCompatible()
        {
            foreach (ModAction action in this.Actions)
            {
                if (!action.IsDoable())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs actions in list order. OwnerPackage is set before Do because writing files reads
        /// its Date.
        /// </summary>
        public void Install()
        {
            foreach (ModAction action in this.Actions)
            {
                // Actions made in memory have no owner yet.
                action.OwnerPackage = this;
                action.Do();
            }
        }

        /// <summary>
        /// Check if every action in the package is installed
        /// </summary>
        /// <returns>True if every action is done, else false</returns>
        public bool IsInstalled()
        {
            // An empty action list counts as installed.
            foreach (ModAction action in this.Actions)
            {
                if (!action.IsDone())
                    return false;
            }
            return true;
        }

        public void Uninstall()
        {
            // Undoing actions in reverse order just happens to be the right order.
            // Files are replaced by preserved originals.
            // Files are deleted _after_ the original files have been restored.
            // Otherwise, the files to be restored would be deleted and the undo action would fail.
            this.Actions.Reverse();
            foreach (ModAction action in this.Actions)
            {
                action.OwnerPackage = this;
                action.UnDo();
            }
            // The second Reverse restores the loaded order, so later Save, FlatActions and CleanUp
            // see the actions as they were.
            this.Actions.Reverse();
            CleanUp();
        }

        /// <summary>
        /// Delete any empty directories from the game directory
        /// </summary>
        public void CleanUp()
        {
            // Only the folder directly holding each file or stand-alone pack is examined, together
            // with its subfolders. Parent folders stay even if they are empty. Track-wide actions
            // have no folder to check.
            foreach (ModAction action in this.Actions)
            {
                if (action.Type == ModAction.ActionType.PlaceFile || action.Type == ModAction.ActionType.ReplaceFile || action.Type == ModAction.ActionType.InjectTexturesIntoStandAlonePack)
                {
                    string destinationPath = (Game.Folder + "\\" + action.DestinationFilePath).Replace("\\\\", "\\");
                    // For "C:\Game\cars\x\car.dat", the file name is "car.dat" and the folder
                    // passed on is "C:\Game\cars\x\".
                    string filename = destinationPath.Split('\\').Last();
                    // Skip if we already deleted the file in the variety creation
                    if (!Directory.Exists(destinationPath.Substring(0, destinationPath.Length - filename.Length)))
                        continue;
                    IfEmptyDelete(destinationPath.Substring(0, destinationPath.Length - filename.Length));
                }
            }
        }

        /// <summary>
        /// Post-order: subfolders are handled first, so an empty chain a\b\c is removed bottom up,
        /// c then b then a. A folder with any file anywhere beneath it stays.
        /// </summary>
        public void IfEmptyDelete(string folderPath)
        {
            foreach (string dirpath in Directory.EnumerateDirectories(folderPath))
                IfEmptyDelete(dirpath);
            if (Directory.EnumerateDirectories(folderPath).Count() == 0 &&
                Directory.EnumerateFiles(folderPath).Count() == 0)
            {
                Directory.Delete(folderPath);
            }
        }

        /// <summary>
        /// Built on first access and never rebuilt, so later changes to Actions or Tracks.Index are
        /// not reflected.
        /// </summary>
        List<FlatAction> flatActions;
        public List<FlatAction> FlatActions
        {
            get
            {
                // Flatten the actions
                if (flatActions != null)
                    return flatActions;
                else
                {
                    flatActions = new List<FlatAction>();
                    foreach (ModAction action in this.Actions)
                    {
                        FlatAction flat = new FlatAction();
                        switch (action.Type)
                        {
                            // File actions give a single entry with TextureName left null.
                            case ModAction.ActionType.PlaceFile:
                            case ModAction.ActionType.ReplaceFile:
                                flat.DestinationPath = action.DestinationFilePath;
                                flat.Data = action.Data;
                                flatActions.Add(flat);
                                break;
                            case ModAction.ActionType.InjectTexturesIntoStandAlonePack:
                                foreach (IFF texture in action.Textures)
                                {
                                    flat = new FlatAction();
                                    flat.DestinationPath = action.DestinationFilePath;
                                    flat.TextureName = texture.Name;
                                    flat.Data = texture.Data;
                                    flatActions.Add(flat);
                                }
                                break;
                            // Expands to one entry per track and texture: three tracks and two
                            // textures give six entries. Every texture is listed for every track,
                            // without the palette test that injection applies. Destinations are
                            // relative Tex2Path values that callers prefix with Game.Folder.
                            case ModAction.ActionType.InjectTexturesIntoPalettizedPacks:
                                foreach (Track track in Tracks.Index)
                                {
                                    string destinationPath = track.Tex2Path;
                                    foreach (IFF texture in action.Textures)
                                    {
                                        flat = new FlatAction();
                                        flat.DestinationPath = destinationPath;
                                        flat.TextureName = texture.Name;
                                        flat.Data = texture.Data;
                                        flatActions.Add(flat);
                                    }
                                }
                                break;
                            // Same expansion over each track's relative Tex1Path.
                            case ModAction.ActionType.InjectTexturesIntoHighColorPacks:
                                foreach (Track track in Tracks.Index)
                                {
                                    string destinationPath = track.Tex1Path;
                                    foreach (IFF texture in action.Textures)
                                    {
                                        flat = new FlatAction();
                                        flat.DestinationPath = destinationPath;
                                        flat.TextureName = texture.Name;
                                        flat.Data = texture.Data;
                                        flatActions.Add(flat);
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                return flatActions;
            }
        }
    }
}
