/*
 * Checks the DLSS path at half resolution. The wrapper copies depth and motion at 960x540 and
 * evaluates into the 1920x1080 output. A missing copy material sends the frame to bicubic sampling
 * instead. DebugDisable gives fixed resampling factors for each quality.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

public class DLSSTests
{
	[Fact]
	public void DLSSEvaluatesFromTheRenderSizeToTheOutputSize()
	{
		var camera = Program.Build("dlss");
		var ssaa = camera.GetComponent<SSAA>();
		ssaa.Switch(0.5f);
		// Expected in the log halved with Y negated, (0.25, -0.125), which is the (0.5, -0.5)
		// factor HandOffTests also checks.
		TemporalAntialiasing.jitterPixelSpace = new Vector2(0.5f, 0.25f);

		var log = Frames.Run(camera, 4);

		// Exactly these three lines must appear, with reset False, so the feature was made on an
		// earlier frame; the mv scale (960, 540) is MVScale (1, 1) times the render size.
		Assert.Equal(new[]
		{
			"DLSS: Blit(Depth, DLSSDepth(960x540), CopyDLSSResources, 0)",
			"DLSS: Blit(MotionVectors, DLSSMotionVectors(960x540), CopyDLSSResources, 2)",
			"DLSS: ExecuteDLSS(960x540 -> 1920x1080 quality 2, colour CameraImage(960x540) -> SSAAPropagator0HDR(1920x1080), " +
			"depth DLSSDepth(960x540), motion DLSSMotionVectors(960x540), jitter (0.25, -0.125), mv scale (960, 540), sharpness 0.4, reset False, flip Y True)",
		}, log.Where(line => line.StartsWith("DLSS:")));
		Assert.Equal(DepthTextureMode.Depth | DepthTextureMode.MotionVectors, camera.GetComponent<Camera>().depthTextureMode);
		Assert.True(ssaa.IsUsingDLSS());
	}

	[Fact]
	public void WithoutItsMaterialsDLSSFallsBackToBicubic()
	{
		var camera = Program.Build("dlss");
		camera.GetComponent<SSAAPropagator>().CopyDLSSResources = null;
		var ssaa = camera.GetComponent<SSAA>();
		ssaa.Switch(0.5f);

		var log = Frames.Run(camera, 4);

		Assert.DoesNotContain(log, line => line.Contains("DLSS"));
		Assert.Contains("setup viewport: DrawMesh(Mesh, Hidden/BicubicSampling{_MainTex=CameraImage(960x540)}, pass 0)", log);
		Assert.False(ssaa.IsUsingDLSS());
	}

	[Fact]
	public void DebugDisableGivesFixedFactors()
	{
		var impl = Program.Build("dlss").GetComponent<SSAAImpl>();
		impl.DLSSDebugDisable = true;

		Assert.Equal(new[] { 0.5f, 0.75f, 0.9f, 0.35f }, Enumerable.Range(0, 4).Select(q => impl.ComputeOptimalResamplingFactor(1920, 1080, q)));
	}
}
