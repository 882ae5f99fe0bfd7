/*
 * Builds ModAction entries from files on disk, and converts between text and lists of Point3D. The
 * action builders read every source file in full when they are called, so later edits to those
 * files do not change the action. Each builder appends its action to the list it is given. The
 * created actions have no OwnerPackage.
 */
using Extensions;
using System.Collections.Generic;
using System.IO;

namespace LibCalvevik
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Appends a PlaceFile action that writes the bytes of filePath to destRelPath under the
        /// game folder. The new action is returned so the caller can adjust it.
        /// </summary>
        public static ModPack.ModAction AddFilePlacementAction(this List<ModPack.ModAction> actions, string filePath, string destRelPath)
        {
            byte[] data = File.ReadAllBytes(filePath);
            ModPack.ModAction action = new ModPack.ModAction(destRelPath, data);
            actions.Add(action);
            return action;
        }

        /// <summary>
        /// Each texture's key is its file name with the extension, uppercased. For example,
        /// "c:\tex\road.bmp" gives "ROAD.BMP". All of the textures go into the one pack at
        /// destTexturePackRelPath.
        /// </summary>
        public static ModPack.ModAction AddStandAlonePackTextureInjectionAction(this List<ModPack.ModAction> actions, List<string> texturePaths, string destTexturePackRelPath)
        {
            List<IFF> textures = new List<IFF>();
            foreach (string path in texturePaths)
            {
                // Uppercase the texture filenames because the game expects them to be uppercased
                string key = new FileInfo(path).Name.ToUpper();
                byte[] data = File.ReadAllBytes(path);
                IFF tex = new IFF { Name = key, Data = data };
                textures.Add(tex);
            }
            ModPack.ModAction action = new ModPack.ModAction(destTexturePackRelPath, textures);
            actions.Add(action);
            return action;
        }

        /// <summary>
        /// Takes no destination, because the action targets every track's Tex2 pack. Unlike the
        /// stand-alone variant, nothing is returned.
        /// </summary>
        public static void AddPalettizedPackTextureInjectionAction(this List<ModPack.ModAction> actions, List<string> texturePaths)
        {
            List<IFF> textures = new List<IFF>();
            foreach (string path in texturePaths)
            {
                // Uppercase the texture filenames because the game expects them to be uppercased
                string key = new FileInfo(path).Name.ToUpper();
                byte[] data = File.ReadAllBytes(path);
                IFF tex = new IFF() { Name= key, Data = data };
                textures.Add(tex);
            }
            ModPack.ModAction action = new ModPack.ModAction(ModPack.ModAction.ActionType.InjectTexturesIntoPalettizedPacks, textures);
            actions.Add(action);
        }

        /// <summary>
        /// Takes no destination, because the action targets every track's Tex1 pack.
        /// </summary>
        public static void AddHighColorPackTextureInjectionAction(this List<ModPack.ModAction> actions, List<string> texturePaths)
        {
            List<IFF> textures = new List<IFF>();
            foreach (string path in texturePaths)
            {
                // Uppercase the texture filenames because the game expects them to be uppercased
                string key = new FileInfo(path).Name.ToUpper();
                byte[] data = File.ReadAllBytes(path);
                IFF tex = new IFF() { Name = key, Data = data };
                textures.Add(tex);
            }
            ModPack.ModAction action = new ModPack.ModAction(ModPack.ModAction.ActionType.InjectTexturesIntoHighColorPacks, textures);
            actions.Add(action);
        }

        public static Point3D To3DPoint(this string str)
        {
            return To3DPoint(str.ToFloatList());
        }

        public static Point3D To3DPoint(this List<float> flt)
        {
            // Returns null unless exactly three floats were parsed.
            if (flt == null || flt.Count != 3)
            {
                return null;
            }
            return new Point3D(flt[0], flt[1], flt[2]);
        }

        public static List<Point3D> To3DPointList(this string str)
        {
            List<float> flt = str.ToFloatList();
            List<Point3D> p3dl = new List<Point3D>();
            if (flt == null)
            {
                return p3dl;
            }
            // Six floats give two points. A count that is not a multiple of three, such as seven,
            // gives an empty list rather than a partial one.
            if (flt.Count % 3 == 0)
            {
                for (int i = 0; i < flt.Count / 3; i++)
                {
                    List<float> locFlt = new List<float> { flt[i * 3], flt[i * 3 + 1], flt[i * 3 + 2] };
                    p3dl.Add(locFlt.To3DPoint());
                }
            }
            return p3dl;
        }

        /// <summary>
        /// Joins the points with single spaces, and Trim drops the trailing one. An empty list
        /// gives "".
        /// </summary>
        public static string ToSetting(this List<Point3D> lstp3d)
        {
            string str = "";
            foreach (Point3D p in lstp3d)
            {
                str += p.ToSetting() + " ";
            }
            return str.Trim();
        }
    }
}
