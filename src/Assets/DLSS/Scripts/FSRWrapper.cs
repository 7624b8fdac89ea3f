/*
 * Upscales with FSR 1: PrepareOutput records EASU from the source into a display-size work
 * texture, then RCAS from it into the destination. The commands go into the caller's buffer or the
 * class's own, which it executes at once. Only the work texture carries over between calls, reused
 * while the destination size stays the same.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

// AMD FSR 1 as two compute passes: EASU scales the source up to the destination's size, RCAS sharpens it into the destination.
public class FSRWrapper
{
    /// <summary>
    /// Square group edge for both passes: 1920x1080 needs 120x68 groups, rounded up.
    /// </summary>
    private const int ThreadGroupSize = 16;
    /// <summary>
    /// Gives RCAS 2^-0.2 ≈ 0.87 below.
    /// </summary>
    private const float SharpnessStops = 0.2f;

    private readonly ComputeShader _easu;
    private readonly ComputeShader _rcas;
    private readonly int _easuKernel;
    private readonly int _rcasKernel;
    private readonly CommandBuffer _commandBuffer = new CommandBuffer { name = "FSRWrapper" };
    private RenderTexture _upscaled;

    public FSRWrapper(ComputeShader easu, ComputeShader rcas)
    {
        _easu = easu;
        _rcas = rcas;
        _easuKernel = easu.FindKernel("CSMain");
        _rcasKernel = rcas.FindKernel("CSMain");
    }

    public void PrepareOutput(RenderTexture source, RenderTexture destination, CommandBuffer externalCommandBuffer)
    {
        int outWidth = destination.width;
        int outHeight = destination.height;
        if (_upscaled == null || _upscaled.width != outWidth || _upscaled.height != outHeight)
        {
            // The old texture is released before its reference is replaced.
            _upscaled?.Release();
            _upscaled = new RenderTexture(outWidth, outHeight, 0, RenderTextureFormat.ARGBHalf);
            _upscaled.name = "FSRUpscaled";
            _upscaled.enableRandomWrite = true;
            _upscaled.Create();
        }

        // A caller's buffer is only appended to and left for the caller to run.
        var cmd = externalCommandBuffer ?? _commandBuffer;
        if (externalCommandBuffer == null)
        {
            _commandBuffer.Clear();
        }

        // The whole source is the input viewport, so viewport and input sizes are the same.
        float inWidth = source.width;
        float inHeight = source.height;
        // Float sizes keep the ratio fractional: 1280 into 1920 gives 0.667, and Con0's offset 0.5
        // * 0.667 - 0.5 ≈ -0.167 aligns output pixel centres with input ones.
        float scaleX = inWidth / outWidth;
        float scaleY = inHeight / outHeight;
        cmd.SetComputeVectorParam(_easu, "Con0", new Vector4(scaleX, scaleY, 0.5f * scaleX - 0.5f, 0.5f * scaleY - 0.5f));
        cmd.SetComputeVectorParam(_easu, "Con1", new Vector4(1f / inWidth, 1f / inHeight, 1f / inWidth, -1f / inHeight));
        cmd.SetComputeVectorParam(_easu, "Con2", new Vector4(-1f / inWidth, 2f / inHeight, 1f / inWidth, 2f / inHeight));
        cmd.SetComputeVectorParam(_easu, "Con3", new Vector4(0f, 4f / inHeight, 0f, 0f));
        // RCAS reads _upscaled, so EASU must be recorded first.
        Dispatch(cmd, _easu, _easuKernel, source, _upscaled, outWidth, outHeight);

        // Sharpness in stops: 0 is the sharpest, each stop halves it.
        cmd.SetComputeVectorParam(_rcas, "Con0", new Vector4((float)Math.Pow(2.0, -SharpnessStops), 0f, 0f, 0f));
        Dispatch(cmd, _rcas, _rcasKernel, _upscaled, destination, outWidth, outHeight);

        if (externalCommandBuffer == null)
        {
            Graphics.ExecuteCommandBuffer(_commandBuffer);
        }
    }

    private static void Dispatch(CommandBuffer cmd, ComputeShader shader, int kernel, RenderTexture input, RenderTexture output, int width, int height)
    {
        cmd.SetComputeTextureParam(shader, kernel, "InputTexture", input);
        cmd.SetComputeTextureParam(shader, kernel, "OutputTexture", output);
        cmd.DispatchCompute(shader, kernel, (width + ThreadGroupSize - 1) / ThreadGroupSize, (height + ThreadGroupSize - 1) / ThreadGroupSize, 1);
    }
}
