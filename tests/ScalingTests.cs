/*
 * Checks how the ratio passed to Switch sets the camera's render size and the bicubic draws that
 * take its image to the 1920x1080 screen. Each test reads the log of the last frame that
 * Frames.Run runs. With ratio 1 there is a single draw to the screen. With 2 the camera renders
 * into the SSAA texture, which is scaled down. With 0.5 the camera renders a smaller image, which
 * is scaled up.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class ScalingTests
{
	/// <summary>
	/// This is the prefix of each logged DrawMesh line. The tests append the name of the sampled
	/// _MainTex texture and a closing brace.
	/// </summary>
	private const string Bicubic = "Mesh, Hidden/BicubicSampling{_MainTex=";

	[Fact]
	public void NoScalingDrawsTheCameraImageToTheScreen()
	{
		var camera = Program.Build("none");
		// At ratio 1 the camera keeps the screen size, so there is no setup viewport pass. One
		// pass-1 draw of the camera image makes up the whole frame.
		camera.GetComponent<SSAA>().Switch(1f);

		var log = Frames.Run(camera, 2);

		Assert.Equal(new[]
		{
			"Camera: 1920x1080 into Screen",
			"SSAAImpl::OnRenderImage(): SetRenderTarget(Screen)",
			"SSAAImpl::OnRenderImage(): SetViewport((0, 0, 1920, 1080))",
			"SSAAImpl::OnRenderImage(): DrawMesh(" + Bicubic + "CameraImage(1920x1080)}, pass 1)",
		}, log);
	}

	[Fact]
	public void SuperSamplingRendersIntoTheSSAATextureAndScalesItDown()
	{
		var camera = Program.Build("none");
		camera.GetComponent<SSAA>().Switch(2f);

		var log = Frames.Run(camera, 3);

		// Ratio 2 doubles both sides: 1920x1080 becomes 3840x2160, and the camera renders into the
		// SSAA texture instead of the screen.
		Assert.Equal("Camera: 3840x2160 into SSAA(3840x2160)", log[0]);
		Assert.Contains("CopyCameraSSAA_ForwardAlpha: Blit(CameraTarget, SSAA(3840x2160))", log);
		// Pass 0 samples the 3840x2160 texture into the 1920x1080 propagator target. Pass 1 then
		// draws that target over the full 3840x2160 viewport of the SSAA texture.
		Assert.Equal(new[]
		{
			"setup viewport: SetRenderTarget(SSAAPropagator0HDR(1920x1080))",
			"setup viewport: SetViewport((0, 0, 1920, 1080))",
			"setup viewport: DrawMesh(" + Bicubic + "SSAA(3840x2160)}, pass 0)",
			"SSAAImpl::OnRenderImage(): SetRenderTarget(SSAA(3840x2160))",
			"SSAAImpl::OnRenderImage(): SetViewport((0, 0, 3840, 2160))",
			"SSAAImpl::OnRenderImage(): DrawMesh(" + Bicubic + "SSAAPropagator0HDR(1920x1080)}, pass 1)",
		}, log.GetRange(log.Count - 6, 6));
	}

	[Fact]
	public void UpscalingShrinksTheViewportAndScalesItUpBicubic()
	{
		var camera = Program.Build("none");
		camera.GetComponent<SSAA>().Switch(0.5f);

		var log = Frames.Run(camera, 3);

		// At 0.5 the camera renders 960x540 to the screen. Pass 0 scales that image up into the
		// 1920x1080 propagator target, and pass 1 draws the target onto the screen.
		Assert.Equal(new[]
		{
			"Camera: 960x540 into Screen",
			"setup viewport: SetRenderTarget(SSAAPropagator0HDR(1920x1080))",
			"setup viewport: SetViewport((0, 0, 1920, 1080))",
			"setup viewport: DrawMesh(" + Bicubic + "CameraImage(960x540)}, pass 0)",
			"SSAAImpl::OnRenderImage(): SetRenderTarget(Screen)",
			"SSAAImpl::OnRenderImage(): SetViewport((0, 0, 1920, 1080))",
			"SSAAImpl::OnRenderImage(): DrawMesh(" + Bicubic + "SSAAPropagator0HDR(1920x1080)}, pass 1)",
		}, log);
	}

	[Fact]
	public void SizesFollowTheRatio()
	{
		var camera = Program.Build("none");
		var ssaa = camera.GetComponent<SSAA>();
		int changes = 0;
		// The asserted totals of 2 and then 4 show that each Switch raises this event once and the
		// camera's resize raises it again.
		camera.GetComponent<SSAAImpl>().RenderTexturesAreChanged += () => changes++;

		ssaa.Switch(0.5f);
		Frames.Run(camera, 3);

		Assert.Equal(0.5f, ssaa.GetCurrentSSRatio());
		Assert.Equal((960, 540, 1920, 1080), (ssaa.GetInputWidth(), ssaa.GetInputHeight(), ssaa.GetOutputWidth(), ssaa.GetOutputHeight()));
		// Between the 960x540 input and the 1920x1080 output the factor is 2. So (480, 270) maps
		// to (960, 540), and z stays 3.
		var hiRes = ssaa.RemapToHiRes(new Vector3(480f, 270f, 3f));
		Assert.Equal((960f, 540f, 3f), (hiRes.x, hiRes.y, hiRes.z));
		// Below ratio 1 there is no SSAA texture, and the identifier falls back to the camera
		// target.
		Assert.Null(ssaa.GetRT());
		Assert.Equal("CameraTarget", ssaa.GetRTIdentifier().ToString());
		Assert.Equal(DepthTextureMode.None, ssaa.GetCameraFlags());
		Assert.Equal(2, changes); // the switch, then the camera's new size

		ssaa.Switch(2f);
		Frames.Run(camera, 2);

		Assert.Equal("SSAA(3840x2160)", ssaa.GetRTIdentifier().ToString());
		Assert.Equal((3840, 2160), (ssaa.GetInputWidth(), ssaa.GetInputHeight()));
		Assert.Equal(4, changes); // again the switch, then the new size
		// The first vertex is the clip-space corner (-1, -1) with UV (0, 0). The Y-flipped mesh
		// gives that corner UV (0, 1).
		Assert.Equal((-1f, -1f), (ssaa.FullScreenMesh.vertices[0].x, ssaa.FullScreenMesh.vertices[0].y));
		Assert.Equal((0f, 0f), (ssaa.FullScreenMesh.uv[0].x, ssaa.FullScreenMesh.uv[0].y));
		Assert.Equal((0f, 1f), (ssaa.FullScreenYFlippedMesh.uv[0].x, ssaa.FullScreenYFlippedMesh.uv[0].y));
	}

	[Fact]
	public void SwitchingBackToOneReleasesTheSSAATexture()
	{
		var camera = Program.Build("none");
		var ssaa = camera.GetComponent<SSAA>();
		ssaa.Switch(2f);
		Frames.Run(camera, 2);
		// The texture made at ratio 2 is kept, so the test can check that it is released, not only
		// dropped.
		var superSampled = ssaa.GetRT();

		ssaa.Switch(1f);
		var log = Frames.Run(camera, 2);

		Assert.False(superSampled.IsCreated());
		Assert.Null(ssaa.GetRT());
		Assert.Equal("Camera: 1920x1080 into Screen", log[0]);
		Assert.DoesNotContain(log, line => line.Contains("Blit(CameraTarget"));
	}
}
