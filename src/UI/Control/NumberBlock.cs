/*
 * Text box for numeric input. Typed text is filtered to a narrow character range, read back
 * through EquationParser and clamped to min and max. When the box is unselected, the text is
 * replaced by that clamped value, as an int or a float depending on use_int.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JALVOTRO.UI.Control
{
    public class NumberBlock : TextBlock
    {
        public float min = 0;
        public float max = 100;

        public bool use_int;

        public NumberBlock(Drawing.IFont font) : base(font)
        {
        }

        public float GetFloat()
        {
            // Example: with max 100, a parsed value of 150 becomes 100.
            return Math.Clamp(STVisual.Utility.EquationParser.GetFloat(text), min, max);
        }

        public int GetInt()
        {
            return Math.Clamp(STVisual.Utility.EquationParser.GetInt(text), (int)min, (int)max);
        }

        protected override string ValidateText(string text)
        {
            StringBuilder sb = new StringBuilder(text);
            // Walks backward so removing a character never shifts the indices still to be checked.
            for(int i  = sb.Length - 1; i >= 0; i--)
            {
                if (!CharValid(sb[i]))
                {
                    sb.Remove(i, 1);
                }
            }
            return sb.ToString();
        }

        protected override bool CharValid(char c)
        {
            // Accepts the ASCII characters from '(' to '9': the brackets, * + , - . / and the
            // digits.
            return c >= '(' && c <= '9';
        }

        /// <summary>
        /// The text is normalised before the base unselect runs.
        /// </summary>
        public override void Unselect()
        {
            if (use_int)
            {
                Text = GetInt().ToString();
            }
            else
            {
                Text = GetFloat().ToString();
            }
            base.Unselect();
        }
    }
}
