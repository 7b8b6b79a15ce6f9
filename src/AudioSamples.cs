/*
 * Converts raw 16-bit little-endian signed PCM bytes into floats from -1 up to just under 1,
 * rejecting odd-length input.
 */
using System;

namespace CruiserRecall {
 internal static class AudioSamples {
  internal static float[] Decode(byte[] bytes) {
   if (bytes.Length % 2 != 0) throw new ArgumentException("Invalid PCM length.");
   var samples = new float[bytes.Length / 2];
   for (int i = 0; i < samples.Length; i++) samples[i] = (short)(bytes[i * 2] | bytes[i * 2 + 1] << 8) / 32768f;
   return samples;
  }
 }
}
