/*
 * Builds one camera object with the SSAA components and drives it as a scene and the player loop
 * would, printing what each frame records. Main checks the arguments, has Build assemble the
 * camera while it is inactive, attaches the requested sight and vision effects, and sets the ratio
 * with Switch. Then, for each frame, it clears Graphics.FrameLog, runs Frame and prints the sizes,
 * the upscaler and the logged commands.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

// The start: does Unity's part for one camera with the SSAA components, as a scene and the player loop would.
public static class Program
{
	private static readonly string[] Upscalers = { "none", "dlss", "fsr", "fsr2" };
	private static readonly string[] Calls = { "lens", "collimator", "nightvision", "thermal", "postprocess", "blur" };

	public static int Main(string[] args)
	{
		float ratio = 0f;
		int frames = 3;
		// Arguments are positional: the ratio must be a positive invariant-culture float, index 1
		// an upscaler name and index 2 an integer, so effect words only count from index 3, e.g.
		// "example 0.5 fsr2 2 lens blur"; anything else prints usage and returns 2.
		if (args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out ratio) || ratio <= 0f ||
		    args.Length > 1 && !Upscalers.Contains(args[1]) || args.Length > 2 && !int.TryParse(args[2], out frames) ||
		    args.Skip(3).Any(word => !Calls.Contains(word)))
		{
			Console.Error.WriteLine("usage: example RATIO [none|dlss|fsr|fsr2] [FRAMES] [lens] [collimator] [nightvision] [thermal] [postprocess] [blur]");
			return 2;
		}

		var upscaler = args.Length > 1 ? args[1] : "none";
		var postProcess = args.Contains("postprocess");
		var camera = Build(upscaler, postProcess);
		var ssaa = camera.GetComponent<SSAA>();
		if (upscaler == "dlss")
		{
			var impl = camera.GetComponent<SSAAImpl>();
			// Prints the factor for each quality 0 to 3 at 1920x1080, with at most three decimals.
			Console.WriteLine("DLSS factors: " + string.Join(", ", Enumerable.Range(0, 4).Select(q => impl.ComputeOptimalResamplingFactor(1920, 1080, q).ToString("0.###", CultureInfo.InvariantCulture))));
		}

		if (args.Contains("lens")) ssaa.SetLensRenderer(Part("Lens"), new[] { Part("Sight") }, new[] { Part("Weapon") });
		if (args.Contains("collimator")) ssaa.SetCollimatorRenderer(Part("Collimator"), 1);
		if (args.Contains("nightvision")) camera.GetComponent<SSAAPropagator>().SetNightVisionMaterial(new Material(new Shader { name = "NightVision" }));
		if (args.Contains("thermal")) ssaa.SetThermalVisionOn(true, new Material(new Shader { name = "ThermalVision" }));
		if (args.Contains("blur")) ssaa.SetInventoryBlurEnabled(true);
		ssaa.Switch(ratio);
		for (int frame = 1; frame <= frames; frame++)
		{
			// Cleared before each frame so the lines printed below hold only that frame's executed
			// command buffers.
			Graphics.FrameLog.Clear();
			Frame(camera);
			// Checked in the order DLSS, FSR, FSR2; the first that reports true is named.
			var upscalerInUse = ssaa.IsUsingDLSS() ? "DLSS" : ssaa.UsesFSRUpscaler() ? "FSR" : ssaa.IsUsingFSR2() ? "FSR2" : "none";
			Console.WriteLine($"frame {frame}: ratio {ssaa.GetCurrentSSRatio().ToString(CultureInfo.InvariantCulture)}, input {ssaa.GetInputWidth()}x{ssaa.GetInputHeight()}, " +
			                  $"output {ssaa.GetOutputWidth()}x{ssaa.GetOutputHeight()}, upscaler {upscalerInUse}, TAA samples {TemporalAntialiasing.k_SampleCount}, " +
			                  $"camera depth {camera.GetComponent<Camera>().depthTextureMode}");
			// PostProcessLayer is added only when postprocess is given, so the jitter line is
			// skipped otherwise.
			if (postProcess)
			{
				Console.WriteLine($"  jitter {TemporalAntialiasing.jitterPixelSpace}, TAA resolve pass disabled: {camera.GetComponent<PostProcessLayer>().TAAResolvePassDisabled}");
			}
			Graphics.FrameLog.ForEach(line => Console.WriteLine("  " + line));
		}

		UnityEngine.Object.DestroyImmediate(camera);
		Console.WriteLine("camera destroyed");
		return 0;
	}

	// The scene: a camera object with the components, each inspector field given a blank placeholder asset.
	public static GameObject Build(string upscaler, bool postProcess = false)
	{
		Screen.SetResolution(1920, 1080, true);
		var camera = new GameObject("Camera");
		// Kept inactive while components are added so that, as in Unity, their Awake and OnEnable
		// wait until the shader fields and upscaler flags below are set.
		camera.SetActive(false);
		camera.AddComponent<Camera>();
		if (postProcess)
		{
			camera.AddComponent<PostProcessLayer>();
			camera.AddComponent<PostProcessing>();
		}
		camera.AddComponent<SSAAPropagatorOpaque>().enabled = false;
		var ssaa = camera.AddComponent<SSAA>();
		ssaa.ScopeMaskShader = new Shader { name = "ScopeMask" };
		ssaa.CollimatorShader = new Shader { name = "Collimator" };
		ssaa.UseJitter = postProcess;
		var propagator = camera.AddComponent<SSAAPropagator>();
		propagator.enabled = false;
		// Every public ComputeShader or Material field of SSAAPropagator gets a placeholder named
		// after the field, so the log shows which field a command uses.
		foreach (var field in typeof(SSAAPropagator).GetFields())
		{
			if (field.FieldType == typeof(ComputeShader)) field.SetValue(propagator, new ComputeShader { name = field.Name });
			if (field.FieldType == typeof(Material)) field.SetValue(propagator, new Material(new Shader { name = field.Name }));
		}
		var impl = camera.AddComponent<SSAAImpl>();
		impl.EnableDLSS = upscaler == "dlss";
		impl.EnableFSR = upscaler == "fsr";
		impl.EnableFSR2 = upscaler == "fsr2";
		camera.SetActive(true);
		return camera;
	}

	// One frame of the player loop.
	public static void Frame(GameObject camera)
	{
		// As in Unity, each message reaches every component on the object, in the player loop's
		// order: Update, then LateUpdate, then the camera renders.
		camera.SendMessage("Update");
		camera.SendMessage("LateUpdate");
		camera.GetComponent<Camera>().Render();
	}

	public static Renderer Part(string name)
	{
		// Each part is its own GameObject whose material's shader carries the part's name, so it
		// can be told apart in the log.
		var renderer = new GameObject(name).AddComponent<Renderer>();
		renderer.material = new Material(new Shader { name = name });
		return renderer;
	}
}

// The post-processing package's part: its buffer, filled before each render, runs before the image effects.
public class PostProcessing : MonoBehaviour
{
	private readonly CommandBuffer _buffer = new CommandBuffer { name = "PostProcessing" };

	private void Awake()
	{
		GetComponent<Camera>().AddCommandBuffer(CameraEvent.BeforeImageEffects, _buffer);
	}

	private void OnPreRender()
	{
		// The buffer stays attached across frames, so without clearing, each render would append
		// another copy of the propagator's commands.
		_buffer.Clear();
		GetComponent<SSAAPropagator>().FillCommandBuffer(_buffer, BuiltinRenderTextureType.CameraTarget, BuiltinRenderTextureType.CameraTarget);
	}
}
