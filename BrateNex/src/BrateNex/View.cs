/*
 * Holds the state the UI binds to: a fixed accelerator description record, a device status card,
 * entries for network servers and MCP servers, and a Session that gathers every setting and
 * collection. Every class derives from Observable. Setters write their field through Set, then
 * pass to Raise the names of computed properties that read that field, so bindings on derived text
 * and flags are told as well. Computed properties keep no state of their own. They are rebuilt
 * from the backing fields, the collections or OfficeApps on each read.
 */
using System.Collections.ObjectModel;

namespace BrateNex;

// ------------------------------------------------------------------- záznam

public sealed record AcceleratorInfo( string Device, string Kind,
	string Memory, string Api, string Features, string Subgroup ) {

	/// <summary>
	/// Shared placeholder for the disconnected state. It is also the initial value of
	/// Session.Accelerator, and the dash fills every field that has no data yet.
	/// </summary>
	public static AcceleratorInfo Empty { get; } = new(
		"Akcelerátor není připojen", "Model se načítá nebo není dostupný",
		"—", "—", "—", "—" );
}

// ------------------------------------------------------------------- karta

public sealed class CardView : Observable {
	/// <summary>
	/// Initial values describe a disconnected device. The two share values start at 0 and the four
	/// flags start false.
	/// </summary>
	string title = "Odpojen";
	string detail = "Připojte akcelerátor a HELIBOT na něj model přesune sám.";
	string notice = "";
	string link = "—";
	string firmware = "—";
	string memory = "—";
	string load = "—";
	string pace = "—";
	double memory_share, load_share;
	bool present, active, known, ejectable;

	public string Title {
		get => title;
		set => Set( ref title, value );
	}

	public string Detail {
		get => detail;
		set => Set( ref detail, value );
	}

	public string Notice {
		get => notice;
		set => Set( ref notice, value );
	}

	public string Link {
		get => link;
		set => Set( ref link, value );
	}

	public string Firmware {
		get => firmware;
		set => Set( ref firmware, value );
	}

	public string Memory {
		get => memory;
		set => Set( ref memory, value );
	}

	public string Load {
		get => load;
		set => Set( ref load, value );
	}

	public string Pace {
		get => pace;
		set => Set( ref pace, value );
	}

	public double MemoryShare {
		get => memory_share;
		set => Set( ref memory_share, value );
	}

	public double LoadShare {
		get => load_share;
		set => Set( ref load_share, value );
	}

	public bool IsPresent {
		get => present;
		set => Set( ref present, value );
	}

	public bool IsActive {
		get => active;
		set => Set( ref active, value );
	}

	public bool IsKnown {
		get => known;
		set => Set( ref known, value );
	}

	public bool CanEject {
		get => ejectable;
		set => Set( ref ejectable, value );
	}
}

/// <summary>
/// Caption joins Model and Address with a middle dot. State is computed from active, so the
/// IsActive setter must also raise State or the bound label goes stale.
/// </summary>
public sealed class ServerItem : Observable {
	bool active;

	public required string Name { get; init; }
	public required string Model { get; init; }
	public required string Address { get; init; }

	public string Caption => Model + " · " + Address;

	public string State => active ? "Připojeno" : "Připojit";

	public bool IsActive {
		get => active;
		set {
			Set( ref active, value );
			Raise( nameof( State ) );
		}
	}
}

/// <summary>
/// The string setters turn null into an empty string, so Title and other readers never see null.
/// Title shows placeholder text for a blank or whitespace name and a trimmed name otherwise.
/// </summary>
public sealed class McpServer : Observable {
	string name = "", url = "", user = "", password = "", status = "Vypnuto";
	bool enabled, connected;

	public string Name {
		get => name;
		set {
			Set( ref name, value ?? "" );
			Raise( nameof( Title ) );
		}
	}

	public string Title => string.IsNullOrWhiteSpace( name ) ? "Nový server" : name.Trim();
	public string Url {
		get => url;
		set => Set( ref url, value ?? "" );
	}

	public string User {
		get => user;
		set => Set( ref user, value ?? "" );
	}

	public string Password {
		get => password;
		set => Set( ref password, value ?? "" );
	}

	public bool Enabled {
		get => enabled;
		set => Set( ref enabled, value );
	}

	/// <summary>
	/// These internal members are plain auto-properties that never raise notifications. Tools
	/// starts as an empty list rather than null.
	/// </summary>
	internal McpClient Client { get; set; }
	internal int Version { get; set; }
	internal List<GemmaTool> Tools { get; set; } = [];

