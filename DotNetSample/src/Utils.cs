using System;
using System.Drawing;

namespace DotNetSample
{
    public sealed class Utils
    {
        public static Color FromHSV(float hue, float saturation, float value)
        {
            // Hue is in degrees, and hi picks its 60-degree sector. Saturation and value are 0..1,
            // because value is scaled by 255. Example: hue 150, s 1, v 1 gives hi 2, f 0.5, t 128
            // (rounded half to even), so the result is (0, 255, 128).
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            value = value * 255;
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1 - saturation));
            int q = Convert.ToInt32(value * (1 - f * saturation));
            int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

            if (hi == 0)
                return Color.FromArgb(255, v, t, p);
            else if (hi == 1)
                return Color.FromArgb(255, q, v, p);
            else if (hi == 2)
                return Color.FromArgb(255, p, v, t);
            else if (hi == 3)
                return Color.FromArgb(255, p, q, v);
            else if (hi == 4)
                return Color.FromArgb(255, t, p, v);
            else
                return Color.FromArgb(255, v, p, q);
        }
    }
}
