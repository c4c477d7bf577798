/*
 * Picks a colour along a linear gradient through an ordered list of colours by blending the RGB
 * channels of the two neighbours around the position perc.
 */
using System.Linq;
using System.Windows.Media;

namespace AudioTest
{
    internal class GradientCalculator
    {
        private Color[] _colors;

        public GradientCalculator()
        {
        }

        public GradientCalculator(params Color[] colors)
        {
            this._colors = colors;
        }

        public Color[] Colors
        {
            // Never returns null: an unset list becomes an empty array, which GetColor handles in
            // its fallback.
            get { return _colors ?? (_colors = new Color[0]); }
            set
            {
                _colors = value;
            }
        }

        public Color GetColor(float perc)
        {
            if (Colors.Length > 1)
            {
                // With 3 colours and perc 0.75: index = (int) 1.5 = 1, blend = 1.5 - 1 = 0.5,
                // giving the midpoint of colours 1 and 2.
                var index = (int) ((_colors.Length - 1) * perc);
                // This clamp keeps index + 1 inside the array; perc 1 then blends fully into the
                // last colour.
                if (index + 1 >= Colors.Length)
                {
                    index = Colors.Length - 2;
                }
                var blend = (_colors.Length - 1) * perc - index;
                // Each channel is a linear mix truncated to a byte, e.g. blend 0.5 between 0 and
                // 255 gives 127; alpha is always 255.
                byte[] values =
                {
                    (byte) (_colors[index + 1].R*blend + _colors[index].R*(1 - blend)),
                    (byte) (_colors[index + 1].G*blend + _colors[index].G*(1 - blend)),
                    (byte) (_colors[index + 1].B*blend + _colors[index].B*(1 - blend))
                };
                return Color.FromArgb(255, values[0], values[1], values[2]);
            }
            // With no colours this returns the default Color; with one, that colour for any perc.
            return Colors.FirstOrDefault();
        }
    }
}
