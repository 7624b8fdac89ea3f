/*
 * Upscales a camera image with the DLSS feature of the engine's NVIDIA device. InitializeDLSS must
 * have found a device before OnRenderImage or OnDestroy runs, since both call it directly. Each
 * frame, CopyDepthMotion fills the depth and motion-vector textures, and OnRenderImage then passes
 * them to the evaluation. One feature context is kept and is recreated whenever the input size,
 * output size or quality changes. BeginCommands and EndCommands let each call fill a caller's
 * buffer, or run the wrapper's own buffer at once when given null.
 */
using System;
using UnityEngine;
using UnityEngine.NVIDIA;
using UnityEngine.Rendering;

namespace DLSSWrapper
{
    // How the camera's depth is copied for DLSS: as it is, or inverted (1 - z) from a reversed-Z depth buffer.
    // The value is also the pass of copyDLSSResources that copies the depth.
    public enum DEPTH_COPY_MODE
    {
        AS_IS,
        INVERTED,
    }

    // The DLSS upscaler: copies the camera's depth and motion vectors at the render size, then evaluates
    // the DLSS feature of the engine's NVIDIA module from the render size to the output size.
    public class DLSSWrapper
    {
        public enum InitErrors
        {
            OK,
            NO_DEVICE,
            DLSS_NOT_AVAILABLE,
        }

        // Passes of copyDLSSResources after the depth ones; passes of dlssDebugOutput.
        private const int CopyMotionVectorsPass = 2;
        private const int DebugColorPass = 0;
        private const int DebugDepthMotionPass = 1;
        /// <summary>
        /// The debug depth-and-motion pass reads the motion vectors through this property, while
        /// the depth texture is the blit source.
        /// </summary>
        private static readonly int MotionTexId = Shader.PropertyToID("_MotionTex");

        public static bool WantToDebugDLSSViaRenderdoc = false;

        /// <summary>
        /// Cast to DLSSQuality with no range check; changing it makes the next OnRenderImage
        /// destroy and recreate the feature.
        /// </summary>
        public int Quality;
        public bool DebugMode;
        public bool DebugDisable;
        public Vector2 JitterOffsets;
        /// <summary>
        /// Multiplied by the render size each frame: (1, 1) at 960x540 gives a motion-vector scale
        /// of (960, 540).
        /// </summary>
        public Vector2 MVScale;
        public float Sharpness;

        private readonly Material _copyDLSSResources;
        private readonly Material _dlssDebugOutput;
        private readonly CommandBuffer _cmdBuf = new CommandBuffer { name = "DLSS" };
        private GraphicsDevice _device;
        private DLSSContext _context;
        private RenderTexture _depth;
        private RenderTexture _motionVectors;

        public DLSSWrapper(Material copyDLSSResources, Material dlssDebugOutput)
        {
            _copyDLSSResources = copyDLSSResources;
            _dlssDebugOutput = dlssDebugOutput;
        }

        /// <summary>
        /// True once InitializeDLSS found or created a device, even when it then returned
        /// DLSS_NOT_AVAILABLE.
        /// </summary>
        public bool IsDLSSLibraryLoaded()
        {
            return _device != null;
        }

        public InitErrors InitializeDLSS()
        {
            // An existing device is reused; a new one is created only when none exists.
            _device = GraphicsDevice.device ?? GraphicsDevice.CreateGraphicsDevice();
            if (_device == null)
                return InitErrors.NO_DEVICE;
            if (!_device.IsFeatureAvailable(GraphicsDeviceFeature.DLSS))
                return InitErrors.DLSS_NOT_AVAILABLE;
            return InitErrors.OK;
        }

        /// <summary>
        /// Static, and reads only the global device, so before any device exists it returns false
        /// with every size and properMip at 0. properMip is log2(render width / output width) − 1:
        /// a 960 render width for a 1920 output gives −1 − 1 = −2.
        /// </summary>
        public static bool ObtainOptimalResolution(int outputWidth, int outputHeight, int quality, out int optimalWidth, out int optimalHeight,
            out int minWidth, out int minHeight, out int maxWidth, out int maxHeight, out float properMip)
        {
            var settings = default(OptimalDLSSSettingsData);
            bool found = GraphicsDevice.device != null &&
                         GraphicsDevice.device.GetOptimalSettings(outputWidth, outputHeight, (DLSSQuality)quality, out settings);
            optimalWidth = settings.outRenderWidth;
            optimalHeight = settings.outRenderHeight;
            minWidth = settings.minWidth;
            minHeight = settings.minHeight;
            maxWidth = settings.maxWidth;
            maxHeight = settings.maxHeight;
            // Texture mip bias for the render size.
            properMip = found ? (float)Math.Log((double)optimalWidth / outputWidth, 2.0) - 1f : 0f;
            return found;
        }

