using System;

namespace CruiserRecall;
internal static class AudioSamples{
/// <summary>
/// Reads 16-bit little-endian signed PCM into -1 to below 1; 0x8000 maps to -1.
/// </summary>
internal static float[] Decode(byte[] bytes){if(bytes.Length%2!=0)throw new ArgumentException("Invalid PCM length.");float[] samples=new float[bytes.Length/2];for(int i=0;i<samples.Length;i++)samples[i]=(short)(bytes[i*2]|(bytes[i*2+1]<<8))/32768f;return samples;}
}
