/*
 * Takes the camera image each frame and resamples it through the SSAA component to screen
 * resolution into an HDR texture. It can then draw a weapon optic lens or collimator over that
 * image with a non-jittered projection, and apply a night-vision or thermal-vision blit.
 * OnRenderImage runs this work immediately. FillCommandBuffer records the same steps into a
 * caller's command buffer, or runs them itself when none is given. Both reset the ping-pong
 * indices, so callers later pair GetSourceDestination or GetSourceDestinationHDRToLDR with the
 * matching Release method to chain further passes. The lens, collimator, night-vision and thermal
 * setters hold the state that decides which of these passes are recorded.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

[ExecuteInEditMode]
public class SSAAPropagator : MonoBehaviour
{
	private SSAA m_ssaa;
	/// <summary>
	/// Two screen-sized HDR textures used as a ping-pong pair; slot 0 receives the resampled image
	/// at the start of each frame.
	/// </summary>
	private RenderTexture[] _resampledColorTargetHDR = new RenderTexture[2];
	/// <summary>
	/// Slots 0 and 1 form the LDR ping-pong pair; slot 2 is a scratch color target bound during the
	/// depth prepass, so sight and weapon draws write depth without touching the HDR image.
	/// </summary>
	private RenderTexture[] _resampledColorTargetLDR = new RenderTexture[3];
	private RenderTexture _resampledDepthTarget;
	private RenderTexture _inputTexture;
	/// <summary>
	/// Index of the HDR texture holding the latest image; the other slot, (index + 1) % 2, is the
	/// next write target. It is reset to 0 at the start of each frame's work.
	/// </summary>
	private int _currentDestinationHDR = 1;
	private int _currentDestinationLDR = 1;
	/// <summary>
	/// Selects which chain GetSourceDestination and ReleaseSourceDestination work on: true for the
	/// HDR pair, false once GetSourceDestinationHDRToLDR has moved work to the LDR pair.
	/// </summary>
	private bool _HDRSourceDestination = true;

	/// <summary>
	/// Reused across frames and cleared before each recording instead of being reallocated.
	/// </summary>
	private CommandBuffer _cmdBuf;
	private Camera _camera;

	private static readonly string KWRD_NON_JITTERED = "NON_JITTERED";
	private static readonly string KWRD_TAA = "TAA";
	private static readonly string KWRD_NIGHTVISION_NOISE = "NIGHT_VISION_NOISE";

	private static readonly int ID_NONJITTEREDPROJ =
		Shader.PropertyToID("NonJitteredProj");

	private Material _nightVisionMaterial;
	private Material _thermalVisionMaterial;

	public Material CopyDLSSResources;
	public Material DLSSDebugOutput;

	public ComputeShader EASUShader;
	public ComputeShader RCASShader;
	public ComputeShader AutogenReactiveShader;
	public ComputeShader TCRAutogenShader;
	public ComputeShader ComputeLuminancePyramidShader;
	public ComputeShader ReconstructPreviousDepthShader;
	public ComputeShader DepthClipShader;
	public ComputeShader LockShader;
	public ComputeShader AccumulateShader;
	public ComputeShader RCAS2Shader;

	private Renderer _opticLensRenderer;
	private Renderer[] _sightNonLensRenderers;
	private Renderer[] _otherWeaponRenderers;         
	private Material[] _sightNonLensRenderersMaterials;
	private Material[] _otherWeaponRenderersMaterials;
	private Material _opticLensMaterial;
	private Renderer _collimatorRenderer;
	private Material _collimatorMaterial;
	private PostProcessVolume _postProcessVolume;
	private PostProcessLayer _postProcessLayer;
	private bool _thermalVisionIsOn;

	private bool _isInitialized;

	private void Awake()
	{
		Init();
	}

	/// <summary>
	/// Caches sibling components; a PostProcessLayer found here makes OnRenderImage fall back to a
	/// plain copy.
	/// </summary>
	private void Init()
	{
		m_ssaa = GetComponent<SSAA>();
		_camera = GetComponent<Camera>();
		_postProcessLayer = GetComponent<PostProcessLayer>();

		_isInitialized = true;
	}

	/// <summary>
	/// Releases the GPU memory of each texture this component allocated; the array entries
	/// themselves are left in place.
	/// </summary>
	private void OnDestroy()
	{
		if (_resampledDepthTarget != null) _resampledDepthTarget.Release();
		_resampledDepthTarget = null;

		if (_resampledColorTargetHDR != null)
		{
			foreach (var rt in _resampledColorTargetHDR)
			{
				if (rt != null) rt.Release();
			}
		}

		if (_resampledColorTargetLDR != null)
		{
			foreach (var rt in _resampledColorTargetLDR)
			{
				if (rt != null) rt.Release();
			}
		}

		if (_inputTexture != null) _inputTexture.Release();
		_inputTexture = null;
	}

	/// <summary>
	/// Runs the whole chain immediately through Graphics, in the same order as FillCommandBuffer.
	/// When a PostProcessLayer sits on the same object, the frame is only copied, and no index or
	/// target is touched.
	/// </summary>
	private void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		if (_postProcessLayer != null)
		{
			Graphics.Blit(source, destination);
			return;
		}
		
		// Each frame starts on slot 0 of both chains in HDR mode, so downstream passes read from
		// HDR[0] unless a vision effect below moves the image to HDR[1].
		_currentDestinationHDR = 0;
		_currentDestinationLDR = 0;

		_HDRSourceDestination = true;

		int width = Screen.width;
		int height = Screen.height;

		// Reallocated when the screen size or the default HDR format changes; for example, going
		// from 1920x1080 to 2560x1440 recreates both textures at the new size.
		if (_resampledColorTargetHDR[0] == null || 
		    _resampledColorTargetHDR[0].width != width || 
		    _resampledColorTargetHDR[0].height != height ||
		    _resampledColorTargetHDR[0].format != RuntimeUtilities.defaultHDRRenderTextureFormat)
		{
			_resampledColorTargetHDR[0]?.Release();
			_resampledColorTargetHDR[1]?.Release();

			var rtFormat = RuntimeUtilities.defaultHDRRenderTextureFormat;

			_resampledColorTargetHDR[0] = new RenderTexture(width, height, 0, rtFormat);
			_resampledColorTargetHDR[0].name = "SSAAPropagator0HDR";
			_resampledColorTargetHDR[0].enableRandomWrite = true;
			_resampledColorTargetHDR[0].Create();

			_resampledColorTargetHDR[1] = new RenderTexture(width, height, 0, rtFormat);
			_resampledColorTargetHDR[1].name = "SSAAPropagator1HDR";
			_resampledColorTargetHDR[1].enableRandomWrite = true;
			_resampledColorTargetHDR[1].Create();
		}

		// LDR textures are checked only for size, since their format is fixed at ARGB32.
		if (_resampledColorTargetLDR[0] == null || 
		    _resampledColorTargetLDR[0].width != width || 
		    _resampledColorTargetLDR[0].height != height)
		{
			var rtFormat = RenderTextureFormat.ARGB32;

			_resampledColorTargetLDR[0] = new RenderTexture(width, height, 0, rtFormat);
			_resampledColorTargetLDR[0].name = "SSAAPropagator0LDR";

			_resampledColorTargetLDR[1] = new RenderTexture(width, height, 0, rtFormat);
			_resampledColorTargetLDR[1].name = "SSAAPropagator1LDR";

			_resampledColorTargetLDR[2] = new RenderTexture(width, height, 0, rtFormat);
			_resampledColorTargetLDR[2].name = "Stub";
		}

		// Ratios within 0.001 of 1 count as no scaling, so 1.0005 takes the plain copy. Above 1,
		// the SSAA render texture is downsampled into HDR[0]; below 1, the source is upsampled.
		if (Mathf.Abs(m_ssaa.GetCurrentSSRatio() - 1.0f) < 0.001f)
		{
			Graphics.Blit(source, _resampledColorTargetHDR[0]);
		}
		else if (m_ssaa.GetCurrentSSRatio() > 1.0f)
		{
			m_ssaa.RenderImage(m_ssaa.GetRT(), _resampledColorTargetHDR[0], true, null);
		}
		else
		{
			m_ssaa.RenderImage(source, _resampledColorTargetHDR[0], true, null);
		}

		if (_cmdBuf == null)
		{
			_cmdBuf = new CommandBuffer();
			_cmdBuf.name = "SSAAPropagator";
		}
		_cmdBuf.Clear();

		// The whole optic pass is skipped while thermal vision is on.
		if (!_thermalVisionIsOn)
		{
			if (_opticLensRenderer != null || _collimatorRenderer != null)
			{
				// A 24-bit depth target sized to the screen, shared by the prepass and the lens
				// draw.
				if (_resampledDepthTarget == null ||
				    _resampledDepthTarget.width != width ||
				    _resampledDepthTarget.height != height)
				{
					_resampledDepthTarget?.Release();
					_resampledDepthTarget = new RenderTexture(width, height, 24,
						RenderTextureFormat.Depth);
					_resampledDepthTarget.name = "SSAAPropagatorDepth";
				}

				_cmdBuf.BeginSample("OutputOptic");

				// Both keywords stay on for every draw in this block and are turned off before
				// leaving it, so later commands in the buffer run without them.
				_cmdBuf.EnableShaderKeyword(KWRD_TAA);
				_cmdBuf.EnableShaderKeyword(KWRD_NON_JITTERED);

				// Passing true adapts the projection for rendering into a texture on the current
				// graphics API.
				_cmdBuf.SetGlobalMatrix(ID_NONJITTEREDPROJ, GL.GetGPUProjectionMatrix(_camera.nonJitteredProjectionMatrix, true));

				_cmdBuf.SetRenderTarget(_resampledColorTargetHDR[0], _resampledDepthTarget);
				// Clears only depth; the resampled color in HDR[0] is kept so the lens is drawn
				// over it.
				_cmdBuf.ClearRenderTarget(true, false, Color.black);

				// The collimator is drawn here only when there is no optic lens; with a lens
				// present, SetLensRenderer leaves it enabled for normal camera rendering.
				if (_opticLensRenderer == null && _collimatorRenderer != null)
				{
					_cmdBuf.DrawRenderer(_collimatorRenderer, _collimatorMaterial);
				}

				if (_opticLensRenderer != null)
				{
					if (_sightNonLensRenderers != null && _sightNonLensRenderers.Length > 0)
					{
						_cmdBuf.BeginSample("DEPTH_PREPASS");
                       
						// Color goes to the scratch LDR[2], so the only lasting effect of the
						// sight and weapon draws is the depth the lens draw uses next.
						_cmdBuf.SetRenderTarget(_resampledColorTargetLDR[2], _resampledDepthTarget);

						_cmdBuf.BeginSample("SIGHT_DEPTH");
						// Slots past the current count were nulled by SetLensRenderer and are
						// skipped here, as are renderers whose object is inactive.
						for (int i = 0; i < _sightNonLensRenderers.Length; i++)
						{
							if (_sightNonLensRenderers[i] != null && _sightNonLensRenderersMaterials[i] != null &&
							    _sightNonLensRenderers[i].gameObject.activeSelf)
							{
								_cmdBuf.DrawRenderer(_sightNonLensRenderers[i], _sightNonLensRenderersMaterials[i]);
							}
						}
						_cmdBuf.EndSample("SIGHT_DEPTH");

						_cmdBuf.BeginSample("WEAPON_DEPTH");
						for (int i = 0; i < _otherWeaponRenderers.Length; i++)
						{
							if (_otherWeaponRenderers[i] != null && _otherWeaponRenderersMaterials[i] != null &&
							    _otherWeaponRenderers[i].gameObject.activeSelf)
							{
								_cmdBuf.DrawRenderer(_otherWeaponRenderers[i],
									_otherWeaponRenderersMaterials[i]);
							}
						}
						_cmdBuf.EndSample("WEAPON_DEPTH");

						_cmdBuf.EndSample("DEPTH_PREPASS");
					}

					// Rebinds HDR[0] with the depth built by the prepass, so the lens is drawn
					// into the image against that depth.
					_cmdBuf.SetRenderTarget(_resampledColorTargetHDR[0], _resampledDepthTarget);
					_cmdBuf.DrawRenderer(_opticLensRenderer, _opticLensMaterial);
				}

				_cmdBuf.SetRenderTarget(destination);

				_cmdBuf.DisableShaderKeyword(KWRD_NON_JITTERED);
				_cmdBuf.DisableShaderKeyword(KWRD_TAA);

				_cmdBuf.EndSample("OutputOptic");
			}
		}

		// Night vision takes precedence over thermal. Either effect writes HDR[0] into HDR[1] and
		// marks slot 1 as current, so the next GetSourceDestinationHDR returns source HDR[1] and
		// destination HDR[0].
		if (_nightVisionMaterial)
		{
			_cmdBuf.EnableShaderKeyword(KWRD_NIGHTVISION_NOISE);
			_cmdBuf.Blit(_resampledColorTargetHDR[0], _resampledColorTargetHDR[1], _nightVisionMaterial);
			_cmdBuf.DisableShaderKeyword(KWRD_NIGHTVISION_NOISE);

			_currentDestinationHDR = 1;
		}
		else if (_thermalVisionIsOn && _thermalVisionMaterial != null)
		{
			// Thermal vision is applied with pass 1 of its material.
			var pass = 1;
			_cmdBuf.Blit(_resampledColorTargetHDR[0], _resampledColorTargetHDR[1], _thermalVisionMaterial,
				pass);
			_currentDestinationHDR = 1;
		}

		Graphics.ExecuteCommandBuffer(_cmdBuf);
	}

	/// <summary>
	/// Fill this command buffer externalCommandBuffer.
	/// </summary>
	/// <param name="source">Don't use the same target inside and outside.
	/// You cannot make this kind of commandBuffer.Blit(same target, same target, passNum)</param>
	/// <param name="destination">Don't use the same target inside and outside.
	/// You cannot make this kind of commandBuffer.Blit(same target, same target, passNum)</param>
	public void FillCommandBuffer(CommandBuffer externalCommandBuffer, RenderTargetIdentifier source,
		RenderTargetIdentifier destination)
	{
		// Records the same steps as OnRenderImage into externalCommandBuffer. When that is null,
		// the internal buffer is filled and executed at the end; otherwise the caller must execute
		// the buffer.
		_currentDestinationHDR = 0;
		_currentDestinationLDR = 0;

		_HDRSourceDestination = true;

		int width = Screen.width;
		int height = Screen.height;

		if (_resampledColorTargetHDR[0] == null ||
		    _resampledColorTargetHDR[0].width != width ||
		    _resampledColorTargetHDR[0].height != height ||
		    _resampledColorTargetHDR[0].format != RuntimeUtilities.defaultHDRRenderTextureFormat)
		{
			if (_resampledColorTargetHDR[0] != null)
			{
				_resampledColorTargetHDR[0].Release();
				_resampledColorTargetHDR[1].Release();
			}

			var hdrFormat = RuntimeUtilities.defaultHDRRenderTextureFormat;

			_resampledColorTargetHDR[0] = new RenderTexture(width, height, 0, hdrFormat);
			_resampledColorTargetHDR[0].name = "SSAAPropagator0HDR";
			_resampledColorTargetHDR[0].enableRandomWrite = true;
			_resampledColorTargetHDR[0].Create();

			_resampledColorTargetHDR[1] = new RenderTexture(width, height, 0, hdrFormat);
			_resampledColorTargetHDR[1].name = "SSAAPropagator1HDR";
			_resampledColorTargetHDR[1].enableRandomWrite = true;
			_resampledColorTargetHDR[1].Create();
		}

		if (_resampledColorTargetLDR[0] == null ||
		    _resampledColorTargetLDR[0].width != width ||
		    _resampledColorTargetLDR[0].height != height)
		{
			var rtFormat = RenderTextureFormat.ARGB32;

			_resampledColorTargetLDR[0] = new RenderTexture(width, height, 0, rtFormat);
			_resampledColorTargetLDR[0].name = "SSAAPropagator0LDR";
			// These LDR textures also allow random-write access, unlike the ones OnRenderImage
			// creates.
			_resampledColorTargetLDR[0].enableRandomWrite = true;

			_resampledColorTargetLDR[1] = new RenderTexture(width, height, 0, rtFormat);
			_resampledColorTargetLDR[1].name = "SSAAPropagator1LDR";
			_resampledColorTargetLDR[1].enableRandomWrite = true;

			_resampledColorTargetLDR[2] = new RenderTexture(width, height, 0, rtFormat);
			_resampledColorTargetLDR[2].name = "Stub";
			_resampledColorTargetLDR[2].enableRandomWrite = true;
		}

		if (_cmdBuf == null)
		{
			_cmdBuf = new CommandBuffer();
			_cmdBuf.name = "SSAAPropagator";
		}

		// The internal buffer is cleared even when an external one is used; only the buffer chosen
		// next receives commands.
		_cmdBuf.Clear();
		CommandBuffer cmdBuffer = externalCommandBuffer == null ? _cmdBuf : externalCommandBuffer;

		if (Math.Abs(m_ssaa.GetCurrentSSRatio() - 1.0f) < 0.001f)
		{
			cmdBuffer.Blit(source, _resampledColorTargetHDR[0]);
		}
		else if (m_ssaa.GetCurrentSSRatio() > 1.0f)
		{
			cmdBuffer.BeginSample("Downsampling");
			// The source is first copied into the SSAA render texture, which is then downsampled
			// into HDR[0] by commands added to the same buffer.
			cmdBuffer.Blit(source, m_ssaa.GetRT());
			m_ssaa.RenderImage(m_ssaa.GetRT(), _resampledColorTargetHDR[0], true, cmdBuffer);
			cmdBuffer.EndSample("Downsampling");
		}
		else
		{
			// The input texture matches the SSAA input resolution and uses half-float when the
			// camera allows HDR, else ARGB32. It is recreated when its size or format changes, for
			// example when a new render scale changes the input width.
			var format = _camera.allowHDR ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;

			if (_inputTexture == null ||
			    _inputTexture.width != m_ssaa.GetInputWidth() ||
			    _inputTexture.height != m_ssaa.GetInputHeight() ||
			    _inputTexture.format != format)
			{
				_inputTexture?.Release();

				_inputTexture = new RenderTexture(
					m_ssaa.GetInputWidth(),
					m_ssaa.GetInputHeight(),
					0,
					format,
					RenderTextureReadWrite.Linear
				);

				_inputTexture.name = "SSAAPropagator Inpute Texture";
			}

			cmdBuffer.BeginSample("Upsampling");
			cmdBuffer.Blit(source, _inputTexture);

			m_ssaa.RenderImage(_inputTexture, _resampledColorTargetHDR[0], true, cmdBuffer);
			cmdBuffer.EndSample("Upsampling");            
		}

		if (!_thermalVisionIsOn)
		{
			if (_opticLensRenderer != null || _collimatorRenderer != null)
			{
				if (_resampledDepthTarget == null ||
				    _resampledDepthTarget.width != width ||
				    _resampledDepthTarget.height != height)
				{
					_resampledDepthTarget?.Release();
					_resampledDepthTarget = new RenderTexture(width, height, 24,
						RenderTextureFormat.Depth);
					_resampledDepthTarget.name = "SSAAPropagatorDepth";
				}

				cmdBuffer.BeginSample("OutputOptic");

				cmdBuffer.EnableShaderKeyword(KWRD_TAA);
				cmdBuffer.EnableShaderKeyword(KWRD_NON_JITTERED);

				cmdBuffer.SetGlobalMatrix(ID_NONJITTEREDPROJ, GL.GetGPUProjectionMatrix(_camera.nonJitteredProjectionMatrix, true));

				cmdBuffer.SetRenderTarget(_resampledColorTargetHDR[0], _resampledDepthTarget);
				cmdBuffer.ClearRenderTarget(true, false, Color.black);

				if (_opticLensRenderer == null && _collimatorRenderer != null)
				{
					cmdBuffer.DrawRenderer(_collimatorRenderer, _collimatorMaterial);
				}

				if (_opticLensRenderer != null)
				{
					if (_sightNonLensRenderers != null && _sightNonLensRenderers.Length > 0)
					{
						cmdBuffer.BeginSample("DEPTH_PREPASS");

						cmdBuffer.BeginSample("SIGHT_DEPTH");
						cmdBuffer.SetRenderTarget(_resampledColorTargetLDR[2], _resampledDepthTarget);

						// This loop draws every sight renderer that has a material, without
						// checking whether its object is active.
						for (int i = 0; i < _sightNonLensRenderers.Length; i++)
						{
							if (_sightNonLensRenderers[i] != null && _sightNonLensRenderersMaterials[i] != null)
							{
								cmdBuffer.DrawRenderer(_sightNonLensRenderers[i],
									_sightNonLensRenderersMaterials[i]);
							}
						}
						cmdBuffer.EndSample("SIGHT_DEPTH");

						cmdBuffer.BeginSample("WEAPON_DEPTH");
						for (int i = 0; i < _otherWeaponRenderers.Length; i++)
						{
							if (_otherWeaponRenderers[i] != null && _otherWeaponRenderersMaterials[i] != null &&
							    _otherWeaponRenderers[i].gameObject.activeSelf)
							{
								cmdBuffer.DrawRenderer(_otherWeaponRenderers[i],
									_otherWeaponRenderersMaterials[i]);
							}
						}
						cmdBuffer.EndSample("WEAPON_DEPTH");

						cmdBuffer.EndSample("DEPTH_PREPASS");
					}

					cmdBuffer.SetRenderTarget(_resampledColorTargetHDR[0], _resampledDepthTarget);
					cmdBuffer.DrawRenderer(_opticLensRenderer, _opticLensMaterial);
				}

				cmdBuffer.SetRenderTarget(destination);

				cmdBuffer.DisableShaderKeyword(KWRD_NON_JITTERED);
				cmdBuffer.DisableShaderKeyword(KWRD_TAA);

				cmdBuffer.EndSample("OutputOptic");
			}
		}

		if (_nightVisionMaterial)
		{
			cmdBuffer.EnableShaderKeyword(KWRD_NIGHTVISION_NOISE);
			cmdBuffer.Blit(_resampledColorTargetHDR[0], _resampledColorTargetHDR[1], _nightVisionMaterial);
			cmdBuffer.DisableShaderKeyword(KWRD_NIGHTVISION_NOISE);

			_currentDestinationHDR = 1;
		}
		else if (_thermalVisionIsOn && _thermalVisionMaterial != null)
		{
			var pass = 1;
			cmdBuffer.Blit(_resampledColorTargetHDR[0], _resampledColorTargetHDR[1], _thermalVisionMaterial,
				pass);
			_currentDestinationHDR = 1;
		}

		// With an external buffer nothing runs here; the caller decides when to execute it.
		if (externalCommandBuffer == null)
		{
			Graphics.ExecuteCommandBuffer(_cmdBuf);
		}
	}

	/// <summary>
	/// Releases and nulls all textures so the next frame reallocates them, and sets the HDR index
	/// to 1.
	/// </summary>
	private void ClearResources()
	{
		if (_resampledDepthTarget != null)
		{
			_resampledDepthTarget.Release();
			_resampledDepthTarget = null;
		}

		if (_resampledColorTargetHDR[0] != null)
		{
			_resampledColorTargetHDR[0].Release();
			_resampledColorTargetHDR[1].Release();
			_resampledColorTargetHDR[0] = null;
			_resampledColorTargetHDR[1] = null;
		}

		if (_resampledColorTargetLDR[0] != null)
		{
			_resampledColorTargetLDR[0].Release();
			_resampledColorTargetLDR[1].Release();
			_resampledColorTargetLDR[2].Release();
			_resampledColorTargetLDR[0] = null;
			_resampledColorTargetLDR[1] = null;
			_resampledColorTargetLDR[2] = null;
		}

		_currentDestinationHDR = 1;
	}

	/// <summary>
	/// Returns the next read/write pair for whichever chain is active. The caller applies its pass
	/// from source to destination, then calls ReleaseSourceDestination so that destination becomes
	/// the next source.
	/// </summary>
	public bool GetSourceDestination(out RenderTexture source, out RenderTexture destination)
	{
		if (_HDRSourceDestination)
		{
			return GetSourceDestinationHDR(out source, out destination);
		}
		return GetSourceDestinationLDR(out source, out destination);
	}

	/// <summary>
	/// Returns false with both outputs null when the write slot is missing, as before the first
	/// frame has allocated the textures.
	/// </summary>
	private bool GetSourceDestinationHDR(out RenderTexture source, out RenderTexture destination)
	{
		if (_resampledColorTargetHDR[(_currentDestinationHDR + 1) % 2] == null)
		{
			source = null;
			destination = null;
			return false;
		}

		destination = _resampledColorTargetHDR[(_currentDestinationHDR + 1) % 2];
		source = _resampledColorTargetHDR[_currentDestinationHDR];
		return true;
	}

	/// <summary>
	/// Bridges from HDR to LDR by reading the current HDR texture and writing the next LDR slot.
	/// With both indices at 0 this gives HDR[0] to LDR[1]; ReleaseSourceDestinationHDRToLDR then
	/// sets the LDR index to 1, so GetSourceDestination returns LDR[1] to LDR[0].
	/// </summary>
	public bool GetSourceDestinationHDRToLDR(out RenderTexture source, out RenderTexture destination)
	{
		if (_resampledColorTargetLDR[(_currentDestinationLDR + 1) % 2] == null)
		{
			source = null;
			destination = null;
			return false;
		}

		if (_resampledColorTargetHDR[_currentDestinationHDR] == null)
		{
			source = null;
			destination = null;
			return false;
		}

		destination = _resampledColorTargetLDR[(_currentDestinationLDR + 1) % 2];
		source = _resampledColorTargetHDR[_currentDestinationHDR];

		// From here until the next frame's reset, GetSourceDestination and
		// ReleaseSourceDestination work on the LDR pair.
		_HDRSourceDestination = false;
		return true;
	}

	private bool GetSourceDestinationLDR(out RenderTexture source, out RenderTexture destination)
	{
		if (_resampledColorTargetLDR[(_currentDestinationLDR + 1) % 2] == null)
		{
			source = null;
			destination = null;
			return false;
		}

		destination = _resampledColorTargetLDR[(_currentDestinationLDR + 1) % 2];
		source = _resampledColorTargetLDR[_currentDestinationLDR];
		return true;
	}

	/// <summary>
	/// The arguments are not read; only the active chain's index flips, 0 becoming 1 and 1 becoming
	/// 0.
	/// </summary>
	public void ReleaseSourceDestination(RenderTargetIdentifier source, RenderTargetIdentifier destination)
	{
		if (_HDRSourceDestination)
		{
			_currentDestinationHDR = (_currentDestinationHDR + 1) % 2;
		}
		else
		{
			_currentDestinationLDR = (_currentDestinationLDR + 1) % 2;
		}
	}

	/// <summary>
	/// Advances only the LDR index; the HDR index stays where the last HDR pass left it.
	/// </summary>
	public void ReleaseSourceDestinationHDRToLDR(RenderTargetIdentifier source,
		RenderTargetIdentifier destination)
	{
		_currentDestinationLDR = (_currentDestinationLDR + 1) % 2;
	}

	/// <summary>
	/// Stores the optic lens and copies the sight and weapon renderers, with their materials, into
	/// internal arrays that the depth prepass draws from.
	/// </summary>
	public void SetLensRenderer(Renderer opticLensRenderer, Renderer[] sightNonLensRenderers,
		Renderer[] otherWeaponRenderers)
	{
		_opticLensRenderer = opticLensRenderer;
		
		// Null or empty input clears the existing arrays in place, keeping their length. The
		// prepass still runs, but every slot is null, so it draws nothing.
		if (sightNonLensRenderers == null || sightNonLensRenderers.Length == 0)
		{
			if (_sightNonLensRenderers != null && _sightNonLensRenderers.Length != 0)
			{
				Array.Clear(_sightNonLensRenderers, 0, _sightNonLensRenderers.Length);
				Array.Clear(_sightNonLensRenderersMaterials, 0, _sightNonLensRenderersMaterials.Length);
				Array.Clear(_otherWeaponRenderers, 0, _otherWeaponRenderers.Length);
			}
		}
		else
		{
			// The arrays only grow. For example, after 5 sight renderers, a later call with 3
			// reuses the 5-slot array, and slots 3 and 4 are nulled below.
			if (_sightNonLensRenderers == null || _sightNonLensRenderers.Length < sightNonLensRenderers.Length)
			{
				_sightNonLensRenderers = new Renderer[sightNonLensRenderers.Length];
				_sightNonLensRenderersMaterials = new Material[sightNonLensRenderers.Length];
			}

			if (_otherWeaponRenderers == null || _otherWeaponRenderers.Length < otherWeaponRenderers.Length)
			{
				_otherWeaponRenderers = new Renderer[otherWeaponRenderers.Length];
				_otherWeaponRenderersMaterials = new Material[otherWeaponRenderers.Length];
			}

			for (int i = 0; i < sightNonLensRenderers.Length; i++)
			{
				_sightNonLensRenderers[i] = sightNonLensRenderers[i];
				// Renderer.material returns the renderer's own material instance, which the
				// command buffer later draws with.
				_sightNonLensRenderersMaterials[i] = sightNonLensRenderers[i]?.material;
			}

			for (int i = 0; i < otherWeaponRenderers.Length; i++)
			{
				_otherWeaponRenderers[i] = otherWeaponRenderers[i];
				_otherWeaponRenderersMaterials[i] = otherWeaponRenderers[i]?.material;
			}

			for (int i = sightNonLensRenderers.Length; i < _sightNonLensRenderers.Length; i++)
			{
				_sightNonLensRenderers[i] = null;
				_sightNonLensRenderersMaterials[i] = null;
			}

			for (int i = otherWeaponRenderers.Length; i < _otherWeaponRenderers.Length; i++)
			{
				_otherWeaponRenderers[i] = null;
				_otherWeaponRenderersMaterials[i] = null;
			}
		}

		// With a lens, a collimator keeps rendering normally; without one, it is forced off, and
		// the OutputOptic pass issues its own draw for it.
		_opticLensMaterial = opticLensRenderer ? opticLensRenderer.material : null;

		if (opticLensRenderer != null)
		{
			if (_collimatorRenderer != null)
			{
				_collimatorRenderer.forceRenderingOff = false;
			}
		}
		else if (_collimatorRenderer != null)
		{
			_collimatorRenderer.forceRenderingOff = true;
		}
	}

	/// <summary>
	/// Re-enables the previous collimator before replacing it, so it is not left hidden.
	/// </summary>
	public void SetLensCollimator(Renderer collimatorRenderer)
	{
		if (_collimatorRenderer != null)
		{
			_collimatorRenderer.forceRenderingOff = false;
		}
		
		_collimatorRenderer = collimatorRenderer;
		_collimatorMaterial = _collimatorRenderer ? _collimatorRenderer.material : null;

		// The new collimator is hidden from normal rendering when no optic lens is set, matching
		// the rule in SetLensRenderer.
		if (collimatorRenderer != null)
		{
			if (_opticLensRenderer != null)
			{
				collimatorRenderer.forceRenderingOff = false;
			}
			else
			{
				collimatorRenderer.forceRenderingOff = true;
			}
		}
	}

	public void SetNightVisionMaterial(Material mat)
	{
		_nightVisionMaterial = mat;
	}

	/// <summary>
	/// While thermal vision is on, the optic pass is skipped, so without a lens the collimator is
	/// allowed to render normally. Turning thermal vision off hides it again so the OutputOptic
	/// pass can draw it.
	/// </summary>
	public void SetThermalVisionOn(bool on, Material mat)
	{
		_thermalVisionIsOn = on;
		_thermalVisionMaterial = mat;

		if (_collimatorRenderer != null)
		{
			if (_opticLensRenderer != null)
			{
				_collimatorRenderer.forceRenderingOff = false;
			}
			else
			{
				_collimatorRenderer.forceRenderingOff = !on;
			}
		}
	}
}
