/*
 * Checks how lens, collimator, night-vision and thermal-vision settings change the propagator's
 * draws. Each test again reads the last frame's log after Program.Build and Switch. Parts come
 * from Program.Part by name, and the logged DrawRenderer lines carry those names. That lets each
 * test assert whether a draw happens and in what order.
 */
using System;
using UnityEngine;
using Xunit;

public class SightTests
{
	/// <summary>
	/// The lens material has this keyword off after the first frame and on from the second frame.
	/// </summary>
	private const string HistoryKeyword = "HAVE_HISTORY_TO_READ";

	[Fact]
	public void LensHistoryAlternatesAndDepthPrePassDrawsActivePartsThenTheLens()
	{
		var camera = Program.Build("none");
		var ssaa = camera.GetComponent<SSAA>();
		var impl = camera.GetComponent<SSAAImpl>();
		var hiddenSight = Program.Part("HiddenSight");
		// The part is deactivated so the test can check that inactive sight parts are never drawn.
		hiddenSight.gameObject.SetActive(false);
		ssaa.Switch(0.5f);
		ssaa.SetLensRenderer(Program.Part("Lens"), new[] { Program.Part("Sight"), hiddenSight }, new[] { Program.Part("Weapon") });

		Frames.Run(camera, 1);
		Assert.False(impl.LensMaterial.IsKeywordEnabled(HistoryKeyword));
		Frames.Run(camera, 1);
		Assert.True(impl.LensMaterial.IsKeywordEnabled(HistoryKeyword));
		// The read and write buffers swap every frame. After the second frame buffer 0 is read and
		// buffer 1 written; after the third frame the roles reverse.
		Assert.Equal(("LensVerticesHistoryBuffer0", "LensVerticesHistoryBuffer1"), (impl.LensVerticesReadBuffer.name, impl.LensVerticesWriteBuffer.name));
		var log = Frames.Run(camera, 1);
		Assert.Equal(("LensVerticesHistoryBuffer1", "LensVerticesHistoryBuffer0"), (impl.LensVerticesReadBuffer.name, impl.LensVerticesWriteBuffer.name));

		var sight = log.IndexOf("SSAAPropagator: DrawRenderer(Sight, Sight)");
		var weapon = log.IndexOf("SSAAPropagator: DrawRenderer(Weapon, Weapon)");
		var lens = log.IndexOf("SSAAPropagator: DrawRenderer(Lens, Lens)");
		// IndexOf returns -1 for a missing line, so 0 < sight also proves the sight was drawn. The
		// order is sight parts, then weapon parts, then the lens last.
		Assert.True(0 < sight && sight < weapon && weapon < lens);
		// The lens draw binds the propagator colour target and its depth target together.
		Assert.Equal("SSAAPropagator: SetRenderTarget(SSAAPropagator0HDR(1920x1080), SSAAPropagatorDepth(1920x1080))", log[lens - 1]);
		Assert.DoesNotContain(log, line => line.Contains("HiddenSight"));

		// Clearing the lens turns the keyword off, resets writing to buffer 0 and drops the
		// OutputOptic pass.
		ssaa.SetLensRenderer(null, null, null);
		log = Frames.Run(camera, 1);
		Assert.False(impl.LensMaterial.IsKeywordEnabled(HistoryKeyword));
		Assert.Equal("LensVerticesHistoryBuffer0", impl.LensVerticesWriteBuffer.name);
		Assert.DoesNotContain(log, line => line.Contains("OutputOptic"));
	}

	[Fact]
	public void CollimatorIsDrawnAloneWithoutALens()
	{
		var camera = Program.Build("none");
		var ssaa = camera.GetComponent<SSAA>();
		var collimator = Program.Part("Collimator");
		ssaa.Switch(1.5f);
		// After registration with id 7, the collimator's own rendering is forced off and the
		// propagator draws it instead.
		ssaa.SetCollimatorRenderer(collimator, 7);

		var log = Frames.Run(camera, 2);
		Assert.True(collimator.forceRenderingOff);
		Assert.Contains("SSAAPropagator: DrawRenderer(Collimator, Collimator)", log);

		// An id of 8 does not match the 7 given at registration, so the collimator stays
		// registered.
		ssaa.DisableCollimatorRenderer(8);
		Assert.Same(collimator, ssaa.GetCollimatorRenderer());
		// Setting a lens gives the collimator its normal rendering back, and the propagator draws
		// only the lens. Clearing the lens forces the collimator's rendering off again.
		ssaa.SetLensRenderer(Program.Part("Lens"), null, null);
		Assert.False(collimator.forceRenderingOff);
		log = Frames.Run(camera, 1);
		Assert.Contains("SSAAPropagator: DrawRenderer(Lens, Lens)", log);
		Assert.DoesNotContain("SSAAPropagator: DrawRenderer(Collimator, Collimator)", log);

		ssaa.SetLensRenderer(null, null, null);
		Assert.True(collimator.forceRenderingOff);
		// The matching id 7 unregisters the collimator and restores its rendering. After that, no
		// DrawRenderer appears in the frame.
		ssaa.DisableCollimatorRenderer(7);
		Assert.Null(ssaa.GetCollimatorRenderer());
		Assert.False(collimator.forceRenderingOff);
		Assert.DoesNotContain(Frames.Run(camera, 1), line => line.Contains("DrawRenderer"));
	}

	[Fact]
	public void NightVisionBlitsWithItsKeywordIntoTheSecondTarget()
	{
		var camera = Program.Build("none");
		camera.GetComponent<SSAA>().Switch(0.5f);
		camera.GetComponent<SSAAPropagator>().SetNightVisionMaterial(new Material(new Shader { name = "NightVision" }));

		var log = Frames.Run(camera, 3);

		// The night-vision blit from target 0 to target 1 uses pass -1. NIGHT_VISION_NOISE is
		// enabled right before the blit and disabled right after it.
		var blit = log.IndexOf("SSAAPropagator: Blit(SSAAPropagator0HDR(1920x1080), SSAAPropagator1HDR(1920x1080), NightVision, -1)");
		Assert.Equal("SSAAPropagator: EnableShaderKeyword(NIGHT_VISION_NOISE)", log[blit - 1]);
		Assert.Equal("SSAAPropagator: DisableShaderKeyword(NIGHT_VISION_NOISE)", log[blit + 1]);
		// The final draw samples target 1, which is the output of the blit.
		Assert.EndsWith("_MainTex=SSAAPropagator1HDR(1920x1080)}, pass 1)", log[^1]);
	}

	[Fact]
	public void ThermalVisionSkipsTheOpticPassAndBlitsWithPassOne()
	{
		var camera = Program.Build("none");
		var ssaa = camera.GetComponent<SSAA>();
		ssaa.Switch(0.5f);
		ssaa.SetLensRenderer(Program.Part("Lens"), Array.Empty<Renderer>(), Array.Empty<Renderer>());
		ssaa.SetThermalVisionOn(true, new Material(new Shader { name = "ThermalVision" }));

		var log = Frames.Run(camera, 3);

		// Even with a lens set, thermal vision leaves out the OutputOptic pass and blits with pass
		// 1 into target 1, and the final draw then reads that target.
		Assert.DoesNotContain(log, line => line.Contains("OutputOptic"));
		Assert.Contains("SSAAPropagator: Blit(SSAAPropagator0HDR(1920x1080), SSAAPropagator1HDR(1920x1080), ThermalVision, 1)", log);
		Assert.EndsWith("_MainTex=SSAAPropagator1HDR(1920x1080)}, pass 1)", log[^1]);
	}
}
