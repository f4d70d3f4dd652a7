/*
 * Wraps a Vector2 whose setter first passes the value through the optional Check function, then
 * stores it and raises OnSet only when the result differs from the current value.
 */
using Microsoft.Xna.Framework;
using System;

namespace JALVOTRO.Utility
{
    public class Vector2Link
    {
        private Vector2 vector;

        public Func<Vector2, Vector2>? Check;

        public Vector2 Vector
        {
            get => vector;
            set
            {
                if(Check != null)
                {
                    value = Check(value);
                }

                // Example: if Check clamps to 1 and the vector is already (1, 0), setting (2, 0)
                // raises no event.
                if(vector == value)
                {
                    return;
                }
                vector = value;
                OnSet?.Invoke();
            }
        }


        public event Action OnSet;
    }
}
