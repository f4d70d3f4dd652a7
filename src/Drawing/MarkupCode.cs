/*
 * Parses the body of one markup tag into a MarkupCode that is a colour, a line break or None.
 */
using Microsoft.Xna.Framework;
using System;
using JALVOTRO.Utility;

namespace JALVOTRO.Drawing
{
    public struct MarkupCode
    {
        public Type Code_type { get; private set; }
        public object Buffer { get; private set; }

        /// <summary>
        /// Accepts '#' followed by six characters as a colour, parsed from the six characters after
        /// '#'. 'brk' and 'lbrk' are both line breaks, with Buffer true and false; Font checks only
        /// Code_type, so both break the same way. Anything else gives None with a null Buffer, and
        /// an empty span throws at text[0].
        /// </summary>
        public static MarkupCode Get(ReadOnlySpan<char> text)
        {
            MarkupCode markup = new MarkupCode();
            if (text[0] == '#' && text.Length == 7)
            {
                markup.Code_type = Type.Color;
                markup.Buffer = ColorUtility.GetColorFromHex(text.Slice(1));
                return markup;
            }
            if (text[0] == 'b' && text.Length == 3 && text[1] == 'r' && text[2] == 'k')
            {
                markup.Code_type = Type.LineBreak;
                markup.Buffer = true;
                return markup;
            }
            if (text[0] == 'l' && text.Length == 4 && text[1] == 'b' && text[2] == 'r' && text[3] == 'k')
            {
                markup.Code_type = Type.LineBreak;
                markup.Buffer = false;
                return markup;
            }
            return markup;
        }

        public enum Type
        {
            None = 0,
            Color,
            LineBreak,
        }
    }
}
