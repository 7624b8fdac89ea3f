// Stand-in for the types of the post-processing package (UnityEngine.Rendering.PostProcessing) that the game calls:
// the layer moves the temporal anti-aliasing jitter; no effect is drawn.
namespace UnityEngine.Rendering.PostProcessing
{
	public class PostProcessLayer : MonoBehaviour
	{
		private int _frame;

		public bool TAAResolvePassDisabled { get; private set; }

		// Halton(2, 3) sequence of k_SampleCount samples, each held JitterSamplesGeneratorRepeatCount frames.
		private void OnPreCull()
		{
			int index = _frame++ / TemporalAntialiasing.JitterSamplesGeneratorRepeatCount % TemporalAntialiasing.k_SampleCount + 1;
			TemporalAntialiasing.jitterPixelSpace = new Vector2(Halton(index, 2) - 0.5f, Halton(index, 3) - 0.5f);
		}

		private static float Halton(int index, int radix)
		{
			float result = 0f;
			for (float fraction = 1f / radix; index > 0; index /= radix, fraction /= radix)
			{
				result += fraction * (index % radix);
			}
			return result;
		}

		public Vector2 GetPixelJitterValues() => TemporalAntialiasing.jitterPixelSpace;

		public void DisableTAAResolvePass(bool disable) => TAAResolvePassDisabled = disable;
	}

	public class PostProcessVolume : MonoBehaviour { }

	public static class TemporalAntialiasing
	{
		public static int k_SampleCount = 8;
		public static int JitterSamplesGeneratorRepeatCount = 1;
		public static Vector2 jitterPixelSpace;
	}

	public static class RuntimeUtilities
	{
		public enum USE_PROJ { Jittered, NonJittered }

		public static USE_PROJ UseProj;

		public static RenderTextureFormat defaultHDRRenderTextureFormat => RenderTextureFormat.ARGBHalf;
	}
}
