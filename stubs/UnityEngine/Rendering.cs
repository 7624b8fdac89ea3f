// Stand-in for the Unity renderer (UnityEngine.Rendering): a CommandBuffer records each command given it,
// in order, with its arguments (targets by name), and writes them to Graphics.FrameLog when it is executed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Rendering
{
	public enum BuiltinRenderTextureType { CameraTarget, Depth, MotionVectors }

	// In the order the camera runs them.
	public enum CameraEvent { AfterDepthNormalsTexture, AfterForwardOpaque, AfterSkybox, AfterForwardAlpha, BeforeImageEffects }

	public struct RenderTargetIdentifier
	{
		private readonly Texture _texture;
		private readonly BuiltinRenderTextureType? _builtin;

		public RenderTargetIdentifier(BuiltinRenderTextureType type)
		{
			_texture = null;
			_builtin = type;
		}

		public RenderTargetIdentifier(Texture texture)
		{
			_texture = texture;
			_builtin = null;
		}

		public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);

		public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);

		// The name of the target; a render texture is created on its first use, as the engine does.
		internal string Resolve()
		{
			if (_texture is RenderTexture rt && !rt.IsCreated()) rt.Create();
			return ToString();
		}

		public override string ToString() => _builtin?.ToString() ?? (_texture ? _texture.ToString() : "Screen");
	}

	public class CommandBuffer : IDisposable
	{
		private readonly List<(string command, object[] args)> _commands = new List<(string, object[])>();

		public string name { get; set; } = "";

		// Arguments are read when the buffer runs, so a material shows the textures it has then.
		internal void Add(string command, params object[] args) => _commands.Add((command, args));

		internal void Execute(List<string> log)
		{
			foreach (var (command, args) in _commands)
			{
				log.Add($"{name}: {command}({string.Join(", ", args.Select(a => a is RenderTargetIdentifier id ? id.Resolve() : Convert.ToString(a, CultureInfo.InvariantCulture)))})");
			}
		}

		public void Clear() => _commands.Clear();

		public void Dispose() => _commands.Clear();

		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat = null, int pass = -1)
		{
			if (mat == null) Add("Blit", source, dest);
			else Add("Blit", source, dest, mat, pass);
		}

		public void SetRenderTarget(RenderTargetIdentifier color) => Add("SetRenderTarget", color);

		public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Add("SetRenderTarget", color, depth);

		public void SetViewport(Rect pixelRect) => Add("SetViewport", pixelRect);

		/// <summary>
		/// The matrix and submesh index are dropped from the record, unlike Unity, which draws that
		/// submesh with the given transform.
		/// </summary>
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) =>
			Add("DrawMesh", mesh, material, "pass " + shaderPass);

		public void DrawRenderer(Renderer renderer, Material material) => Add("DrawRenderer", renderer.gameObject, material);

		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
			Add("ClearRenderTarget", clearDepth, clearColor, backgroundColor);

		public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Add("SetGlobalMatrix", Shader.NameOf(nameID), value);

		public void EnableShaderKeyword(string keyword) => Add("EnableShaderKeyword", keyword);

		public void DisableShaderKeyword(string keyword) => Add("DisableShaderKeyword", keyword);

		public void BeginSample(string name) => Add("BeginSample", name);

		public void EndSample(string name) => Add("EndSample", name);

		/// <summary>
		/// The kernel index is not recorded, unlike Unity, where the texture binds to that kernel
		/// only.
		/// </summary>
		public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) =>
			Add("SetComputeTextureParam", computeShader, name, rt);

		public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) =>
			Add("SetComputeVectorParam", computeShader, name, val);

		public void SetComputeIntParam(ComputeShader computeShader, string name, int val) =>
			Add("SetComputeIntParam", computeShader, name, val);

		public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) =>
			Add("SetComputeFloatParam", computeShader, name, val);

		/// <summary>
		/// The log omits the kernel index, while Unity runs the given kernel.
		/// </summary>
		public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
			Add("DispatchCompute", computeShader, threadGroupsX, threadGroupsY, threadGroupsZ);
	}
}
