/*
 * Fronts an SSAAImpl on the same camera, forwarding queries about input and output resolution, the
 * active upscaler and the render target, and falling back to screen size or the camera target when
 * no impl is found. Awake creates two lens materials and the GPU buffers for lens vertex history,
 * which Update then needs every frame. Each Update copies inspector settings, jitter, lens and
 * collimator renderers into the impl and ping-pongs the two history buffers. Shaders therefore
 * read the vertices written on the previous frame. LateUpdate sets the global TAA sample count
 * from the current ratio, and OnDestroy releases the buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;



[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class SSAA : MonoBehaviour
{
    public bool DLSSOutputFlipY = true;

    /// <summary>
    /// The ratio last applied to the impl; it changes only when Switch finds an impl, so a request
    /// made with no impl stays pending in _nextSSRatio and Update reapplies it once an impl is
    /// present.
    /// </summary>
    private float _currentSSRatio = 1.0f;
    private float _nextSSRatio = 1.0f;

    private SSAAImpl _impl;
    private SSAAPropagator _prop;
    private SSAAPropagatorOpaque _propOpaq;
    private PostProcessLayer _postProc;
    private static readonly int _depthBuffer = Shader.PropertyToID("_DepthBuffer");
    private static readonly int _mvBuffer = Shader.PropertyToID("_MVBuffer");

    private static readonly int _verticesRead = Shader.PropertyToID("_VerticesRead");
    private static readonly int _verticesWrite = Shader.PropertyToID("_VerticesWrite");
    public bool UseJitter;

    /// <summary>
    /// Id of the caller that last set the collimator; stays -1 until SetCollimatorRenderer runs and
    /// gates DisableCollimatorRenderer.
    /// </summary>
    private int _objectId = -1;
    public int UnityTAAJitterSamplesRepeatCount = 1;
    public int BasePhaseSamplesCount = 8;
    public float DLSSJitterXScale = 0.5f;
    public float DLSSJitterYScale = -0.5f;

    public float MVScaleX = 1;
    public float MVScaleY = 1;

    private Renderer _opticLensRenderer = null;
    private Renderer _collimatorRenderer = null;

    public Shader ScopeMaskShader = null;
    public Shader CollimatorShader = null;

    public RuntimeUtilities.USE_PROJ UseProjectionMatrix;
    private Material _opticMaskMaterial = null;
    private Material _collimatorMaterial = null;

    /// <summary>
    /// Two history buffers used alternately: one is written this frame and the other, written last
    /// frame, is read.
    /// </summary>
    private ComputeBuffer[] _opticLensVerticesHistory = new ComputeBuffer[2];
    private const int OPTIC_HISTORY_BUFFER_SIZE = 256;
    /// <summary>
    /// -1 means no buffer has been written yet, so there is no history to read.
    /// </summary>
    private int _opticLensHistoryIdxRead = -1;
    private int _opticLensHistoryIdxWrite = 0;
    private ComputeBuffer _opticLensDUVDXY = null;

    //Pass for opticMask material:
    public const int OPTIC_MASK_MATERIAL_COPY_DEPHT_MOTION_PASS = 1;
    public const int COLLIMATOR_MATERIAL_DRAW_PASS = 0;

    private bool _inventoryBlurIsEnabled = false;

    private bool _isInitialized = false;
    
    public bool FlippedV = false;

    public bool UsesFSRUpscaler()
    {
        // The UnityEngine.Object bool conversion makes a missing or destroyed impl count as false.
        return _impl && _impl.UsesFSRUpscaler();
    }

    public bool UsesFSR2Upscaler()
    {
        return _impl && _impl.UsesFSR2Upscaler();
    }

    public bool UsesDLSSUpscaler()
    {
        return _impl && _impl.UsesDLSSUpscaler();
    }

    public Vector3 RemapToHiRes(Vector3 loRes)
    {
        // Scales a point by the output/input size ratio, e.g. x = 480 with input width 960 and
        // output width 1920 gives 960; z passes through unchanged.
        var outX = (loRes.x / _impl.GetInputWidth()) * _impl.GetOutputWidth();
        var outY = (loRes.y / _impl.GetInputHeight()) * _impl.GetOutputHeight();
        return new Vector3(outX, outY, loRes.z);
    }

    public Mesh FullScreenMesh => GetFullScreenMesh();

    public Mesh FullScreenYFlippedMesh => GetFullScreenYFlippedMesh();

    public RenderTargetIdentifier GetRTIdentifier()
    {
        // Without an impl, rendering targets the camera's own target.
        return _impl ? _impl.GetRTIdentifier() : new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);
    }

    public RenderTexture GetRT()
    {
        return _impl ? _impl.GetRT() : null;
    }

    private void Awake()
    {
        Init();
    }

    private void Init()
    {
        // Any of these may be missing at Awake; OnPreCull looks them up again each frame while
        // they are null.
        _impl = GetComponent<SSAAImpl>();
        _prop = GetComponent<SSAAPropagator>();
        _propOpaq = GetComponent<SSAAPropagatorOpaque>();
        _postProc = GetComponent<PostProcessLayer>();

        //init lensMask materials
        if (_opticMaskMaterial == null)
        {
            _opticMaskMaterial = new Material(ScopeMaskShader);
        }
        
        if (_collimatorMaterial == null)
        {
            _collimatorMaterial = new Material(CollimatorShader);
        }

        // Both history buffers start with identical contents, entry i being (i, 0, 0, 1).
        List<Vector4> initialHistory = new List<Vector4>();
        for (int i = 0; i < OPTIC_HISTORY_BUFFER_SIZE; ++i)
        {
            initialHistory.Add(new Vector4(i, 0, 0, 1));
        }

        for (int j = 0; j < _opticLensVerticesHistory.Length; j++)
        {
            // A Vector4 is four floats, so the stride is 16 bytes.
            int stride = Marshal.SizeOf(typeof(Vector4));
            _opticLensVerticesHistory[j] = new ComputeBuffer(OPTIC_HISTORY_BUFFER_SIZE, stride, ComputeBufferType.Structured);
            _opticLensVerticesHistory[j].SetData(initialHistory);
            _opticLensVerticesHistory[j].name = "LensVerticesHistoryBuffer" + j;
        }

        int strideDUVDXY = Marshal.SizeOf(typeof(Vector4));
        // A single-element buffer, handed to the impl each Update as LensDUVDXYBuffer.
        _opticLensDUVDXY = new ComputeBuffer(1, strideDUVDXY, ComputeBufferType.Structured);
        _opticLensDUVDXY.name = "LensDUVDXY_Bufer";

        _isInitialized = true;
    }

    public void SetInventoryBlurEnabled(bool enabled)
    {
        _inventoryBlurIsEnabled = enabled;
    }

    public void SetLensMaterialTextures(Texture depthBuffer, Texture mvBuffer)
    {
        if (_opticMaskMaterial != null)
        {
            _opticMaskMaterial.SetTexture(_depthBuffer, depthBuffer);
            _opticMaskMaterial.SetTexture(_mvBuffer, mvBuffer);
        }
    }

    /// <summary>
    /// Releases the GPU buffers created in Init and clears the references.
    /// </summary>
    private void OnDestroy()
    {
        for (int i = 0; i < _opticLensVerticesHistory.Length; i++)
        {
            if (_opticLensVerticesHistory[i] != null)
            {
                _opticLensVerticesHistory[i].Dispose();
            }

            _opticLensVerticesHistory[i] = null;
        }

        if (_opticLensDUVDXY != null)
        {
            _opticLensDUVDXY.Dispose();
            _opticLensDUVDXY = null;
        }
    }

    public int GetInputWidth()
    {
        // Without an impl, input and output sizes both equal the screen size.
        return  _impl ? _impl.GetInputWidth() : Screen.width;
    }

    public int GetInputHeight()
    {
        return _impl ? _impl.GetInputHeight() : Screen.height;
    }

    public int GetOutputWidth()
    {
        return _impl ? _impl.GetOutputWidth() : Screen.width;
    }

    public int GetOutputHeight()
    {
        return _impl ? _impl.GetOutputHeight() : Screen.height;
    }

    /// <summary>
    /// Records the request and applies it only when an impl exists, enabling the impl first. Both
    /// propagators are enabled whenever the ratio differs from 1 by at least 0.0001, e.g. 0.5; a
    /// ratio of 1 leaves them in whatever state they already have.
    /// </summary>
    public void Switch(float superSamplingRatio)
    {
        _nextSSRatio = superSamplingRatio;
        if(_impl)
        {
            _impl.enabled = true;
            _impl.Switch(superSamplingRatio);
            _currentSSRatio = _nextSSRatio;
        }

        if (!(Math.Abs(superSamplingRatio - 1.0f) < 0.0001f))
        {
            _propOpaq.enabled = true;
            _prop.enabled = true;
        }
        
    }

    public float GetCurrentSSRatio()
    {
        return _currentSSRatio;
    }

    public void SetThermalVisionOn(bool on, Material mat)
    {
        _prop.SetThermalVisionOn(on, mat);
    }

    public DepthTextureMode GetCameraFlags()
    {
        return _impl ? _impl.GetCameraFlags() : DepthTextureMode.None;
    }

    private void Update()
    {
        // Retries a switch that was requested before an impl was found.
        if (Math.Abs(_nextSSRatio - _currentSSRatio) > float.Epsilon && _impl != null)
        {
            Switch(_nextSSRatio);
        }

        if (_impl != null)
        {
            _impl.FlippedV = FlippedV;
            _impl.DLSSJitterXScale = DLSSJitterXScale;
            _impl.DLSSJitterYScale = DLSSJitterYScale;
            _impl.SwapDLSSUpDown = DLSSOutputFlipY;
            _impl.DLSSMVScale = new Vector2(MVScaleX, MVScaleY);
            _impl.InventoryBlurIsEnabled = _inventoryBlurIsEnabled;
            // Jitter comes from the post-process layer and is scaled per axis, e.g. (0.3, 0.2)
            // with scales 0.5 and -0.5 gives (0.15, -0.1). While DLSS is in use the TAA resolve
            // pass is turned off, except when inventory blur is enabled.
            if (UseJitter && _postProc != null)
            {
                _impl.DLSSJitter = _postProc.GetPixelJitterValues();
                _impl.DLSSJitter *= new Vector2(DLSSJitterXScale, DLSSJitterYScale);
                if (_impl.IsUsingDLSS())
                {
                    _postProc.DisableTAAResolvePass(!_inventoryBlurIsEnabled);
                }
            }
            else
            {
                // Without jitter the impl gets zero jitter and the TAA resolve pass is turned back
                // on.
                _impl.DLSSJitter = Vector2.zero;
                if (_postProc != null)
                {
                    _postProc.DisableTAAResolvePass(false);
                }
            }

            _impl.OpticLensRenderer = _opticLensRenderer;
            _impl.LensMaterial = _opticMaskMaterial;
            _impl.CopyLensDepthMotionPass = OPTIC_MASK_MATERIAL_COPY_DEPHT_MOTION_PASS;
            _impl.CollimatorRenderer = _collimatorRenderer;
            _impl.CollimatorMaterial = _collimatorMaterial;
            _impl.DrawCollimatorPass = COLLIMATOR_MATERIAL_DRAW_PASS;

            // Cleared each frame so the impl receives null buffers when neither lens material
            // exists.
            _impl.LensVerticesWriteBuffer = null;
            _impl.LensVerticesReadBuffer = null;
            
            if (_opticMaskMaterial || _collimatorMaterial)
            {
                if (_opticMaskMaterial)
                {
                    _opticMaskMaterial.SetBuffer(_verticesWrite, _opticLensVerticesHistory[_opticLensHistoryIdxWrite]);
                }
                
                if (_collimatorMaterial)
                {
                    _collimatorMaterial.SetBuffer(_verticesWrite, _opticLensVerticesHistory[_opticLensHistoryIdxWrite]);
                }
                
                Shader.SetGlobalBuffer(_verticesWrite, _opticLensVerticesHistory[_opticLensHistoryIdxWrite]);
                _impl.LensVerticesWriteBuffer = _opticLensVerticesHistory[_opticLensHistoryIdxWrite];

                // The read buffer is the one written on the previous frame.
                if (_opticLensHistoryIdxRead > -1)
                {
                    if (_opticMaskMaterial)
                    {
                        _opticMaskMaterial.EnableKeyword("HAVE_HISTORY_TO_READ");
                        _opticMaskMaterial.SetBuffer(_verticesRead, _opticLensVerticesHistory[_opticLensHistoryIdxRead]);
                    }
                    
                    if (_collimatorMaterial)
                    {
                        _collimatorMaterial.EnableKeyword("HAVE_HISTORY_TO_READ");
                        _collimatorMaterial.SetBuffer(_verticesRead, _opticLensVerticesHistory[_opticLensHistoryIdxRead]);
                    }
                    
                    Shader.SetGlobalBuffer(_verticesRead, _opticLensVerticesHistory[_opticLensHistoryIdxRead]);
                    _impl.LensVerticesReadBuffer = _opticLensVerticesHistory[_opticLensHistoryIdxRead];
                }
                else
                {
                    // Without history the keyword is turned off and buffer 0 is still bound, so
                    // the read property always has a buffer; the global read buffer is not updated
                    // in this branch.
                    if (_opticMaskMaterial)
                    {
                        _opticMaskMaterial.DisableKeyword("HAVE_HISTORY_TO_READ");
                        _opticMaskMaterial.SetBuffer(_verticesRead, _opticLensVerticesHistory[0]);
                    }
                    
                    if (_collimatorMaterial)
                    {
                        _collimatorMaterial.DisableKeyword("HAVE_HISTORY_TO_READ");
                        _collimatorMaterial.SetBuffer(_verticesRead, _opticLensVerticesHistory[0]);
                    }
                    _impl.LensVerticesReadBuffer = _opticLensVerticesHistory[0];
                }

                _impl.LensDUVDXYBuffer = _opticLensDUVDXY;

                // Rotation with two buffers: frame 1 writes 0 and reads none, frame 2 writes 1 and
                // reads 0, frame 3 writes 0 and reads 1.
                _opticLensHistoryIdxRead = _opticLensHistoryIdxWrite;
                _opticLensHistoryIdxWrite = (_opticLensHistoryIdxWrite + 1) % _opticLensVerticesHistory.Length;
            }
        }
    }

    /// <summary>
    /// Runs after Update in the same frame, so components found here are used from the next Update
    /// on.
    /// </summary>
    void OnPreCull()
    {
        if (_impl == null)
        {
            _impl = GetComponent<SSAAImpl>();
        }

        if (_prop == null)
        {
            _prop = GetComponent<SSAAPropagator>();
        }

        if (_propOpaq == null)
        {
            _propOpaq = GetComponent<SSAAPropagatorOpaque>();
        }
    }

    public Mesh GetFullScreenMesh()
    {
        if(_impl != null)
        {
            return _impl.FullScreenMesh;
        }
        return null;
    }

    public Mesh GetFullScreenYFlippedMesh()
    {
        if (_impl != null)
        {
            return _impl.FullScreenYFlippedMesh;
        }

        return null;
    }


    /// <summary>
    /// Stores the renderer and its owner id, and passes the renderer on to the propagator when one
    /// exists.
    /// </summary>
    public void SetCollimatorRenderer(Renderer collimatorRenderer, int objectId)
    {
        _collimatorRenderer = collimatorRenderer;
        _objectId = objectId;

        if(_prop != null)
        {
            _prop.SetLensCollimator(collimatorRenderer);
        }
    }

    /// <summary>
    /// Clears only when the id matches the last setter, so an older owner cannot remove a newer
    /// collimator.
    /// </summary>
    public void DisableCollimatorRenderer(int objectId)
    {
        if(objectId == _objectId)
        {
            _collimatorRenderer = null;
            _prop.SetLensCollimator(null);
        }
    }

    public Renderer GetCollimatorRenderer()
    {
        return _collimatorRenderer;
    }

    /// <summary>
    /// Stores the lens and forwards all three arguments to the propagator when one exists.
    /// </summary>
    public void SetLensRenderer(Renderer opticLensRenderer, Renderer[] sightNonLensRenderers, Renderer[] otherWeaponRenderer)
    {
        _opticLensRenderer = opticLensRenderer;

        //Reset Lens history if no lenes
        if (_opticLensRenderer == null)
        {
            // With no lens, the history restarts so the next lens does not read vertices left by a
            // previous one.
            _opticLensHistoryIdxRead = -1;
            _opticLensHistoryIdxWrite = 0;
        }

        if (_prop != null)
        {
            _prop.SetLensRenderer(opticLensRenderer, sightNonLensRenderers, otherWeaponRenderer);
        }
    }

    /// <summary>
    /// Publishes per-camera settings to static TAA and RuntimeUtilities fields once per frame,
    /// after Update.
    /// </summary>
    private void LateUpdate()
    {
        TemporalAntialiasing.JitterSamplesGeneratorRepeatCount = UnityTAAJitterSamplesRepeatCount;
        if (_impl != null && (_impl.EnableDLSS || _impl.EnableFSR2))
        {
            // Scales the base count by 1/ratio² and rounds to the nearest integer, e.g. base 8 at
            // ratio 0.5 gives 32, and at 0.667 it gives 8/0.4449 + 0.5 ≈ 18.48, which truncates to
            // 18.
            TemporalAntialiasing.k_SampleCount = (int)(BasePhaseSamplesCount * (1.0 / (_currentSSRatio * _currentSSRatio)) + 0.5);
        }
        else
        {
            // Without DLSS or FSR2 the sample count is fixed at 8.
            TemporalAntialiasing.k_SampleCount = 8;
        }

        RuntimeUtilities.UseProj = UseProjectionMatrix;
    }

    public bool IsUsingDLSS()
    {
        // Reports false when there is no impl.
        if (_impl == null) return false;
        return _impl.IsUsingDLSS();
    }

    public bool IsUsingFSR2()
    {
        if (_impl == null) return false;
        return _impl.IsUsingFSR2();
    }

    public void RenderImage(RenderTexture source, RenderTexture destination, CommandBuffer externalCommandBuffer)
    {
        // Does nothing when there is no impl; the destination is left untouched.
        if(_impl != null)
        {
            _impl.RenderImage(source, destination, externalCommandBuffer);
        }
    }

    public void RenderImage(RenderTexture source, RenderTexture destination, bool flipV, CommandBuffer externalCommandBuffer)
    {
        if(_impl != null)
        {
            _impl.RenderImage(source, destination, flipV, externalCommandBuffer);
        }
    }
}
