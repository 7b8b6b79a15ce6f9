/*
 * Serializes a car pose plus cargo poses into a fixed BinaryWriter layout and checks it strictly
 * when reading it back. TryDecode returns false with a null result unless the protocol matches,
 * the revision is nonzero, the buffer length exactly fits the count, every value is finite, cargo
 * ids are unique and differ from Car, and rotations are near unit length.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CruiserRecall;
internal sealed class WarpPacket{
internal const int Protocol=1;
internal const int MaxCargo=1024;
/// <summary>
/// Protocol 4 + Car 8 + Revision 4 + four floats 16 = 32 bytes; the cargo count follows it.
/// </summary>
internal const int Header=32;
/// <summary>
/// Id 8 + seven floats 28 = 36 bytes.
/// </summary>
internal const int CargoSize=36;
internal ulong Car;internal uint Revision;internal float X,Y,Z,Yaw;
internal CargoPose[] Cargo=Array.Empty<CargoPose>();
internal byte[] Encode(){using(MemoryStream ms=new MemoryStream())using(BinaryWriter w=new BinaryWriter(ms)){w.Write(Protocol);w.Write(Car);w.Write(Revision);w.Write(X);w.Write(Y);w.Write(Z);w.Write(Yaw);w.Write(Cargo.Length);foreach(CargoPose p in Cargo){w.Write(p.Id);w.Write(p.X);w.Write(p.Y);w.Write(p.Z);w.Write(p.Qx);w.Write(p.Qy);w.Write(p.Qz);w.Write(p.Qw);}return ms.ToArray();}}
internal static bool Finite(float x){return !float.IsNaN(x)&&!float.IsInfinity(x);}
/// <summary>
/// count is range-checked before count*CargoSize is computed, so the product cannot overflow; two
/// entries need exactly 32 + 4 + 72 = 108 bytes. The rotation test compares the squared length
/// against 0.9–1.1.
/// </summary>
internal static bool TryDecode(byte[] data,out WarpPacket state){state=null;if(data==null||data.Length<Header+sizeof(int))return false;using(BinaryReader r=new BinaryReader(new MemoryStream(data,false))){if(r.ReadInt32()!=Protocol)return false;WarpPacket s=new WarpPacket{Car=r.ReadUInt64(),Revision=r.ReadUInt32(),X=r.ReadSingle(),Y=r.ReadSingle(),Z=r.ReadSingle(),Yaw=r.ReadSingle()};int count=r.ReadInt32();if(s.Revision==0||count<0||count>MaxCargo||data.Length!=Header+sizeof(int)+count*CargoSize||!Finite(s.X)||!Finite(s.Y)||!Finite(s.Z)||!Finite(s.Yaw))return false;s.Cargo=new CargoPose[count];var ids=new HashSet<ulong>();for(int i=0;i<count;i++){CargoPose p=new CargoPose{Id=r.ReadUInt64(),X=r.ReadSingle(),Y=r.ReadSingle(),Z=r.ReadSingle(),Qx=r.ReadSingle(),Qy=r.ReadSingle(),Qz=r.ReadSingle(),Qw=r.ReadSingle()};if(!ids.Add(p.Id)||p.Id==s.Car)return false;foreach(float value in new[]{p.X,p.Y,p.Z,p.Qx,p.Qy,p.Qz,p.Qw})if(!Finite(value))return false;float magnitude=p.Qx*p.Qx+p.Qy*p.Qy+p.Qz*p.Qz+p.Qw*p.Qw;if(magnitude<.9f||magnitude>1.1f)return false;s.Cargo[i]=p;}state=s;return true;}}
}
