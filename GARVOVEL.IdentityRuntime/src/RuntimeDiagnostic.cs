/*
 * Records the latest runtime progress and the first failure into one small diagnostic snapshot,
 * rewriting the whole snapshot after every accepted change. All state is static and guarded by one
 * lock, and every public entry point checks its arguments, returns silently on bad input and
 * swallows exceptions, so callers can report from anywhere without risk of a throw. Four areas
 * each hold a stage value; Step, Http, NativeResult and Timing update them until Failure or
 * FailureAt latches the failed flag, after which only Timing and Reset still change anything.
 * Reset clears every field, including the latch.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Authentication;
using System.Text;

namespace GARVOVEL.IdentityRuntime
{
    public static class RuntimeDiagnostic
    {
        static readonly object gate = new object();
        static int sequence, plugin, flow, http, native, route, status, nativeResult, failedArea, failedPhase, error, inner, web;
        static bool failed;
        static long timingId;
        static int timingKind, timingMask, pumpMs, initStartMs, initEndMs, cancelMs, initCode;
        static Action<string> sink;
        /// <summary>
        /// The first matching check wins, so a derived type takes the code of the first listed base
        /// it derives from. For example, TaskCanceledException gives 1. Null gives 0 and any
        /// unlisted type gives 11.
        /// </summary>
        static int Kind(Exception e)
        {
            if (e == null) return 0;
            if (e is OperationCanceledException) return 1;
            if (e is HttpRequestException) return 2;
            if (e is WebException) return 3;
            if (e is IOException) return 4;
            if (e is UnauthorizedAccessException) return 5;
            if (e is System.Reflection.TargetInvocationException) return 6;
            if (e is ArgumentException) return 7;
            if (e is InvalidOperationException) return 8;
            if (e is SecurityException) return 9;
            if (e is AuthenticationException) return 10; return 11;
        }
        /// <summary>
        /// Maps areas 1 to 4 to their stage field; any other area reads as 0.
        /// </summary>
        static int Phase(int area) { return area == 1 ? plugin : area == 2 ? flow : area == 3 ? http : area == 4 ? native : 0; }
        /// <summary>
        /// Callers already hold the lock. The text goes to the sink when one is set, otherwise to a
        /// file under local application data, written without a byte order mark. Any I/O error is
        /// dropped.
        /// </summary>
        static void Write()
        {
            try
            {
                string root=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(root)) return;
                string directory=Path.Combine(root,"GARVOVELMapworks","CloudStore","diagnostics");
                string text="LCWD1|589|2\nSEQ|"+sequence+"\nSTAGES|"+plugin+"|"+flow+"|"+http+"|"+native+"\nHTTP|"+route+"|"+status+"\nNATIVE|"+nativeResult+"\nFAIL|"+(failed?1:0)+"|"+failedArea+"|"+failedPhase+"|"+error+"|"+inner+"|"+web+"\nTIMING|"+timingKind+"|"+timingMask+"|"+pumpMs+"|"+initStartMs+"|"+initEndMs+"|"+cancelMs+"|"+initCode+"\nEND\n";
                if (sink != null) { sink(text); return; }
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory,"runtime589r2.diag"),text,new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
        public static void Reset()
        {
            try
            {
                lock(gate)
                {
                    sequence=plugin=flow=http=native=route=status=nativeResult=failedArea=failedPhase=error=inner=web=0;
                    failed=false;
                    timingId=0; timingKind=timingMask=pumpMs=initStartMs=initEndMs=cancelMs=initCode=0;
                    Write();
                }
            }
            catch (Exception) { }
        }
        public static void Step(int area,int value)
        {
            try
            {
                // Repeating the current value is ignored, so the sequence counts only real
                // changes.
                if(area<1||area>4||value<1||value>99)return;
                lock(gate)
                {
                    if(failed||Phase(area)==value)return;
                    if(area==1)plugin=value; else if(area==2)flow=value; else if(area==3)http=value; else native=value;
                    ++sequence; Write();
                }
            }
            catch (Exception) { }
        }
        public static void Http(int routeId,int code)
        {
            try
            {
                // Code 0 is accepted alongside HTTP statuses 100 to 599, so 404 passes and 99 is
                // ignored.
                if(routeId<1||routeId>5||(code!=0&&(code<100||code>599)))return;
                lock(gate)
                {
                    if(failed)return;
                    route=routeId; status=code; ++sequence; Write();
                }
            }
            catch (Exception) { }
        }
        public static void NativeResult(int code)
        {
            try
            {
                if(code<1||code>9)return;
                lock(gate)
                {
                    if(failed)return;
                    nativeResult=code;++sequence;Write();
                }
            }
            catch (Exception) { }
        }
        public static void Timing(long id,int kind,int stage,int ms,int code)
        {
            try
            {
                if(id<1||kind<1||kind>4||stage<1||stage>5||ms<0||ms>120000||code<0||code>3)return;
                lock(gate)
                {
                    // Stage 1 opens a new record only for an id greater than the last one and
                    // clears the previous times. Later stages must match both that id and kind.
                    if(stage==1)
                    {
                        if(!(id>timingId))return;
                        timingId=id;timingKind=kind;
                        timingMask=pumpMs=initStartMs=initEndMs=cancelMs=initCode=0;
                    }
                    else if(id!=timingId||kind!=timingKind)return;
                    // Each stage sets one bit; stages 1 and 2 give a mask of 3.
                    timingMask|=1<<(stage-1);
                    if(stage==2)pumpMs=ms;else if(stage==3)initStartMs=ms;
                    else if(stage==4){initEndMs=ms;initCode=code;}else if(stage==5)cancelMs=ms;
                    ++sequence;Write();
                }
            }
            catch (Exception) { }
        }
        public static void FailureAt(int area,int phase,Exception exception)
        {
            try
            {
                if(area<1||area>4||phase<1||phase>99)return;
                lock(gate)
                {
                    if(!failed)
                    {
                        // The phase is stored in the area's stage field first so that Failure
                        // reads it back as failedPhase.
                        if(area==1)plugin=phase;else if(area==2)flow=phase;
                        else if(area==3)http=phase;else native=phase;
                        Failure(area,exception);
                    }
                }
            }
            catch (Exception) { }
        }
        public static void Failure(int area,Exception exception)
        {
            try
            {
                if(area<1||area>4)return;
                lock(gate)
                {
                    // Only the first failure is kept until Reset.
                    if(failed)return;
                    failed=true;failedArea=area;failedPhase=Phase(area);error=Kind(exception);
                    Exception e=exception==null?null:exception.InnerException;
                    inner=Kind(e);
                    // Searches at most four levels of inner exceptions for a WebException. Its
                    // status is stored plus one, so 0 means none; a status of 2 is stored as 3.
                    for(int i=0;i<4&&e!=null;++i,e=e.InnerException)
                    {
                        WebException w=e as WebException;
                        if(w!=null){int code=(int)w.Status;if(code>=0&&code<=20)web=code+1;break;}
                    }
                    // A WebException passed directly is checked after the inner search, so its
                    // status replaces any found there.
                    WebException direct=exception as WebException;
                    if(direct!=null){int code=(int)direct.Status;if(code>=0&&code<=20)web=code+1;}
                    ++sequence;Write();
                }
            }
            catch (Exception) { }
        }
    }
}
