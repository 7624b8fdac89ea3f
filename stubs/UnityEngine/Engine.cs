// Stand-in for the Unity engine (UnityEngine): objects, components and their messages, the camera,
// textures, materials and shaders. No pixel is computed; what a frame draws is written to Graphics.FrameLog.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class ExecuteInEditMode : Attribute { }

	public class RequireComponent : Attribute
	{
		/// <summary>
		/// The type is ignored here; Unity adds the required component when this one is added.
		/// </summary>
		public RequireComponent(Type type) { }
	}

	public class Object
	{
		public string name { get; set; } = "";

		/// <summary>
		/// Only a null reference is false here; in Unity a destroyed object is false too.
		/// </summary>
		public static implicit operator bool(Object o) => !ReferenceEquals(o, null);

		/// <summary>
		/// Only a GameObject or a RenderTexture is affected here; Unity destroys any object passed.
		/// </summary>
		public static void DestroyImmediate(Object o)
		{
			if (o is GameObject go) go.Destroy();
			if (o is RenderTexture rt) rt.Release();
		}

		public override string ToString() => name;
	}

	public class GameObject : Object
	{
		private readonly List<Component> _components = new List<Component>();
		private readonly HashSet<Component> _awoken = new HashSet<Component>();

		public bool activeSelf { get; private set; } = true;

		public GameObject(string name = "") { this.name = name; }

		/// <summary>
		/// Only Awake is sent here; Unity also sends OnEnable to an enabled behaviour on an active
		/// object.
		/// </summary>
		public T AddComponent<T>() where T : Component, new()
		{
			var c = new T { gameObject = this };
			_components.Add(c);
			if (activeSelf) Wake(c);
			return c;
		}

		public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

		public void SetActive(bool value)
		{
			activeSelf = value;
			if (value) _components.ToList().ForEach(Wake);
		}

		// Stand-in: sends the message to the enabled behaviours only, as the player loop sends Update and LateUpdate.
		public void SendMessage(string methodName)
		{
			foreach (var c in _components.ToList())
			{
				if (c is Behaviour b && b.enabled) Invoke(c, methodName);
			}
		}

		internal List<Component> Components => _components;

		internal static MethodInfo FindMessage(Component c, string message) =>
			c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

		internal static void Invoke(Component c, string message, params object[] args) =>
			FindMessage(c, message)?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null);

		private void Wake(Component c)
		{
			if (_awoken.Add(c)) Invoke(c, "Awake");
		}

		internal void Destroy()
		{
			foreach (var c in _components.Where(_awoken.Contains).ToList()) Invoke(c, "OnDestroy");
			_components.Clear();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();
	}

	public class Behaviour : Component
	{
		public bool enabled { get; set; } = true;
	}

	public class MonoBehaviour : Behaviour { }

	public class Camera : Behaviour
	{
		private readonly SortedDictionary<CameraEvent, List<CommandBuffer>> _buffers = new SortedDictionary<CameraEvent, List<CommandBuffer>>();

		public Rect rect = new Rect(0f, 0f, 1f, 1f);
		public RenderTexture targetTexture;
		public bool allowHDR = true;
		public Matrix4x4 nonJitteredProjectionMatrix = Matrix4x4.identity;
		public DepthTextureMode depthTextureMode;
		public float nearClipPlane = 0.3f;
		public float farClipPlane = 1000f;
		public float fieldOfView = 60f;

		public int pixelWidth => (int)Math.Round(rect.width * (targetTexture ? targetTexture.width : Screen.width));
		public int pixelHeight => (int)Math.Round(rect.height * (targetTexture ? targetTexture.height : Screen.height));

		public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
		{
			if (!_buffers.ContainsKey(evt)) _buffers[evt] = new List<CommandBuffer>();
			_buffers[evt].Add(buffer);
		}

		public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
		{
			if (_buffers.ContainsKey(evt)) _buffers[evt].Remove(buffer);
		}

		public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
			_buffers.ContainsKey(evt) ? _buffers[evt].ToArray() : new CommandBuffer[0];

		// Unity's order: OnPreCull, OnPreRender, the scene with the command buffers of its events,
		// the image effects (OnRenderImage) in component order, OnPostRender.
		public void Render()
		{
			gameObject.SendMessage("OnPreCull");
			gameObject.SendMessage("OnPreRender");
			Graphics.FrameLog.Add($"Camera: {pixelWidth}x{pixelHeight} into {(targetTexture ? targetTexture.ToString() : "Screen")}");
			foreach (var buffer in _buffers.Values.SelectMany(b => b).ToList()) Graphics.ExecuteCommandBuffer(buffer);

			var effects = gameObject.Components.OfType<Behaviour>().Where(b => b.enabled && GameObject.FindMessage(b, "OnRenderImage") != null).ToList();

			var format = allowHDR ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
			var source = new RenderTexture(pixelWidth, pixelHeight, 24, format) { name = "CameraImage" };
			for (int i = 0; i < effects.Count; i++)
			{
				var destination = i == effects.Count - 1 ? targetTexture : new RenderTexture(pixelWidth, pixelHeight, 0, format) { name = "CameraImage" + (i + 1) };
				GameObject.Invoke(effects[i], "OnRenderImage", source, destination);
				source = destination;
			}

			gameObject.SendMessage("OnPostRender");
		}
	}

	public class Renderer : Component
	{
		public Material material;
		public bool forceRenderingOff;
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }

		public override string ToString() => $"{name}({width}x{height})";
	}

	public class RenderTexture : Texture
	{
		private bool _created;

		public RenderTextureFormat format;
		public bool enableRandomWrite;
		public bool autoGenerateMips = true;
		public bool useMipMap;

		/// <summary>
		/// depth and readWrite are ignored here; in Unity, depth sets the bits of the depth buffer.
		/// </summary>
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
		{
			this.width = width;
			this.height = height;
			this.format = format;
		}

		/// <summary>
		/// Only a flag is set here; Unity allocates the texture on the GPU.
		/// </summary>
		public bool Create() => _created = true;

		public void Release() => _created = false;

		public bool IsCreated() => _created;
	}

	public class Shader : Object
	{
		private static readonly List<string> _properties = new List<string>();

		public static int PropertyToID(string name)
		{
			if (!_properties.Contains(name)) _properties.Add(name);
			return _properties.IndexOf(name);
		}

		internal static string NameOf(int id) => _properties[id];

		// Finds a shader of the project: a .shader file embedded in a loaded assembly whose first line names it.
		public static Shader Find(string name)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
			{
				foreach (var resource in assembly.GetManifestResourceNames().Where(r => r.EndsWith(".shader")))
				{
					using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
					if (reader.ReadLine()?.Trim() == $"Shader \"{name}\"") return new Shader { name = name };
				}
			}
			return null;
		}

		// Global shader values are read by shaders only, and no shader runs here.
		public static void SetGlobalBuffer(int nameID, ComputeBuffer value) { }
	}

	public class ComputeShader : Object
	{
		// A stand-in asset holds one kernel.
		public int FindKernel(string name) => 0;
	}

	public class Material : Object
	{
		private readonly Dictionary<int, Object> _properties = new Dictionary<int, Object>();
		private readonly HashSet<string> _keywords = new HashSet<string>();

		public Material(Shader shader)
		{
			name = shader ? shader.name : "";
		}

		public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

		public void SetTexture(int nameID, Texture value) => _properties[nameID] = value;

		public void SetBuffer(int nameID, ComputeBuffer value) => _properties[nameID] = value;

		public void EnableKeyword(string keyword) => _keywords.Add(keyword);

		public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

		public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

		public override string ToString() =>
			name + (_properties.Count == 0 ? "" : "{" + string.Join(", ", _properties.Select(p => $"{Shader.NameOf(p.Key)}={p.Value?.ToString() ?? "null"}")) + "}");
	}

	public class Mesh : Object
	{
		public Vector3[] vertices;
		public Vector2[] uv;
		public int[] triangles;

		public override string ToString() => name == "" ? "Mesh" : name;
	}

	public class ComputeBuffer : Object
	{
		private bool _valid = true;

		public ComputeBuffer(int count, int stride, ComputeBufferType type) { }

		// No shader reads the data here.
		public void SetData<T>(List<T> data) { }

		public bool IsValid() => _valid;

		public void Dispose() => _valid = false;
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero => new Vector2(0f, 0f);
		public static Vector2 one => new Vector2(1f, 1f);

		public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####})", x, y);
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	public struct Vector4
	{
		public float x, y, z, w;

		public Vector4(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.######}, {1:0.######}, {2:0.######}, {3:0.######})", x, y, z, w);
	}

	// Stand-in: no matrix is computed here.
	public struct Matrix4x4
	{
		/// <summary>
		/// An all-zero matrix here, while Unity's identity has ones on its diagonal.
		/// </summary>
		public static Matrix4x4 identity => default;

		public override string ToString() => "Matrix4x4";
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", x, y, width, height);
	}

	public struct Color
	{
		public float r, g, b, a;

		public static Color black => new Color { a = 1f };

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})", r, g, b, a);
	}

	public static class Screen
	{
		/// <summary>
		/// Fixed at 1920x1080 until SetResolution is called here; Unity reports the current window
		/// or display.
		/// </summary>
		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;

		/// <summary>
		/// Takes effect at once here; in Unity the switch happens when the current frame ends.
		/// </summary>
		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
		}
	}

	public static class Graphics
	{
		// Stand-in: what the frame drew, one line a command.
		public static readonly List<string> FrameLog = new List<string>();

		public static void Blit(Texture source, RenderTexture dest) =>
			FrameLog.Add($"Blit({new RenderTargetIdentifier(source).Resolve()}, {new RenderTargetIdentifier(dest).Resolve()})");

		public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute(FrameLog);
	}

	public static class GL
	{
		/// <summary>
		/// Returns the matrix unchanged here; Unity converts it to the graphics API's conventions.
		/// </summary>
		public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
	}

	public static class Mathf
	{
		public static float Abs(float f) => Math.Abs(f);
	}

	public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, RFloat, RGHalf, RHalf }

	public enum RenderTextureReadWrite { Default, Linear }

	[Flags]
	public enum DepthTextureMode { None = 0, Depth = 1, MotionVectors = 4 }

	public enum ComputeBufferType { Structured }
}
