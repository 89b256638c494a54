using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace GARVOVEL.RoutePrototype {
 // Binds a request export of GARVOVELMemPatch.mix once GarvovelRuntimeAbiV1 answers, the way SaveRelay binds its own.
 public class LoadedModuleTransport {
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern bool GetModuleHandleExW(uint flags,string name,out IntPtr h);
  [DllImport("kernel32.dll",CharSet=CharSet.Ansi,ExactSpelling=true)]static extern IntPtr GetProcAddress(IntPtr m,string n);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate uint Abi();
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate uint Request(uint op,[In]byte[] input,uint size,[Out]byte[] output,uint capacity);
  readonly string export;Request request;
  public LoadedModuleTransport():this("GarvovelRouteRequestV1"){}
  protected LoadedModuleTransport(string name){export=name;}
  // null when the module or an export is missing, empty when the module refuses.
  internal string Call(uint op,string input){
   if(request==null){IntPtr h;if(!GetModuleHandleExW(1,"GARVOVELMemPatch.mix",out h)||h==IntPtr.Zero)return null;var abiAddress=GetProcAddress(h,"GarvovelRuntimeAbiV1");var reqAddress=GetProcAddress(h,export);if(abiAddress==IntPtr.Zero||reqAddress==IntPtr.Zero)return null;var abi=(Abi)Marshal.GetDelegateForFunctionPointer(abiAddress,typeof(Abi));if(abi()!=0x4C435701u)return null;request=(Request)Marshal.GetDelegateForFunctionPointer(reqAddress,typeof(Request));}
   var bytes=Encoding.ASCII.GetBytes(input??"");var output=new byte[214];var n=request(op,bytes,(uint)bytes.Length,output,214);if(n==0||n>213||output[n]!=0)return "";for(int i=0;i<(int)n;i++)if(output[i]<32||output[i]>126)return "";return Encoding.ASCII.GetString(output,0,(int)n);
  }
 }
 // Ops: 1 new ticket (no value), 2 begin (a ticket), 3 read (an epoch).
 public class RouteService {
  readonly LoadedModuleTransport transport;readonly string error;volatile bool active;
  public RouteService(LoadedModuleTransport moduleTransport):this(moduleTransport,"LCWE1|"){}
  protected RouteService(LoadedModuleTransport moduleTransport,string errorPrefix){transport=moduleTransport;error=errorPrefix;}
  public void MapLoad(){active=true;}
  public void MapEnd(){active=false;}
  protected virtual bool Valid(uint op,string value){return op==1?value==null:op==2?Hex(value):op==3&&Epoch(value);}
  public string Call(uint op,string value){if(!active)return error+"OFF";if(!Valid(op,value))return error+"INPUT";try{var reply=transport.Call(op,value);return reply==null?error+"UNAVAILABLE":reply.Length==0?error+"INPUT":reply;}catch(Exception){return error+"UNAVAILABLE";}}
  public static bool Hex(string s){return s!=null&&s.Length==32&&s.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'));}
  public static bool Epoch(string s){long v;return s!=null&&s.Length>0&&s.Length<=10&&s[0]!='0'&&s.All(c=>c>='0'&&c<='9')&&long.TryParse(s,out v)&&v<=int.MaxValue;}
 }
}

namespace GARVOVEL.CompletionPrototype {
 public sealed class LoadedCompletionTransport : RoutePrototype.LoadedModuleTransport { public LoadedCompletionTransport():base("GarvovelCompletionRequestV1"){} }
 // Ops: 1 poll (printable text), 2 read, 3 accept, 4 seal (a save's request id).
 public sealed class CompletionService : RoutePrototype.RouteService {
  public CompletionService(LoadedCompletionTransport transport):base(transport,"CNERR|"){}
  protected override bool Valid(uint op,string value){return op==1?value!=null&&value.Length<=213&&value.All(c=>c>=' '&&c<='~'):op>=2&&op<=4&&Hex(value);}
 }
}
