/*
 * Holds a car's three colors, all black by default, and raises CarColorsChanged whenever any one
 * of them is assigned, even with the same value. Every constructor forces full opacity, so the int
 * constructor turns a packed value of 0x00FF0000 into opaque red.
 */
using System;
using System.Drawing;

namespace LibCalvevik
{
    public class CarColorScheme
    {
        public event EventHandler CarColorsChanged;

        private Color color1 = Color.Black;
        private Color color2 = Color.Black;
        private Color color3 = Color.Black;

        public Color Color1
        {
            get { return color1; }
            set
            {
                color1 = value;
                if (this.CarColorsChanged != null) CarColorsChanged(this, EventArgs.Empty);
            }
        }
        public Color Color2
        {
            get { return color2; }
            set
            {
                color2 = value;
                if (this.CarColorsChanged != null) CarColorsChanged(this, EventArgs.Empty);
            }
        }
        public Color Color3
        {
            get { return color3; }
            set
            {
                color3 = value;
                if (this.CarColorsChanged != null) CarColorsChanged(this, EventArgs.Empty);
            }
        }

        public CarColorScheme() : this(Color.Black, Color.Black, Color.Black) { }

        public CarColorScheme(int color1, int color2, int color3)
            : this(Color.FromArgb(color1), Color.FromArgb(color2), Color.FromArgb(color3)) { }

        public CarColorScheme(Color color1, Color color2, Color color3)
        {
            // Nothing can have subscribed yet inside the constructor, so these assignments raise
            // no event.
            Color1 = Color.FromArgb(255, color1);
            Color2 = Color.FromArgb(255, color2);
            Color3 = Color.FromArgb(255, color3);
        }
    }
}
