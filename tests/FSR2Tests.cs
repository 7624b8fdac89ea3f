/*
 * Checks the FSR2 upscaler's recorded work. It covers the depth and motion copies at the render
 * size and the compute chain from the luminance pyramid to RCAS. It also covers the accumulation
 * inputs and the history textures, which swap each frame and reset after a size change. Finally,
 * it checks the two reactive-mask passes, which run only when a lens renderer is set.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

public class FSR2Tests
{
	private const string Wrapper = "FSR2Wrapper: ";

	/// <summary>
	/// Keeps the wrapper's Blit and DispatchCompute lines in log order, without the prefix.
	/// </summary>
	private static string[] Passes(IEnumerable<string> log) =>
		log.Where(l => l.StartsWith(Wrapper + "Blit") || l.StartsWith(Wrapper + "Dispatch")).Select(l => l.Substring(Wrapper.Length)).ToArray();

	[Fact]
	public void UpscalesWithTheFSR2Passes()
	{
		var camera = Program.Build("fsr2");
		var ssaa = camera.GetComponent<SSAA>();
		ssaa.Switch(0.5f);
		TemporalAntialiasing.jitterPixelSpace = new Vector2(0.25f, -0.125f);

		var log = Frames.Run(camera, 3);

		// Group counts: 120 x 68 is 960 x 540 divided by 8, with 67.5 rounded up; 240 x 135 is
		// 1920 x 1080 divided by 8.
		Assert.Equal(new[]
		{
			"Blit(Depth, FSR2Depth(960x540), CopyDLSSResources, 0)",
			"Blit(MotionVectors, FSR2Motion(960x540), CopyDLSSResources, 2)",
			"DispatchCompute(ComputeLuminancePyramidShader, 120, 68, 1)",
			"DispatchCompute(ReconstructPreviousDepthShader, 120, 68, 1)",
			"DispatchCompute(DepthClipShader, 120, 68, 1)",
			"DispatchCompute(LockShader, 120, 68, 1)",
			"DispatchCompute(AccumulateShader, 240, 135, 1)",
			"DispatchCompute(RCAS2Shader, 120, 68, 1)",
		}, Passes(log));
		Assert.Contains(Wrapper + "SetComputeTextureParam(AccumulateShader, _Color, CameraImage(960x540))", log);
		// Packs the jitter as set above with the motion-vector scale, here the 960x540 render
		// size.
		Assert.Contains(Wrapper + "SetComputeVectorParam(AccumulateShader, _JitterAndMotionVectorScale, (0.25, -0.125, 960, 540))", log);
		// 32 is the same jitter sample count that HandOffTests finds at ratio 0.5.
		Assert.Contains(Wrapper + "SetComputeIntParam(AccumulateShader, _JitterPhaseCount, 32)", log);
		Assert.Contains(Wrapper + "SetComputeTextureParam(RCAS2Shader, _Output, SSAAPropagator0HDR(1920x1080))", log);
		Assert.True(ssaa.IsUsingFSR2());
	}

	[Fact]
	public void HistoryAlternatesAndResetsWhenTheSizeChanges()
	{
		var camera = Program.Build("fsr2");
		var ssaa = camera.GetComponent<SSAA>();
		ssaa.Switch(0.5f);

		// Runs one frame and expects history texture `write` to be written while the other one, 1
		// − write, is read.
		void Accumulates(int write, int reset, string renderSize)
		{
			var log = Frames.Run(camera, 1);
			Assert.Contains($"{Wrapper}Blit(Depth, FSR2Depth({renderSize}), CopyDLSSResources, 0)", log);
			Assert.Contains($"{Wrapper}SetComputeIntParam(AccumulateShader, _Reset, {reset})", log);
			Assert.Contains($"{Wrapper}SetComputeTextureParam(AccumulateShader, _HistoryIn, FSR2History{1 - write}(1920x1080))", log);
			Assert.Contains($"{Wrapper}SetComputeTextureParam(AccumulateShader, _HistoryOut, FSR2History{write}(1920x1080))", log);
		}

		Frames.Run(camera, 2);
		Accumulates(0, 1, "960x540");
		Accumulates(1, 0, "960x540");
		Accumulates(0, 0, "960x540");
		// 0.75 of 1920x1080 is 1440x810; the new size restarts the history at texture 0 with reset
		// 1.
		ssaa.Switch(0.75f);
		Frames.Run(camera, 2);
		Accumulates(0, 1, "1440x810");
		Accumulates(1, 0, "1440x810");
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void MasksRunOnlyWithALens(bool lens)
	{
		var camera = Program.Build("fsr2");
		var ssaa = camera.GetComponent<SSAA>();
		if (lens)
		{
			ssaa.SetLensRenderer(Program.Part("Lens"), null, null);
		}
		ssaa.Switch(0.5f);

		var passes = Passes(Frames.Run(camera, 3));

		// With a lens, both mask passes sit between the two copy blits and the luminance pyramid;
		// without one, the pyramid follows the copies directly.
		var masks = lens ? new[] { "DispatchCompute(AutogenReactiveShader, 120, 68, 1)", "DispatchCompute(TCRAutogenShader, 120, 68, 1)" } : new string[0];
		Assert.Equal(masks.Append("DispatchCompute(ComputeLuminancePyramidShader, 120, 68, 1)"), passes.Skip(2).Take(masks.Length + 1));
	}
}