	internal string Signature { get; set; } = "";

	public bool Connected {
		get => connected;
		set => Set( ref connected, value );
	}

	public string Status {
		get => status;
		set => Set( ref status, value );
	}
}

// ------------------------------------------------------------------- relace

public sealed class Session : Observable {
	bool is_connected, precise_memory;
	int context_used;
	HeliModel active_model;
	double load_progress;
	bool is_loading;
	bool agent_mode, agent_verify;
	LicenseView license;
	ModelLibrary library;
	UpdateView update;

	bool server_enabled, server_manual, server_searching;

	/// <summary>
	/// Created once with the Session and exposed read-only, so bindings to Card's own properties
	/// stay attached for the Session's lifetime.
	/// </summary>
	public CardView Card { get; } = new();

	public double LoadProgress {
		get => load_progress;
		set => Set( ref load_progress, value );
	}

	public bool IsLoading {
		get => is_loading;
		set {
			Set( ref is_loading, value );
			Raise( nameof( StatusText ) );
		}
	}

	public AcceleratorInfo Accelerator {
		get => accelerator;
		set => Set( ref accelerator, value );
	}

	/// <summary>
	/// Connection wins over loading, so connected and loading at once shows "Aktivní". For this
	/// reason the IsLoading and IsConnected setters both raise StatusText.
	/// </summary>
	public string StatusText => is_connected ? "Aktivní" :
								is_loading ? "Načítá se" : "Neaktivní";

	public bool UseAccelerator {
		get => use_accelerator;
		set => Set( ref use_accelerator, value );
	}

	public string ModelId { get; set; }

	public HeliModel ActiveModel {
		get => active_model;
		set {
			// Clears IsActive on every model in Models except the one being set. Passing null
			// clears them all and also makes ModelId null. The flags change before Set stores the
			// new model.
			foreach(var item in Models)
				item.IsActive = item == value;
			ModelId = value?.Id;
			Set( ref active_model, value );
		}
	}


	public string UserName {
		get => user_name;
		set {
			Set( ref user_name, value ?? "" );
			Raise( nameof( ShownName ) );
			Raise( nameof( Initials ) );
		}
	}

	public string DefaultUserName => Environment.UserName;

	/// <summary>
	/// A blank or whitespace user name falls back to the operating system account name. Any other
	/// value is trimmed.
	/// </summary>
	public string ShownName => string.IsNullOrWhiteSpace( user_name ) ? Environment.UserName : user_name.Trim();

	/// <summary>
	/// Splits on space, dot, underscore and hyphen and uppercases the first letter of at most two
	/// parts. For example "jan.novak-x" gives "JN" and "admin" gives "A". A name made only of
	/// separators gives an empty string.
	/// </summary>
	public string Initials => string.Concat( ShownName.Split( [' ', '.', '_', '-'], StringSplitOptions.RemoveEmptyEntries ).
		Take( 2 ).Select( part => char.ToUpperInvariant( part[0] ) ) );

	public string Style {
		get => style;
		set => Set( ref style, value ?? "" );
	}

	public bool AgentMode {
		get => agent_mode;
		set => Set( ref agent_mode, value );
	}

	public bool AgentVerify {
		get => agent_verify;
		set => Set( ref agent_verify, value );
	}

	public bool Thinking {
		get => thinking;
		set => Set( ref thinking, value );
	}

	public LicenseView License {
		get => license;
		set => Set( ref license, value );
	}

	public ModelLibrary Library {
		get => library;
		set => Set( ref library, value );
	}

	public UpdateView Update {
		get => update;
		set => Set( ref update, value );
	}

	// -------------------------------------------------------- server v síti

	public bool ServerEnabled {
		get => server_enabled;
		set {
			Set( ref server_enabled, value );
			raise_server();
		}
	}

	public bool ServerManual {
		get => server_manual;
		set {
			Set( ref server_manual, value );
			raise_server();
		}
	}

	public bool ServerSearching {
		get => server_searching;
		set {
			Set( ref server_searching, value );
			raise_server();
		}
	}

	/// <summary>
	/// ServerAuto and ServerManualOn are never both true, and both are false while the server
	/// option is off. The three server setters raise all four derived values through raise_server.
	/// </summary>
	public bool ServerAuto => server_enabled && !server_manual;
	public bool ServerManualOn => server_enabled && server_manual;
	public bool ServerEmpty => !server_searching && Servers.Count == 0;
	public string ServerSearchText => server_searching ? "Hledám…" : "Hledat znovu";

