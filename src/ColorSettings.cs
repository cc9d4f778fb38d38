/*
 * Holds a Revit color plus a transparency byte taken from override graphic settings, and lets
 * callers build, merge, compare and key them. ReadFromOverrideGraphicSettings rejects settings
 * that have neither a valid projection line color nor any transparency. Merge layers one setting
 * over another. ToString and the == operator give a text key and a tolerant comparison.
 */
using System.Text;

using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public class ColorSettings
    {
        private Color m_color;
        private byte m_transparency;

        public ColorSettings(Color color, byte transparency)
        {
            m_color = color;
            m_transparency = transparency;
        }

        public ColorSettings()
        {
            // The default is mid gray (127,127,127) with no transparency, so a later Merge with a
            // valid color or a nonzero transparency replaces these values.
            m_color = new Color(127, 127, 127);
            m_transparency = 0;
        }

        public Color GetColor()
        {
            return m_color;
        }

        public byte GetTransparency()
        {
            return m_transparency;
        }

        /// <summary>
        /// Layers the other settings over these ones. A valid color replaces ours, and transparency
        /// replaces ours only when it is nonzero, because 0 is treated as no override. Example:
        /// (gray, 0) merged with (invalid color, 30) gives (gray, 30).
        /// </summary>
        public void Merge(ColorSettings otherColorSettings)
        {
            if (otherColorSettings.m_color != null && otherColorSettings.m_color.IsValid)
            {
                this.m_color = otherColorSettings.m_color;
            }

            byte transparency = otherColorSettings.m_transparency;
            if (transparency != 0)
            {
                this.m_transparency = transparency;
            }
        }

        /// <summary>
        /// Builds a text key. For example, red with transparency 50 gives "R255G0B0_50", and an
        /// invalid color drops the RGB part, giving just "50".
        /// </summary>
        public override string ToString()
        {
            //mix them together, to represent the retrieved override graphic settings.
            StringBuilder result = new StringBuilder();
            if (m_color.IsValid)
            {
                result.AppendFormat("R{0}G{1}B{2}_", m_color.Red.ToString(), m_color.Green.ToString(), m_color.Blue.ToString());
            }

            result.Append(m_transparency.ToString());

            return result.ToString();
        }

        public static bool ReadFromOverrideGraphicSettings(OverrideGraphicSettings ovgs, out ColorSettings colorSettings)
        {
            if (!ovgs.IsValidObject)
            {
                colorSettings = null;
                return false;
            }
            else
            {
                // Only the projection line color is read. Settings pass when that color is valid
                // or the transparency is nonzero.
                Color color = ovgs.ProjectionLineColor;
                if (!color.IsValid && ovgs.Transparency == 0)
                    //When Transparency == 0, check if the color is valid
                    //When Transparency > 0, don't check other properties since "Transparency > 0" means the overrideGraphic is needed to export.
                    //Since this is the core filter to select override graphicsettings, make sure it's quick.
                {
                    colorSettings = null;
                    return false;
                }
                // The cast to byte assumes the transparency fits, and Revit reports it as a 0–100
                // percentage.
                colorSettings = new ColorSettings(color, (byte)ovgs.Transparency);
                return true;
            }
        }

        /// <summary>
        /// The casts to object keep the null checks from recursing into this operator: two nulls
        /// are equal, and one null is not. Equals is not overridden in this class, so that call is
        /// a reference check. Otherwise transparency must match exactly, while the colors are
        /// compared with IsAlmostEqualTo.
        /// </summary>
        public static bool operator ==(ColorSettings cs1, ColorSettings cs2)
        {
            if (null == (object)cs1 || null == (object)cs2)
            {
                return null == (object)cs1 && null == (object)cs2;
            }

            if (cs1.Equals(cs2))
            {
                return true;
            }

            return (cs1.m_transparency == cs2.m_transparency) && cs1.m_color.IsAlmostEqualTo(cs2.m_color);
        }

        public static bool operator !=(ColorSettings cs1, ColorSettings cs2)
        {
            return !(cs1 == cs2);
        }

        private void initialize(Color color, byte transparency)
        {
            m_color = color;
            m_transparency = transparency;
        }
    }
}
