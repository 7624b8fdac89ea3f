using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The components share the engine's static state (the frame log, the screen, the TAA settings): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Frames
{
	// Runs the player loop as the example does and answers the last frame's log.
	public static List<string> Run(GameObject camera, int count)
	{
		for (int i = 0; i < count; i++)
		{
			// The log is cleared before every frame, so only the last frame's lines remain.
			Graphics.FrameLog.Clear();
			Program.Frame(camera);
		}
		// Copied because the next Run clears the shared log.
		return Graphics.FrameLog.ToList();
	}
}
