/*
 * Keeps a crash-safe on-disk journal of import requests, and a reflection bridge into a loaded
 * score plugin. FileImportJournal moves each request through .import, .receipt and .complete
 * files, each named from the authority's boot, epoch and request id, and each record is
 * write-once. Restore reads a staged .import back only while its deadlines hold and its scope
 * still matches the live authority. FixedNativeOps re-validates the owner's four arguments on
 * every call, then invokes the plugin's non-public static score methods by exact argument types.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GARVOVEL.IdentityIntegration;

namespace GARVOVEL.IdentityRuntime {
  public sealed class FileImportJournal : IImportJournal {
    /// <summary>
    /// Upper bound in bytes (2 MiB), checked on the new serialized record and on any existing file
    /// before it is read.
    /// </summary>
    private const int MaxRecord = 2 * 1024 * 1024;
    private readonly string root;
    private readonly Func<long> now;
    /// <summary>
    /// The root keeps exactly one trailing separator, so the prefix test in PathFor cannot match a
    /// sibling directory whose name merely starts with the root's name. The directory is created
    /// first, so the reparse walk starts at an existing path.
    /// </summary>
    public FileImportJournal(string codeOwnedDirectory, Func<long> clock) { root=Path.GetFullPath(codeOwnedDirectory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; now=clock; Directory.CreateDirectory(root); SafeDirectory(); }
    /// <summary>
    /// Walks from the root up through every parent and refuses if any is a reparse point, such as a
    /// symlink or junction. Callers repeat it before each path use and before each move.
    /// </summary>
    private void SafeDirectory(){ for(DirectoryInfo d=new DirectoryInfo(root);d!=null;d=d.Parent) if((d.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("JOURNAL_REPARSE"); }
    private string PathFor(AuthorityView a,string request,string suffix){
      // The request id must pass RouteIdentity.Hex with length 32, and the authority must be live
      // at the current clock value.
      if(a==null || !a.Live(now()) || !RouteIdentity.Hex(request,32)) throw new IOException("JOURNAL_SCOPE");
      // Example: a 32-character id with suffix .import gives Boot_Epoch_id.import under root. Any
      // resolved path outside root is rejected.
      SafeDirectory(); string leaf=a.Route.Boot+"_"+a.Route.Epoch+"_"+request+suffix; string p=Path.GetFullPath(Path.Combine(root,leaf)); if(!p.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new IOException("JOURNAL_PATH"); return p;
    }
    /// <summary>
    /// Map is always the constant. Because leaseUntil and sessionUntil are included, the scope
    /// changes whenever either deadline changes.
    /// </summary>
    private static JObject Scope(AuthorityView a){ return new JObject{{"account",a.Route.Account},{"map","MJSY2"},{"boot",a.Route.Boot},{"epoch",a.Route.Epoch},{"mapHash",a.Route.MapHash},{"game",a.Game},{"sessionHash",a.SessionHash},{"fence",a.Fence},{"leaseUntil",a.LeaseUntil},{"sessionUntil",a.SessionUntil}}; }
    /// <summary>
    /// The LCWIMPORT1 line separates this hash from others. Scope and body are compact JSON joined
    /// by newlines and encoded with a throwing UTF-8 encoder; the result is 64 lowercase hex
    /// characters.
    /// </summary>
    private static string Digest(JObject s,JObject b){ using(SHA256 sh=SHA256.Create()){ return string.Concat(sh.ComputeHash(new UTF8Encoding(false,true).GetBytes("LCWIMPORT1\n"+s.ToString(Formatting.None)+"\n"+b.ToString(Formatting.None))).Select(x=>x.ToString("x2"))); } }
    /// <summary>
    /// An existing file is accepted only if byte-identical, so retrying identical content succeeds
    /// and anything else is JOURNAL_CONFLICT. Since scope carries leaseUntil, a retry after the
    /// deadline moved counts as different. New content is written through to a uniquely named temp
    /// file, flushed, then moved into place, so the target holds either nothing or the whole
    /// record. The finally block clears the buffer and removes any leftover temp file.
    /// </summary>
    private void Durable(string path,JObject doc){ byte[] next=new UTF8Encoding(false,true).GetBytes(doc.ToString(Formatting.None)); if(next.Length>MaxRecord) throw new IOException("JOURNAL_LIMIT"); if(File.Exists(path)){ if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("JOURNAL_REPARSE"); if(new FileInfo(path).Length>MaxRecord) throw new IOException("JOURNAL_LIMIT"); byte[] existing=File.ReadAllBytes(path); bool same=existing.Length==next.Length; for(int i=0;same&&i<next.Length;i++)same=existing[i]==next[i]; if(!same) throw new IOException("JOURNAL_CONFLICT"); return; } string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try{ using(FileStream fs=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){ fs.Write(next,0,next.Length); fs.Flush(true); } SafeDirectory(); File.Move(tmp,path); } finally{ Array.Clear(next,0,next.Length); if(File.Exists(tmp)) File.Delete(tmp); } }
    /// <summary>
    /// The 16-file cap counts every .import in the root and is checked only for a new id, so
    /// restaging an existing id works even when the cap is reached.
    /// </summary>
    public void Stage(AuthorityView a,JObject request){ string id=(string)request["requestId"]; string path=PathFor(a,id,".import"); if(!File.Exists(path) && Directory.GetFiles(root,"*.import",SearchOption.TopDirectoryOnly).Length>=16) throw new IOException("JOURNAL_FULL"); JObject s=Scope(a); Durable(path,new JObject{{"format","LCWIMPORT1"},{"scope",s},{"request",request},{"payloadHash",Digest(s,request)}}); }
    /// <summary>
    /// Requires the staged .import first, which enforces Stage before Receipt.
    /// </summary>
    public void Receipt(AuthorityView a,JObject ack){ string id=(string)ack["requestId"]; string pending=PathFor(a,id,".import"); if(!File.Exists(pending)) throw new IOException("JOURNAL_PENDING_REQUIRED"); Durable(PathFor(a,id,".receipt"),new JObject{{"format","LCWIMPORTACK1"},{"scope",Scope(a)},{"ack",ack}}); }
    /// <summary>
    /// Requires the receipt. The .complete marker is written before the .import is deleted, so a
    /// crash between the two leaves both files present.
    /// </summary>
    public void Completed(AuthorityView a,string request){ string p=PathFor(a,request,".receipt"); if(!File.Exists(p)) throw new IOException("JOURNAL_RECEIPT_REQUIRED"); Durable(PathFor(a,request,".complete"),new JObject{{"format","LCWIMPORTDONE1"},{"scope",Scope(a)},{"requestId",request}}); string pending=PathFor(a,request,".import"); if(File.Exists(pending)) File.Delete(pending); }
    public JObject Restore(AuthorityView a,string request){
      // Only .import is read; after Completed deletes it, the attribute lookup throws. Deadlines
      // are checked on the stored scope, while the eight identity fields must equal the live
      // scope; leaving the deadlines out of that comparison lets a renewed lease still match. The
      // hash is recomputed from the stored scope, as at Stage, and a deep clone is returned.
      string p=PathFor(a,request,".import"); if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new IOException("JOURNAL_REPARSE"); FileInfo info=new FileInfo(p); if(info.Length>MaxRecord) throw new IOException("JOURNAL_LIMIT"); string text=File.ReadAllText(p,new UTF8Encoding(false,true)); JObject doc=ControlHttp.StrictObject(text); JObject scope=doc["scope"] as JObject; if(doc.Properties().Count()!=4 || (string)doc["format"]!="LCWIMPORT1" || scope==null || (long)scope["leaseUntil"]<=now() || (long)scope["sessionUntil"]<=now()) throw new IOException("JOURNAL_STALE"); JObject live=Scope(a); foreach(string f in new[]{"account","map","boot","epoch","mapHash","game","sessionHash","fence"}) if(!JToken.DeepEquals(scope[f],live[f])) throw new IOException("JOURNAL_SCOPE"); JObject body=doc["request"] as JObject; if(body==null || (string)body["requestId"]!=request || (string)doc["payloadHash"]!=Digest(scope,body)) throw new IOException("JOURNAL_INPUT"); return (JObject)body.DeepClone();
    }
  }

  /// <summary>
  /// Types are matched by full name through reflection rather than by compile-time references.
  /// </summary>
  public sealed class FixedNativeOps : IGameNativeOps {
    private readonly Assembly plugin; private readonly Func<object[]> args; private readonly Func<bool> admission; private readonly Func<bool> block; private readonly string account;
    public FixedNativeOps(Assembly loadedPlugin,Func<object[]> ownerArgs,Func<bool> existingAdmission,Func<bool> blockWriters,string canonicalAccount){plugin=loadedPlugin;args=ownerArgs;admission=existingAdmission;block=blockWriters;account=canonicalAccount;}
    private object[] Args(){
      // On every call: the assembly name must match, and there must be exactly four arguments, all
      // of the first one's exact type. Through the implicit string conversion, the first must be
      // MJSY, the second the canonical account and the fourth empty; the third is not checked.
      if(plugin==null || plugin.GetName().Name!="M16ToolJNPlugin") throw new InvalidOperationException();
      object[] a=args(); if(a==null || a.Length!=4 || a[0]==null) throw new InvalidOperationException();
      Type str=a[0].GetType(); if(str.FullName!="Cirnix.JassNative.JassAPI.JassStringArg") throw new InvalidOperationException();
      foreach(object x in a) if(x==null||x.GetType()!=str) throw new InvalidOperationException();
      MethodInfo implicitString=str.GetMethod("op_Implicit",BindingFlags.Public|BindingFlags.Static,null,new Type[]{str},null);
      if(implicitString==null||implicitString.ReturnType!=typeof(string))throw new InvalidOperationException();
      if((string)implicitString.Invoke(null,new object[]{a[0]})!="MJSY" || (string)implicitString.Invoke(null,new object[]{a[1]})!=account || (string)implicitString.Invoke(null,new object[]{a[3]})!="") throw new InvalidOperationException("NATIVE_SCOPE");
      return a;
    }
    /// <summary>
    /// StringArg and IntegerArg convert through the plugin type's implicit operator and require it
    /// to return exactly t.
    /// </summary>
    private object StringArg(string s,Type t){ MethodInfo m=t.GetMethod("op_Implicit",BindingFlags.Public|BindingFlags.Static,null,new Type[]{typeof(string)},null); if(m==null||m.ReturnType!=t)throw new InvalidOperationException(); return m.Invoke(null,new object[]{s}); }
    private object IntegerArg(int n,Type t){ MethodInfo m=t.GetMethod("op_Implicit",BindingFlags.Public|BindingFlags.Static,null,new Type[]{typeof(int)},null); if(m==null||m.ReturnType!=t)throw new InvalidOperationException(); return m.Invoke(null,new object[]{n}); }
    /// <summary>
    /// Overloads are resolved from the arguments' exact runtime types. Exceptions thrown by the
    /// target arrive wrapped in TargetInvocationException.
    /// </summary>
    private object Call(string method,object[] a){ Type owner=plugin.GetType("M16ToolJNPlugin.PrivateScoreManage",false); if(owner==null)throw new InvalidOperationException(); Type[] types=Array.ConvertAll(a,x=>x.GetType()); MethodInfo m=owner.GetMethod(method,BindingFlags.NonPublic|BindingFlags.Static,null,types,null); if(m==null)throw new InvalidOperationException(); return m.Invoke(null,a); }
    /// <summary>
    /// Accepts only a JassInteger result, checked by full name, and unwraps it through its implicit
    /// int conversion.
    /// </summary>
    private int Int(object o){ if(o==null||o.GetType().FullName!="Cirnix.JassNative.JassAPI.JassInteger") throw new InvalidOperationException(); MethodInfo m=o.GetType().GetMethod("op_Implicit",BindingFlags.Public|BindingFlags.Static,null,new Type[]{o.GetType()},null); if(m==null||m.ReturnType!=typeof(int))throw new InvalidOperationException(); return (int)m.Invoke(null,new object[]{o}); }
    /// <summary>
    /// A missing delegate counts as not ready and not blocking.
    /// </summary>
    public bool AdmissionReady(){return admission!=null&&admission();} public bool BlockLegacyWriters(){return block!=null&&block();}
    /// <summary>
    /// Init and Save pass the owner arguments as first, third, second, fourth, while Get and Set
    /// pass only the account argument plus the key.
    /// </summary>
    public int PrivateInit(){object[] a=Args(); return Int(Call("ObjectScorePrivateInit",new object[]{a[0],a[2],a[1],a[3]}));}
    public int PrivateGet(string key){object[] a=Args(); return Int(Call("ObjectScorePrivateGet",new object[]{a[1],StringArg(key,a[0].GetType())}));}
    /// <summary>
    /// JassInteger is looked up in the assembly that defines the string argument type.
    /// </summary>
    public void PrivateSet(string key,int value){object[] a=Args(); Type intType=a[0].GetType().Assembly.GetType("Cirnix.JassNative.JassAPI.JassInteger",false); if(intType==null)throw new InvalidOperationException(); Call("ObjectScorePrivateSet",new object[]{a[1],StringArg(key,a[0].GetType()),IntegerArg(value,intType)});}
    public void PrivateSave(){object[] a=Args(); Call("ObjectScorePrivateSave",new object[]{a[0],a[2],a[1],a[3]});}
    /// <summary>
    /// The four arguments are passed in their original order.
    /// </summary>
    public CaptureResult CaptureInit2(){object[] a=Args(); return FixedInit2.Invoke(plugin,a[0],a[1],a[2],a[3]);}
  }
}
