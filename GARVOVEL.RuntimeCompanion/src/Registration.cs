using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace GARVOVEL.RuntimeCompanion {
 interface ILuaRegistry { bool Open(); bool Exists(string name); bool Add(IntPtr callback,string name,string prototype); }
 // Registers each native as "Garvovel" + its method's name, prototype "(" + one S per parameter + ")S".
 sealed class Registration {
  readonly Delegate[] natives;readonly ILuaRegistry registry=new LoadedLuaRegistry();readonly object gate=new object();volatile bool ready;
  internal Registration(Delegate[] callbacks){natives=callbacks;}
  internal bool Ready{get{return ready;}}
  static string Name(Delegate d){return "Garvovel"+d.Method.Name;}
  internal bool TryRegister(){lock(gate){if(!registry.Open())return ready=false;foreach(var d in natives)if(!registry.Exists(Name(d)))registry.Add(Marshal.GetFunctionPointerForDelegate(d),Name(d),"("+new string('S',d.Method.GetParameters().Length)+")S");return ready=natives.All(d=>registry.Exists(Name(d)));}}
 }
}