	void raise_server() {
		Raise( nameof( ServerAuto ) );
		Raise( nameof( ServerManualOn ) );
		Raise( nameof( ServerEmpty ) );
		Raise( nameof( ServerSearchText ) );
	}

	public ObservableCollection<ServerItem> Servers { get; } = [];

	public string ServerAddress {
		get => server_address;
		set => Set( ref server_address, value ?? "" );
	}

	public string ServerToken {
		get => server_token;
		set => Set( ref server_token, value ?? "" );
	}

	string server_address = "", server_token = "";

	public string ServerStatus {
		get => server_status;
		set => Set( ref server_status, value );
	}

	string server_status = "Model ze serveru v síti, například DGX Spark";

	// ------------------------------------------------------ nástroje agenta

	public bool ToolWeb {
		get => tool_web;
		set => Set( ref tool_web, value );
	}

	public bool ToolFiles {
		get => tool_files;
		set => Set( ref tool_files, value );
	}

	public bool ToolBasic {
		get => tool_basic;
		set => Set( ref tool_basic, value );
	}

	public bool ToolOutlook {
		get => tool_outlook;
		set {
			Set( ref tool_outlook, value );
			Raise( nameof( OutlookOn ) );
		}
	}

	public bool ToolExcel {
		get => tool_excel;
		set {
			Set( ref tool_excel, value );
			Raise( nameof( ExcelOn ) );
		}
	}

	public bool ToolWord {
		get => tool_word;
		set {
			Set( ref tool_word, value );
			Raise( nameof( WordOn ) );
		}
	}

	/// <summary>
	/// Availability is read from OfficeApps on each access, not stored in the Session.
	/// </summary>
	public bool OutlookAvailable => OfficeApps.Outlook;
	public bool ExcelAvailable => OfficeApps.Excel;
	public bool WordAvailable => OfficeApps.Word;

	public bool OutlookOn {
		// Reports on only when the tool is enabled and the application is installed. The setter
		// ignores writes while the application is missing, so the stored ToolOutlook choice
		// survives. The same pattern holds for Excel and Word.
		get => tool_outlook && OfficeApps.Outlook;
		set {
			if( OfficeApps.Outlook )
				ToolOutlook = value;
		}
	}

	public bool ExcelOn {
		get => tool_excel && OfficeApps.Excel;
		set {
			if( OfficeApps.Excel )
				ToolExcel = value;
		}
	}

	public bool WordOn {
		get => tool_word && OfficeApps.Word;
		set {
			if( OfficeApps.Word )
				ToolWord = value;
		}
	}

	public string OutlookHint => OfficeApps.Outlook ? "Čtení a vyhledávání e-mailů" :
		"Microsoft Outlook není nainstalovaný";

	public string ExcelHint => OfficeApps.Excel ? "Čtení a zápis sešitů, vzorce" :
		"Microsoft Excel není nainstalovaný";

	public string WordHint => OfficeApps.Word ? "Čtení, psaní a úpravy dokumentů" :
		"Microsoft Word není nainstalovaný";

	public ObservableCollection<McpServer> McpServers { get; } = [];

	public string ModelName {
		get => model_name;
		set => Set( ref model_name, value );
	}

	public string AcceleratorName {
		get => accelerator_name;
		set => Set( ref accelerator_name, value );
	}

	public string Memory {
		get => memory;
		set => Set( ref memory, value );
	}

	public bool PreciseMemory {
		get => precise_memory;
		set => Set( ref precise_memory, value );
	}

	public bool IsConnected {
		get => is_connected;
		set {
			Set( ref is_connected, value );
			Raise( nameof( StatusText ) );
		}
	}

	public ObservableCollection<HistoryItem> History { get; } = [];
	public ObservableCollection<HeliModel> Models { get; } = [];

	public int Workers {
		get => workers;
		set {
			// Clamped to 1 through 8, so 0 becomes 1 and 12 becomes 8. IsSingle and every review
			// and survivor value read workers, hence the extra raises.
			Set( ref workers, Math.Clamp( value, 1, 8 ) );
			Raise( nameof( IsSingle ) );
			raise_review();
		}
	}

	public bool IsSingle => workers == 1;

	public int ReviewShown {
		// In single-worker mode the shown value is pinned at 2, the lowest allowed review, while
		// EffectiveReview reports 1. Writes are ignored in that mode, so the stored review keeps
		// its value for when workers rise again.
		get => IsSingle ? 2 : review;
		set {
			if( !IsSingle )
				Review = value;
		}
	}