        public void CopyDepthMotion(RenderTexture source, RenderTexture destination, DEPTH_COPY_MODE mode, CommandBuffer cmd)
        {
            // Only the depth texture's size is checked, because both textures are made and
            // released together; a change such as 960x540 to 1440x810 releases the old pair first.
            if (_depth == null || _depth.width != source.width || _depth.height != source.height)
            {
                ReleaseTextures();
                _depth = new RenderTexture(source.width, source.height, 24, RenderTextureFormat.Depth);
                _depth.name = "DLSSDepth";
                _motionVectors = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGBHalf);
                _motionVectors.name = "DLSSMotionVectors";
            }

            var buffer = BeginCommands(cmd);
            // Reads the camera's built-in depth and motion-vector textures, so the camera has to
            // generate both.
            buffer.Blit(BuiltinRenderTextureType.Depth, _depth, _copyDLSSResources, (int)mode);
            buffer.Blit(BuiltinRenderTextureType.MotionVectors, _motionVectors, _copyDLSSResources, CopyMotionVectorsPass);
            EndCommands(buffer);
        }

        public void OnRenderImage(RenderTexture source, RenderTexture destination, bool swapUpDown, Vector2 jitter, CommandBuffer cmd)
        {
            var buffer = BeginCommands(cmd);
            // Either flag returns before any feature is made, and leaves an existing feature
            // alive.
            if (DebugDisable || WantToDebugDLSSViaRenderdoc)
            {
                // Nothing evaluated, so a frame can be captured where the device can't be.
                buffer.Blit(source, destination, _dlssDebugOutput, DebugColorPass);
                EndCommands(buffer);
                return;
            }

            var initData = new DLSSCommandInitializationData
            {
                inputRTWidth = source.width,
                inputRTHeight = source.height,
                outputRTWidth = destination ? destination.width : Screen.width,
                outputRTHeight = destination ? destination.height : Screen.height,
                quality = (DLSSQuality)Quality,
            };
            // Any change of input size, output size or quality, such as a render size going from
            // 960x540 to 1440x810, gives a new feature.
            bool newFeature = _context == null || !_context.initData.Equals(initData);
            if (newFeature)
            {
                // The old feature's destruction is recorded before the new one's creation in the
                // same buffer, so they run in that order.
                if (_context != null)
                    _device.DestroyFeature(buffer, _context);
                _context = _device.CreateFeature(buffer, initData);
            }

            // A ref local, so the assignments below write into the context itself rather than into
            // a copy.
            ref var data = ref _context.executeData;
            // The frame's own jitter; JitterOffsets is the layer's jitter of the frame before (read in Update).
            data.jitterOffsetX = jitter.x;
            data.jitterOffsetY = jitter.y;
            // Unity's motion vectors are in UV: scaled to pixels of the render size.
            data.mvScaleX = MVScale.x * source.width;
            data.mvScaleY = MVScale.y * source.height;
            data.sharpness = Sharpness;
            // Set only on the frame that made the feature, so history from another size or quality
            // is not carried over.
            data.reset = newFeature;
            data.invertYAxis = swapUpDown;
            _device.ExecuteDLSS(buffer, _context, new DLSSTextureTable
            {
                colorInput = source,
                colorOutput = destination,
                depth = _depth,
                motionVectors = _motionVectors,
            });

            // Drawn after the evaluation into the same destination, with the depth texture as the
            // blit source.
            if (DebugMode)
            {
                _dlssDebugOutput.SetTexture(MotionTexId, _motionVectors);
                buffer.Blit(_depth, destination, _dlssDebugOutput, DebugDepthMotionPass);
            }
            EndCommands(buffer);
        }

        /// <summary>
        /// Uses the wrapper's own buffer and executes it at once, since no caller's buffer is at
        /// hand. That buffer is disposed last, so the wrapper is not to be used afterwards.
        /// </summary>
        public void OnDestroy()
        {
            if (_context != null)
            {
                _cmdBuf.Clear();
                _device.DestroyFeature(_cmdBuf, _context);
                Graphics.ExecuteCommandBuffer(_cmdBuf);
                _context = null;
            }
            ReleaseTextures();
            _cmdBuf.Dispose();
        }

        // Commands go into the caller's buffer, else into the wrapper's own, which it executes.
        private CommandBuffer BeginCommands(CommandBuffer cmd)
        {
            if (cmd != null)
                return cmd;
            _cmdBuf.Clear();
            return _cmdBuf;
        }

        private void EndCommands(CommandBuffer buffer)
        {
            if (buffer == _cmdBuf)
                Graphics.ExecuteCommandBuffer(_cmdBuf);
        }

        private void ReleaseTextures()
        {
            _depth?.Release();
            _depth = null;
            _motionVectors?.Release();
            _motionVectors = null;
        }
    }
}
