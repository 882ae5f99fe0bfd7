/*
 * Represents one car definition read from a .car config file. The path constructor loads the
 * settings and copies them into typed properties, which are mostly plain auto-properties. Save
 * writes those properties back through a fixed key-by-key template, while SaveRaw writes the text
 * exactly as it was first read. Colors live in a CarColorScheme, whose change event is re-raised
 * as this car's CarColorsChanged. Wheel texture names, model texture names, the menu image and the
 * recolored preview image are each loaded on first access, from files under Game.Folder or from
 * embedded resources, and then cached. The first seven string and int properties raise
 * PropertyChanged for data binding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Resources;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// Builds on ConfigFile, which supplies FilePath, Settings, RawConfig, GetSettingValue and
    /// SaveToFile, and adds INotifyPropertyChanged for the bindable properties below.
    /// </summary>
    public class Car : ConfigFile, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Maps a Transmission value's byte to the text stored in GearBox: Manual (0) gives "M" and
        /// Auto (1) gives "A". Any other byte throws KeyNotFoundException in the four-argument
        /// constructor.
        /// </summary>
        public static Dictionary<byte, string> transmission = new Dictionary<byte, string>() { { 0, "M" }, { 1, "A" } };

        
        public enum Transmission : byte {
            Manual = 0,
            Auto = 1
        };

        int id;

        public event EventHandler CarColorsChanged;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private string carName;
        private int division;
        private string fileName;
        private string texturePath;
        private string collisionName;
        private string lineObjectName;
        private CarColorScheme colorScheme;
        private string wheel1TextureName;
        private string wheel2TextureName;
        private string wheel3TextureName;
        private string wheel4TextureName;
        private List<string> textureNames = new List<string>();

        /// <summary>
        /// The null-conditional invoke makes raising the event a no-op when nothing is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public int ID
        {
            get { return id; }
            set
            {
                // Notifies only on an actual change, so assigning the same value again stays
                // silent; CarName through CollisionName follow the same pattern.
                if (value != id)
                {
                    id = value;
                    OnPropertyChanged("ID");
                }
            }
        }
        public string CarName
        {
            get { return carName; }
            set
            {
                if (value != carName)
                {
                    carName = value;
                    OnPropertyChanged("CarName");
                }
            }
        }
        public int Division
        {
            get { return division; }
            set
            {
                if (value != division)
                {
                    division = value;
                    OnPropertyChanged("Division");
                }
            }
        }
        public string FileName
        {
            get { return fileName; }
            set
            {
                if (value != fileName)
                {
                    fileName = value;
                    OnPropertyChanged("FileName");
                }
            }
        }
        public string TexturePath
        {
            get { return texturePath; }
            set
            {
                if (value != texturePath)
                {
                    texturePath = value;
                    OnPropertyChanged("TexturePath");
                }
            }
        }
        public string CollisionName
        {
            get { return collisionName; }
            set
            {
                if (value != collisionName)
                {
                    collisionName = value;
                    OnPropertyChanged("CollisionName");
                }
            }
        }
        public string LineObjectName
        {
            get { return lineObjectName; }
            // Unlike the setters above, this one raises PropertyChanged on every assignment, even
            // when the value is unchanged.
            set
            {
                lineObjectName = value;
                OnPropertyChanged("LineObjectName");
            }
        }
        public List<string> Halo { get; set; }
        public CarColorScheme ColorScheme
        {
            get { return colorScheme; }
            // Each assigned scheme gets Car_CarColorsChanged attached, so edits to its colors
            // reach this car's listeners. The value must be non-null because the handler is
            // attached directly.
            set
            {
                colorScheme = value;
                colorScheme.CarColorsChanged += Car_CarColorsChanged;
            }
        }
        public string HornName { get; set; }
        public string GearBox { get; set; }
        public int TopSpeed { get; set; }
        public int Gears { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Length { get; set; }
        public float Weight { get; set; }
        public float Acceleration { get; set; }
        public float Handling { get; set; }
        public string Transm { get; set; }
        public float PhyWeight { get; set; }
        public List<float> PhyGearRatio { get; set; }
        public float PhyMinRPM { get; set; }
        public float PhyMaxRPM { get; set; }
        public float PhyAccForce { get; set; }
        public float PhyBrakeForce { get; set; }
        public float PhyTurnForce { get; set; }
        public Point3D PhyCenterMass { get; set; }
        public Point3D PhyWheelFL { get; set; }
        public Point3D PhyWheelFR { get; set; }
        public Point3D PhyWheelBR { get; set; }
        public Point3D PhyWheelBL { get; set; }
        public float PhySpringLength { get; set; }
        public float PhySpringStrength { get; set; }
        public int GripLevel { get; set; }
        public int AccLevel { get; set; }
        public int SpeedLevel { get; set; }
        public List<Point3D> Shadowpoints1 { get; set; }
        public List<Point3D> Shadowpoints2 { get; set; }
        public List<Point3D> Shadowpoints3 { get; set; }
        public List<Point3D> Shadowpoints4 { get; set; }
        public string Wheel1 { get; set; }
        public string Wheel2 { get; set; }
        public string Wheel3 { get; set; }
        public string Wheel4 { get; set; }
        /// <summary>
        /// Loaded lazily from the wheel model file and cached once non-null. The model path takes
        /// the first space-separated token of Wheel1 plus "0.myo", so Wheel1 "abc 1" reads
        /// Game.Folder\abc0.myo. A null result is retried on the next read, and assigning the
        /// setter skips the load entirely.
        /// </summary>
        public string Wheel1TextureName
        {
            get
            {
                if (wheel1TextureName == null)
                {
                    WheelModel w = new WheelModel(Game.Folder + @"\" + Wheel1.Split(' ').First().Trim() + "0.myo");
                    wheel1TextureName = w.GetWheelTextureName();
                }

                return wheel1TextureName;
            }
            set
            {
                wheel1TextureName = value;
            }
        }
        /// <summary>
        /// Same lazy load and cache as Wheel1TextureName, built from Wheel2.
        /// </summary>
        public string Wheel2TextureName
        {
            get
            {
                if (wheel2TextureName == null)
                {
                    WheelModel w = new WheelModel(Game.Folder + @"\" + Wheel2.Split(' ').First().Trim() + "0.myo");
                    wheel2TextureName = w.GetWheelTextureName();
                }

                return wheel2TextureName;
            }
            set
            {
                wheel2TextureName = value;
            }
        }
        /// <summary>
        /// Same lazy load and cache as Wheel1TextureName, built from Wheel3.
        /// </summary>
        public string Wheel3TextureName
        {
            get
            {
                if (wheel3TextureName == null)
                {
                    WheelModel w = new WheelModel(Game.Folder + @"\" + Wheel3.Split(' ').First().Trim() + "0.myo");
                    wheel3TextureName = w.GetWheelTextureName();
                }

                return wheel3TextureName;
            }
            set
            {
                wheel3TextureName = value;
            }
        }
        /// <summary>
        /// Same lazy load and cache as Wheel1TextureName, built from Wheel4.
        /// </summary>
        public string Wheel4TextureName
        {
            get
            {
                if (wheel4TextureName == null)
                {
                    WheelModel w = new WheelModel(Game.Folder + @"\" + Wheel4.Split(' ').First().Trim() + "0.myo");
                    wheel4TextureName = w.GetWheelTextureName();
                }

                return wheel4TextureName;
            }
            set
            {
                wheel4TextureName = value;
            }
        }
        /// <summary>
        /// Read-only; the list is filled from the car model Game.Folder\&lt;FileName
        /// trimmed&gt;0.myo the first time it is empty. A model that yields no textures is reopened
        /// on every read, and FileName must be set before the first access.
        /// </summary>
        public List<string> TextureNames
        {
            get
            {
                if (textureNames.Count == 0)
                {
                    ModelObject model = new ModelObject(Game.Folder + @"\" + FileName.Trim() + "0.myo");
                    textureNames = model.Textures;
                }

                return textureNames;
            }
        }
        public Point3D PhyCornerFL { get; set; }
        public Point3D PhyCornerFR { get; set; }
        public Point3D PhyCornerBL { get; set; }
        public Point3D PhyCornerBR { get; set; }

        private System.Drawing.Image image;
        private System.Drawing.Bitmap menuImage;

        /// <summary>
        /// Calls LoadImage on first access and caches the bitmap; LoadImage can also be called
        /// directly to reload it.
        /// </summary>
        public Bitmap MenuImage
        {
            get
            {
                if (menuImage == null)
                {
                    LoadImage();
                }

                return menuImage;
            }
        }

        /// <summary>
        /// Caches the recolored picture from GetImage. The cache is not cleared when ColorScheme or
        /// its colors change, so a later read returns the earlier colors.
        /// </summary>
        public System.Drawing.Image Image
        {
            get
            {
                if (image == null)
                {
                    image = GetImage();
                }

                return image;
            }
        }

        /// <summary>
        /// Leaves every setting at its default with ColorScheme null, so GetImage returns null and
        /// CreateFromTemplate fails until a scheme is assigned.
        /// </summary>
        public Car() { }

        /// <summary>
        /// Settings must be filled before Parse runs, because every property is read from them
        /// through GetSettingValue.
        /// </summary>
        public Car(string filePath)
        {
            FilePath = filePath;
            Settings = ParseSettings();
            Parse();
        }

        /// <summary>
        /// Uses a new all-black scheme as the colors.
        /// </summary>
        public Car(string carName, Transmission gearBox, string hornName = "")
            : this(carName, new CarColorScheme(), gearBox, hornName) { }

        public Car(string carName, CarColorScheme colorScheme, Transmission gearBox = Transmission.Auto, string hornName = "")
        {
            CarName = carName;
            HornName = hornName;
            // For example, Transmission.Auto casts to byte 1 and stores "A".
            GearBox = transmission[(byte)gearBox];
            ColorScheme = colorScheme;
        }

        /// <summary>
        /// Re-raises a scheme color change with this car as sender, so listeners see the car rather
        /// than the scheme.
        /// </summary>
        private void Car_CarColorsChanged(object sender, EventArgs e)
        {
            if (CarColorsChanged != null) CarColorsChanged(this, EventArgs.Empty);
        }

        private void Parse()
        {
            try
            {
                // ID and Division both come from the Division setting, and Division is copied from
                // ID just after.
                ID = GetSettingValue("Division").ToInt();
                CarName = GetSettingValue("CarName");
                Division = ID;
                FileName = GetSettingValue("FileName");
                TexturePath = GetSettingValue("TexturePath");
                CollisionName = GetSettingValue("CollisionName");
                LineObjectName = GetSettingValue("LineObjectName");
                Halo = GetSettingValues("Halo");
                // The three colors pass through CarColorScheme, which forces each one to full
                // opacity.
                Color color1 = GetSettingValue("Colour1").ToColor();
                Color color2 = GetSettingValue("Colour2").ToColor();
                Color color3 = GetSettingValue("Colour3").ToColor();
                ColorScheme = new CarColorScheme(color1, color2, color3);
                TopSpeed = GetSettingValue("TopSpeed").ToInt();
                Gears = GetSettingValue("Gears").ToInt();
                Width = GetSettingValue("Width").ToFloat();
                Height = GetSettingValue("Height").ToFloat();
                Length = GetSettingValue("Length").ToFloat();
                Weight = GetSettingValue("Weight").ToFloat();
                Acceleration = GetSettingValue("Acceleration").ToFloat();
                Handling = GetSettingValue("Handling").ToFloat();
                Transm = GetSettingValue("Transmission");
                PhyWeight = GetSettingValue("PhyWeight").ToFloat();
                PhyGearRatio = GetSettingValue("PhyGearRatio").ToFloatList();
                PhyMinRPM = GetSettingValue("PhyMinRPM").ToFloat();
                PhyMaxRPM = GetSettingValue("PhyMaxRPM").ToFloat();
                PhyAccForce = GetSettingValue("PhyAccForce").ToFloat();
                PhyBrakeForce = GetSettingValue("PhyBrakeForce").ToFloat();
                PhyTurnForce = GetSettingValue("PhyTurnForce").ToFloat();
                // The point conversions are called as static methods on ExtensionMethods rather
                // than in extension form.
                PhyCenterMass = ExtensionMethods.To3DPoint(GetSettingValue("PhyCenterMass"));
                PhyWheelFL = ExtensionMethods.To3DPoint(GetSettingValue("PhyWheelFL"));
                PhyWheelFR = ExtensionMethods.To3DPoint(GetSettingValue("PhyWheelFR"));
                PhyWheelBL = ExtensionMethods.To3DPoint(GetSettingValue("PhyWheelBL"));
                PhyWheelBR = ExtensionMethods.To3DPoint(GetSettingValue("PhyWheelBR"));
                PhySpringLength = GetSettingValue("PhySpringLength").ToFloat();
                PhySpringStrength = GetSettingValue("PhySpringStrength").ToFloat();
                GripLevel = GetSettingValue("GripLevel").ToInt();
                AccLevel = GetSettingValue("AccLevel").ToInt();
                SpeedLevel = GetSettingValue("SpeedLevel").ToInt();
                Shadowpoints1 = ExtensionMethods.To3DPointList(GetSettingValue("shadowpoints1"));
                Shadowpoints2 = ExtensionMethods.To3DPointList(GetSettingValue("shadowpoints2"));
                Shadowpoints3 = ExtensionMethods.To3DPointList(GetSettingValue("shadowpoints3"));
                Shadowpoints4 = ExtensionMethods.To3DPointList(GetSettingValue("shadowpoints4"));
                Wheel1 = GetSettingValue("Wheel1");
                Wheel2 = GetSettingValue("Wheel2");
                Wheel3 = GetSettingValue("Wheel3");
                Wheel4 = GetSettingValue("Wheel4");
                PhyCornerFL = ExtensionMethods.To3DPoint(GetSettingValue("PhyCornerFL"));
                PhyCornerFR = ExtensionMethods.To3DPoint(GetSettingValue("PhyCornerFR"));
                PhyCornerBL = ExtensionMethods.To3DPoint(GetSettingValue("PhyCornerBL"));
                PhyCornerBR = ExtensionMethods.To3DPoint(GetSettingValue("PhyCornerBR"));
            }
            catch (Exception e)
            {
                Log.Message(MethodBase.GetCurrentMethod(), e.Message);
            }
        }

        /// <summary>
        /// The path is Game.Folder\&lt;TexturePath&gt;\Data\_menuimg.tga; with TexturePath "X" it
        /// reads Game.Folder\X\Data\_menuimg.tga.
        /// </summary>
        public void LoadImage()
        {
            string imagePath = Game.Folder + @"\" + TexturePath + @"\Data\_menuimg.tga";
            menuImage = new TGA(imagePath).Image;
        }

        /// <summary>
        /// Saves according to settings from CalvevikEditor.
        /// </summary>
        /// <returns>The Car.cfg file contents as a string.</returns>
        public string Save()
        {
            // Writes back to the file the car was loaded from, encrypted by default.
            return Save(FilePath);
        }
        /// <summary>
        /// Based on CreateFromTemplate.
        /// </summary>
        /// <param name="outputPath">The path to save the config.</param>
        /// <param name="outputType">Whether to output an encrypted or unencrypted file.</param>
        /// <returns>The file content as a string.</returns>
        public string Save(string outputPath, OutputType outputType = OutputType.Encrypted)
        {
            // The text is built from the current property values, so edits made since loading are
            // included.
            string content = CreateFromTemplate();
            SaveToFile(content, outputPath, outputType);
            return content;
        }
        /// <summary>
        /// Saves the car from RawConfig (the file's content as it was read when loaded).
        /// </summary>
        /// <returns>The Car.cfg file contents as a string.</returns>
        public string SaveRaw()
        {
            return SaveRaw(FilePath);
        }
        /// <summary>
        /// Saves the car from RawConfig (the file's content as it was read when loaded).
        /// </summary>
        /// <param name="outputPath">The path to save the config.</param>
        /// <param name="outputType">Whether to output an encrypted or unencrypted file.</param>
        /// <returns>The file content as a string.</returns>
        public string SaveRaw(string outputPath, OutputType outputType = OutputType.Encrypted)
        {
            // Writes the text as it was read at load time, so any property changes made since are
            // not saved.
            string content = RawConfig;
            SaveToFile(content, outputPath, outputType);
            return content;
        }

        /// <summary>
        /// Emits "key, two tabs, value, CRLF" lines in a fixed order, with blank lines between
        /// groups. The shadowpoints lists and the point and gear-ratio values must be non-null,
        /// because ToSetting is called on each of them.
        /// </summary>
        private string CreateFromTemplate()
        {
            string output = "";
            output += "////////////////////////////////////////////////////////////////\r\n";
            output += "// Copyright(C) 1997 Bonnier Digital Illusions\r\n";
            output += "\r\n";
            output += "CarName\t\t" + CarName + "\r\n";
            output += String.Format("Division\t\t{0}\r\n", Division);
            output += "FileName\t\t" + FileName + "\r\n";
            output += "TexturePath\t\t" + TexturePath + "\r\n";
            output += "CollisionName\t\t" + CollisionName + "\r\n";
            output += "LineObjectName\t\t" + LineObjectName + "\r\n";
            // Writes one Halo line per entry, matching how Parse collects every Halo value through
            // GetSettingValues; a null list writes none.
            if (Halo != null)
            {
                foreach (string s in Halo)
                {
                    output += "Halo\t\t" + s + "\r\n";
                }
            }
            output += "\r\n";
            // ColorScheme must be set here, since its colors are read without a null check.
            output += "Colour1\t\t" + ColorScheme.Color1.ToSetting() + "\r\n";
            output += "Colour2\t\t" + ColorScheme.Color2.ToSetting() + "\r\n";
            output += "Colour3\t\t" + ColorScheme.Color3.ToSetting() + "\r\n";
            output += "\r\n";
            output += String.Format("TopSpeed\t\t{0}\r\n", TopSpeed);
            output += String.Format("Gears\t\t{0}\r\n", Gears);
            output += "Width\t\t" + Width.ToSetting() + "\r\n";
            output += "Height\t\t" + Height.ToSetting() + "\r\n";
            output += "Length\t\t" + Length.ToSetting() + "\r\n";
            output += "Weight\t\t" + Weight.ToSetting() + "\r\n";
            output += "Acceleration\t\t" + Acceleration.ToSetting() + "\r\n";
            output += "Handling\t\t" + Handling.ToSetting() + "\r\n";
            output += "Transmission\t\t" + Transm + "\r\n";
            output += "\r\n";
            output += "PhyWeight\t\t" + PhyWeight.ToSetting() + "\r\n";
            output += "PhyGearRatio\t\t" + PhyGearRatio.ToSetting() + "\r\n";
            output += "PhyMinRPM\t\t" + PhyMinRPM.ToSetting() + "\r\n";
            output += "PhyMaxRPM\t\t" + PhyMaxRPM.ToSetting() + "\r\n";
            output += "PhyAccForce\t\t" + PhyAccForce.ToSetting() + "\r\n";
            output += "PhyBrakeForce\t\t" + PhyBrakeForce.ToSetting() + "\r\n";
            output += "PhyTurnForce\t\t" + PhyTurnForce.ToSetting() + "\r\n";
            // These inline trailing comments are part of the written file text.
            output += "PhyCenterMass\t\t" + PhyCenterMass.ToSetting() + "\t\t// Center of mass\r\n";
            output += "PhyWheelFL\t\t" + PhyWheelFL.ToSetting() + "\t\t// Front Left Wheel\r\n";
            output += "PhyWheelFR\t\t" + PhyWheelFR.ToSetting() + "\t\t// Front Right Wheel\r\n";
            output += "PhyWheelBR\t\t" + PhyWheelBR.ToSetting() + "\t\t// Back Right Wheel\r\n";
            output += "PhyWheelBL\t\t" + PhyWheelBL.ToSetting() + " \t\t// Back Left Wheel\r\n";
            output += "PhySpringLength\t\t" + PhySpringLength.ToSetting() + "\r\n";
            output += "PhySpringStrength\t\t" + PhySpringStrength.ToSetting() + "\r\n";
            output += "\r\n";
            output += String.Format("GripLevel\t\t{0}\r\n", GripLevel);
            output += String.Format("AccLevel\t\t{0}\r\n", AccLevel);
            output += String.Format("SpeedLevel\t\t{0}\r\n", SpeedLevel);
            output += "\r\n";
            output += "shadowpoints1\t\t" + Shadowpoints1.ToSetting() + "\r\n";
            output += "shadowpoints2\t\t" + Shadowpoints2.ToSetting() + "\r\n";
            output += "shadowpoints3\t\t" + Shadowpoints3.ToSetting() + "\r\n";
            output += "shadowpoints4\t\t" + Shadowpoints4.ToSetting() + "\r\n";
            output += "\r\n";
            output += "Wheel1\t\t" + Wheel1 + "\r\n";
            output += "Wheel2\t\t" + Wheel2 + "\r\n";
            output += "Wheel3\t\t" + Wheel3 + "\r\n";
            output += "Wheel4\t\t" + Wheel4 + "\r\n";
            output += "\r\n";
            output += "////////////////////////////////////////////////////////////////\r\n";
            output += "PhyCornerFL\t\t" + PhyCornerFL.ToSetting() + "\r\n";
            output += "PhyCornerFR\t\t" + PhyCornerFR.ToSetting() + "\r\n";
            output += "PhyCornerBL\t\t" + PhyCornerBL.ToSetting() + "\r\n";
            output += "PhyCornerBR\t\t" + PhyCornerBR.ToSetting() + "\r\n";
            output += "\r\n";
            output += "\r\n";

            return output;
        }

        /// <summary>
        /// Strips spaces and hyphens and lower-cases the name, so "Python V12" becomes "pythonv12"
        /// and "R-build 2" becomes "rbuild2".
        /// </summary>
        string GetResourceName() {
            return CarName.Replace(" ", "").Replace("-", "").ToLower();
        }

        Image GetResource() {
            // Looks up the embedded resources of the assembly that defines Point3D, by the name
            // from GetResourceName.
            var rm = new ResourceManager("LibCalvevik.Properties.Resources", typeof(Point3D).Assembly);

            // The cast to Image throws if a resource of that name exists but is not an image; a
            // missing name yields null.
            return (Image)rm.GetObject(GetResourceName());
        }

        public Image GetImage()
        {
            Image img = GetResource();
            // Returns null when no picture exists for the car name or no scheme is set, and the
            // Image property then retries on its next read.
            if (img == null || ColorScheme == null) return null;

            // The three-argument FromArgb sets alpha to 255, so only fully opaque marker pixels
            // compare equal.
            int rgbG = Color.FromArgb(0, 255, 0).ToArgb();
            int rgbB = Color.FromArgb(0, 0, 255).ToArgb();
            int rgbC = Color.FromArgb(0, 255, 255).ToArgb();
            // Recolors a clone so the shared resource bitmap keeps its marker colors for later
            // calls.
            Bitmap image = (Bitmap)img.Clone();

            for (int i = 0; i <= image.Width -1; i++)
            {
                for (int j = 0; j <= image.Height-1; j++)
                {
                    // Only exact matches are replaced: pure green becomes Color1, pure blue Color2
                    // and cyan Color3. Blended edge pixels are left unchanged.
                    int pixel = image.GetPixel(i, j).ToArgb();

                    if (pixel == rgbG)
                    {
                        image.SetPixel(i, j, ColorScheme.Color1);
                    }
                    else if (pixel == rgbB)
                    {
                        image.SetPixel(i, j, ColorScheme.Color2);
                    }
                    else if (pixel == rgbC)
                    {
                        image.SetPixel(i, j, ColorScheme.Color3);
                    }
                }
            }

            return image;
        }
    }
}
