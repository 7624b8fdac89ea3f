/*
 * Checks the FSR 1 path at half resolution. EASU scales the 960x540 image into an intermediate
 * 1920x1080 texture, and RCAS writes the final target, both dispatched as 120 x 68 groups. Without
 * the RCAS shader, nothing is dispatched and the frame falls back to bicubic sampling.
 */
using UnityEngine;
using Xunit;

public class FSRTests
{
	[Fact]
	public void EasuThenRcasDispatchedOverTheOutput()
	{
		var camera = Program.Build("fsr");
		var ssaa = camera.GetComponent<SSAA>();
		ssaa.Switch(0.5f);

		var log = Frames.Run(camera, 4);

		Assert.True(ssaa.UsesFSRUpscaler());
		Assert.Contains("FSRWrapper: SetComputeVectorParam(EASUShader, Con0, (0.5, 0.5, -0.25, -0.25))", log);
		Assert.Contains("FSRWrapper: SetComputeTextureParam(EASUShader, InputTexture, CameraImage(960x540))", log);
		Assert.Contains("FSRWrapper: SetComputeTextureParam(EASUShader, OutputTexture, FSRUpscaled(1920x1080))", log);
		Assert.Contains("FSRWrapper: DispatchCompute(EASUShader, 120, 68, 1)", log);
		Assert.Contains("FSRWrapper: SetComputeTextureParam(RCASShader, OutputTexture, SSAAPropagator0HDR(1920x1080))", log);
		Assert.Contains("FSRWrapper: DispatchCompute(RCASShader, 120, 68, 1)", log);
	}

	[Fact]
	public void MissingShaderFallsBackToBicubic()
	{
		var camera = Program.Build("fsr");
		// Removing only the RCAS shader is enough to disable the whole FSR path.
		camera.GetComponent<SSAAPropagator>().RCASShader = null;
		var ssaa = camera.GetComponent<SSAA>();
		ssaa.Switch(0.5f);

		var log = Frames.Run(camera, 4);

		Assert.False(ssaa.UsesFSRUpscaler());
		Assert.DoesNotContain(log, line => line.Contains("DispatchCompute"));
		Assert.Contains("setup viewport: DrawMesh(Mesh, Hidden/BicubicSampling{_MainTex=CameraImage(960x540)}, pass 0)", log);
	}
}
