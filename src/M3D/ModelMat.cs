using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using System;

namespace JALVOTRO.M3D
{
    /// <summary>
    /// Owns the GPU buffers of one model and its placement; dispose to free them.
    /// </summary>
    public class ModelMat: IDisposable
    {
        public Model3D Model { get; private set; }

        /// <summary>
        /// Position of object
        /// </summary>
        public Vector3 position;
        /// <summary>
        /// Rotation of object
        /// </summary>
        public Quaternion rotation;
        /// <summary>
        /// Scale of object
        /// </summary>
        public Vector3 scale;
        /// <summary>
        /// Shader to use
        /// </summary>
        public Effect shader;
        /// <summary>
        /// Diffuse texture to use
        /// </summary>
        public Texture2D diffuse;

        private IndexBuffer index_buffer;
        private VertexBuffer vertex_buffer;

        /// <summary>
        /// Creates the object
        /// </summary>
        /// <param name="device"></param>
        /// <param name="model"></param>
        /// <param name="shader"></param>
        public ModelMat(GraphicsDevice device, Model3D model, Effect shader)
        {
            SetModel(device, model);
            this.shader = shader;
            scale = Vector3.One;
        }

        /// <summary>
        /// Drawww
        /// </summary>
        /// <param name="device"></param>
        /// <param name="camera"></param>
        public void Draw(GraphicsDevice device, Matrix camera)
        {
            device.SetVertexBuffer(vertex_buffer);
            device.Indices = index_buffer;

            // Scale then rotate; translation is kept out so the normal matrix below uses only
            // these two.
            Matrix rt = Matrix.CreateScale(scale) * Matrix.CreateFromQuaternion(rotation);

            // Inverse transpose keeps normals perpendicular under non-uniform scale; parameters
            // absent from a shader are skipped.
            shader.Parameters["WorldNormalProj"]?.SetValue(Matrix.Transpose(Matrix.Invert(rt)));
            shader.Parameters["WorldViewProj"]?.SetValue(rt * Matrix.CreateTranslation(position));
            shader.Parameters["CameraViewProj"]?.SetValue(camera);
            shader.Parameters["DiffuseTexture"]?.SetValue(diffuse);

            // the model
            EffectPassUtility.ApplyNew(shader.CurrentTechnique.Passes[0]);
            // Three indices per triangle, e.g. 36 indices draw 12 triangles.
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, index_buffer.IndexCount / 3);
        }

        /// <summary>
        /// Drawww
        /// </summary>
        /// <param name="device"></param>
        /// <param name="camera"></param>
        public void Draw(GraphicsDevice device, Matrix camera, Effect shader)
        {
            device.SetVertexBuffer(vertex_buffer);
            device.Indices = index_buffer;

            Matrix rt = Matrix.CreateScale(scale) * Matrix.CreateFromQuaternion(rotation);

            shader.Parameters["WorldNormalProj"]?.SetValue(Matrix.Transpose(Matrix.Invert(rt)));
            shader.Parameters["WorldViewProj"]?.SetValue(rt * Matrix.CreateTranslation(position));
            shader.Parameters["CameraViewProj"]?.SetValue(camera);
            shader.Parameters["DiffuseTexture"]?.SetValue(diffuse);

            // the model
            EffectPassUtility.ApplyNew(shader.CurrentTechnique.Passes[0]);
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, index_buffer.IndexCount / 3);
        }

        /// <summary>
        /// Disposes video resources
        /// </summary>
        public void Dispose()
        {
            Unload();
        }

        /// <summary>
        /// Sets updatable model
        /// </summary>
        /// <param name="device"></param>
        /// <param name="model"></param>
        public void SetModel(GraphicsDevice device, Model3D model)
        {
            // Setting the same model again keeps the existing buffers.
            if (model == Model) return;
            Model = model;
            Load(device);
        }

        /// <summary>
        /// Loads graphic data up on the gpu
        /// </summary>
        /// <param name="device"></param>
        private void Load(GraphicsDevice device)
        {
            // unload
            Unload();

            // create buffers
            index_buffer = new(device, IndexElementSize.ThirtyTwoBits, Model.Indices.Length, BufferUsage.WriteOnly);
            index_buffer.SetData(Model.Indices);

            // One buffer vertex per model vertex, interleaving position, normal and texture
            // coordinate.
            vertex_buffer = new(device, VertexPositionNormalTexture.VertexDeclaration, Model.Vertices.Length, BufferUsage.WriteOnly);

            // write into vertex buffer
            VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[Model.Vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new VertexPositionNormalTexture(Model.Vertices[i], Model.Normals[i], Model.Textcoords[i]);
            }
            vertex_buffer.SetData(vertices);
        }

        /// <summary>
        /// Unloads graphic resources
        /// </summary>
        private void Unload()
        {
            // Nothing to free before the first load.
            if (index_buffer == null)
                return;

            index_buffer.Dispose();
            vertex_buffer.Dispose();
        }
    }
}
