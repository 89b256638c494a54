/*
 * Exposes map-script natives that forward to route, completion and save services, and starts a
 * cloud session for the currently loaded map. OnMapLoad resets state and registers the natives.
 * Start records the calling thread as owner, checks a ticket and snapshot handshake with the route
 * service, and hashes the map file on a background task. Tick is polled from that same thread: it
 * waits for the hash, begins the runtime session, runs owner-side work, and schedules a
 * renew-then-save worker at most once per second. End bumps a lifecycle counter so that captured
 * predicates and pending workers stop acting, then clears the session fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Cirnix.JassNative;
using Cirnix.JassNative.JassAPI;
using Cirnix.JassNative.Runtime;
using Cirnix.JassNative.Runtime.Plugin;
using GARVOVEL.IdentityRuntime;
using GARVOVEL.RoutePrototype;
using GARVOVEL.CompletionPrototype;

namespace GARVOVEL.RuntimeCompanion {
 /// <summary>
 /// Holds the map file's MD5 and SHA-256 digests as lowercase hex, filled in only by Hash.
 /// </summary>
 internal sealed class MapIdentity{internal string Md5,Sha256;}
 internal static class LoadedData {
  [DllImport("shell32.dll",EntryPoint="SHGetKnownFolderPath")]static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)]Guid folder,uint flags,IntPtr user,out IntPtr path);
  /// <summary>
  /// Asks shell32 for the known folder with this fixed id. A non-zero result or a null pointer
  /// throws, and the finally block frees the returned buffer even if string conversion fails.
  /// </summary>
  internal static string Documents() {var folder=new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7");IntPtr p;if(SHGetKnownFolderPath(folder,0,IntPtr.Zero,out p)!=0||p==IntPtr.Zero)throw new InvalidOperationException("DOCUMENTS");try{return Marshal.PtrToStringUni(p);}finally{Marshal.FreeCoTaskMem(p);}}
  /// <summary>
  /// Single throws when the named assembly is absent or appears more than once, and Start's catch
  /// turns that into an ERROR reply.
  /// </summary>
  internal static Assembly Jn(){return AppDomain.CurrentDomain.GetAssemblies().Single(a=>a.GetName().Name=="M16ToolJNPlugin");}
  /// <summary>
  /// Reflects into a static, parameterless LoadedMap method that must return string. Empty,
  /// relative or NUL-containing paths are rejected, the path is normalized, and only .w3x or .w3m
  /// is accepted without regard to case, so "C:\Maps\A.W3X" passes.
  /// </summary>
  internal static string CurrentMap(Assembly a){var t=a.GetType("M16ToolJNPlugin.Common.Local",true);var m=t.GetMethod("LoadedMap",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic,null,Type.EmptyTypes,null);if(m==null||m.ReturnType!=typeof(string))throw new InvalidOperationException("MAP_PATH");var v=(string)m.Invoke(null,null);if(string.IsNullOrEmpty(v)||!Path.IsPathRooted(v)||v.IndexOf('\0')>=0)throw new InvalidOperationException("MAP_PATH");v=Path.GetFullPath(v);var e=Path.GetExtension(v);if(!string.Equals(e,".w3x",StringComparison.OrdinalIgnoreCase)&&!string.Equals(e,".w3m",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("MAP_TYPE");return v;}
  static string Hex(byte[] b){return string.Concat(b.Select(x=>x.ToString("x2")));}
  /// <summary>
  /// Reads the file once in 64 KiB blocks, feeding both hashes, and accepts sizes from 16 bytes to
  /// 536870912 (512 MiB). Length and last-write time are compared before and after reading, so a
  /// file changed mid-hash throws MAP_CHANGED instead of returning mixed digests. Cancellation is
  /// checked on every block and once more at the end.
  /// </summary>
  internal static MapIdentity Hash(string path,CancellationToken cancel){var inf=new FileInfo(path);if(!inf.Exists||inf.Length<16||inf.Length>536870912L)throw new InvalidOperationException("MAP_SIZE");var original=inf.Length;var stamp=inf.LastWriteTimeUtc;using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var md=MD5.Create())using(var sha=SHA256.Create()){var buf=new byte[65536];int r;while((r=fs.Read(buf,0,buf.Length))>0){cancel.ThrowIfCancellationRequested();md.TransformBlock(buf,0,r,null,0);sha.TransformBlock(buf,0,r,null,0);}md.TransformFinalBlock(new byte[0],0,0);sha.TransformFinalBlock(new byte[0],0,0);Array.Clear(buf,0,buf.Length);inf.Refresh();if(inf.Length!=original||inf.LastWriteTimeUtc!=stamp)throw new InvalidOperationException("MAP_CHANGED");cancel.ThrowIfCancellationRequested();return new MapIdentity{Md5=Hex(md.Hash),Sha256=Hex(sha.Hash)};}}
 }
 /// <summary>
 /// Sends validated save requests to an export of a native module that must already be loaded, and
 /// caches the resolved delegate after the first successful lookup.
 /// </summary>
 sealed class SaveRelay {
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern bool GetModuleHandleExW(uint flags,string name,out IntPtr h);
  [DllImport("kernel32.dll",CharSet=CharSet.Ansi,ExactSpelling=true)]static extern IntPtr GetProcAddress(IntPtr m,string n);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate uint Abi();
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate uint Request(uint op,[In]byte[] input,uint size,[Out]byte[] output,uint capacity);
  Request request;
  internal string Call(string input) {
   // Input must look like "d|payload", where d from 1 to 6 picks the op and the total length is 3
   // to 215. For example, "3|abc" becomes op 3 with the bytes "abc".
   if(input==null||input.Length<3||input.Length>215||input[0]<'1'||input[0]>'6'||input[1]!='|')return "CSB1|INPUT";
   var rest=input.Substring(2);foreach(var x in rest)if(x<' '||x>'~')return "CSB1|INPUT";
   try{
    // The ABI export must return the expected value before the request delegate is stored. On any
    // failure nothing is cached, so the next call tries the lookup again.
    if(request==null){IntPtr h;if(!GetModuleHandleExW(1,"GARVOVELMemPatch.mix",out h)||h==IntPtr.Zero)return "CSB1|OFF";var abiAddress=GetProcAddress(h,"GarvovelRuntimeSaveAbiV1");var reqAddress=GetProcAddress(h,"GarvovelSaveRequestV1");if(abiAddress==IntPtr.Zero||reqAddress==IntPtr.Zero)return "CSB1|OFF";var abi=(Abi)Marshal.GetDelegateForFunctionPointer(abiAddress,typeof(Abi));if(abi()!=0x4C435301u)return "CSB1|OFF";request=(Request)Marshal.GetDelegateForFunctionPointer(reqAddress,typeof(Request));}
    // The reply length n is accepted only if it is 1 to 213, output[n] is a NUL and every byte
    // before it is printable ASCII. The 214-byte buffer leaves room for that terminator, and any
    // other reply maps to INPUT.
    var bytes=Encoding.ASCII.GetBytes(rest);var output=new byte[214];var n=request((uint)(input[0]-'0'),bytes,(uint)bytes.Length,output,214);if(n==0||n>213||output[n]!=0)return "CSB1|INPUT";for(int i=0;i<(int)n;i++)if(output[i]<32||output[i]>126)return "CSB1|INPUT";return Encoding.ASCII.GetString(output,0,(int)n);
   }catch(Exception){return "CSB1|OFF";}
  }
 }
 /// <summary>
 /// Hosts the natives and the per-map session state; all the session fields are static, so one
 /// session exists per process at a time.
 /// </summary>
 [Requires(typeof(JassAPIPlugin))]
 public sealed class Plugin : IPlugin,IMapPlugin {
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate JassStringRet NoArg();
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate JassStringRet OneArg(JassStringArg value);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate JassStringRet StartArg(JassStringArg map,JassStringArg user,JassStringArg secret,JassStringArg character,JassStringArg tag);
  static readonly RouteService route=new RouteService(new LoadedModuleTransport());
  static readonly CompletionService completion=new CompletionService(new LoadedCompletionTransport());
  static readonly SaveRelay saves=new SaveRelay();
  /// <summary>
  /// The delegates sit in static readonly fields so they stay reachable while native code holds
  /// their function pointers. Registration receives them in the order of the array below.
  /// </summary>
  static readonly NoArg newTicket=NewTicket;static readonly OneArg begin=Begin,read=Read,poll=Poll,readCompletion=ReadCompletion,accept=Accept,seal=Seal,tick=Tick,save=Save;static readonly StartArg start=Start;
  static readonly Registration registration=new Registration(new Delegate[]{newTicket,begin,read,poll,readCompletion,accept,seal,start,tick,save});
  /// <summary>
  /// lifecycle increases on every End. Closures and workers capture its value and stop once it no
  /// longer matches; active and admitted are volatile because worker tasks read them.
  /// </summary>
  static RuntimeService runtime;static volatile bool active,admitted;static bool started,failed;static int owner,lifecycle;static string[] nativeText;
  static string account,tag,boot,epoch;static FixedNativeOps nativeOps;static Task<MapIdentity> hashTask;
  static Task work;static CancellationTokenSource cancellation;static long nextWorker;
  /// <summary>
  /// Returns whole seconds since the Unix epoch; RuntimeService receives it as its clock and Tick
  /// uses it for throttling.
  /// </summary>
  static long Now(){return (DateTime.UtcNow.Ticks-621355968000000000L)/TimeSpan.TicksPerSecond;}
  static bool Owner(){return active&&Thread.CurrentThread.ManagedThreadId==owner;}
  /// <summary>
  /// Builds a new argument array on every call and returns null once the caller is not the owner,
  /// admission is withdrawn, or End has cleared the text.
  /// </summary>
  static object[] FreshNativeArgs(){if(!Owner()||!admitted||nativeText==null||nativeText.Length!=4)return null;return new object[]{(JassStringArg)nativeText[0],(JassStringArg)nativeText[1],(JassStringArg)nativeText[2],(JassStringArg)nativeText[3]};}
  /// <summary>
  /// Route op 1 issues a ticket, 2 begins and 3 reads. Any exception yields a default return value
  /// instead of reaching native code.
  /// </summary>
  static JassStringRet Route(uint op,JassStringArg value){try{return registration.Ready?route.Call(op,(string)value):"LCWE1|UNAVAILABLE";}catch(Exception){return default(JassStringRet);}}
  static JassStringRet NewTicket(){try{return registration.Ready?route.Call(1,null):"LCWE1|UNAVAILABLE";}catch(Exception){return default(JassStringRet);}}
  static JassStringRet Begin(JassStringArg v){return Route(2,v);}
  static JassStringRet Read(JassStringArg v){return Route(3,v);}
  static JassStringRet Completion(uint op,JassStringArg v){try{return registration.Ready?completion.Call(op,(string)v):"CNERR|OFF";}catch(Exception){return default(JassStringRet);}}
  static JassStringRet Poll(JassStringArg v){return Completion(1,v);}
  static JassStringRet ReadCompletion(JassStringArg v){return Completion(2,v);}
  static JassStringRet Accept(JassStringArg v){return Completion(3,v);}
  static JassStringRet Seal(JassStringArg v){return Completion(4,v);}
  /// <summary>
  /// Saves are relayed only from the owner thread during an admitted session.
  /// </summary>
  static JassStringRet Save(JassStringArg v){try{return registration.Ready&&Owner()&&admitted&&SessionFlow.ProductEnabled?saves.Call((string)v):"CSB1|OFF";}catch(Exception){return default(JassStringRet);}}
  static JassStringRet Start(JassStringArg map,JassStringArg user,JassStringArg secret,JassStringArg character,JassStringArg battleTag) {
   try{
    // A second Start is refused while a hash task or a started session exists, until End resets
    // them.
    if(!registration.Ready||!SessionFlow.ProductEnabled||!active)return "LCWID1|OFF";if(started||hashTask!=null)return "LCWID1|BUSY";
    owner=Thread.CurrentThread.ManagedThreadId;admitted=true;nativeText=new string[]{(string)map,(string)user,(string)secret,(string)character};
    // The two predicates capture lifecycle as it is now, so they turn false once End increments
    // it.
    account=nativeText[1];tag=(string)battleTag;var owned=lifecycle;var a=LoadedData.Jn();nativeOps=new FixedNativeOps(a,FreshNativeArgs,()=>Owner()&&admitted&&lifecycle==owned,()=>Owner()&&admitted&&lifecycle==owned,account);
    // The ticket must be 38 characters long. Its 32-character tail from index 6 is passed to op 2
    // and must come back as the fourth field of "LCWR1|boot|epoch|tail".
    var ticket=route.Call(1,null);if(ticket==null||ticket.Length!=38)throw new InvalidOperationException();
    var snap=route.Call(2,ticket.Substring(6));var snapParts=snap.Split('|');if(snapParts.Length!=4||snapParts[0]!="LCWR1"||!RouteService.Hex(snapParts[1])||!RouteService.Epoch(snapParts[2])||snapParts[3]!=ticket.Substring(6))throw new InvalidOperationException();
    // Reading with the epoch must echo the exact same snapshot, or the handshake fails.
    boot=snapParts[1];epoch=snapParts[2];if(route.Call(3,epoch)!=snap)throw new InvalidOperationException();
    // The runtime is created once and reused across maps, using storage under local app data and
    // the CustomMapData folder.
    if(runtime==null){var localData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);if(string.IsNullOrEmpty(localData))throw new InvalidOperationException();var root=Path.Combine(localData,"GARVOVELMapworks","CloudStore");runtime=new RuntimeService(Path.Combine(root,"imports"),Path.Combine(LoadedData.Documents(),"Warcraft III","CustomMapData"),Path.Combine(root,"queue"),Now);}
    // The token comes from OnMapLoad and End cancels it. Start returns WAIT, and Tick collects the
    // hash result later.
    var path=LoadedData.CurrentMap(a);var token=cancellation.Token;hashTask=Task.Run(()=>LoadedData.Hash(path,token),token);return "LCWID1|WAIT";
   }catch(Exception){failed=true;admitted=false;if(runtime!=null)runtime.CancelFromLifecycle();return "LCWID1|ERROR";}
  }
  /// <summary>
  /// Marks the session failed and withdraws admission; later Ticks return ERROR until End clears
  /// failed.
  /// </summary>
  static void Fail(){failed=true;admitted=false;if(runtime!=null)runtime.CancelFromLifecycle();}
  static JassStringRet Tick(JassStringArg currentAdmission) {
   try{
    if(!SessionFlow.ProductEnabled||!registration.Ready||!active)return "LCWID1|OFF";
    if(!Owner())return "LCWID1|ERROR";
    // The script must pass exactly "1"; any other admission value fails the session.
    if((string)currentAdmission!="1"){Fail();return "LCWID1|ERROR";}
    if(failed)return "LCWID1|ERROR";
    // GetResult rethrows a hashing failure, which reaches the catch and Fail. The epoch text was
    // validated in Start before long.Parse runs here.
    if(!started){if(hashTask==null)return "LCWID1|OFF";if(!hashTask.IsCompleted)return "LCWID1|WAIT";var identity=hashTask.GetAwaiter().GetResult();var part=new RouteIdentity(account,boot,long.Parse(epoch),identity.Sha256,identity.Md5,tag);runtime.BeginMap(nativeOps,part);started=true;}
    runtime.OwnerTick();
    var owned=lifecycle;var worker=runtime;var now=Now();
    // Runs at most one worker per second and never two at once. Each step rechecks active and
    // lifecycle, so a worker that began before End does nothing further.
    if(now>=nextWorker&&(work==null||work.IsCompleted)){nextWorker=now+1;work=Task.Run(async()=>{if(active&&lifecycle==owned)await worker.WorkerRenew().ConfigureAwait(false);if(active&&lifecycle==owned)await worker.WorkerSave().ConfigureAwait(false);});}
    // READY reports the boot and epoch values; RECONCILE or ENDED ends the session as an error,
    // and every other state keeps the script waiting.
    var s=runtime.State;if(s=="READY")return "LCWID1|READY|"+boot+"|"+epoch;if(s=="RECONCILE"||s=="ENDED"){Fail();return "LCWID1|ERROR";}return "LCWID1|WAIT";
   }catch(Exception){Fail();return "LCWID1|ERROR";}
  }
  static void End() {
   // Deactivation and the lifecycle bump come first, so captured predicates fail before the fields
   // below are cleared.
   active=false;admitted=false;lifecycle++;if(cancellation!=null)cancellation.Cancel();
   if(runtime!=null)runtime.CancelFromLifecycle();route.MapEnd();completion.MapEnd();
   // Clearing the array drops the stored native strings, including the secret, before the
   // reference itself is released.
   if(nativeText!=null)Array.Clear(nativeText,0,nativeText.Length);nativeText=null;nativeOps=null;hashTask=null;epoch=null;boot=null;
   account=null;tag=null;started=false;failed=false;owner=0;
  }
  public void Initialize() {}
  public void OnGameLoad() {registration.TryRegister();}
  /// <summary>
  /// Ends any previous map first. If setup throws, End runs again and leaves the plugin inactive.
  /// </summary>
  public void OnMapLoad() {try{End();cancellation=new CancellationTokenSource();active=true;registration.TryRegister();route.MapLoad();completion.MapLoad();}catch(Exception){End();}}
  public void OnMapEnd() {try{End();}catch(Exception){active=false;admitted=false;}}
  public void OnProgramExit() {OnMapEnd();}
 }
 /// <summary>
 /// Binds two exports of an already-loaded module by their decorated names, and only works in a
 /// 32-bit process.
 /// </summary>
 sealed class LoadedLuaRegistry : ILuaRegistry {
  internal const string Module="ydbase.dll";internal const string AddExport="?japi_add@jass@warcraft3@base@@YA_NIPBD0@Z";internal const string FindExport="?japi_func@jass@warcraft3@base@@YAPBVfunc_value@123@PBD@Z";
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]delegate bool AddFn(uint callback,[MarshalAs(UnmanagedType.LPStr)]string name,[MarshalAs(UnmanagedType.LPStr)]string prototype);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate IntPtr FindFn([MarshalAs(UnmanagedType.LPStr)]string name);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)]static extern IntPtr GetModuleHandleW(string name);
  [DllImport("kernel32.dll",CharSet=CharSet.Ansi,ExactSpelling=true)]static extern IntPtr GetProcAddress(IntPtr module,string name);
  AddFn add;FindFn find;
  /// <summary>
  /// After the first success the delegates are cached, and later calls return true at once.
  /// </summary>
  public bool Open(){if(IntPtr.Size!=4)return false;if(add!=null&&find!=null)return true;var module=GetModuleHandleW(Module);if(module==IntPtr.Zero)return false;var a=GetProcAddress(module,AddExport);var f=GetProcAddress(module,FindExport);if(a==IntPtr.Zero||f==IntPtr.Zero)return false;var addFn=(AddFn)Marshal.GetDelegateForFunctionPointer(a,typeof(AddFn));var findFn=(FindFn)Marshal.GetDelegateForFunctionPointer(f,typeof(FindFn));add=addFn;find=findFn;return true;}
  /// <summary>
  /// Exists and Add assume that Open returned true; otherwise the delegate is null and the call
  /// throws.
  /// </summary>
  public bool Exists(string name){return find(name)!=IntPtr.Zero;}
  /// <summary>
  /// Narrowing the pointer to 32 bits is exact here because Open succeeds only when IntPtr.Size is
  /// 4.
  /// </summary>
  public bool Add(IntPtr callback,string name,string prototype){return add((uint)callback.ToInt32(),name,prototype);}
 }
}
