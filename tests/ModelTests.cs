using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.M3D;
using Xunit;

namespace JALVOTRO.Tests
{
	public class ModelTests
	{
		// A square from -1 to 1 facing +Z: the first triangle names v/vt/vn, the second v/vt, so its
		// normals take the position indices.
		const string obj = "# square\no Square\nv -1 -1 0\nv 1 -1 0\nv 1 1 0\nv -1 1 0\n\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n"
			+ "vn 0 0 1\nvn 0 1 0\nvn 1 0 0\nvn 0 0 -1\ns off\nf 1/1/1 2/2/1 3/3/1\nf 1/1 3/3 4/4\n";

		static Model3D Import(string text = obj)
		{
			string path = Path.Combine(Path.GetTempPath(), "jalvotro_square.obj");
			File.WriteAllText(path, text);
			return Model3D.ImportOBJ(path);
		}

		[Fact]
		public void ImportOBJReadsOneVertexPerFaceCorner()
		{
			Model3D model = Import();
			Assert.Equal(new Vector3[] { new(-1, -1, 0), new(1, -1, 0), new(1, 1, 0), new(-1, -1, 0), new(1, 1, 0), new(-1, 1, 0) }, model.Vertices);
			Assert.Equal(new Vector3[] { Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitX, -Vector3.UnitZ }, model.Normals);
			// OBJ counts v up from the bottom of the image, textures down from the top.
			Assert.Equal(new Vector2[] { new(0, 1), new(1, 1), new(1, 0), new(0, 1), new(1, 0), new(0, 0) }, model.Textcoords);
			Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, model.Indices);
			// The same square as one four-cornered face gives the same two triangles.
			Assert.Equal(model.Vertices, Import(obj[..obj.IndexOf("f ")] + "f 1/1/1 2/2/1 3/3/1 4/4/1\n").Vertices);
		}

		[Fact]
		public void ModelMatDrawsThroughPerspectiveAndOrthographicCameras()
		{
			TestGame.Run(game =>
			{
				GraphicsDevice device = game.GraphicsDevice;
				using RenderTarget2D perspective_target = new RenderTarget2D(device, 64, 64), orthographic_target = new RenderTarget2D(device, 64, 64);
				using Texture2D texture = new Texture2D(device, 2, 2);
				texture.SetData(new[] { Color.Red, Color.Red, Color.Blue, Color.Blue });
				using BasicEffect effect = new BasicEffect(device) { TextureEnabled = true, Texture = texture };
				using ModelMat mat = new ModelMat(device, Import(), effect);
				Camera3D camera = new Camera3D(new Vector3(0, 0, 3), Vector3.Zero, new Vector2(64, 64));

				var states = (device.BlendState, device.DepthStencilState, device.RasterizerState, device.SamplerStates[0]);
				(device.BlendState, device.DepthStencilState, device.RasterizerState, device.SamplerStates[0]) = (BlendState.Opaque, DepthStencilState.None, RasterizerState.CullNone, SamplerState.PointClamp);
				void Draw(RenderTarget2D target, bool ortho)
				{
					device.SetRenderTarget(target);
					device.Clear(Color.Black);
					// BasicEffect has no CameraViewProj: the camera goes in as its projection.
					effect.Projection = camera.GetMatrix();
					long triangles = device.Metrics.PrimitiveCount;
					if (ortho)
						mat.Draw(device, camera.GetMatrix(), effect);
					else
						mat.Draw(device, camera.GetMatrix());
					Assert.Equal(triangles + 2, device.Metrics.PrimitiveCount);
				}
				// Perspective at 45 degrees: the square fills about 80% of the view.
				Draw(perspective_target, false);
				camera.Orthographical = 8;
				// Orthographic 8 units high: the square fills a quarter.
				Draw(orthographic_target, true);
				device.SetRenderTarget(null);
				(device.BlendState, device.DepthStencilState, device.RasterizerState, device.SamplerStates[0]) = states;
				// Read only now: reading a texture back binds it behind the device's slots, so they are
				// emptied after, to be bound anew.
				Color[] perspective = new Color[64 * 64], orthographic = new Color[64 * 64];
				perspective_target.GetData(perspective);
				orthographic_target.GetData(orthographic);
				device.Textures[0] = device.Textures[1] = null;

				Assert.Equal(Color.Red, perspective[32 + 12 * 64]);
				Assert.Equal(Color.Blue, perspective[32 + 52 * 64]);
				Assert.Equal(Color.Red, perspective[12 + 20 * 64]);
				Assert.Equal(Color.Black, perspective[2 + 2 * 64]);
				Assert.Equal(Color.Red, orthographic[32 + 28 * 64]);
				Assert.Equal(Color.Blue, orthographic[32 + 36 * 64]);
				Assert.Equal(Color.Black, orthographic[12 + 20 * 64]);
				Assert.Equal(Color.Black, orthographic[32 + 20 * 64]);
			});
		}
	}
}
