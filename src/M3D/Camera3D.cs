using Microsoft.Xna.Framework;

namespace JALVOTRO.M3D
{
    /// <summary>
    /// Combines view and projection into one matrix, rebuilt lazily when a property changes.
    /// </summary>
    public class Camera3D
    {
        /// <summary>
        /// Position of camera
        /// </summary>
        private Vector3 pos;

        /// <summary>
        /// Position of camera
        /// </summary>
        public Vector3 Position
        {
            get => pos;
            set
            {
                pos = value;
                dirty = true;
            }
        }

        /// <summary>
        /// Focused position
        /// </summary>
        private Vector3 target;

        /// <summary>
        /// Focused position
        /// </summary>
        public Vector3 Target
        {
            get => target;
            set
            {
                target = value;
                dirty = true;
            }
        }

        /// <summary>
        /// Size of viewable
        /// </summary>
        private Vector2 size;

        /// <summary>
        /// Size of viewable
        /// </summary>
        public Vector2 Size
        {
            get => size;
            set
            {
                size = value;
                dirty = true;
            }
        }

        /// <summary>
        /// Field of view in angles
        /// </summary>
        private float fov;

        /// <summary>
        /// Field of view in angles
        /// </summary>
        public float Fov
        {
            // Stored in radians, read and set in degrees.
            get => MathHelper.ToDegrees(fov);
            set
            {
                fov = MathHelper.ToRadians(value);
                dirty = true;
            }
        }

        /// <summary>
        /// Orthographical
        /// Distance from target position
        /// set to 0 = not avtive
        /// default 0
        /// </summary>
        private float ortho;
        /// <summary>
        /// Orthographical
        /// Distance from target position
        /// set to 0 = not avtive
        /// default 0
        /// </summary>
        public float Orthographical
        {
            get => ortho;
            set
            {
                ortho = value;
                dirty = true;
            }
        }

        /// <summary>
        /// Calculated value
        /// </summary>
        private Matrix matrix;
        /// <summary>
        /// If value should be recalculated
        /// </summary>
        private bool dirty;

        public Camera3D(Vector3 position, Vector3 target, Vector2 size)
        {
            pos = position;
            this.target = target;
            // Set through the property so dirty is true and the first GetMatrix builds the matrix.
            Fov = 45f;
            this.size = size;
        }

        /// <summary>
        /// Gets calculate matrix
        /// </summary>
        /// <returns></returns>
        public Matrix GetMatrix()
        {
            // recalculate
            if (dirty) Calculate();
            return matrix;
        }

        /// <summary>
        /// Calculates value
        /// </summary>
        private void Calculate()
        {
            dirty = false;

            // Size.Y of 0 gives an infinite or NaN ratio.
            float aspectRatio = size.X / size.Y;

            // Up is always +Y; a camera looking straight up or down has no defined orientation.
            matrix = Matrix.CreateLookAt(Position, target, Vector3.Up);

            // Orthographic height is ortho and width scales by aspect, e.g. 1600x900 with ortho 10
            // gives 17.78 by 10; both modes clip between 0.01 and 100.
            if (ortho > 0)
                matrix = matrix * Matrix.CreateOrthographic(aspectRatio * ortho, ortho, .01f, 100f);
            else
                matrix = matrix * Matrix.CreatePerspectiveFieldOfView(fov, aspectRatio, .01f, 100f);
        }
    }
}
