// Stand-in for the game's JassNative plug-in framework (assembly Cirnix.JassNative): the plug-in
// interfaces its loader calls and the JASS value types that natives take and return.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Cirnix.JassNative.Runtime.Plugin {
    public interface IPlugin { void Initialize(); void OnGameLoad(); void OnProgramExit(); }
    public interface IMapPlugin { void OnMapLoad(); void OnMapEnd(); }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequiresAttribute : Attribute { public readonly Type Plugin; public RequiresAttribute(Type plugin) { Plugin = plugin; } }
}

namespace Cirnix.JassNative.JassAPI {
    public sealed class JassAPIPlugin { }
    static class JassText {
        // A JASS string is a pointer to NUL-terminated UTF-8 text; the game keeps it for the run.
        internal static IntPtr From(string s) {
            if (s == null) return IntPtr.Zero;
            byte[] b = Encoding.UTF8.GetBytes(s + "\0"); IntPtr p = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, p, b.Length); return p;
        }
        internal static string To(IntPtr p) {
            if (p == IntPtr.Zero) return null;
            int n = 0; while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n]; Marshal.Copy(p, b, 0, n); return Encoding.UTF8.GetString(b);
        }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct JassStringArg {
        public IntPtr Pointer;
        public static implicit operator JassStringArg(string s) { return new JassStringArg { Pointer = JassText.From(s) }; }
        public static implicit operator string(JassStringArg s) { return JassText.To(s.Pointer); }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct JassStringRet {
        public IntPtr Pointer;
        public static implicit operator JassStringRet(string s) { return new JassStringRet { Pointer = JassText.From(s) }; }
        public static implicit operator string(JassStringRet s) { return JassText.To(s.Pointer); }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct JassInteger {
        public int Value;
        public static implicit operator JassInteger(int n) { return new JassInteger { Value = n }; }
        public static implicit operator int(JassInteger n) { return n.Value; }
    }
}
