/*
 * Connects the chat window to the loaded model. A tool catalogue is built once, with each tool
 * tied to a session switch. The system prompt is composed from the session settings and the tools
 * of connected MCP servers. Both are pushed to the model, and each change starts a warm-up.
 * Sending a message adds a user turn and a bot turn to the current Chat and streams the generation
 * callbacks into the bot turn; after the first completed reply of a new chat, the model is asked
 * for a title. The shared fields gemma, loading, busy, cancel, warm_cancel, warming,
 * reload_pending and naming coordinate these paths, and MCP reconnects use a per-server version
 * number so that stale results are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PRIDENEX;
using PRIDENEX.Evdabex;

namespace BrateNex
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Each group calls its register action on the model's own Tools list and pairs every tool
		/// it appended with that group's session switch. Afterwards the model's list is cleared, so
		/// tools only reach the model filtered through base_tools in sync_tools.
		/// </summary>
		private static List<(GemmaTool tool, Func<Session, bool> enabled)> register_tools(IModel model)
		{
			var tools = new List<(GemmaTool, Func<Session, bool>)>();

			void group(Func<Session, bool> enabled, Action<IModel> register)
			{
				// The count is taken before registering so that Skip(count) picks only this
				// group's additions. For example, after the basic group Tools holds 2 entries; if
				// the next group adds 5, Skip(2) yields exactly those 5.
				var count = model.Tools.Count;
				register(model);
				tools.AddRange(model.Tools.Skip(count).Select(tool => (tool, enabled)));
			}

			// Vestavěné nástroje – jedno zapínání
			group(s => s.ToolBasic, target =>
			{
				// The date and time are formatted with Czech day and month names, matching the
				// date in the system prompt.
				target.Tools.Add(new GemmaTool("get_current_time", "Returns the current local date and time.")
				{
					DisplayName = "Aktuální čas"
				}.Handle(_ => DateTime.Now.ToString("dddd d. MMMM yyyy, HH:mm", CultureInfo.GetCultureInfo("cs-CZ"))));

				target.Tools.Add(new GemmaTool("calculate", "Evaluates an arithmetic expression and returns the exact result.")
				{
					DisplayName = "Výpočet"
				}.Parameter("expression", "string", "Arithmetic expression, for example (17 * 23) + 4", required: true)
				 .Handle(arguments => Calculator.Evaluate(arguments["expression"]?.ToString() ?? "")));
			});

			group(s => s.OutlookOn, OutlookTools.Register);
			group(s => s.ExcelOn, ExcelTools.Register);
			group(s => s.WordOn, WordTools.Register);
			group(s => s.ToolFiles, FileTools.Register);
			group(s => s.ToolWeb, WebTools.Register);

			// Without this, the model would keep every registered tool regardless of the switches.
			model.Tools.Clear();
			return tools;
		}

		private List<GemmaTool> base_tools()
		{
			// The switches are read from the current Session on every call, so a toggled switch
			// takes effect at the next sync_tools.
			return (from entry in builtin_tools where entry.enabled(Session) select entry.tool).ToList();
		}

		/// <summary>
		/// Builds the accelerator page rows for three cases: a remote server, a model whose Card is
		/// an RKInfo NPU, and otherwise the model cast to Gemma with its Vulkan device.
		/// </summary>
		private static AcceleratorInfo describe(IModel model)
		{
			var cs = CultureInfo.GetCultureInfo("cs-CZ");

			if (model is RemoteModel remote)
				return new AcceleratorInfo(remote.Server, "Server PRIDENEX", remote.Memory > 0 ? (remote.Memory / 1024.0 / 1024 / 1024).ToString("0.#", cs) + " GB" : "—", remote.Address, remote.Device, "—");

			if (model.Card is RKInfo npu)
				return new AcceleratorInfo(
					model.Device,
					"NPU akcelerátor",
					(model.Status()?.Memory is RKMemory card_memory ? card_memory.Total / 1024.0 / 1024 / 1024 : 5).ToString("0.#", cs) + " GB",
					$"PCIe Gen{npu.LinkGeneration} x{npu.LinkLanes}",
					"Firmware " + npu.Firmware + " · ovladač " + npu.Driver,
					"—");

			var gemma = (Gemma)model;
			var device = gemma.DeviceInfo;
			var capabilities = gemma.Capabilities;

			var kind = device.Type switch
			{
				DeviceType.DiscreteGPU => "Dedikovaná grafika",
				DeviceType.IntegratedGPU => "Integrovaná grafika",
				DeviceType.VirtualGPU => "Virtuální grafika",
				DeviceType.CPU => "Procesor",
				_ => "Akcelerátor"
			};

			// For integrated graphics the memory is marked as shared.
			var memory = (device.MemoryBytes / 1024.0 / 1024 / 1024).ToString("0.#", cs) + " GB" + (device.Type == DeviceType.IntegratedGPU ? " sdílené" : "");

			var features = new List<string>();
			if (capabilities.IntegerDotProduct) features.Add("dp4a");
			if (capabilities.Float16) features.Add("FP16");
			if (capabilities.Storage16Bit) features.Add("16bit");
			if (capabilities.Storage8Bit) features.Add("8bit");

			// The range is shown only when the size is locked and the minimum differs from the
			// maximum. For example, 32 with a minimum of 16 and a maximum of 64 gives "32 (rozsah
			// 16–64)".
			var subgroup = capabilities.SubgroupSizeLocked && capabilities.MinSubgroupSize != capabilities.MaxSubgroupSize
				? $"{capabilities.SubgroupSize} (rozsah {capabilities.MinSubgroupSize}–{capabilities.MaxSubgroupSize})"
				: $"{capabilities.SubgroupSize}";

			return new AcceleratorInfo(
				device.Name,
				kind,
				memory,
				"Vulkan " + device.ApiVersion,
				features.Count > 0 ? string.Join(" · ", features) : "Základní režim",
				subgroup);
		}

		/// <summary>
		/// The text is rebuilt from Session on every call, so apply_prompt can compare it with the
		/// model's current prompt to detect changes.
		/// </summary>
		private string system_prompt()
		{
			var prompt =
				$"You are HELIBOT, an AI model created by company named MELSADEX, a helpful assistant running offline on the user's computer.\r\n" +
				$"Today is {DateTime.Now.ToString("dddd d. MMMM yyyy", CultureInfo.GetCultureInfo("cs-CZ"))}. The user's name is {Session.ShownName}.\r\n\r\n" +
				$"Always answer in natural Czech. Be short and clear, give the answer first and use Markdown lists when there are several items.\r\n" +
				$"Never invent facts. When you need data, use a tool instead of guessing.\r\n" +
				$"Use tools freely, without asking in the chat. Tools that change files show the user an approval button in the app, so call them directly. If the user declines, accept it and say the change was not made.";

			// These two sentences swap depending on AgentVerify, that is, whether the app itself
			// appends the verification step and keeps the last step open until complete_step.
			var checking = Session.AgentVerify
				? "Do not add a step for checking the result, the app appends the verification as the last step of the checklist by itself."
				: "The last step of the plan is checking the final result.";

			var finishing = Session.AgentVerify
				? "You may not give the final answer while any step is open, the app will send you back to the open steps. The last step is the verification of your work: when everything else is done, check the result with tools, read back what you wrote or changed, repeat the calculation and make sure everything the user asked for is really done. Fix anything that is wrong and only then call complete_step for it with what you verified. Write the final answer only once, after that."
				: "You may not give the final answer while any step except the last one is open, the app will send you back to the open steps. The last step is closed automatically by your final answer, do not call complete_step for it and write the final answer only once.";

			if (Session.AgentMode)
				prompt += $"\r\n\r\nAgent mode is on. Work on the task autonomously until it is completely done:\r\n" +
					$"- First decide whether the request needs a plan. For a trivial request (a greeting, small talk, a question you can answer directly without tools) call skip_plan with a short reason and then answer.\r\n" +
					$"- For every other task your first tool call must be make_plan with the checklist of steps. Any other tool is refused until make_plan or skip_plan was called. {checking}\r\n" +
					$"- Carry out the steps one by one with tools. Right after a step is really done and verified by a tool result, call complete_step with the step number and short proof, before you start the next step. Every tool result shows the checklist state, keep it up to date.\r\n" +
					$"- {finishing}\r\n" +
					$"- After every tool result, check what you learned and decide the next step. Keep calling tools as long as the task needs it, one result often leads to the next call.\r\n" +
					$"- Do not stop after the first call and do not ask the user to confirm intermediate steps.\r\n" +
					$"- When a call fails or returns nothing useful, fix the arguments or try another approach before giving up.\r\n" +
					$"- Finish with a short summary of what you did and the final result.";

			foreach (var server in Session.McpServers)
			{
				var client = server.Client;
				// Servers without a live client or without any tools add no section.
				if (client == null || server.Tools.Count == 0) continue;

				// TrimEnd drops the trailing line break when the client's Instructions are empty.
				prompt += $"\r\n\r\nTools of the MCP server \"{server.Title}\" are available: {string.Join(", ", server.Tools.Select(tool => tool.Name))}. Arguments marked JSON must be written as JSON text.\r\n{client.Instructions}".TrimEnd();
			}

			var style = Session.Style.Trim();
			// A style that is blank after trimming adds nothing; otherwise it is appended last.
			return style.Length > 0 ? prompt + "\n\nThe user's own instructions for your style and behaviour, follow them:\n" + style : prompt;
		}

		/// <summary>
		/// Returns early without a model or during loading. An unchanged prompt is skipped to avoid
		/// a pointless warm-up; force is used after the tool list changes while the prompt text
		/// stays the same.
		/// </summary>
		private void apply_prompt(bool force = false)
		{
			if (gemma == null || loading) return;

			var prompt = system_prompt();
			if (prompt == gemma.SystemPrompt && !force) return;

			gemma.SystemPrompt = prompt;
			warm(gemma);
		}

		// Nástroje z připojených serverů – jméno ze serveru nesmí převálcovat vestavěné ani nástroj jiného serveru
		private List<GemmaTool> mcp_tools()
		{
			// Seeding the set with every built-in name, including switched-off ones, keeps server
			// tools from taking those names. Among servers, the first one in list order wins a
			// duplicate name.
			var taken = builtin_tools.Select(entry => entry.tool.Name).ToHashSet();
			var tools = new List<GemmaTool>();

			foreach (var server in Session.McpServers)
				foreach (var tool in server.Tools)
					if (taken.Add(tool.Name)) tools.Add(tool);

			return tools;
		}

		// Nastavení každého serveru se hned ukládá; Status, Connected and Title opisuje samo připojení
		private void server_changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// connect_mcp sets Status, Connected and Title itself, so they are ignored here to
			// avoid saving settings on every status update. Address and credential edits reconnect
			// only in mcp_field_lost; Enabled reconnects at once.
			if (sender is not McpServer server || e.PropertyName is "Status" or "Connected" or "Title") return;

			Storage.SaveSettings(Session);
			// The reconnect task is started without being awaited.
			if (e.PropertyName == "Enabled") connect_mcp(server, force: true);
		}

		// Opuštěná adresa, uživatel nebo heslo – připoj se znovu, jen když se nastavení změnilo
		private void mcp_field_lost(object? sender, RoutedEventArgs e)
		{
			if (sender is not Control control || control.DataContext is not McpServer server) return;

			// connect_mcp returns immediately when the settings signature is unchanged. The prompt
			// is applied before the connection finishes; sync_tools forces it again once the tools
			// arrive.
			connect_mcp(server);
			apply_prompt();
		}

		private void mcp_remove_pressed(object? sender, PointerPressedEventArgs e)
		{
			// Marked handled so the press does not also act on the surrounding item.
			e.Handled = true;

			if (sender is Control control && control.DataContext is McpServer server)
				Session.McpServers.Remove(server);
		}

		// Připoj server a nahraj od něj nástroje. force zopakuje připojení i se stejným nastavením.
		private async Task connect_mcp(McpServer server, bool force = false)
		{
			// Url and User are trimmed but Password is not, so surrounding whitespace in the
			// address or user name does not count as a change.
			var signature = $"{server.Enabled}|{server.Url.Trim()}|{server.User.Trim()}|{server.Password}";
			if (!force && signature == server.Signature) return;

			server.Signature = signature;
			// Every attempt gets a new version, and each check after an await lets only the newest
			// attempt write results or status.
			var version = ++server.Version;
			var had_tools = server.Tools.Count > 0;

			// The old connection and its tools are dropped first, so while connecting the server
			// contributes no tools.
			server.Client?.Dispose();
			server.Client = null;
			server.Tools = [];
			server.Connected = false;

			if (server.Enabled)
			{
				server.Status = "Připojuji…";

				McpClient? client = null;
				try
				{
					client = await McpClient.ConnectAsync(server.Url, server.User, server.Password);
					var tools = await client.ListToolsAsync();

					if (version != server.Version)
					{
						client.Dispose(); // Mezitím server zmizel nebo se změnilo nastavení
						return;
					}

					server.Client = client;
					// Only tools marked ReadOnly are converted into model tools.
					server.Tools = [.. tools.Where(tool => tool.ReadOnly).Select(client.ToTool)];
					server.Connected = true;
					server.Status = $"Připojeno · {server.Tools.Count} nástrojů";
				}
				catch (Exception e)
				{
					// A client that connected but whose tools could not be listed was never stored,
					// so its connection is closed here.
					if (server.Client != client) client?.Dispose();
					// A superseded attempt leaves the status to the newer one.
					if (version != server.Version) return;
					// Network errors and cancellations get a generic "unreachable" text; any other
					// error shows its message.
					server.Status = "Nepřipojeno · " + (e is HttpRequestException or TaskCanceledException ? "server není dostupný" : e.Message);
				}
			}
			else
			{
				server.Status = "Vypnuto";
			}

			if (version != server.Version) return;
			// Tools are resynced only when the set could have changed: it had tools before or has
			// them now.
			if (had_tools || server.Tools.Count > 0) await sync_tools();
		}

		// Chyby nahřívání se zahazují, další nahřátí to předchozí zruší
		private void warm(IModel model)
		{
			// The previous warm-up is cancelled first. ContinueWith absorbs faults and
			// cancellation, so awaiting warming never throws.
			warm_cancel.Cancel();
			warm_cancel = new CancellationTokenSource();
			warming = model.WarmAsync(null, warm_cancel.Token).ContinueWith(_ => { }, TaskScheduler.Default);
		}

		/// <summary>
		/// Waits for the running warm-up to settle after cancelling it, then replaces the spent
		/// token source.
		/// </summary>
		private async Task stop_warming()
		{
			warm_cancel.Cancel();
			await warming;
			warm_cancel.Dispose();
			warm_cancel = new CancellationTokenSource();
		}

		private async Task sync_tools()
		{
			if (gemma == null || loading) return;

			// The model is captured so that, if gemma is replaced during the await, the forced
			// prompt is not applied to a model that did not get this tool list.
			var model = gemma;
			await model.SetToolsAsync([.. base_tools(), .. mcp_tools()]);

			if (model == gemma) apply_prompt(force: true); // Seznam nástrojů patří do instrukce
		}

		// MARK: Navigace

		private void open_page(Control page)
		{
			// Dropdown panels are closed, and only the requested page stays visible.
			set_tune(false);
			set_models(false);

			foreach (var panel in new Control[] { SettingsPage, ModelsPanel, LicensePanel, AcceleratorPage, AboutPage })
				panel.IsVisible = panel == page;

			if (page == SettingsPage)
			{
				PageTitle.Text = "Nastavení";
				PageSubtitle.Text = "Profil, chování a nástroje";
			}
			else if (page == ModelsPanel)
			{
				PageTitle.Text = "Modely";
				PageSubtitle.Text = "Stahování a správa modelů HELIBOT";
			}
			else if (page == LicensePanel)
			{
				PageTitle.Text = "Licence";
				PageSubtitle.Text = "Aktivace HELIBOT na tomto počítači";
			}
			else if (page == AcceleratorPage)
			{
				PageTitle.Text = "Accelerator";
				PageSubtitle.Text = "Zařízení, na kterém HELIBOT běží";
			}
			else
			{
				PageTitle.Text = "O aplikaci";
				PageSubtitle.Text = "Verze a licence";
			}

			// Each opened page starts scrolled to the top.
			PageScroll.Offset = new Vector();

			// The refreshes are page-specific, and RefreshAsync is started without being awaited.
			if (page == SettingsPage && Session.ServerAuto) find_server();

			if (page == ModelsPanel) Session.Library?.RefreshAsync();

			if (page == LicensePanel) Session.License?.Load();

			PagePanel.IsVisible = true;
			PagePanel.Classes.Set("open", true);
		}

		private void close_page()
		{
			// Removing the class starts the closing animation. After 260 ms the panel is hidden
			// unless it was reopened in the meantime.
			PagePanel.Classes.Set("open", false);

			// Po doběhnutí animace zavření schovej stránku úplně
			DispatcherTimer.RunOnce(
				() => PagePanel.IsVisible = PagePanel.Classes.Contains("open"),
				TimeSpan.FromMilliseconds(260));

			// Zavření nastavení je dobré místo pro nahřátí: příští odpověď na něj nečeká
			apply_prompt();
			Focus();
		}

		// MARK: Zprávy

		private void send()
		{
			// Ignored while a reply is running, without a model, or for blank input.
			if (gemma == null || busy) return;

			var text = Input.Text?.Trim();
			if (string.IsNullOrEmpty(text)) return;

			Input.Text = "";

			HistoryItem? fresh = null;
			// The first message of an empty chat creates a history entry at the top with a preview
			// title. The entry shares this Chat object, so later turns appear in it.
			if (Chat.Count == 0)
			{
				fresh = new HistoryItem { Title = HistoryItem.Preview(text), Chat = Chat };
				Session.History.Insert(0, fresh);
				HistoryList.SelectedItem = fresh;
			}

			Chat.User(text);

			// Celá historie chatu, bez nápisů nástrojů
			var history = Chat.Select(turn => new GemmaMessage(turn is UserTurn ? GemmaRole.User : GemmaRole.Assistant, turn.Text)).ToList();

			// The reply runs without being awaited; busy blocks further sends until it ends.
			reply(gemma, Chat, history, Chat.Bot(), Session.Workers, Session.EffectiveReview, Session.SurvivorsShown, fresh);
		}

		private async Task reply(IModel model, Chat chat, List<GemmaMessage> history, BotTurn bot, int workers, int review, int survivors, HistoryItem? fresh)
		{
			set_busy(true);
			cancel = new CancellationTokenSource();

			var completed = false;
			Action<int, int> reading = bot.Read;
			// Subscribed for this reply only and removed in finally.
			model.Reading += reading;

			try
			{
				// The generation callbacks route thinking, text, tool calls, plan steps and
				// progress into the bot turn.
				chat.Tokens = await model.GenerateAsync(
					history,
					text => bot.Think(text),
					text => bot.Write(text),
					call => bot.Use(call),
					cancel.Token,
					workers: workers,
					review: review,
					survivors: survivors,
					bot: text => bot.SetThinking(text),
					final: text => bot.SetText(text),
					plan: steps => bot.Plan(steps),
					progress: (done, total) => bot.Writing(done, total));

				Session.ContextLength = model.ContextLength;
				if (model.LastTokensPerSecond > 0)
					bot.Speed = model.LastTokensPerSecond.ToString("0.0", CultureInfo.GetCultureInfo("cs-CZ")) + " tok/s";

				// Okno patří chatu, ze kterého odpověď přišla; mezitím se mohlo vystřídat
				if (ReferenceEquals(chat, Chat)) Session.ContextUsed = chat.Tokens;

				// A reply stopped through the token does not count as completed, so it gets no
				// title.
				completed = !cancel.IsCancellationRequested;
			}
			catch (OperationCanceledException)
			{
				// Zastaveno – částečná odpověď zůstává v chatu
			}
			catch (Exception e)
			{
				// If the model died, card_lost() is shown instead of the exception message.
				bot.Write(model.Alive ? e.Message : card_lost());
			}
			finally
			{
				model.Reading -= reading;

				// Runs on success, stop or error, so the turn is always closed, busy is reset and
				// history is saved.
				bot.Done();
				cancel.Dispose();
				cancel = null;
				set_busy(false);

				Storage.SaveHistory(Session.History);
			}

			// Když model během chatu přestal, rovnou se znovu načte
			if (!model.Alive && model == gemma)
				reload();
			else if (completed && fresh != null)
				await name(model, fresh);
			else if (reload_pending)
				reload();
		}

		private async Task name(IModel model, HistoryItem item)
		{
			// While naming is set, a pending reload waits for the finally below.
			naming = true;

			try
			{
				// A null title keeps the preview of the first message; failures are swallowed.
				if (await model.TitleAsync() is string title)
				{
					item.Rename(title);
					Storage.SaveHistory(Session.History);
				}
			}
			catch {
				// Bez jména zůstane první zpráva
			}
			finally
			{
				naming = false;
				if (reload_pending && !busy) reload(); // Načtení čekalo na pojmenování
			}
		}

		// The view's send, stop and menu buttons.
		private void Send_Click(object? sender, RoutedEventArgs e) => send();

		/// <summary>
		/// Does nothing when no reply is running, because cancel is then null.
		/// </summary>
		private void Stop_Click(object? sender, RoutedEventArgs e) => cancel?.Cancel();

		private void MenuToggle_Click(object? sender, RoutedEventArgs e) => set_menu(!MenuPanel.Classes.Contains("open"));

		/// <summary>
		/// Swaps the send and stop icons along with the busy flag.
		/// </summary>
		private void set_busy(bool value)
		{
			busy = value;
			SendIcon.IsVisible = !value;
			StopIcon.IsVisible = value;
		}

		private void set_menu(bool open)
		{
			MenuPanel.Classes.Set("open", open);
			SettingsButton.Classes.Set("open", open);
		}

		private void set_tune(bool open)
		{
			TunePanel.Classes.Set("open", open);
			TuneButton.Classes.Set("open", open);
		}

		private void set_models(bool open)
		{
			ModelPanel.Classes.Set("open", open);
			ModelButton.Classes.Set("open", open);
		}

		/// <summary>
		/// True when source is the target itself or any of its visual descendants.
		/// </summary>
		private static bool within(Visual source, Visual target)
		{
			return source == target || target.IsVisualAncestorOf(source);
		}

		// MARK: Seznam

		// Klik na model ho rovnou vybere
		private void model_pressed(object? sender, PointerPressedEventArgs e)
		{
			e.Handled = true;

			if (sender is Control entry && entry.DataContext is HeliModel model) choose(model);
		}

		private void remove_pressed(object? sender, PointerPressedEventArgs e)
		{
			e.Handled = true;

			if (sender is not Control entry || entry.DataContext is not HistoryItem item) return;
			// The chat that is currently generating cannot be deleted.
			if (busy && ReferenceEquals(item.Chat, Chat)) return;

			Session.History.Remove(item);
			Storage.SaveHistory(Session.History);

			// Deleting the chat on screen replaces it with a new empty chat.
			if (!ReferenceEquals(item.Chat, Chat)) return;

			HistoryList.SelectedItem = null;
			show(new Chat());
		}

		// Nástroj čeká na tlačítko: Podniká se až po kliknutí, ne hned z běžícího volání
		private void approve_pressed(object? sender, PointerPressedEventArgs e)
		{
			e.Handled = true;
			// The pending tool call continues only after this click, not from within the running
			// generation.
			if (sender is Control control && control.DataContext is GemmaToolCall call) call.Approve();
		}

		private void decline_pressed(object? sender, PointerPressedEventArgs e)
		{
			e.Handled = true;
			if (sender is Control control && control.DataContext is GemmaToolCall call) call.Decline();
		}

		private void cancel_pressed(object? sender, PointerPressedEventArgs e)
		{
			e.Handled = true;
			if (sender is Control control && control.DataContext is GemmaToolCall call) call.Cancel();
		}

		// MARK: Chat

		private void new_chat()
		{
			// Repeated presses on an empty chat keep the same Chat object.
			if (Chat.Count > 0) show(new Chat());
			HistoryList.SelectedItem = null;
			Input.Focus();
		}

		private void show(Chat target)
		{
			// Unsubscribing first stops the previous chat from toggling the welcome screen.
			Chat.CollectionChanged -= chat_changed;
			Chat = target;
			Chat.CollectionChanged += chat_changed;
			Session.ContextUsed = Chat.Tokens;

			Messages.ItemsSource = Chat;
			Welcome.IsVisible = Chat.Count == 0;
			// Any running scroll animation is stopped before jumping to the end.
			glide.Stop();
			Scroll.ScrollToEnd();
		}

		private void chat_changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// The welcome screen is shown only while the chat has no turns.
			Welcome.IsVisible = Chat.Count == 0;
		}
	}
}
