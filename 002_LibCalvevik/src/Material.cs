/*
 * Holds one surface material's friction, spin, bump, sound and effect settings as plain
 * properties. Only the name is set by the constructor, and nothing here reads or writes them.
 */
using Extensions;

namespace LibCalvevik
{
    public class Material
    {
        public string MaterialName { get; set; }
        public float SpinSpeedLimit { get; set; }
        public float SpinRotLimit { get; set; }
        public float XSpinFriction { get; set; }
        public float XNoSpinFriction { get; set; }
        public float ZSpinFriction { get; set; }
        public float ZNoSpinFriction { get; set; }
        public float RotSpinFriction { get; set; }
        public float RotNoSpinFriction { get; set; }
        public float SpinTurnReduce { get; set; }
        public float NoSpinTurnReduce { get; set; }
        public float Bumpy { get; set; }
        public float SpinWheelLimit { get; set; }
        public float NoSpinWheelLimit { get; set; }
        /// <summary>
        /// The sound names default to an empty string rather than null, while the numeric
        /// properties default to zero.
        /// </summary>
        public string SndContact { get; set; } = "";
        public string SndWeakImpulse { get; set; } = "";
        public string SndHardImpulse { get; set; } = "";
        public string SndSlide { get; set; } = "";
        public string SndSpin { get; set; } = "";
        public string SndScratch { get; set; } = "";
        public int SlideType { get; set; }
        public int SparkAnimID { get; set; }
        public int ContactAnimID { get; set; }
        public int SkidMark { get; set; }

        public Material(string materialName) {
            MaterialName = materialName;
        }
    }
}
