// Stand-in for Unity's NVIDIA DLSS module (UnityEngine.NVIDIA): the device. It is available, answers the render size
// for each quality, and records each feature made or destroyed and each evaluation in the command buffer given.
using System;
using System.Globalization;
using UnityEngine.Rendering;

namespace UnityEngine.NVIDIA
{
	public enum GraphicsDeviceFeature { DLSS }

	public enum DLSSQuality { MaximumPerformance, Balanced, MaximumQuality, UltraPerformance }

	public struct OptimalDLSSSettingsData
	{
		public int outRenderWidth, outRenderHeight, minWidth, minHeight, maxWidth, maxHeight;
	}

	public struct DLSSCommandInitializationData
	{
		public int inputRTWidth, inputRTHeight, outputRTWidth, outputRTHeight;
		public DLSSQuality quality;

		public override string ToString() => $"{inputRTWidth}x{inputRTHeight} -> {outputRTWidth}x{outputRTHeight} quality {(int)quality}";
	}

	public struct DLSSCommandExecutionData
	{
		public float jitterOffsetX, jitterOffsetY, mvScaleX, mvScaleY, sharpness;
		public bool reset, invertYAxis;

		public override string ToString() =>
			$"jitter {new Vector2(jitterOffsetX, jitterOffsetY)}, mv scale {new Vector2(mvScaleX, mvScaleY)}, " +
			$"sharpness {sharpness.ToString("0.###", CultureInfo.InvariantCulture)}, reset {reset}, flip Y {invertYAxis}";
	}

	public struct DLSSTextureTable
	{
		public Texture colorInput, colorOutput, depth, motionVectors;
	}

	public class DLSSContext
	{
		public DLSSCommandInitializationData initData { get; internal set; }
		private DLSSCommandExecutionData _executeData;

		public ref DLSSCommandExecutionData executeData => ref _executeData;
	}

	public class GraphicsDevice
	{
		// Render size as a share of the target size, by quality.
		private static readonly float[] Shares = { 1f / 2f, 0.58f, 2f / 3f, 1f / 3f };

		public static GraphicsDevice device { get; private set; }

		public static GraphicsDevice CreateGraphicsDevice() => device = new GraphicsDevice();

		/// <summary>
		/// Always true here; Unity's answer depends on the GPU and driver.
		/// </summary>
		public bool IsFeatureAvailable(GraphicsDeviceFeature feature) => true;

		public bool GetOptimalSettings(int targetWidth, int targetHeight, DLSSQuality quality, out OptimalDLSSSettingsData data)
		{
			data = default;
			if (quality < DLSSQuality.MaximumPerformance || quality > DLSSQuality.UltraPerformance) return false;
			data.outRenderWidth = Share(targetWidth, Shares[(int)quality]);
			data.outRenderHeight = Share(targetHeight, Shares[(int)quality]);
			data.minWidth = Share(targetWidth, Shares[(int)DLSSQuality.UltraPerformance]);
			data.minHeight = Share(targetHeight, Shares[(int)DLSSQuality.UltraPerformance]);
			data.maxWidth = targetWidth;
			data.maxHeight = targetHeight;
			return true;
		}

		private static int Share(int size, float share) => (int)Math.Round(size * share);

		/// <summary>
		/// Only a line is recorded here; Unity's command creates the feature on the GPU.
		/// </summary>
		public DLSSContext CreateFeature(CommandBuffer cmd, DLSSCommandInitializationData initData)
		{
			var context = new DLSSContext { initData = initData };
			cmd.Add("CreateFeature", initData.ToString());
			return context;
		}

		// The execute data is read now, as the device takes it when the command is recorded.
		public void ExecuteDLSS(CommandBuffer cmd, DLSSContext context, DLSSTextureTable textures) =>
			cmd.Add("ExecuteDLSS", context.initData.ToString(), $"colour {textures.colorInput} -> {(textures.colorOutput ? textures.colorOutput.ToString() : "Screen")}",
				$"depth {textures.depth}", $"motion {textures.motionVectors}", context.executeData.ToString());

		public void DestroyFeature(CommandBuffer cmd, DLSSContext context) => cmd.Add("DestroyFeature", context.initData.ToString());
	}
}
