/*
 * Runs FSR 2's temporal upscaling as a chain of compute passes recorded into one command buffer
 * per frame. PrepareOutput takes a render-size source and a display-size destination, and it
 * recreates every work texture when either size changes. It then computes the shared constant
 * vectors and records the passes, each reading textures that earlier ones wrote. The caller's
 * buffer must be run by the caller, while the class's own buffer runs at the end of the call.
 * Between calls, the two history textures carry the result forward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// AMD FSR 2's frame, one compute pass per shader: depth and motion copied, the reactive and composition masks
// when a sight is drawn, luminance pyramid, reconstruct and dilate, depth clip, lock, accumulate into the history, RCAS.
public class FSR2Wrapper
{
    /// <summary>
    /// Edge of the square thread group for every pass but RCAS; group counts round up, so 1280x720
    /// needs 160x90 groups.
    /// </summary>
    private const int ThreadGroupSize = 8;
    private const int RcasThreadGroupSize = 16;
    private const float PreExposure = 1f;
    // Passes of the copy material, as DLSS uses it: the depth as it is (reversed), the motion vectors.
    private const int CopyDepthPass = 0;
    private const int CopyMotionVectorsPass = 2;

    // The constants a pass reads, besides its own.
    [Flags]
    private enum Constants { Render = 1, Display = 2, Motion = 4, Depth = 8, Exposure = 16 }

    private readonly ComputeShader _autogenReactive;
    private readonly ComputeShader _tcrAutogen;
    private readonly ComputeShader _luminancePyramid;
    private readonly ComputeShader _reconstructPreviousDepth;
    private readonly ComputeShader _depthClip;
    private readonly ComputeShader _lock;
    private readonly ComputeShader _accumulate;
    private readonly ComputeShader _rcas;
    private readonly Material _copyMaterial;
    private readonly CommandBuffer _commandBuffer = new CommandBuffer { name = "FSR2Wrapper" };
    /// <summary>
    /// Every texture made by Create, the history included, so ReleaseTextures frees the whole set
    /// at once.
    /// </summary>
    private readonly List<RenderTexture> _textures = new List<RenderTexture>();
    /// <summary>
    /// A display-size pair: one is read as the last frame's result while the other is written, and
    /// they swap each call.
    /// </summary>
    private readonly RenderTexture[] _history = new RenderTexture[2];
    private RenderTexture _depth, _motion, _reactive, _composition, _exposure, _lumaMips;
    private RenderTexture _previousDepth, _dilatedDepth, _dilatedMotion, _depthClipMask, _newLocks;
    /// <summary>
    /// Calls since the textures were last created; 0 means the history holds nothing yet and the
    /// accumulate pass gets _Reset = 1.
    /// </summary>
    private int _frameIndex;

    /// <summary>
    /// The buffer the current PrepareOutput records into; Dispatch reads it, so Dispatch only makes
    /// sense during that call.
    /// </summary>
    private CommandBuffer _cmd;
    private Vector4 _renderSize, _displaySize, _jitterAndMotionVectorScale, _deviceToViewDepth;

    public FSR2Wrapper(ComputeShader autogenReactive, ComputeShader tcrAutogen, ComputeShader luminancePyramid, ComputeShader reconstructPreviousDepth,
        ComputeShader depthClip, ComputeShader lockShader, ComputeShader accumulate, ComputeShader rcas, Material copyMaterial)
    {
        _autogenReactive = autogenReactive;
        _tcrAutogen = tcrAutogen;
        _luminancePyramid = luminancePyramid;
        _reconstructPreviousDepth = reconstructPreviousDepth;
        _depthClip = depthClip;
        _lock = lockShader;
        _accumulate = accumulate;
        _rcas = rcas;
        _copyMaterial = copyMaterial;
    }

    public void PrepareOutput(RenderTexture source, RenderTexture destination, Vector2 jitter, int jitterPhaseCount, Camera camera,
        bool lensOrCollimatorDrawn, CommandBuffer externalCommandBuffer)
    {
        int renderWidth = source.width;
        int renderHeight = source.height;
        int displayWidth = destination.width;
        int displayHeight = destination.height;
        // Render size is checked on _depth and display size on _newLocks, which are created
        // together; e.g. a source going from 1280x720 to 1440x810 recreates every texture and
        // restarts the history.
        if (_depth == null || _depth.width != renderWidth || _depth.height != renderHeight || _newLocks.width != displayWidth || _newLocks.height != displayHeight)
        {
            ReleaseTextures();
            _depth = Create("FSR2Depth", renderWidth, renderHeight, RenderTextureFormat.RFloat);
            _motion = Create("FSR2Motion", renderWidth, renderHeight, RenderTextureFormat.RGHalf);
            _reactive = Create("FSR2Reactive", renderWidth, renderHeight, RenderTextureFormat.RHalf);
            _composition = Create("FSR2TransparencyAndComposition", renderWidth, renderHeight, RenderTextureFormat.RHalf);
            _exposure = Create("FSR2Exposure", 1, 1, RenderTextureFormat.RGHalf);
            // Half the render size, rounded down, with its own mip chain: 1280x720 gives 640x360.
            _lumaMips = Create("FSR2LumaMips", renderWidth / 2, renderHeight / 2, RenderTextureFormat.RHalf, true);
            _previousDepth = Create("FSR2PreviousDepth", renderWidth, renderHeight, RenderTextureFormat.RFloat);
            _dilatedDepth = Create("FSR2DilatedDepth", renderWidth, renderHeight, RenderTextureFormat.RFloat);
            _dilatedMotion = Create("FSR2DilatedMotion", renderWidth, renderHeight, RenderTextureFormat.RGHalf);
            _depthClipMask = Create("FSR2DepthClip", renderWidth, renderHeight, RenderTextureFormat.RHalf);
            _newLocks = Create("FSR2NewLocks", displayWidth, displayHeight, RenderTextureFormat.RHalf);
            _history[0] = Create("FSR2History0", displayWidth, displayHeight, RenderTextureFormat.ARGBHalf);
            _history[1] = Create("FSR2History1", displayWidth, displayHeight, RenderTextureFormat.ARGBHalf);
            _frameIndex = 0;
        }

        // SSAAImpl asks the camera for depth and motion only for DLSS.
        camera.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;

        _renderSize = new Vector4(renderWidth, renderHeight, 1f / renderWidth, 1f / renderHeight);
        _displaySize = new Vector4(displayWidth, displayHeight, 1f / displayWidth, 1f / displayHeight);
        // Unity's motion vectors are in UV: the render size scales them to pixels.
        _jitterAndMotionVectorScale = new Vector4(jitter.x, jitter.y, renderWidth, renderHeight);
        // Reversed device depth d to view depth 1 / (x * d + y); z and w take the UV to view space at depth 1.
        float near = camera.nearClipPlane;
        float far = camera.farClipPlane;
        // fieldOfView is the vertical angle in degrees, so this is its half in radians: 60 gives
        // tan 30° ≈ 0.577.
        float tanHalfFov = (float)Math.Tan(camera.fieldOfView * Math.PI / 360.0);
        // With near 0.1 and far 1000, x = 9.999 and y = 0.001: d = 1 gives 1 / 10 = 0.1, the near
        // plane, and d = 0 gives 1 / 0.001 = 1000, the far plane.
        _deviceToViewDepth = new Vector4((far - near) / (near * far), 1f / far, tanHalfFov * renderWidth / renderHeight, tanHalfFov);

        // A caller's buffer is only appended to, neither cleared nor executed here, so the caller
        // must run it; the own buffer is cleared so the last frame's commands don't run again.
        _cmd = externalCommandBuffer ?? _commandBuffer;
        if (externalCommandBuffer == null)
        {
            _commandBuffer.Clear();
        }

        // Later passes that need depth or motion read these copies, not the camera's own textures.
        _cmd.Blit(BuiltinRenderTextureType.Depth, _depth, _copyMaterial, CopyDepthPass);
        _cmd.Blit(BuiltinRenderTextureType.MotionVectors, _motion, _copyMaterial, CopyMotionVectorsPass);

        // The reactive and composition masks are written only when a sight is drawn; otherwise
        // they keep their earlier contents and the accumulate pass receives _HasMasks = 0.
        if (lensOrCollimatorDrawn)
        {
            Dispatch(_autogenReactive, Constants.Render, renderWidth, renderHeight, ThreadGroupSize, ("_Color", source), ("_Reactive", _reactive));
            Dispatch(_tcrAutogen, Constants.Render | Constants.Motion, renderWidth, renderHeight, ThreadGroupSize,
                ("_Color", source), ("_Motion", _motion), ("_Reactive", _reactive), ("_TransparencyAndComposition", _composition));
        }

        // Counts the halvings that take the larger side down to 1, i.e. floor(log2): 1280 goes
        // 1280, 640, …, 2, 1 and gives 10.
        int mipCount = 0;
        for (int size = Math.Max(renderWidth, renderHeight); size > 1; size >>= 1)
        {
            mipCount++;
        }
        _cmd.SetComputeIntParam(_luminancePyramid, "_MipCount", mipCount);
        _cmd.SetComputeIntParam(_luminancePyramid, "_ThreadGroups", Groups(renderWidth, ThreadGroupSize) * Groups(renderHeight, ThreadGroupSize));
        Dispatch(_luminancePyramid, Constants.Render | Constants.Exposure, renderWidth, renderHeight, ThreadGroupSize,
            ("_Color", source), ("_Exposure", _exposure), ("_LumaMips", _lumaMips));

        // The nearest previous depth is scattered into it: it starts at the far plane (reversed depth 0).
        _cmd.SetRenderTarget(_previousDepth);
        // Only color is cleared, to 0, and this must come before the dispatch, or the last frame's
        // depths would remain in the scatter target.
        _cmd.ClearRenderTarget(false, true, Color.black);
        Dispatch(_reconstructPreviousDepth, Constants.Render | Constants.Motion | Constants.Depth, renderWidth, renderHeight, ThreadGroupSize,
            ("_Depth", _depth), ("_Motion", _motion), ("_PreviousDepth", _previousDepth), ("_DilatedDepth", _dilatedDepth), ("_DilatedMotion", _dilatedMotion));
        Dispatch(_depthClip, Constants.Render | Constants.Motion | Constants.Depth | Constants.Exposure, renderWidth, renderHeight, ThreadGroupSize,
            ("_Color", source), ("_Exposure", _exposure), ("_PreviousDepth", _previousDepth), ("_DilatedDepth", _dilatedDepth), ("_DilatedMotion", _dilatedMotion),
            ("_DepthClip", _depthClipMask));
        // Dispatched over the render-size grid while its output _newLocks is display-size; it gets
        // both size constants.
        Dispatch(_lock, Constants.Render | Constants.Display, renderWidth, renderHeight, ThreadGroupSize, ("_LumaMips", _lumaMips), ("_NewLocks", _newLocks));

        // Frame 0 of new textures resets the history; then the two history textures take turns.
        int write = _frameIndex & 1;
        _cmd.SetComputeIntParam(_accumulate, "_JitterPhaseCount", jitterPhaseCount);
        _cmd.SetComputeIntParam(_accumulate, "_FrameIndex", _frameIndex);
        // On index 0 the read side, _history[1], has not been written since creation, so _Reset is
        // 1 only then; even indices write _history[0], odd ones _history[1].
        _cmd.SetComputeIntParam(_accumulate, "_Reset", _frameIndex == 0 ? 1 : 0);
        _cmd.SetComputeIntParam(_accumulate, "_HasMasks", lensOrCollimatorDrawn ? 1 : 0);
        Dispatch(_accumulate, Constants.Render | Constants.Display | Constants.Motion | Constants.Exposure, displayWidth, displayHeight, ThreadGroupSize,
            ("_Color", source), ("_Exposure", _exposure), ("_DilatedMotion", _dilatedMotion), ("_DepthClip", _depthClipMask), ("_NewLocks", _newLocks),
            ("_Reactive", _reactive), ("_TransparencyAndComposition", _composition), ("_HistoryIn", _history[1 - write]), ("_HistoryOut", _history[write]));
        // Sharpens the history just written into destination with 16-wide groups: 1920x1080 gives
        // 120x68, since 1080/16 rounds up.
        Dispatch(_rcas, Constants.Display | Constants.Exposure, displayWidth, displayHeight, RcasThreadGroupSize,
            ("_Color", _history[write]), ("_Exposure", _exposure), ("_Output", destination));
        _frameIndex++;

        if (externalCommandBuffer == null)
        {
            Graphics.ExecuteCommandBuffer(_commandBuffer);
        }
    }

    /// <summary>
    /// FSR2Wrapper is not a MonoBehaviour, so its owner must call this; it frees the work textures
    /// and empties the own buffer.
    /// </summary>
    public void OnDestroy()
    {
        ReleaseTextures();
        _commandBuffer.Dispose();
    }

    /// <summary>
    /// Sets only the constant vectors named by the flags, binds each (name, texture) pair to the
    /// CSMain kernel (looked up on every call), then records a dispatch covering width x height in
    /// groupSize squares.
    /// </summary>
    private void Dispatch(ComputeShader shader, Constants constants, int width, int height, int groupSize, params (string name, RenderTargetIdentifier texture)[] textures)
    {
        if ((constants & Constants.Render) != 0) _cmd.SetComputeVectorParam(shader, "_RenderSize", _renderSize);
        if ((constants & Constants.Display) != 0) _cmd.SetComputeVectorParam(shader, "_DisplaySize", _displaySize);
        if ((constants & Constants.Motion) != 0) _cmd.SetComputeVectorParam(shader, "_JitterAndMotionVectorScale", _jitterAndMotionVectorScale);
        if ((constants & Constants.Depth) != 0) _cmd.SetComputeVectorParam(shader, "_DeviceToViewDepth", _deviceToViewDepth);
        if ((constants & Constants.Exposure) != 0) _cmd.SetComputeFloatParam(shader, "_PreExposure", PreExposure);

        int kernel = shader.FindKernel("CSMain");
        foreach (var (name, texture) in textures)
        {
            _cmd.SetComputeTextureParam(shader, kernel, name, texture);
        }
        _cmd.DispatchCompute(shader, kernel, Groups(width, groupSize), Groups(height, groupSize), 1);
    }

    private static int Groups(int size, int groupSize) => (size + groupSize - 1) / groupSize;

    private RenderTexture Create(string name, int width, int height, RenderTextureFormat format, bool mipMaps = false)
    {
        // Random write lets the compute passes write the texture; with autoGenerateMips off, Unity
        // does not rebuild the mip chain itself.
        var texture = new RenderTexture(width, height, 0, format) { name = name, enableRandomWrite = true, useMipMap = mipMaps, autoGenerateMips = false };
        texture.Create();
        _textures.Add(texture);
        return texture;
    }

    /// <summary>
    /// Releases and forgets every tracked texture; the fields keep their old references until
    /// PrepareOutput recreates them.
    /// </summary>
    private void ReleaseTextures()
    {
        _textures.ForEach(texture => texture.Release());
        _textures.Clear();
    }
}
