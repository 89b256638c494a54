using System;
using System.Reflection;

namespace GARVOVEL.IdentityIntegration {
    public sealed class CaptureResult : IDisposable {
        public string Status, Raw; public int NativeResult;
        public void Dispose(){ Raw=null; }
    }
    public static class FixedInit2 {
        /// <summary>
        /// Calls the plugin's ObjectScorePrivateInit2 in the order map, secret, user, character, as PrivateInit does,
        /// and hands on the JSON object text it returns.
        /// </summary>
        public static CaptureResult Invoke(Assembly plugin,object map,object user,object secret,object character){
            object returned;
            try{ object[] a={map,secret,user,character}; Type owner=plugin.GetType("M16ToolJNPlugin.PrivateScoreManage",false); MethodInfo m=owner==null?null:owner.GetMethod("ObjectScorePrivateInit2",BindingFlags.NonPublic|BindingFlags.Static,null,Array.ConvertAll(a,x=>x.GetType()),null); if(m==null)return new CaptureResult{Status="NATIVE_FAILED",NativeResult=1}; returned=m.Invoke(null,a); }
            catch(Exception){ return new CaptureResult{Status="NATIVE_FAILED",NativeResult=1}; }
            MethodInfo text=returned==null?null:returned.GetType().GetMethod("op_Implicit",BindingFlags.Public|BindingFlags.Static,null,new Type[]{returned.GetType()},null);
            string raw=text!=null&&text.ReturnType==typeof(string)?(string)text.Invoke(null,new object[]{returned}):null;
            if(raw==null||!raw.StartsWith("{",StringComparison.Ordinal))return new CaptureResult{Status="INIT_FAILED",NativeResult=2};
            return new CaptureResult{Status="CAPTURED",Raw=raw};
        }
    }
}
