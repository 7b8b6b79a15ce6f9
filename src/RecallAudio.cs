/*
 * Builds two mono clips from embedded raw PCM resources at load and plays them as positional
 * sounds. The button carries to 10 units and the teleport to 35. Each play creates its own
 * GameObject and destroys it shortly after the clip ends.
 */
using System.IO;
using UnityEngine;
namespace CruiserRecall;
internal static class RecallAudio
{
static AudioClip button, teleport;
internal static void Load() { button=LoadClip("buttonpress"); teleport=LoadClip("teleport"); }
static AudioClip LoadClip(string name)
{
using var s=typeof(Plugin).Assembly.GetManifestResourceStream("CruiserRecall."+name+".pcm"); using var m=new MemoryStream(); s.CopyTo(m);
// Clips are created with one channel at 24000 Hz, so the resources must hold samples in that
// format. A missing resource or a failed SetData throws during Load.
var pcm=AudioSamples.Decode(m.ToArray()); var clip=AudioClip.Create("Cruiser Recall "+name,pcm.Length,1,24000,false);
if(!clip.SetData(pcm,0)) throw new System.InvalidOperationException("Cannot initialize "+name+" audio.");
return clip;
}
internal static void PlayButton(Vector3 position) => Play(button, position, 10);
internal static void PlayTeleport(Vector3 position) => Play(teleport, position, 35);
static void Play(AudioClip clip,Vector3 position,float range)
{
if(!clip)return; var g=new GameObject("Cruiser Recall sound"){transform={position=position}};
// Fully 3D with linear rolloff and no Doppler, so volume falls to zero at the given range.
var source=g.AddComponent<AudioSource>(); source.playOnAwake=false; source.spatialBlend=1; source.rolloffMode=AudioRolloffMode.Linear;
source.minDistance=1; source.maxDistance=range; source.dopplerLevel=0; source.clip=clip; source.volume=1; source.Play();
GameObject.Destroy(g,clip.length+.1f);
}
}
