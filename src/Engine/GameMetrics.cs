/*
 * Collects per-frame timing and rendering statistics for the engine loop. The engine calls
 * StartUpdateLoop and EndUpdateLoop around each update, and StartDrawLoop and EndDrawLoop around
 * each draw. Each start must come before its matching end in the same frame, because the triangle
 * and draw-call totals are the difference between the two calls. Play time grows by the elapsed
 * game time of every update. GetVram does not depend on the loops; it estimates video memory from
 * the device's tracked resources.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Utility;
using STVisual.Utility;

namespace JALVOTRO.Engine
{
	public class GameMetrics
	{
		/// <summary>
		/// The time the game started
		/// </summary>
		public readonly DateTime Time_started;
		/// <summary>
		/// The time played, is only increased on update, so no GameTime worth
		/// </summary>
		public TimeSpan Time_played { get; private set; }
		/// <summary>
		/// Triangles drawn last draw
		/// </summary>
		public long Triangles { get; private set; }
		/// <summary>
		/// Draw calls of the last draw
		/// </summary>
		public long Draw_calls { get; private set; }

		/// <summary>
		/// rfps is given the elapsed game time in StartUpdateLoop, while ups and fps are started
		/// and ended around the update and draw loops.
		/// </summary>
		private FrameCounter rfps, ups, fps;
		/// <summary>
		/// The time for the last Update in Milliseconds
		/// </summary>
		public float Delta { get { return (float)rfps.Last; } }
		/// <summary>
		/// The frames per second for the Draw(takes the maximum elapsed possible time from another class
		/// </summary>
		public float Frames_per_second { get { return rfps.Frames_per_second; } }
		public float Ups_ms { get { return ups.Average_ms; } }
		public float Ups { get { return ups.Frames_per_second; } }
		public float Fps_ms { get { return fps.Average_ms; } }
		public float Fps { get { return fps.Frames_per_second; } }
		public GameMetrics()
		{
			rfps = new FrameCounter(60);
			ups = new FrameCounter(24);
			fps = new FrameCounter(24);
			Time_started = DateTime.Now;
			Time_played = new TimeSpan();
		}




		internal void StartUpdateLoop(GameTime game_time)
		{
			ups.Start();
			rfps.Update(game_time.ElapsedGameTime.TotalMilliseconds);
			//updates play time
			Time_played = Time_played.Add(game_time.ElapsedGameTime);
		}
		internal void EndUpdateLoop()
		{
			ups.End();
		}
		internal void StartDrawLoop(GameEngine engine)
		{
			fps.Start();
			//Triangles drawn
			Triangles = -engine.Device.Metrics.PrimitiveCount;
			// Both totals start at minus the device's current count, so the addition in
			// EndDrawLoop leaves only what this draw added: a count of 1,000 at the start and
			// 1,250 at the end gives 250.
			Draw_calls = -engine.Device.Metrics.DrawCount;
		}
		internal void EndDrawLoop(GameEngine engine)
		{
			fps.End();
			//Triangles drawn
			Triangles += engine.Device.Metrics.PrimitiveCount;
			Draw_calls += engine.Device.Metrics.DrawCount;
		}
		/// <summary>
		/// Gets the used Vram
		/// </summary>
		public static long GetVram(GraphicsDevice device)
		{
			// Reads the device's non-public _resources field by reflection as a list of weak
			// references, so this depends on GraphicsDevice having that field.
			System.Reflection.BindingFlags bindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
			List<WeakReference> resources = (List<WeakReference>)(typeof(GraphicsDevice).GetField("_resources", bindingFlags)?.GetValue(device));
			long vram = 0L;

			for (int i = 0; i < resources.Count; i++)
			{
				// Only live resources count; sampler, blend, depth-stencil and rasterizer states
				// and effects add nothing, and neither do textures other than Texture2D.
				if (resources[i].IsAlive)
				{
					if (!(resources[i].Target is SamplerState))
					{
						if (!(resources[i].Target is BlendState))
						{
							if (!(resources[i].Target is DepthStencilState))
							{
								if (!(resources[i].Target is RasterizerState))
								{
									if (!(resources[i].Target is Effect))
									{
										// RenderTarget2D derives from Texture2D, so it is tested
										// first to add its depth buffer too: a 1024x768 Color
										// target with Depth24Stencil8 adds 3,145,728 bytes twice,
										// 6,291,456 in all.
										RenderTarget2D target = resources[i].Target as RenderTarget2D;
										if (target != null)
										{
											vram = vram + GetVram(target.Width, target.Height, target.Format);
											if (target.DepthStencilFormat == DepthFormat.Depth24Stencil8)
											{
												vram = vram + target.Width * target.Height * 4;
											}
											else if (target.DepthStencilFormat == DepthFormat.Depth24)
											{
												vram = vram + target.Width * target.Height * 3;
											}
											else if (target.DepthStencilFormat == DepthFormat.Depth16)
											{
												vram = vram + target.Width * target.Height * 2;
											}
										}
										else
										{
											Texture2D texture2D = resources[i].Target as Texture2D;
											if (texture2D != null)
											{
												vram += GetVram(texture2D.Width, texture2D.Height, texture2D.Format);
											}
											else if (!(resources[i].Target is Texture))
											{
												IndexBuffer indexBuffer = resources[i].Target as IndexBuffer;
												if (indexBuffer != null)
												{
													// 16-bit indices cost 2 bytes and all others 4, so
													// 6,000 sixteen-bit indices add 12,000 bytes.
													if (indexBuffer.IndexElementSize == IndexElementSize.SixteenBits)
													{
														vram += indexBuffer.IndexCount * 2;
													}
													else
													{
														vram += indexBuffer.IndexCount * 4;
													}
												}
												else
												{
													VertexBuffer vertexBuffer = resources[i].Target as VertexBuffer;
													if (vertexBuffer != null)
													{
														// Vertex count times stride gives the size; for
														// example, 1,000 vertices with a 24-byte stride add
														// 24,000 bytes.
														vram += vertexBuffer.VertexCount * vertexBuffer.VertexDeclaration.VertexStride;
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return vram;
		}

		/// <summary>
		/// Estimates the bytes of a single width-by-height level, with no mip chain; operands are
		/// widened to long before multiplying so that large sizes cannot overflow int, and any
		/// format not listed returns 0.
		/// </summary>
		private static long GetVram(int width, int height, SurfaceFormat format)
		{
			switch (format)
			{
				case SurfaceFormat.Vector4:
					{
						return (long)width * (long)height * 16L;
					}
				case SurfaceFormat.Rgba64:
				case SurfaceFormat.Vector2:
				case SurfaceFormat.HalfVector4:
					{
						return (long)width * (long)height * 8L;
					}
				case SurfaceFormat.Color:
				case SurfaceFormat.NormalizedByte4:
				case SurfaceFormat.Rgba1010102:
				case SurfaceFormat.Rg32:
				case SurfaceFormat.Single:
				case SurfaceFormat.HalfVector2:
				case SurfaceFormat.HdrBlendable:
				case SurfaceFormat.Bgr32:
				case SurfaceFormat.Bgra32:
				case SurfaceFormat.ColorSRgb:
				case SurfaceFormat.Bgr32SRgb:
				case SurfaceFormat.Bgra32SRgb:
					{
						return (long)width * (long)height * 4L;
					}
				case SurfaceFormat.Bgr565:
				case SurfaceFormat.Bgra5551:
				case SurfaceFormat.Bgra4444:
				case SurfaceFormat.NormalizedByte2:
				case SurfaceFormat.HalfSingle:
					{
						return (long)width * (long)height * 2L;
					}
				// This group is charged one byte per pixel, so a 256x256 Dxt5 texture gives 65,536
				// bytes.
				case SurfaceFormat.Dxt3:
				case SurfaceFormat.Dxt5:
				case SurfaceFormat.Alpha8:
				case SurfaceFormat.Dxt3SRgb:
				case SurfaceFormat.Dxt5SRgb:
				case SurfaceFormat.RgbaAtcExplicitAlpha:
				case SurfaceFormat.RgbaAtcInterpolatedAlpha:
				case SurfaceFormat.Rgb8Etc2:
				case SurfaceFormat.Srgb8Etc2:
				case SurfaceFormat.Rgb8A1Etc2:
				case SurfaceFormat.Srgb8A1Etc2:
				case SurfaceFormat.Rgba8Etc2:
				case SurfaceFormat.SRgb8A8Etc2:
					{
						return (long)width * (long)height;
					}
				// Half a byte per pixel: a 256x256 Dxt1 texture gives 32,768 bytes.
				case SurfaceFormat.Dxt1:
				case SurfaceFormat.Dxt1SRgb:
				case SurfaceFormat.RgbPvrtc4Bpp:
				case SurfaceFormat.RgbaPvrtc4Bpp:
				case SurfaceFormat.RgbEtc1:
				case SurfaceFormat.Dxt1a:
					{
						return (long)width * (long)height / 2L;
					}
				// A quarter byte per pixel: 256x256 gives 16,384 bytes.
				case SurfaceFormat.RgbPvrtc2Bpp:
				case SurfaceFormat.RgbaPvrtc2Bpp:
					{
						return (long)width * (long)height / 4L;
					}
				default:
					{
						return 0;
					}
			}
		}
	}
}