	public int Review {
		get => review;
		set {
			// Clamped to 2 through 32. For example 1 becomes 2.
			Set( ref review, Math.Clamp( value, 2, 32 ) );
			raise_review();
		}
	}

	public int EffectiveReview => IsSingle ? 1 : review;
	/// <summary>
	/// Single-worker mode always reads "1 tokenu", whatever review holds.
	/// </summary>
	public string ReviewText => IsSingle ? "1 tokenu" : review + " tokenech";

	public int Survivors {
		get => survivors;
		set {
			// Clamped to 1 through 8 on its own, without regard to workers. The cap against
			// workers is applied only when the value is displayed.
			Set( ref survivors, Math.Clamp( value, 1, 8 ) );
			raise_review();
		}
	}

	public int SurvivorsShown {
		// With survivors 2 and workers 1 this shows 1, and SurvivorsText reads "1 z 1".
		get => Math.Min( survivors, workers );
		set {
			if( !IsSingle )
				Survivors = value;
		}
	}

	/// <summary>
	/// Never below 2. With workers 1 the limit is still 2.
	/// </summary>
	public int SurvivorsLimit => Math.Max( 2, workers );
	public string SurvivorsText => SurvivorsShown + " z " + workers;

	void raise_review() {
		Raise( nameof( SurvivorsShown ) );
		Raise( nameof( SurvivorsLimit ) );
		Raise( nameof( SurvivorsText ) );
		Raise( nameof( ReviewShown ) );
		Raise( nameof( EffectiveReview ) );
		Raise( nameof( ReviewText ) );
	}

	public int ContextUsed {
		get => context_used;
		set {
			Set( ref context_used, value );
			raise_context();
		}
	}

	public int ContextLength {
		get => context_length;
		set {
			Set( ref context_length, value );
			raise_context();
		}
	}

	void raise_context() {
		Raise( nameof( ContextPercent ) );
		Raise( nameof( ContextText ) );
		Raise( nameof( ContextLeft ) );
		Raise( nameof( ContextLengthText ) );
	}

	/// <summary>
	/// A zero length gives 0 instead of dividing by zero. Overuse is capped, so 40000 used of 32768
	/// shows 100.
	/// </summary>
	public double ContextPercent => context_length == 0 ? 0 :
		Math.Min( 100d, 100d * context_used / context_length );

	public string ContextText => Compact( context_used ) + " / " + Compact( context_length );

	/// <summary>
	/// Floors at zero, so overuse shows "0 zbývá" rather than a negative count.
	/// </summary>
	public string ContextLeft => Compact( Math.Max( 0, context_length - context_used ) ) + " zbývá";

	public string ContextLengthText => Compact( context_length ) + " tokenů";

	/// <summary>
	/// Below 1000 the count is printed as a whole number; this branch also takes negative values.
	/// From 1000 to 9999 one optional decimal is kept, so 1500 gives "1.5k" and 2000 gives "2k".
	/// From 10000 up the value is rounded to whole thousands, so 32768 gives "33k". The invariant
	/// culture keeps the dot regardless of the user's locale.
	/// </summary>
	static string Compact( int tokens ) {
		if( tokens < 1000 )
			return tokens.ToString( System.Globalization.CultureInfo.InvariantCulture );
		double k = tokens / 1000d;
		return k.ToString( tokens >= 10000 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture ) + "k";
	}

	/// <summary>
	/// Field initializers bypass the setters, so no notifications are raised and no clamping is
	/// applied here.
	/// </summary>
	string user_name = "", style = "";

	string model_name = "Model není načten";
	string accelerator_name = "Pro spuštění připojte akcelerátor";
	string memory = "";
	bool thinking = true;
	bool tool_web = true, tool_files = true,
		 tool_outlook = true, tool_basic = true, tool_excel = true, tool_word = true;

	/// <summary>
	/// The starting length is nonzero, so ContextPercent has a real denominator before any model
	/// reports its context size.
	/// </summary>
	int context_length = 32768;

	/// <summary>
	/// The defaults already lie inside the setter clamp ranges: workers 4 of 1 to 8, review 16 of 2
	/// to 32, survivors 2 of 1 to 8.
	/// </summary>
	int workers = 4, review = 16, survivors = 2;

	AcceleratorInfo accelerator = AcceleratorInfo.Empty;
	bool use_accelerator = true;
}
