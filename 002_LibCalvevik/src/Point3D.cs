/*
 * Holds a point's three float coordinates and renders them as one space-separated string, with
 * each value formatted by the float ToSetting extension.
 */
using Extensions;

namespace LibCalvevik
{
    public class Point3D
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }

        public Point3D(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public string ToSetting()
        {
            return $"{this.x.ToSetting()} {this.y.ToSetting()} {this.z.ToSetting()}";
        }
    }
}
