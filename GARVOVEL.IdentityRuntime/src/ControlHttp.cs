/*
 * Posts JSON bodies to a fixed set of control routes and returns a small reply, enforcing
 * per-route rules on admission headers and bearer tokens before sending. Post encodes the body
 * strictly as UTF-8, caps request and response sizes, and applies its own 15-second deadline
 * linked to the caller's token. Successful replies are parsed through StrictObject, which rejects
 * duplicate keys, comments, trailing content and non-object roots. Only a 200, or a 409 from
 * Acquire, yields parsed content; any other status comes back as a bare status code. Diagnostics
 * are recorded for every route except Release.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Net.Http; using System.Text;
using System.Threading; using System.Threading.Tasks; using Newtonsoft.Json; using Newtonsoft.Json.Linq;

namespace GARVOVEL.IdentityRuntime {
/// <summary>
/// Status is always set, Json only on a 200 reply, and Code only on an Acquire 409 whose body
/// matches the expected conflict shape.
/// </summary>
public sealed class ControlReply { public int Status; public JObject Json; public string Code; }
public sealed class ControlHttp : IControlHttp, IDisposable {
    /// <summary>
    /// The origin is read on every request, so changing the environment variable affects later
    /// calls.
    /// </summary>
    private static string Origin{get{return Environment.GetEnvironmentVariable("GARVOVEL_CONTROL_ORIGIN")??"https://cloud-control.example";}}
    private readonly HttpClient client;
    /// <summary>
    /// Redirects, cookies and ambient credentials are all disabled, so only the headers Post sets
    /// are sent.
    /// </summary>
    public ControlHttp():this(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false,Credentials=null}){}
    /// <summary>
    /// The client timeout is disabled because Post applies its own 15-second limit to each request,
    /// including the body read.
    /// </summary>
    internal ControlHttp(HttpMessageHandler handler){client=new HttpClient(handler);client.Timeout=Timeout.InfiniteTimeSpan;}
    private static string Path(ControlRoute route){switch(route){case ControlRoute.Challenge:return"/cloud/v1/challenge";case ControlRoute.Session:return"/cloud/v1/session";case ControlRoute.Acquire:return"/cloud/v1/lease/acquire";case ControlRoute.Renew:return"/cloud/v1/lease/renew";case ControlRoute.Import:return"/cloud/v1/import";case ControlRoute.Release:return"/cloud/v1/lease/release";default:throw new InvalidOperationException();}}
    public async Task<ControlReply> Post(ControlRoute route,JObject body,string bearer,CancellationToken cancel,RouteIdentity admission=null){
        bool traced=route!=ControlRoute.Release;
        if(traced){RuntimeDiagnostic.Step(3,1);RuntimeDiagnostic.Http((int)route+1,0);}
        if(body==null)throw new InvalidOperationException("INPUT");
        // The strict encoder throws on unpaired surrogates instead of silently substituting
        // characters.
        byte[] bytes=new UTF8Encoding(false,true).GetBytes(body.ToString(Formatting.None));
        if(bytes.Length>1048576)throw new InvalidOperationException("LIMIT");
        using(var time=CancellationTokenSource.CreateLinkedTokenSource(cancel)){
            time.CancelAfter(15000);
            using(var request=new HttpRequestMessage(HttpMethod.Post,Origin+Path(route))){
                request.Content=new ByteArrayContent(bytes);request.Content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");request.Content.Headers.ContentType.CharSet="utf-8";
                // Only Challenge carries admission headers, and only when the admission's account
                // equals the body's account field. The battle tag is percent-escaped so it is safe
                // to place in a header.
                if(route==ControlRoute.Challenge){if(admission==null||(string)body["account"]!=admission.Account)throw new InvalidOperationException("ADMISSION_REQUIRED");request.Headers.Add("X-GARVOVEL-Map-MD5",admission.ApprovedMd5);request.Headers.Add("X-GARVOVEL-Battletag",Uri.EscapeDataString(admission.OriginalBattleTag));}
                else if(admission!=null)throw new InvalidOperationException("ADMISSION_SCOPE");
                // Token format is checked before the route rules below, so a malformed token
                // reports TOKEN even on Challenge or Session.
                if(bearer!=null){if(!Token(bearer))throw new InvalidOperationException("TOKEN");request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",bearer);}
                if((route==ControlRoute.Challenge||route==ControlRoute.Session)&&bearer!=null)throw new InvalidOperationException("TOKEN_SCOPE");
                // Challenge and Session must be sent without a bearer, and every other route
                // requires one.
                if(route!=ControlRoute.Challenge&&route!=ControlRoute.Session&&bearer==null)throw new InvalidOperationException("TOKEN_REQUIRED");
                try{
                    try{
                        HttpResponseMessage response;
                        if(traced)RuntimeDiagnostic.Step(3,2);
                        response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,time.Token).ConfigureAwait(false);
                        using(response){
                            int status=(int)response.StatusCode;
                            if(traced){RuntimeDiagnostic.Step(3,3);RuntimeDiagnostic.Http((int)route+1,status);}
                            bool conflict=route==ControlRoute.Acquire&&status==409;
                            if(status!=200&&!conflict)return new ControlReply{Status=status};
                            // An Acquire 409 body is capped at 256 bytes and a 200 body at 16384.
                            int max=conflict?256:16384;
                            var length=response.Content.Headers.ContentLength;
                            // A declared length over the cap fails early. The loop below still
                            // counts bytes, since the header may be missing or wrong.
                            if(length>max&&length.HasValue)throw new InvalidOperationException("RESPONSE_LIMIT");
                            if(traced)RuntimeDiagnostic.Step(3,4);
                            using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using(var copy=new MemoryStream()){
                                var buffer=new byte[2048];
                                int n;
                                while((n=await stream.ReadAsync(buffer,0,buffer.Length,time.Token).ConfigureAwait(false))>0){if(copy.Length+n>max)throw new InvalidOperationException("RESPONSE_LIMIT");copy.Write(buffer,0,n);}
                                time.Token.ThrowIfCancellationRequested();
                                string raw=new UTF8Encoding(false,true).GetString(copy.ToArray());
                                if(traced)RuntimeDiagnostic.Step(3,5);
                                JObject json=StrictObject(raw);
                                // The code is kept only for exactly two members, ok false and code
                                // ACTIVE_OTHER_GAME. Any other 409 body yields a null Code.
                                if(conflict)return new ControlReply{Status=status,Code=json.Count==2&&json["ok"]!=null&&json["ok"].Type==JTokenType.Boolean&&!(bool)json["ok"]&&json["code"]!=null&&json["code"].Type==JTokenType.String&&(string)json["code"]=="ACTIVE_OTHER_GAME"?"ACTIVE_OTHER_GAME":null};
                                return new ControlReply{Status=status,Json=json};
                            }
                        }
                    }catch(Exception ex){if(traced&&!cancel.IsCancellationRequested)RuntimeDiagnostic.Failure(3,ex);throw;}
                }finally{Array.Clear(bytes,0,bytes.Length);}
            }
        }
    }
    /// <summary>
    /// Accepts the prefix clw2_ followed by lowercase hex. The 69-character total minus the
    /// 5-character prefix leaves exactly 64 hex digits, and uppercase digits are rejected.
    /// </summary>
    internal static bool Token(string token){if(token==null||token.Length!=69||!token.StartsWith("clw2_",StringComparison.Ordinal))return false;for(int i=5;i<token.Length;i++)if((token[i]<'0'||token[i]>'9')&&(token[i]<'a'||token[i]>'f'))return false;return true;}
    internal static JObject StrictObject(string raw){
        // An empty string or a leading byte-order mark is rejected before any parsing.
        if(raw.Length==0||raw[0]==0xFEFF)throw new InvalidOperationException("JSON");
        // The first pass only validates. It keeps one ordinal key set per open object and sets
        // done when the root object closes at depth 0.
        using(var scan=new JsonTextReader(new StringReader(raw))){scan.MaxDepth=16;scan.DateParseHandling=DateParseHandling.None;var keys=new Stack<HashSet<string>>();bool done=false;
            while(scan.Read()){if(done)throw new InvalidOperationException("JSON_TRAILING");if(scan.TokenType==JsonToken.Comment)throw new InvalidOperationException("JSON_COMMENT");if(scan.TokenType==JsonToken.StartObject)keys.Push(new HashSet<string>(StringComparer.Ordinal));
                if(scan.TokenType==JsonToken.PropertyName&&!keys.Peek().Add((string)scan.Value))throw new InvalidOperationException("JSON_DUPLICATE");
                if(scan.TokenType==JsonToken.EndObject){keys.Pop();if(scan.Depth==0)done=true;}}
            // A root that is an array or a scalar never sets done, so it fails here, as does
            // truncated input.
            if(!done||keys.Count!=0)throw new InvalidOperationException("JSON_OBJECT");}
        // The second pass builds the object with the same depth and date settings, so date-like
        // strings remain plain strings.
        using(var typed=new JsonTextReader(new StringReader(raw))){typed.MaxDepth=16;typed.DateParseHandling=DateParseHandling.None;return JObject.Load(typed);}
    }
    /// <summary>
    /// Disposing the client also disposes the handler that was passed to it.
    /// </summary>
    public void Dispose(){client.Dispose();}
}
}
