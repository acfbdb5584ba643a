using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace Torrara
{
	// How much of Torrara's work goes into each frame, and which part of it takes the most. About every
	// 30 seconds it logs the frame rate, how many frames ran slower than 30 and 20 frames a second, the slowest
	// frame and Torrara's part of it, Torrara's work per frame, the memory in use and how many times the
	// game collected its garbage, then the parts that took the longest in all and the longest once. Nothing is
	// logged while no scene is known or the main menu is open.
	internal static class Perf
	{
		private static readonly Stopwatch watch = new Stopwatch();
		private static long startTicks;

		private static double ourMs, ourWorst, frameWorst, ourInWorst;
		private static int frames, over33, over50, gcAt = -1;
		private static long memAt;
		private static float since;

		private sealed class Part { public double Total, Worst; }
		private static readonly Dictionary<string, Part> parts = new Dictionary<string, Part>();
		private static readonly List<KeyValuePair<string, Part>> sorted = new List<KeyValuePair<string, Part>>();

		// A moment, and how long some piece of Torrara's work took after it.
		public static long Now()
		{
			if (!watch.IsRunning) watch.Start();
			return watch.ElapsedTicks;
		}
		public static void Add(string name, long from)
		{
			// With a Frequency of 10,000,000, 25,000 ticks give 2.5 ms.
			double ms = (watch.ElapsedTicks - from) * 1000.0 / Stopwatch.Frequency;
			if (!parts.TryGetValue(name, out Part part)) parts[name] = part = new Part();
			part.Total += ms;
			if (ms > part.Worst) part.Worst = ms;
		}

		// The start of a stretch of Torrara's work, and its end; with late set, the frame is counted
		// and the report is written when it is due.
		public static void Begin()
		{
			if (!watch.IsRunning) watch.Start();
			startTicks = watch.ElapsedTicks;
		}
		private static double ourThisFrame;
		public static void End(bool late)
		{
			double ms = (watch.ElapsedTicks - startTicks) * 1000.0 / Stopwatch.Frequency;
			// Adds up every Begin/End stretch until an End with late set.
			ourThisFrame += ms;
			if (!late) return;

			float dt = Time.unscaledDeltaTime;
			double frame = dt * 1000.0;
			frames++;
			ourMs += ourThisFrame;
			ourWorst = Math.Max(ourWorst, ourThisFrame);
			// ourInWorst comes from the slowest whole frame, which need not be the frame where
			// ourWorst was set.
			if (frame > frameWorst) { frameWorst = frame; ourInWorst = ourThisFrame; }
			// 33.3 ms is about 30 frames a second; 50 ms is 20.
			if (frame > 33.3) over33++;
			if (frame > 50.0) over50++;
			ourThisFrame = 0;

			since += dt;
			if (since < 30f) return;

			int gc = GC.CollectionCount(0);
			long memory = GC.GetTotalMemory(false);
			string scene = SceneHelper.CurrentScene;
			// The first due report only sets the baseline, since gcAt starts at -1 and there is
			// nothing to subtract from yet. Windows in the main menu are dropped but still reset
			// below.
			if (gcAt >= 0 && scene != null && scene != "Main Menu")
			{
				// A growth of 60 MB over a 30 s window shows as +2.0 MB/s.
				Plugin.Log.LogInfo(
					$"perf: {frames / since:0} fps; {over33} frames over 33 ms, {over50} over 50 ms, the slowest {frameWorst:0} ms " +
					$"(Torrara's part of it {ourInWorst:0.0} ms); Torrara's work {ourMs / Math.Max(frames, 1):0.00} ms a frame, at most {ourWorst:0.0} ms; " +
					$"{gc - gcAt} garbage collections, memory {memory / 1048576.0:0} MB ({(memory - memAt) / 1048576.0 / since:+0.0;-0.0} MB/s)");
				sorted.Clear();
				sorted.AddRange(parts);
				sorted.Sort((a, b) => b.Value.Total.CompareTo(a.Value.Total));
				var line = new StringBuilder("perf: Torrara's slowest parts (a frame, at most):");
				for (int i = 0; i < sorted.Count && i < 6; i++)
					line.Append($" {sorted[i].Key} {sorted[i].Value.Total / Math.Max(frames, 1):0.00} ms ({sorted[i].Value.Worst:0.0}),");
				sorted.Sort((a, b) => b.Value.Worst.CompareTo(a.Value.Worst));
				line.Append(" longest once:");
				for (int i = 0; i < sorted.Count && i < 3; i++) line.Append($" {sorted[i].Key} {sorted[i].Value.Worst:0.0} ms,");
				Plugin.Log.LogInfo(line.ToString().TrimEnd(','));
			}
			// Cleared even when nothing was logged, so each report covers only its own window.
			parts.Clear();
			gcAt = gc;
			memAt = memory;
			since = 0f;
			frames = over33 = over50 = 0;
			ourInWorst = frameWorst = ourWorst = ourMs = 0;
		}
	}
}
