/*
 * Connects to an MCP server with JSON-RPC 2.0 messages sent by HTTP POST, lists its tools, calls
 * them, and wraps each tool as a GemmaTool whose handler forwards to CallAsync. Every request goes
 * through request, which assigns an id; send, which adds the token and session headers and retries
 * once after a 401; and find, which picks the matching answer out of a plain JSON body or an
 * event-stream body. The token, its expiry, the session id, the cached token endpoint and the id
 * counter are shared by all calls. ConnectAsync sends initialize before the client is returned, so
 * later calls run on an initialized session.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace BrateNex;

/// <summary>MCP client speaking the Streamable HTTP transport (2025-06-18): JSON-RPC 2.0
/// over HTTP POST, with password-grant OAuth when a user name is given.</summary>
public sealed class McpClient(Uri endpoint,string user,string password) : IDisposable
{
    const string protocol="2025-06-18";
    /// <summary>
    /// CallAsync output longer than this is cut. A 7000-character result keeps its first 6000
    /// characters plus a notice.
    /// </summary>
    const int result_characters=6000;
    const int description_characters=220;
    const int parameter_characters=110;
    /// <summary>
    /// Lets readable re-serialize JSON without escaping non-ASCII letters or HTML-sensitive
    /// characters.
    /// </summary>
    static readonly JsonSerializerOptions relaxed=new(){Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping};
    /// <summary>
    /// The same client and its 90-second timeout serve MCP posts, token requests and metadata
    /// discovery.
    /// </summary>
    readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(90)};
    /// <summary>
    /// Lets only one token request run at a time.
    /// </summary>
    readonly SemaphoreSlim auth_gate=new(1,1);
    readonly Uri endpoint=endpoint;
    readonly string user=user;
    readonly string password=password;
    string? token;
    /// <summary>
    /// Learned from a response header and sent back on every later request.
    /// </summary>
    string? session;
    string? token_endpoint;
    DateTime expires;
    /// <summary>
    /// Incremented atomically, so ids start at 1 and stay unique across concurrent requests.
    /// </summary>
    int next_id;

    public string Name{get;private set;}="";
    public string Instructions{get;private set;}="";

    public static async Task<McpClient> ConnectAsync(string url,string user,string password,CancellationToken cancel=default)
    {
        // A relative URL or a scheme other than http or https fails here, before any network use.
        if(!Uri.TryCreate(url.Trim(),UriKind.Absolute,out Uri? endpoint)||(endpoint.Scheme!="http"&&endpoint.Scheme!="https")) throw new InvalidOperationException("Neplatná adresa serveru");
        // The user name is trimmed but the password is not. An empty user name turns authorization
        // off.
        McpClient client=new(endpoint,user.Trim(),password);
        try
        {
            JsonNode? result=await client.request("initialize",new JsonObject{["protocolVersion"]=protocol,["capabilities"]=new JsonObject(),["clientInfo"]=new JsonObject{["name"]="HELIBOT",["version"]=AppInfo.Version}},cancel);
            // Falls back to the endpoint host when the server reports no name.
            client.Name=result?["serverInfo"]?["name"]?.ToString()??endpoint.Host;
            client.Instructions=result?["instructions"]?.ToString()??"";
            // Sent only after initialize succeeds. It has no id, so the response body is read but
            // never matched.
            await client.notify("notifications/initialized",cancel);
            return client;
        }
        catch
        {
            // A failed handshake disposes the client so its HttpClient and semaphore are not left
            // open.
            client.Dispose();
            throw;
        }
    }

    public async Task<List<McpTool>> ListToolsAsync(CancellationToken cancel=default)
    {
        List<McpTool> tools=new();
        string? cursor=null;
        do
        {
            // The first page is requested without a cursor. The loop ends when nextCursor is
            // missing or empty.
            JsonNode? result=await request("tools/list",cursor==null?new JsonObject():new JsonObject{["cursor"]=cursor},cancel);
            JsonArray list=result?["tools"]?.AsArray()??new JsonArray();
            foreach(JsonNode? item in list)
            {
                string? name=item?["name"]?.ToString();
                // Entries without a name are skipped rather than failing the whole list.
                if(string.IsNullOrEmpty(name)) continue;
                JsonNode? annotations=item!["annotations"];
                // The title falls back to annotations.title. A missing inputSchema becomes an
                // empty object, and a missing readOnlyHint means false.
                tools.Add(new McpTool(name,item["title"]?.ToString()??annotations?["title"]?.ToString()??"",item["description"]?.ToString()??"",item["inputSchema"] as JsonObject??new JsonObject(),annotations?["readOnlyHint"]?.GetValue<bool>()??false));
            }
            cursor=result?["nextCursor"]?.ToString();
        }while(!string.IsNullOrEmpty(cursor));
        return tools;
    }

    /// <summary>Calls a tool and returns its result as plain text.</summary>
    public async Task<string> CallAsync(string name,JsonObject arguments,CancellationToken cancel)
    {
        JsonNode? result=await request("tools/call",new JsonObject{["name"]=name,["arguments"]=arguments},cancel);
        StringBuilder text=new();
        foreach(JsonNode? block in result?["content"]?.AsArray()??new JsonArray())
        {
            if(text.Length>0) text.Append('\n');
            text.Append(block?["type"]?.ToString() switch
            {
                "text"=>readable(block["text"]?.ToString()??""),
                "resource"=>block["resource"]?["text"]?.ToString()??$"[soubor {block["resource"]?["uri"]}]",
                "image"=>"[obrázek]",
                _=>block?.ToJsonString()??""
            });
        }
        // structuredContent is used only when the content blocks produced no text at all.
        if(text.Length==0&&result?["structuredContent"] is {} data) text.Append(data.ToJsonString());
        string output=text.ToString();
        if(output.Length>result_characters) output=output[..result_characters]+"\n… (výsledek zkrácen, upřesněte dotaz pomocí select, filter nebo top)";
        // The Error prefix is added after truncation, so it does not count toward the limit.
        return result?["isError"]?.GetValue<bool>()==true?"Error: "+output:output;
    }

    /// <summary>Builds the Gemma prompt tool that runs an MCP tool on the server.</summary>
    public GemmaTool ToTool(McpTool tool)
    {
        JsonObject properties=tool.Schema["properties"] as JsonObject??new JsonObject();
        JsonArray required=tool.Schema["required"] as JsonArray??new JsonArray();
        HashSet<string?> requiredSet=required.Select(node=>node?.ToString()).ToHashSet();
        // Remembers which parameters are really arrays or objects, so the handler can turn the
        // strings it receives back into JSON.
        Dictionary<string,string> structured=new();
        GemmaTool gemma=new(tool.Name,shorten(tool.Description,description_characters)){DisplayName=display(tool)};
        foreach(KeyValuePair<string,JsonNode?> property in properties)
        {
            // For a type union the first non-null entry wins: ["null","integer"] gives integer. A
            // missing type is treated as string.
            string type=property.Value?["type"] switch
            {
                JsonArray union=>union.Select(t=>t?.ToString()).FirstOrDefault(t=>t!=null&&t!="null")??"string",
                {} one=>one.ToString(),
                null=>"string"
            };
            string description=shorten(property.Value?["description"]?.ToString()??"",parameter_characters);
            // Array and object parameters are offered as strings with a note. A description of
            // "Fields" becomes "Fields (JSON array)".
            if(type=="array"||type=="object")
            {
                structured[property.Key]=type;
                description=$"{description} (JSON {(type=="array"?"array":"object")})".Trim();
                type="string";
            }
            gemma.Parameter(property.Key,type,description,requiredSet.Contains(property.Key));
        }
        return gemma.HandleAsync(async(arguments,call)=>
        {
            JsonObject clean=new();
            foreach(KeyValuePair<string,JsonNode?> kv in arguments)
            {
                JsonNode? value=kv.Value;
                // Only string values of structured parameters are parsed. Other values are
                // deep-cloned, because a JsonNode cannot be attached to a second parent.
                if(structured.TryGetValue(kv.Key,out string? kind)&&value is JsonValue jv&&jv.TryGetValue(out string? raw))
                    value=parse(raw,kind);
                else value=value?.DeepClone();
                clean[kv.Key]=value;
            }
            // The tool call is not tied to any caller cancellation token.
            return await CallAsync(tool.Name,clean,CancellationToken.None);
        });
    }

    static string readable(string text)
    {
        // Servers return structured data as escaped JSON inside a text block; show it unescaped.
        string trimmed=text.TrimStart();
        // Only text that starts with { or [ after leading whitespace is re-serialized. If parsing
        // fails, the text is returned unchanged.
        if(!trimmed.StartsWith('{')&&!trimmed.StartsWith('[')) return text;
        try{return JsonNode.Parse(text)?.ToJsonString(relaxed)??text;}catch{return text;}
    }

    static JsonNode parse(string raw,string kind)
    {
        // Valid JSON is used as is. Otherwise an array parameter is split on commas ("a, b,,c"
        // gives ["a","b","c"]), and any other kind becomes the raw string.
        try{return JsonNode.Parse(raw)!;}
        catch
        {
            if(kind!="array") return JsonValue.Create(raw)!;
            JsonArray list=new();
            foreach(string part in raw.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)) list.Add(JsonValue.Create(part)!);
            return list;
        }
    }

    static string display(McpTool tool)
    {
        if(tool.Title.Length>0) return tool.Title;
        // Without a title, "list_open_orders" becomes "List open orders". A name made only of
        // underscores is returned unchanged.
        string[] words=tool.Name.Split('_',StringSplitOptions.RemoveEmptyEntries);
        string readable=string.Join(' ',words);
        return readable.Length==0?tool.Name:char.ToUpper(readable[0],System.Globalization.CultureInfo.InvariantCulture)+readable[1..];
    }

    static string shorten(string text,int limit)
    {
        // Collapses all whitespace runs to single spaces before measuring.
        text=string.Join(' ',text.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries));
        if(text.Length<=limit) return text;
        // Cuts after the last ". " found at or before position limit, but only if that sentence
        // end lies beyond a third of the limit. With a limit of 220, a period at 150 is kept; a
        // period at 50 leads to a hard cut at 220 plus an ellipsis.
        int sentence=text.LastIndexOf(". ",limit,StringComparison.Ordinal);
        return sentence>limit/3?text[..(sentence+1)]:text[..limit].TrimEnd()+"…";
    }

    async Task<JsonNode?> request(string method,JsonObject parameters,CancellationToken cancel)
    {
        int id=Interlocked.Increment(ref next_id);
        JsonObject message=new(){["jsonrpc"]="2.0",["id"]=id,["method"]=method,["params"]=parameters};
        string body=await send(message,cancel);
        // A body with no answer carrying this id is treated as no reply. A JSON-RPC error object
        // becomes an exception carrying its message.
        JsonNode? answer=find(body,id);
        if(answer==null) throw new InvalidOperationException("Server neodpověděl na "+method);
        JsonNode? error=answer["error"];
        if(error!=null) throw new InvalidOperationException(error["message"]?.ToString()??error.ToJsonString());
        return answer["result"];
    }

    async Task notify(string method,CancellationToken cancel)
    {
        await send(new JsonObject{["jsonrpc"]="2.0",["method"]=method},cancel);
    }

    async Task<string> send(JsonObject message,CancellationToken cancel)
    {
        // Runs at most twice. A 401 on the first attempt with a user name forces a fresh token; a
        // second 401 throws.
        for(int attempt=0;;attempt++)
        {
            await authorize(attempt>0,cancel);
            using HttpRequestMessage request=new(HttpMethod.Post,endpoint)
            {
                Content=new StringContent(message.ToJsonString(),Encoding.UTF8,"application/json")
            };
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Accept.ParseAdd("text/event-stream");
            request.Headers.Add("MCP-Protocol-Version",protocol);
            if(token!=null) request.Headers.Authorization=new("Bearer",token);
            if(session!=null) request.Headers.Add("Mcp-Session-Id",session);
            using HttpResponseMessage response=await http.SendAsync(request,cancel);
            // continue still disposes this request and response through their using declarations.
            if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized&&attempt==0&&user.Length>0) continue;
            if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized) throw new InvalidOperationException("Server odmítl přihlášení (401)");
            if(!response.IsSuccessStatusCode) throw new InvalidOperationException($"Server vrátil {(int)response.StatusCode} {response.ReasonPhrase}");
            // Keeps the previous session id if the header is present but empty.
            if(response.Headers.TryGetValues("Mcp-Session-Id",out IEnumerable<string>? ids)) session=ids.FirstOrDefault()??session;
            return await response.Content.ReadAsStringAsync(cancel);
        }
    }

    static JsonNode? find(string body,int id)
    {
        // Plain JSON answers come as one object; SSE answers as "data:" lines of mixed events.
        IEnumerable<string> messages=body.TrimStart().StartsWith('{')||body.TrimStart().StartsWith('[')
            ? new[]{body}
            : body.Split('\n').Where(line=>line.StartsWith("data:",StringComparison.Ordinal)).Select(line=>line[5..].Trim());
        foreach(string raw in messages)
        {
            JsonNode? parsed;
            // Events that are not valid JSON are skipped.
            try{parsed=JsonNode.Parse(raw);}catch{continue;}
            // A batch array is searched item by item. Ids are compared as JSON text, so the number
            // 5 matches but the string "5" does not.
            foreach(JsonNode? item in parsed is JsonArray array?array.AsEnumerable():new[]{parsed})
                if(item?["id"]?.ToJsonString()==id.ToString(System.Globalization.CultureInfo.InvariantCulture)) return item;
        }
        return null;
    }

    async Task authorize(bool force,CancellationToken cancel)
    {
        // With no user name, requests go out without an Authorization header.
        if(user.Length==0) return;
        if(!force&&token!=null&&DateTime.UtcNow<expires) return;
        await auth_gate.WaitAsync(cancel);
        try
        {
            // Checked again after taking the lock, so callers that waited reuse a token another
            // caller just fetched. force skips the reuse.
            if(!force&&token!=null&&DateTime.UtcNow<expires) return;
            // The token endpoint is looked up once and cached.
            token_endpoint??=await discover(cancel);
            using FormUrlEncodedContent form=new(new Dictionary<string,string>
            {
                ["grant_type"]="password",
                ["username"]=user,
                ["password"]=password
            });
            using HttpResponseMessage response=await http.PostAsync(token_endpoint,form,cancel);
            string body=await response.Content.ReadAsStringAsync(cancel);
            // A 400 or 401 is reported as wrong credentials; any other failure status is reported
            // with its code.
            if(!response.IsSuccessStatusCode) throw new InvalidOperationException(response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized?"Špatné uživatelské jméno nebo heslo":$"Přihlášení selhalo ({(int)response.StatusCode})");
            JsonNode? answer=JsonNode.Parse(body);
            token=answer?["access_token"]?.ToString()??throw new InvalidOperationException("Server nevrátil přístupový token");
            double lifetime=double.TryParse(answer!["expires_in"]?.ToString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double seconds)?seconds:1800;
            // Renews 60 seconds early but never sooner than 30 seconds: expires_in 3600 gives 3540
            // seconds, and 50 gives 30. A missing value counts as 1800.
            expires=DateTime.UtcNow.AddSeconds(Math.Max(30,lifetime-60));
        }
        finally{auth_gate.Release();}
    }

    async Task<string> discover(CancellationToken cancel)
    {
        // Keeps only the scheme, host and port of the endpoint; the path is dropped.
        string origin=endpoint.GetLeftPart(UriPartial.Authority);
        try
        {
            string metadata=await http.GetStringAsync(origin+"/.well-known/oauth-authorization-server",cancel);
            string? found=JsonNode.Parse(metadata)?["token_endpoint"]?.ToString();
            if(!string.IsNullOrEmpty(found)) return found;
        }
        catch(OperationCanceledException) when(cancel.IsCancellationRequested){throw;}
        catch{}
        return origin+"/oauth/token";
    }

    public void Dispose()
    {
        http.Dispose();
        auth_gate.Dispose();
    }
}
