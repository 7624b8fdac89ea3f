/*
 * Checks what the SSAA components hand to the rest of the frame. The propagator fills outside
 * command buffers and gives post-processing full-size target pairs in turn. Temporal anti-aliasing
 * settings follow the render ratio and the upscaler. An inventory blur bypasses DLSS and restores
 * the TAA resolve pass. Destroying the camera releases every texture and buffer.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

public class HandOffTests
{
	/// <summary>
	/// The bicubic upscale samples the propagator's input texture at the 960x540 render size.
	/// </summary>
	private const string BicubicUpscale = "setup viewport: DrawMesh(Mesh, Hidden/BicubicSampling{_MainTex=SSAAPropagator Inpute Texture(960x540)}, pass 0)";

	[Fact]
	public void PostProcessingGetsTheResampledTargetsToPingPong()
	{
		var camera = Program.Build("none", true);
		var propagator = camera.GetComponent<SSAAPropagator>();
		camera.GetComponent<SSAA>().Switch(0.5f);

		var log = Frames.Run(camera, 3);
		Assert.Contains("Blit(CameraImage(960x540), CameraImage1(960x540))", log);
		Assert.Contains(BicubicUpscale, log);

		var outside = new CommandBuffer { name = "Outside" };
		// An outside buffer gets a copy of the camera target into the input texture at the render
		// size.
		propagator.FillCommandBuffer(outside, BuiltinRenderTextureType.CameraTarget, BuiltinRenderTextureType.CameraTarget);
		Graphics.FrameLog.Clear();
		Graphics.ExecuteCommandBuffer(outside);
		Assert.Contains("Outside: Blit(CameraTarget, SSAAPropagator Inpute Texture(960x540))", Graphics.FrameLog);

		string Pair(RenderTexture source, RenderTexture destination) => source.name + " > " + destination.name;
		// Each release swaps the pair: 0HDR > 1HDR becomes 1HDR > 0HDR. The HDR-to-LDR pair keeps
		// the current source and writes 1LDR, after which the pairs continue in LDR as 1LDR >
		// 0LDR.
		Assert.True(propagator.GetSourceDestination(out var source, out var destination));
		Assert.Equal("SSAAPropagator0HDR > SSAAPropagator1HDR", Pair(source, destination));
		propagator.ReleaseSourceDestination(source, destination);
		propagator.GetSourceDestination(out source, out destination);
		Assert.Equal("SSAAPropagator1HDR > SSAAPropagator0HDR", Pair(source, destination));
		Assert.True(propagator.GetSourceDestinationHDRToLDR(out source, out destination));
		Assert.Equal("SSAAPropagator1HDR > SSAAPropagator1LDR", Pair(source, destination));
		propagator.ReleaseSourceDestinationHDRToLDR(source, destination);
		propagator.GetSourceDestination(out source, out destination);
		Assert.Equal("SSAAPropagator1LDR > SSAAPropagator0LDR", Pair(source, destination));
	}

	[Fact]
	public void TemporalAntiAliasingFollowsTheRatioAndTheUpscaler()
	{
		var camera = Program.Build("dlss", true);
		var ssaa = camera.GetComponent<SSAA>();
		var impl = camera.GetComponent<SSAAImpl>();
		var layer = camera.GetComponent<PostProcessLayer>();
		ssaa.UseJitter = false;
		ssaa.UnityTAAJitterSamplesRepeatCount = 2;
		ssaa.UseProjectionMatrix = RuntimeUtilities.USE_PROJ.NonJittered;
		ssaa.Switch(0.5f);

		Frames.Run(camera, 3);
		// At ratio 0.5 the sample count is 32, and the repeat count and projection choice come
		// from the SSAA settings; without jitter, DLSS gets zero.
		Assert.Equal((32, 2, RuntimeUtilities.USE_PROJ.NonJittered), (TemporalAntialiasing.k_SampleCount, TemporalAntialiasing.JitterSamplesGeneratorRepeatCount, RuntimeUtilities.UseProj));
		Assert.Equal(Vector2.zero, impl.DLSSJitter);

		ssaa.UseJitter = true;
		// Read before the frame; DLSSJitter is expected to be this value halved with Y negated.
		var jitter = layer.GetPixelJitterValues();
		Frames.Run(camera, 1);
		Assert.NotEqual(Vector2.zero, jitter);
		Assert.Equal(jitter * new Vector2(0.5f, -0.5f), impl.DLSSJitter);

		impl.EnableDLSS = false;
		Frames.Run(camera, 1);
		// Turning DLSS off brings the sample count back to 8.
		Assert.Equal(8, TemporalAntialiasing.k_SampleCount);
	}

	[Fact]
	public void InventoryBlurKeepsDLSSOutAndTheResolvePassOn()
	{
		var camera = Program.Build("dlss", true);
		var ssaa = camera.GetComponent<SSAA>();
		var layer = camera.GetComponent<PostProcessLayer>();
		ssaa.Switch(0.5f);

		Assert.DoesNotContain(BicubicUpscale, Frames.Run(camera, 4));
		Assert.True(layer.TAAResolvePassDisabled);

		// The blur brings back the bicubic upscale and re-enables the resolve pass that DLSS had
		// disabled.
		ssaa.SetInventoryBlurEnabled(true);
		Assert.Contains(BicubicUpscale, Frames.Run(camera, 1));
		Assert.False(layer.TAAResolvePassDisabled);
	}

	[Fact]
	public void DestroyingTheCameraReleasesTexturesAndBuffers()
	{
		var camera = Program.Build("none");
		var ssaa = camera.GetComponent<SSAA>();
		// A ratio of 2 supersamples, so a larger-than-output texture exists to be released.
		ssaa.Switch(2f);
		Frames.Run(camera, 2);
		var superSampled = ssaa.GetRT();
		camera.GetComponent<SSAAPropagator>().GetSourceDestination(out var source, out var destination);
		var history = camera.GetComponent<SSAAImpl>().LensVerticesWriteBuffer;
		Assert.True(superSampled.IsCreated() && source.IsCreated() && destination.IsCreated() && history.IsValid());

		// A single DestroyImmediate on the camera's object must release the supersampled texture,
		// both propagator targets and the lens vertex buffer.
		Object.DestroyImmediate(camera);

		Assert.False(superSampled.IsCreated() || source.IsCreated() || destination.IsCreated() || history.IsValid());
	}
}
