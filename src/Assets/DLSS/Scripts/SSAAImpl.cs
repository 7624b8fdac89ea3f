/*
 * Controls the resolution a camera renders at and how that image is resampled to the output.
 * Switch only records a requested ratio. OnPostRender applies it through ApplySwitch whenever the
 * ratio or the camera's pixel size has changed. A ratio below 1 shrinks the camera viewport
 * (UPSCALE), above 1 renders into a larger offscreen texture (DOWNSCALE), and exactly 1 leaves the
 * camera alone. RenderImage, called by other code with a command buffer, tries DLSS, FSR and FSR2
 * while upscaling, falling back to a bicubic full-screen draw. The upscaler wrappers are built
 * lazily from shaders and resources held by the SSAAPropagator on the same object, and failure
 * flags stop later attempts.
 */
using System;
using DLSSWrapper;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Mesh = UnityEngine.Mesh;

using RenderTextureFormat = UnityEngine.RenderTextureFormat;

using Camera = UnityEngine.Camera;
using Vector3 = UnityEngine.Vector3;
using Material = UnityEngine.Material;
using Vector2 = UnityEngine.Vector2;
using DepthTextureMode = UnityEngine.DepthTextureMode;
using Object = UnityEngine.Object;
using Graphics = UnityEngine.Graphics;
using RenderTexture = UnityEngine.RenderTexture;
using Screen = UnityEngine.Screen;
using Texture = UnityEngine.Texture;
using Shader = UnityEngine.Shader;
using RenderTargetIdentifier = UnityEngine.Rendering.RenderTargetIdentifier;
using Matrix4x4 = UnityEngine.Matrix4x4;
using MonoBehaviour = UnityEngine.MonoBehaviour;
using ExecuteInEditMode = UnityEngine.ExecuteInEditMode;
using RequireComponent = UnityEngine.RequireComponent;
using BuiltinRenderTextureType = UnityEngine.Rendering.BuiltinRenderTextureType;
using ComputeBuffer = UnityEngine.ComputeBuffer;
using Rect = UnityEngine.Rect;
using Renderer = UnityEngine.Renderer;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class SSAAImpl : MonoBehaviour {

    /// <summary>
    /// Cached in Awake; CheckCamera fetches it again and re-registers the command buffers if it is
    /// null.
    /// </summary>
    Camera _currentCamera = null;

    /// <summary>
    /// Allocated only in DOWNSCALE state, at the ratio times the camera pixel size; null otherwise,
    /// in which case GetRTIdentifier and the input-size getters fall back to the camera itself.
    /// </summary>
    private RenderTexture _currentRT = null;
    /// <summary>
    /// Cleared on every switch and filled with blits only in DOWNSCALE state, so in the other
    /// states they are registered but empty.
    /// </summary>
    private CommandBuffer _cmdBufAfterForwardAlpha = null;
    private CommandBuffer _cmdBufAfterForwardOpaque = null;

    /// <summary>
    /// The ratio in effect versus the one requested by Switch; any difference makes
    /// NeedToApplySwitch true, so the new value takes effect at the end of the current frame.
    /// </summary>
    float _currentSSRatio = 1f;
    float _nextSSRatio = 1f;
    
    public bool FlippedV = false;

    /// <summary>
    /// UPSCALE renders fewer pixels and scales them up, DOWNSCALE renders more pixels into a
    /// texture and scales them down.
    /// </summary>
    enum SSState
    {
        NOSCALE,
        UPSCALE,
        DOWNSCALE,
    }

    public int CopyLensDepthMotionPass = -1;
    public int DrawCollimatorPass = -1;

    private Material RenderTextureMaterialBicubic;
    private Material RenderTextureMaterialBicubic2;

    /// <summary>
    /// Camera pixel size stored at the last switch; starting at -1 forces a switch on the first
    /// OnPostRender.
    /// </summary>
    int _prevWidth = -1;
    int _prevHeight = -1;

    public Renderer OpticLensRenderer = null;

    public Renderer CollimatorRenderer = null;

    public Material LensMaterial;
    public Material CollimatorMaterial;
    
    /// <summary>
    /// Both are a quad covering clip space; the Y-flipped one reverses V and is picked by the flip
    /// flag when drawing the result.
    /// </summary>
    public Mesh FullScreenMesh { get; private set; }
    public Mesh FullScreenYFlippedMesh { get; private set; }

    public ComputeBuffer LensVerticesReadBuffer = null;
    public ComputeBuffer LensVerticesWriteBuffer = null;
    public ComputeBuffer LensDUVDXYBuffer = null;
    
    public DEPTH_COPY_MODE DepthCopyMode;

    public event Action RenderTexturesAreChanged;

    public bool SwapDLSSUpDown = true;
    public bool EnableDLSS = true;
    public float DLSSSharpness = 0.4f;
    public bool DLSSCopy = true;
    /// <summary>
    /// Copied to _DLSSCurrentQuality in every OnPostRender, so a change reaches the wrapper on the
    /// following frame's render calls.
    /// </summary>
    public int DLSSQualityNext = 2;

    public Vector2 DLSSMVScale = Vector2.one;
    private int _DLSSCurrentQuality = 2;

    /// <summary>
    /// Handed to the wrapper as JitterOffsets, while the jitter passed to its OnRenderImage is the
    /// TAA pixel-space jitter multiplied by the two scales: with the defaults, a jitter of (0.2,
    /// 0.4) becomes (0.1, -0.2).
    /// </summary>
    public Vector2 DLSSJitter = Vector2.zero;
    public float DLSSJitterXScale = 0.5f;
    public float DLSSJitterYScale = -0.5f;

    /// <summary>
    /// The first is created in Awake and used by RenderImage; the second is created lazily by
    /// OnRenderImage.
    /// </summary>
    private CommandBuffer _applyResultCmdBuf = null;
    private CommandBuffer _applyResultCmdBuf2 = null;

    /// <summary>
    /// DLSS takes priority; the FSR wrapper only exists after TryRenderFSR has built it, so this
    /// stays false before the first FSR frame.
    /// </summary>
    public bool UsesFSRUpscaler()
    {
        if (UsesDLSSUpscaler())
            return false;
        return _fsrWrapper != null && CurrentState == SSState.UPSCALE && EnableFSR;
    }

    public bool UsesFSR2Upscaler()
    {
        if (UsesDLSSUpscaler())
            return false;
        return _fsr2Wrapper != null && CurrentState == SSState.UPSCALE && EnableFSR2;
    }

    /// <summary>
    /// The wrapper can exist even when library loading failed; IsUsingDLSS also checks the failure
    /// flag.
    /// </summary>
    public bool UsesDLSSUpscaler()
    {
        return _dlssWrapper != null && CurrentState == SSState.UPSCALE && EnableDLSS;
    }
    
    public RenderTargetIdentifier GetRTIdentifier()
    {
        if( _currentRT )
            return new RenderTargetIdentifier(_currentRT);
        return new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);
    }

    public RenderTexture GetRT()
    {
        return _currentRT;
    }

    private SSState CurrentState = SSState.NOSCALE;
    
    /// <summary>
    /// Requests depth and motion vectors only while DLSS is enabled, its wrapper exists and the
    /// ratio is below 1; OnPreRender ORs these in, so this code never removes them.
    /// </summary>
    public DepthTextureMode GetCameraFlags()
    {
        if (_dlssWrapper != null && _currentSSRatio < 1f && EnableDLSS)
        {
            return DepthTextureMode.MotionVectors | DepthTextureMode.Depth;
        }

        return DepthTextureMode.None;
    }
    
    private DLSSWrapper.DLSSWrapper _dlssWrapper = null;
    private SSAAPropagator _ssaaPropagator = null;
    /// <summary>
    /// Once set, RenderImage stops choosing DLSS, except when DLSSDebugDisable or the RenderDoc
    /// debug flag forces it.
    /// </summary>
    private bool _failedToInitializeDLSS = false;
    
    public bool DLSSDebug = false;
    public bool DLSSDebugDisable = false;
    public bool InventoryBlurIsEnabled = false;

    public bool EnableFSR;
    private FSRWrapper _fsrWrapper;
    private bool _failedToInitializeFSR = false;
    public bool EnableFSR2 = false;
    private FSR2Wrapper _fsr2Wrapper;
    private bool _failedToInitializeFSR2 = false;
    
    private void Awake()
    {
        _currentCamera = GetComponent<Camera>();
        _ssaaPropagator = GetComponent<SSAAPropagator>();

        FullScreenMesh = new Mesh();
        SetupMesh(FullScreenMesh);

        FullScreenYFlippedMesh = new Mesh();
        SetupMesh(FullScreenYFlippedMesh, true);

        if (_currentCamera != null)
        {
            _cmdBufAfterForwardAlpha = new CommandBuffer();
            _cmdBufAfterForwardAlpha.name = "CopyCameraSSAA_ForwardAlpha";
            _cmdBufAfterForwardOpaque = new CommandBuffer();
            _cmdBufAfterForwardOpaque.name = "CopyCameraSSAA_AfterForwardOpaque";
            // The same opaque buffer is registered at both AfterForwardOpaque and AfterSkybox, so
            // its commands run at each of these events.
            _currentCamera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, _cmdBufAfterForwardOpaque);
            _currentCamera.AddCommandBuffer(CameraEvent.AfterSkybox, _cmdBufAfterForwardOpaque);
            _currentCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _cmdBufAfterForwardAlpha);
        }

        _applyResultCmdBuf = new CommandBuffer();
        _applyResultCmdBuf.name = "setup viewport";
    }

    /// <summary>
    /// Builds a clip-space quad from -1 to 1 as triangles 0-1-2 and 2-3-0; with flipV the V
    /// coordinates are swapped, so the texture's top row lands at the bottom of the screen.
    /// </summary>
    private void SetupMesh(Mesh mesh, bool flipV = false)
    {
        var vertices = new Vector3[4];
        vertices[0] = new Vector3(-1f, -1f, 0f);
        vertices[1] = new Vector3( 1f, -1f, 0f);
        vertices[2] = new Vector3( 1f,  1f, 0f);
        vertices[3] = new Vector3(-1f,  1f, 0f);
        mesh.vertices = vertices;

        var uv = new Vector2[4];
        if (flipV)
        {
            uv[0] = new Vector2(0f, 1f);
            uv[1] = new Vector2(1f, 1f);
            uv[2] = new Vector2(1f, 0f);
            uv[3] = new Vector2(0f, 0f);
        }
        else
        {
            uv[0] = new Vector2(0f, 0f);
            uv[1] = new Vector2(1f, 0f);
            uv[2] = new Vector2(1f, 1f);
            uv[3] = new Vector2(0f, 1f);
        }

        mesh.uv = uv;

        var indices = new int[6];
        indices[0] = 0;
        indices[1] = 1;
        indices[2] = 2;
        indices[3] = 2;
        indices[4] = 3;
        indices[5] = 0;
        mesh.triangles = indices;
    }

    /// <summary>
    /// Command buffers are detached from the camera before disposal, and targetTexture is cleared
    /// before the texture is released, so the camera never points at a destroyed texture.
    /// </summary>
    private void OnDestroy()
    {
        if (_currentCamera != null && _cmdBufAfterForwardAlpha != null)
        {
            _currentCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _cmdBufAfterForwardAlpha);
        }
        if (_currentCamera != null && _cmdBufAfterForwardOpaque != null)
        {
            _currentCamera.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, _cmdBufAfterForwardOpaque);
        }

        if (_applyResultCmdBuf != null)
        {
            _applyResultCmdBuf.Dispose();
        }

        _applyResultCmdBuf = null;

        if (_currentRT != null)
        {
            if (_currentCamera != null)
            {
                _currentCamera.targetTexture = null;
            }
            _currentRT.Release();
            Object.DestroyImmediate(_currentRT);
            _currentRT = null;
        }

        if (_cmdBufAfterForwardAlpha != null)
        {
            _cmdBufAfterForwardAlpha.Dispose();
            _cmdBufAfterForwardAlpha = null;
        }

        if (_cmdBufAfterForwardOpaque != null)
        {
            _cmdBufAfterForwardOpaque.Dispose();
            _cmdBufAfterForwardOpaque = null;
        }
        
        _dlssWrapper?.OnDestroy();
        _fsr2Wrapper?.OnDestroy();
    }

    /// <summary>
    /// In UPSCALE the camera's pixel size already reflects the shrunken viewport rect, so this
    /// returns the reduced render size; 0 when there is no camera.
    /// </summary>
    public int GetInputWidth()
    {
        if (_currentRT)
            return _currentRT.width;
        if (_currentCamera == null)
            return 0;
        return _currentCamera.pixelWidth;
    }
    public int GetInputHeight()
    {
        if (_currentRT)
            return _currentRT.height;
        if (_currentCamera == null)
            return 0;
        return _currentCamera.pixelHeight;
    }

    /// <summary>
    /// The output is always the screen size, whatever the state.
    /// </summary>
    public int GetOutputWidth()
    {
        return Screen.width;
    }
    
    public int GetOutputHeight()
    {
        return Screen.height;
    }
    
    /// <summary>
    /// Only records the request; OnPostRender applies it at the end of the frame.
    /// </summary>
    public void Switch(float superSamplingRatio)
    {
        _nextSSRatio = superSamplingRatio;
    }

    /// <summary>
    /// Returns the DLSS optimal input width divided by the output width; for example, an optimal
    /// width of 1280 for an output of 1920 gives about 0.667. The debug modes return a fixed table
    /// without touching DLSS. Otherwise the wrapper is created and its library loaded on demand,
    /// and any failure returns 1, meaning render at full resolution. Only the width ratio is
    /// returned; the heights and other outputs of the query go unused.
    /// </summary>
    public float ComputeOptimalResamplingFactor(int outputWidth, int outputHeight, int quality)
    {
        if (DLSSDebugDisable || DLSSWrapper.DLSSWrapper.WantToDebugDLSSViaRenderdoc)
        {
            switch (quality)
            {
                case 3: return 0.35f;
                case 2: return 0.9f;
                case 0: return 0.5f;
                case 1: return 0.75f;
                default: return 0.5f;
            }
        }
        
        // The wrapper is built only when the propagator supplies both resources; otherwise DLSS is
        // marked failed for good.
        if (!_failedToInitializeDLSS && _dlssWrapper == null)
        {
            if (_ssaaPropagator != null && _ssaaPropagator.CopyDLSSResources != null && _ssaaPropagator.DLSSDebugOutput != null)
            {
                _dlssWrapper = new DLSSWrapper.DLSSWrapper(_ssaaPropagator.CopyDLSSResources,
                    _ssaaPropagator.DLSSDebugOutput);
            }
            else
            {
                _failedToInitializeDLSS = true;
            }
        }
        
        if (!_failedToInitializeDLSS)
        {
            if (!_dlssWrapper.IsDLSSLibraryLoaded())
            {
                var initErrors = _dlssWrapper.InitializeDLSS();
                _failedToInitializeDLSS = initErrors != DLSSWrapper.DLSSWrapper.InitErrors.OK;
            }
        }
        if (!_failedToInitializeDLSS)
        {
            int optimalWidth, optimalHeight, minWidth, minHeight, maxWidth, maxHeight;
            float properMip;
            if (!DLSSWrapper.DLSSWrapper.ObtainOptimalResolution(outputWidth, outputHeight, quality, out optimalWidth,
                    out optimalHeight, out minWidth, out minHeight, out maxWidth, out maxHeight, out properMip))
                return 1f;
            
            return (float)optimalWidth / outputWidth;
        }

        return 1f;
    }
    
    /// <summary>
    /// Resets the viewport, empties both command buffers and destroys the old texture, then
    /// configures the state chosen by _currentSSRatio, and finally notifies
    /// RenderTexturesAreChanged subscribers once the new texture exists.
    /// </summary>
    private void ApplySwitch()
    {
        // Resetting first makes pixelWidth and pixelHeight below read the full viewport, not a
        // previous shrunken one.
        _currentCamera.rect = new Rect(0.0f, 0.0f, 1f, 1f);

        _cmdBufAfterForwardAlpha.Clear();
        _cmdBufAfterForwardOpaque.Clear();
        
        _currentCamera.GetCommandBuffers(CameraEvent.AfterDepthNormalsTexture);
        
        if (_currentRT != null)
        {
            // The texture is detached from the camera before it is released.
            _currentCamera.targetTexture = null;
            _currentRT.Release();
            Object.DestroyImmediate(_currentRT);
            _currentRT = null;
        }
       
        if (_currentSSRatio == 1f) 
        {
            _currentCamera.targetTexture = null;
            CurrentState = SSState.NOSCALE;
        } 
        else
        {
            if( _currentSSRatio < 1f )
            {
                // A ratio of 0.5 on a 1920x1080 camera renders 960x540 in the lower-left corner;
                // no texture is allocated.
                _currentCamera.rect = new Rect(0.0f, 0.0f, _currentSSRatio, _currentSSRatio);
                CurrentState = SSState.UPSCALE;
            }
            else
            {
                // A ratio of 2 on 1920x1080 allocates 3840x2160 with a 24-bit depth buffer,
                // half-float when the camera allows HDR.
                int width = _currentCamera.pixelWidth;
                int height = _currentCamera.pixelHeight;
                RenderTextureFormat format = _currentCamera.allowHDR ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
                _currentRT = new RenderTexture((int)(width * _currentSSRatio), (int)(height * _currentSSRatio), 24, format);
                _currentRT.autoGenerateMips = false;
                _currentRT.useMipMap = false;
                _currentRT.name = "SSAA";
                CurrentState = SSState.DOWNSCALE;

                _cmdBufAfterForwardAlpha.Blit(BuiltinRenderTextureType.CameraTarget, _currentRT);
                _cmdBufAfterForwardOpaque.Blit(BuiltinRenderTextureType.CameraTarget, _currentRT);
            }

            if (_dlssWrapper != null)
            {
                _dlssWrapper.Quality = _DLSSCurrentQuality;
            }
        }

        RenderTexturesAreChanged?.Invoke();
    }

    /// <summary>
    /// False tells callers to skip their work this frame, either because there is no camera or
    /// because the command buffers were never created.
    /// </summary>
    private bool CheckCamera()
    {
        if (_currentCamera == null)
        {
            _currentCamera = GetComponent<Camera>();
            if (_currentCamera != null)
            {
                _currentCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _cmdBufAfterForwardAlpha);
                _currentCamera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, _cmdBufAfterForwardOpaque);
            }
        }
        if (_currentCamera == null)
            return false;

        if (_cmdBufAfterForwardAlpha == null)
            return false;
        
        return true;
    }
    /// <summary>
    /// OnPostRender detaches the texture each frame, so it must be reattached before culling for
    /// the scene to render into it.
    /// </summary>
    private void OnPreCull()
    {
        if (CurrentState == SSState.DOWNSCALE)
        {
            if (!CheckCamera()) return;
            _currentCamera.targetTexture = _currentRT;
        }
    }
 
    private void OnPreRender()
    {
        _currentCamera.depthTextureMode |= GetCameraFlags();
    }
  
    /// <summary>
    /// Detaches the supersampled texture, latches the DLSS quality, then applies any pending switch
    /// and reattaches the new texture for the next frame.
    /// </summary>
    private void OnPostRender()
    {
        if (!CheckCamera())
            return;

        if (CurrentState == SSState.DOWNSCALE)
        {
            _currentCamera.targetTexture = null;
        }
        
        _DLSSCurrentQuality = DLSSQualityNext;

        if (NeedToApplySwitch())
        {
            // The size is stored before ApplySwitch shrinks the rect, so in UPSCALE the next frame
            // sees a different pixel size and switches again; at 1920 wide with ratio 0.5 it
            // stores 960 on that second pass and then stays stable.
            _prevWidth = _currentCamera.pixelWidth;
            _prevHeight =_currentCamera.pixelHeight;
            _currentSSRatio = _nextSSRatio; 
            ApplySwitch();
            if (CurrentState == SSState.DOWNSCALE)
            {
                _currentCamera.targetTexture = _currentRT;
            }
        }
    }

    /// <summary>
    /// Also true after a window or viewport resize, not only after Switch.
    /// </summary>
    private bool NeedToApplySwitch()
    {
        return _nextSSRatio != _currentSSRatio || _prevWidth != _currentCamera.pixelWidth || _prevHeight != _currentCamera.pixelHeight;
    }

    
    /// <summary>
    /// Builds the wrapper if needed, pushes this frame's settings, loads the library on first use,
    /// then copies depth and motion before upscaling; false lets RenderImage try the next upscaler.
    /// </summary>
    private bool TryRenderDLSS(RenderTexture source, RenderTexture destination, CommandBuffer externalCommandBuffer)
    {
        if (_dlssWrapper == null)
        {
            if (_ssaaPropagator != null && _ssaaPropagator.CopyDLSSResources != null && _ssaaPropagator.DLSSDebugOutput != null)
            {
                _dlssWrapper = new DLSSWrapper.DLSSWrapper(_ssaaPropagator.CopyDLSSResources,
                    _ssaaPropagator.DLSSDebugOutput);
            }
            else
            {
                _failedToInitializeDLSS = true;
                return false;
            }
        }

        if (_dlssWrapper != null)
        {
            _dlssWrapper.DebugMode = DLSSDebug;
            _dlssWrapper.DebugDisable = DLSSDebugDisable || DLSSWrapper.DLSSWrapper.WantToDebugDLSSViaRenderdoc;
            _dlssWrapper.Quality = _DLSSCurrentQuality;
            _dlssWrapper.JitterOffsets = DLSSJitter;
            _dlssWrapper.MVScale = DLSSMVScale;
        }

        if (!_dlssWrapper.IsDLSSLibraryLoaded())
        {
            var initErrors = _dlssWrapper.InitializeDLSS();
            _failedToInitializeDLSS = initErrors != DLSSWrapper.DLSSWrapper.InitErrors.OK;
            if (initErrors != DLSSWrapper.DLSSWrapper.InitErrors.OK)
            {
                return false;
            }
        }

        _dlssWrapper.CopyDepthMotion(source, destination, DepthCopyMode, externalCommandBuffer);

        _dlssWrapper.Sharpness = DLSSSharpness;
        _dlssWrapper.OnRenderImage(source, destination, SwapDLSSUpDown, TemporalAntialiasing.jitterPixelSpace * new Vector2(DLSSJitterXScale, DLSSJitterYScale), externalCommandBuffer);
        return true;
    }

    /// <summary>
    /// Needs both the EASU and RCAS shaders from the propagator; without them FSR is marked failed
    /// and skipped from then on.
    /// </summary>
    private bool TryRenderFSR(RenderTexture source, RenderTexture destination, CommandBuffer externalCommandBuffer)
    {
        if (_fsrWrapper == null)
        {
            if (_ssaaPropagator.EASUShader != null && _ssaaPropagator.RCASShader != null)
            {
                _fsrWrapper = new FSRWrapper(_ssaaPropagator.EASUShader, _ssaaPropagator.RCASShader);
            }
            else
            {
                _failedToInitializeFSR = true;
                return false;
            }
        }
        
        _fsrWrapper.PrepareOutput(source, destination, externalCommandBuffer);
        return true;
    }
    
    private bool TryRenderFSR2(RenderTexture source, RenderTexture destination, CommandBuffer externalCommandBuffer)
    {
        if (_fsr2Wrapper == null)
        {
            if (_ssaaPropagator.EASUShader != null && _ssaaPropagator.RCASShader != null)
            {
                _fsr2Wrapper = new FSR2Wrapper(_ssaaPropagator.AutogenReactiveShader, _ssaaPropagator.TCRAutogenShader, _ssaaPropagator.ComputeLuminancePyramidShader, _ssaaPropagator.ReconstructPreviousDepthShader, _ssaaPropagator.DepthClipShader, _ssaaPropagator.LockShader, _ssaaPropagator.AccumulateShader, _ssaaPropagator.RCAS2Shader, _ssaaPropagator.CopyDLSSResources);
            }
            else
            {
                _failedToInitializeFSR2 = true;
                return false;
            }
        }
        // The flag passed tells the wrapper whether an optic lens or collimator renderer is
        // assigned.
        _fsr2Wrapper.PrepareOutput(source, destination, TemporalAntialiasing.jitterPixelSpace, TemporalAntialiasing.k_SampleCount, _currentCamera, OpticLensRenderer != null || CollimatorRenderer != null, externalCommandBuffer);
        return true;
    }
    
    /// <summary>
    /// Unity's image-effect callback draws bicubic pass 1 into destination, reading the
    /// propagator's temporal source when GetSourceDestination reports one, else Unity's source;
    /// every Get is paired with a Release at the end.
    /// </summary>
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        RenderTexture src;
        RenderTexture dst;
        bool isTemporal;

        if (_ssaaPropagator != null)
        {
            isTemporal = _ssaaPropagator.GetSourceDestination(out src, out dst);
        }
        else
        {
            isTemporal = false;
            dst = null;
            src = null;
        }
        
        int shaderPass = 1;
        // A null destination means the screen, so the viewport then uses the screen size.
        var width = destination ? destination.width : Screen.width;
        var height = destination ? destination.height : Screen.height;

        if (RenderTextureMaterialBicubic2 == null)
        {
            RenderTextureMaterialBicubic2 = new Material(Shader.Find("Hidden/BicubicSampling"));
        }

        if (_applyResultCmdBuf2 == null)
        {
            _applyResultCmdBuf2 = new CommandBuffer();
            _applyResultCmdBuf2.name = "SSAAImpl::OnRenderImage()";
        }
        
        _applyResultCmdBuf2.Clear();
        _applyResultCmdBuf2.SetRenderTarget(destination);
        _applyResultCmdBuf2.SetViewport(new Rect(0f, 0f, width, height));
        var fsMesh = FlippedV ? FullScreenYFlippedMesh : FullScreenMesh;
        _applyResultCmdBuf2.DrawMesh(fsMesh, Matrix4x4.identity, RenderTextureMaterialBicubic2, 0, shaderPass);
        if (isTemporal)
        {
            RenderTextureMaterialBicubic2.SetTexture("_MainTex", src);
        }
        else
        {
            RenderTextureMaterialBicubic2.SetTexture("_MainTex", source);
        }
        Graphics.ExecuteCommandBuffer(_applyResultCmdBuf2);
        
        if (_ssaaPropagator != null)
        {
            _ssaaPropagator.ReleaseSourceDestination(src, dst);
        }
    }

    /// <summary>
    /// Uses the component's FlippedV setting for the flip.
    /// </summary>
    public void RenderImage(RenderTexture source, RenderTexture destination, CommandBuffer externalCommandBuffer)
    {
        RenderImage(source, destination, FlippedV, externalCommandBuffer);
    }
    
    /// <summary>
    /// In UPSCALE state it tries DLSS, then FSR, then FSR2, each only when enabled, not failed and
    /// with no switch pending; FSR and FSR2 are considered only when DLSS is not wanted. If every
    /// upscaler declines, or the state is not UPSCALE, bicubic pass 0 copies source to destination.
    /// </summary>
    public void RenderImage(RenderTexture source, RenderTexture destination, bool flipV, CommandBuffer externalCommandBuffer)
    {
        int shaderPass = 0;
        if (CurrentState == SSState.UPSCALE )
        {
            // Reads as (enabled, not failed and no pending switch) or (enabled and a debug flag
            // set); inventory blur then vetoes DLSS either way.
            bool wantsDlss = EnableDLSS && !_failedToInitializeDLSS && !NeedToApplySwitch() || EnableDLSS && (DLSSDebugDisable || DLSSWrapper.DLSSWrapper.WantToDebugDLSSViaRenderdoc);
            wantsDlss = wantsDlss && !InventoryBlurIsEnabled;
            bool wantsFSR = EnableFSR && !_failedToInitializeFSR && !wantsDlss && !NeedToApplySwitch();
            bool wantsFSR2 = EnableFSR2 && !_failedToInitializeFSR2 && !wantsDlss && !NeedToApplySwitch();
            
            if(wantsDlss && TryRenderDLSS(source, destination, externalCommandBuffer))
                return;
            
            if(wantsFSR && TryRenderFSR(source, destination, externalCommandBuffer))
                return;
            
            if(wantsFSR2 && TryRenderFSR2(source, destination, externalCommandBuffer))
                return;
        }

        if (RenderTextureMaterialBicubic == null)
        {
            RenderTextureMaterialBicubic = new Material(Shader.Find("Hidden/BicubicSampling"));
        }

        var width = destination ? destination.width : Screen.width;
        var height = destination ? destination.height : Screen.height;

        _applyResultCmdBuf.Clear();
        _applyResultCmdBuf.SetRenderTarget(destination);
        _applyResultCmdBuf.SetViewport(new Rect(0f, 0f, width, height));
        var fsMesh = flipV ? FullScreenYFlippedMesh : FullScreenMesh;
        _applyResultCmdBuf.DrawMesh(fsMesh, Matrix4x4.identity, RenderTextureMaterialBicubic, 0, shaderPass);
        RenderTextureMaterialBicubic.SetTexture("_MainTex", source);
        Graphics.ExecuteCommandBuffer(_applyResultCmdBuf);
    }

    /// <summary>
    /// Stricter than UsesDLSSUpscaler, since it also requires that DLSS initialization has not
    /// failed.
    /// </summary>
    public bool IsUsingDLSS()
    {
        return EnableDLSS && CurrentState == SSState.UPSCALE && _dlssWrapper != null && !_failedToInitializeDLSS;
    }
    public bool IsUsingFSR2()
    {
        return EnableFSR2 && CurrentState == SSState.UPSCALE && _fsr2Wrapper != null && !_failedToInitializeFSR2;
    }
}
