/*
 * Runs a first-run wizard with five pages: activation, hardware check, model choice, download and
 * done. Button presses, the Enter key and clicks on model choices go through primary(), back() and
 * select(), which call enter() to switch page. enter() writes the shared SetupState that serves as
 * DataContext and awaits each page's work. The hardware page detects the machine, then builds the
 * model choices from the server catalogue plus model files already in the folder. The download
 * page fetches the missing files, verifies each and moves on to done, where finish() raises
 * Finished with the chosen model id.
 */
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PRIDENEX;

namespace BrateNex;

/// <summary>
/// Pruvodce prvnim spustenim: aktivace licence, kontrola pocitace, vyber a stazeni modelu.
/// </summary>
public partial class SetupPanel : UserControl
{
   /// <summary>
   /// Every number and percentage shown in the wizard is formatted with this culture, so decimals
   /// print with a comma.
   /// </summary>
   private static readonly System.Globalization.CultureInfo czech =
      System.Globalization.CultureInfo.GetCultureInfo("cs-CZ");

   /// <summary>
   /// Single state object for the whole wizard; pages, button text and enablement, messages and the
   /// choice list all live here.
   /// </summary>
   private readonly SetupState state = new();
   private HeliBotApi api;
   private string models = "";
   /// <summary>
   /// Defaults to reporting no card until Configure replaces it.
   /// </summary>
   private System.Func<bool> accelerator = () => false;
   /// <summary>
   /// Result of the last detection, reused when the catalogue is turned into choices.
   /// </summary>
   private HardwareInfo hardware;
   private System.Collections.Generic.IReadOnlyList<CatalogModel> catalog =
      System.Array.Empty<CatalogModel>();
   /// <summary>
   /// Cancels the running download; Open, back and finish all cancel it, and download() replaces it
   /// on each attempt.
   /// </summary>
   private System.Threading.CancellationTokenSource work;
   /// <summary>
   /// Set when a model is confirmed on the Model page and passed to Finished from the Done page.
   /// </summary>
   private string finished_model;

   /// <summary>Predano s identifikatorem vybraneho modelu.</summary>
   public event System.Action<string> Finished;

   public SetupState State => state;


   public SetupPanel()
   {
      InitializeComponent();
      DataContext = state;
      // Both buttons react to PointerPressed rather than a Click event, and primary() runs without
      // being awaited.
      PrimaryButton.PointerPressed += ( _,_ ) => primary();
      BackButton.PointerPressed += ( _,_ ) => back();
      // Tunnel routing lets the panel see Enter before the text box handles it, so Enter in the
      // code box acts like the primary button.
      CodeBox.AddHandler( InputElement.KeyDownEvent, ( _,e ) =>
         { if (e.Key == Key.Enter) { e.Handled = true; primary(); } }, RoutingStrategies.Tunnel );
      // Volby se klikaji uvnitr sablony; seznam posloucha i udalosti, ktere uz nekdo zpracoval.
      ChoiceList.AddHandler( InputElement.PointerPressedEvent, ( _, e ) =>
         { if (e.Source is Control c && c.DataContext is ModelChoice choice && choice.IsAvailable) select(choice); },
         RoutingStrategies.Bubble, handledEventsToo: true );
   }


   /// <summary>
   /// The later steps depend on these values: activation, catalogue and downloads go through the
   /// service, and installed models are read from and saved to the folder.
   /// </summary>
   public void Configure( HeliBotApi service, string folder, System.Func<bool> card )
   {
      api = service;
      models = folder;
      accelerator = card;
   }


   /// <summary>Ukaze pruvodce. Bez platne licence zacina aktivaci, jinak rovnou kontrolou
   /// pocitace.</summary>
   public void Open()
   {
      // Clearing the previous result and cancelling any download left running lets the wizard be
      // opened again from scratch.
      finished_model = null;
      work?.Cancel();

      state.Steps.Clear();
      state.Steps.Add( new SetupStep( SetupPage.Activation, "Aktivace" ) );
      state.Steps.Add( new SetupStep( SetupPage.Hardware, "Váš počítač" ) );
      state.Steps.Add( new SetupStep( SetupPage.Model,    "Model" ) );
      state.Steps.Add( new SetupStep( SetupPage.Download, "Stažení" ) );
      state.Steps.Add( new SetupStep( SetupPage.Done,     "Hotovo" ) );
      state.Choices.Clear();
      state.CatalogMessage = "";
      state.DownloadError = "";
      IsVisible = true;

      // A machine that already holds a license skips activation; enter() is not awaited here.
      _ = enter( Licensing.Current == null ? SetupPage.Activation : SetupPage.Hardware );
   }


   /// <summary>Presun na jinou stranu: vsem stranam odebere tridu shown a zobrazene ji prida
   /// az v dalsim pruchodu dispatcheru.</summary>
   private void reveal( Control stage )
   {
      foreach (Control c in new Control[] { ActivationStage, HardwareStage, ModelStage, DownloadStage, DoneStage })
         c.Classes.Remove( "shown" );
      // Posting at Background priority keeps the removal and the addition in separate dispatcher
      // passes.
      Dispatcher.UIThread.Post( () => stage.Classes.Add( "shown" ), DispatcherPriority.Background );
   }


   // ---------------------------------------------------------------------- stranky


   /// <summary>
   /// Shows the page, clears the status and failure left by the previous page, then sets the button
   /// text, whether Back shows, and starts the work that page does. Awaiting it waits for detection,
   /// the catalogue or the download to end.
   /// </summary>
   async System.Threading.Tasks.Task enter( SetupPage page )
   {
      // The page is set first so that later steps, and the check after the catalogue load, can
      // tell which page is current.
      state.Page = page;
      state.Status = "";
      state.ActivationFailed = false;
      switch (page)
      {
         case SetupPage.Activation:
            state.ActivationMessage = "Kód má tvar HELI-XXXX-XXXX-XXXX.";
            state.PrimaryText = "Aktivovat";
            state.PrimaryEnabled = true;
            state.CanGoBack = false;
            reveal( ActivationStage );
            // Posted at Loaded priority so focus is given once the revealed panel has laid out.
            Dispatcher.UIThread.Post( () => CodeBox.Focus(), DispatcherPriority.Loaded );
            break;

         case SetupPage.Hardware:
            // Both buttons stay off until detection and the catalogue load have finished, so the
            // page cannot be left halfway through.
            state.Status = "Prohlížím HELIBOT a váš počítač…";
            state.CanGoBack = false;
            state.PrimaryEnabled = false;
            reveal( HardwareStage );
            await detect();
            await load_catalog();
            // If the page changed during the awaits, writing the Hardware button state would
            // overwrite the other page's settings.
            if (state.Page != SetupPage.Hardware)
               break;                                   // katalog si stihl presunout pruvodce jinam

            state.PrimaryText = "Pokračovat";
            state.PrimaryEnabled = true;
            break;

         case SetupPage.Model:
            state.PrimaryText = "Stáhnout";
            state.PrimaryEnabled = false;
            state.CanGoBack = true;
            reveal( ModelStage );
            // The catalogue was loaded on the hardware page; the chosen model sets the button again.
            if (state.Choices.FirstOrDefault( choice => choice.IsSelected ) is { } chosen)
               select( chosen );
            break;

         case SetupPage.Download:
            // Busy is set before reveal so primary() ignores further presses until download()
            // clears it in its finally block.
            state.Busy = true;
            state.PrimaryEnabled = false;
            state.PrimaryText = "Stahuji…";
            state.CanGoBack = true;
            state.DownloadError = "";
            reveal( DownloadStage );
            await download();
            break;

         case SetupPage.Done:
            state.PrimaryText = "Otevřít HELIBOT";
            state.PrimaryEnabled = true;
            state.CanGoBack = false;
            reveal( DoneStage );
            break;
      }
   }


   async System.Threading.Tasks.Task primary()
   {
      // Guards against a second press, or Enter, while activation or a download is still running.
      if (!state.PrimaryEnabled || state.Busy)
         return;

      switch (state.Page)
      {
         case SetupPage.Activation:
            await activate();
            break;

         case SetupPage.Hardware:
            await enter( SetupPage.Model );
            break;

         case SetupPage.Model:
            // The button is only enabled after select(), so a null here means the choices were
            // cleared in the meantime.
            ModelChoice chosen = state.Choices.FirstOrDefault( choice => choice.IsSelected );
            if (chosen == null)
               break;
            finished_model = chosen.Model.Id;
            // An empty list means every file needed is present or has no download address, so the
            // Download page is skipped.
            if (missing( chosen ).Count == 0)
               await enter( SetupPage.Done );            // model je uz stazeny, stahovat neni co
            else
               await enter( SetupPage.Download );
            break;

         case SetupPage.Download:
            // Po chybe se stahovani zkusi znovu.
            await enter( SetupPage.Download );
            break;

         case SetupPage.Done:
            finish( finished_model );
            break;
      }
   }


   void back()
   {
      // Only the Model and Download pages set CanGoBack, and those are the only two cases below.
      if (!state.CanGoBack)
         return;
      // Going back from Download cancels the transfer; download() then catches the cancellation
      // and leaves the partial file for the next attempt.
      work?.Cancel();
      switch (state.Page)
      {
         case SetupPage.Model:    _ = enter( SetupPage.Hardware ); break;
         case SetupPage.Download: _ = enter( SetupPage.Model );    break;
      }
   }


   /// <summary>
   /// Hides the panel before raising Finished.
   /// </summary>
   void finish( string model )
   {
      work?.Cancel();
      IsVisible = false;
      Finished?.Invoke( model );
   }


   // ---------------------------------------------------------------------- aktivace


   async System.Threading.Tasks.Task activate()
   {
      // A null result means the entered text is not a valid code, and no request is sent.
      string code = ActivationCode.Normalize( state.Code );
      if (code == null)
      {
         state.ActivationFailed = true;
         state.ActivationMessage = "Tento kód není platný. Má tvar HELI-XXXX-XXXX-XXXX, " +
            "zkontrolujte prosím každý znak.";
         return;
      }
      // The normalized form is written back so the text box shows exactly what was sent.
      state.Code = code;

      state.Busy = true;
      state.PrimaryEnabled = false;
      state.ActivationFailed = false;
      state.ActivationMessage = "Ověřuji kód na serveru HELIBOT…";
      try
      {
         ActivationReply reply =
            await api.ActivateAsync( code, Licensing.MachineId, System.Environment.MachineName );
         // Null means success. Granted only counts when Accept returns a license, otherwise the
         // server reply is reported as unverifiable.
         string problem = reply.Status switch
         {
            ActivationStatus.Granted => Licensing.Accept( reply.Token ) == null
               ? "Odpověď serveru se nepodařilo ověřit. Zkuste to prosím znovu." : null,
            ActivationStatus.Unknown => "Tento kód neznáme. Zkontrolujte ho prosím, případně se obraťte na MELSADEX.",
            ActivationStatus.Revoked => "Tato licence byla zrušena. Obraťte se prosím na MELSADEX.",
            ActivationStatus.Expired => "Platnost této licence vypršela. Obraťte se prosím na MELSADEX.",
            ActivationStatus.Seats   => "Kód je už aktivovaný na všech počítačích, pro které licence platí.",
            ActivationStatus.Offline => "Server HELIBOT teď není dostupný. Zkontrolujte připojení k internetu a zkuste to znovu.",
            _ => "Aktivace se nezdařila. Zkuste to prosím znovu.",
         };
         if (problem != null)
         {
            state.ActivationFailed = true;
            state.ActivationMessage = problem;
            return;
         }
         state.ActivationMessage = "Aktivováno pro " + Licensing.Current.Customer + ".";
         // enter() is awaited inside the try, so Busy stays true until detection and the catalogue
         // load on the Hardware page have finished.
         await enter( SetupPage.Hardware );
      }
      finally
      {
         state.Busy = false;
         // Re-enabling only on the Activation page avoids overriding the button state that enter()
         // set for the next page.
         if (state.Page == SetupPage.Activation)
            state.PrimaryEnabled = true;
      }
   }


   // ---------------------------------------------------------------------- stranka Hardware


   async System.Threading.Tasks.Task detect()
   {
      // The card probe runs on the UI thread; the detection itself runs on the thread pool.
      bool card = accelerator();
      hardware = await System.Threading.Tasks.Task.Run( () => Hardware.Detect( models, card ) );
      HardwareInfo info = hardware;

      // Warnings appear without Vulkan graphics, with under 8 GB of RAM, or with under 12 GB of
      // free disk.
      state.GpuWarn = !info.HasGpu;
      state.GpuText = info.HasGpu ? info.Gpu : "Bez podpory Vulkan";
      state.RamWarn = info.RamGb < 8;
      state.RamText = gigabytes( info.RamGb );
      state.CpuText = info.Cpu.Length > 0 ? info.Cpu : info.Threads + " vláken";
      state.DiskWarn = info.FreeDiskGb < 12;
      state.DiskText = gigabytes( info.FreeDiskGb ) + " volných na " + info.Drive;
      state.AcceleratorText = info.Accelerator ? "Připojený" : "Nepřipojený";
      state.HardwareSummary = info.HasGpu
         ? "HELIBOT může pro model využít asi " + gigabytes( info.ModelMemoryGb ) + " " +
           (info.GpuType == DeviceType.DiscreteGPU ? "paměti grafické karty" : "sdílené paměti") + "."
         : "Nenašli jsme grafiku s podporou Vulkan. Aktualizujte prosím ovladač grafiky.";
   }


   async System.Threading.Tasks.Task load_catalog()
   {
      state.Status = "Načítám nabídku modelů…";
      state.CatalogMessage = "";
      state.Choices.Clear();

      try
      {
         // An ApiException falls back to an empty catalogue so local models can still be offered;
         // other exceptions are not caught here.
         catalog = await api.ModelsAsync();
      }
      catch (ApiException e)
      {
         // Bez nabidky se model stejne stahnout neda, nechame jen ty, ktere na pocitaci uz jsou.
         catalog = System.Array.Empty<CatalogModel>();
         state.CatalogMessage = e.Message + " Zobrazuji jen modely, které už máte v počítači.";
      }

      var present = installed();
      HardwareInfo info = hardware;
      // Catalogue entries marked Accelerator are not listed on their own; each is shown as the
      // companion of a regular model.
      System.Collections.Generic.List<CatalogModel> offered = catalog.Where( m => !m.Accelerator ).ToList();
      // Modely, ktere uz jsou ve slozce s modely, se nabizeji i kdyz v katalogu nejsou.
      foreach (HeliModel m in HeliModel.Discover( models ).Where( m => offered.All( o => o.Id != m.Id ) ))
         offered.Add( new CatalogModel( Path.GetFileName( m.Path ), m.Id, false, m.Name,
            m.Quantization, m.Description, "", m.RamGb, m.Order, "", new FileInfo( m.Path ).Length, "" ) );

      // The recommendation is computed from the full offered list before sorting, then matched by
      // reference while building the choices.
      CatalogModel recommended = Hardware.Recommend( offered, info, present );
      foreach (CatalogModel model in offered.OrderBy( m => m.Order ).ThenBy( m => m.RamGb ))
      {
         // The companion is looked up in the whole catalogue, because accelerator entries were
         // filtered out of the offered list.
         CatalogModel companion = Hardware.Companion( catalog, model );
         bool have = present.Contains( model.File, System.StringComparer.OrdinalIgnoreCase );
         bool fits = Hardware.Fits( model, info );
         bool room = Hardware.Room( model, info, present );
         // A model is reachable if its file is already on disk or it has a download URL; models
         // found only locally get an empty URL.
         bool reachable = have || model.Url.Length > 0;

         var detail = new System.Collections.Generic.List<string>();
         if (model.Description.Length > 0)
            detail.Add( model.Description.TrimEnd( '.' ) );
         detail.Add( "potřebuje " + gigabytes( model.RamGb ) + " paměti" );
         if (!fits)
            detail.Add( "na tento počítač je příliš velký" );
         else if (!room)
            detail.Add( "na disku není dost místa" );

         // Sizes are bytes divided by 2^30, so 2,147,483,648 bytes shows as 2 GB. A choice is
         // available only with enough disk room and a reachable file; a model that is too large
         // for the machine can still be chosen.
         var choice = new ModelChoice( model, companion )
         {
            Detail = string.Join( " · ", detail ),
            Mark = model == recommended ? "doporučeno" : "",
            Size = have ? "staženo" : gigabytes( model.Size / 1073741824.0 ),
            CompanionText = companion == null
               ? ""
               : (present.Contains( companion.File, System.StringComparer.OrdinalIgnoreCase )
                  ? "Verze pro kartu RK1828 je stažená"
                  : "Verze pro kartu RK1828 · " + gigabytes( companion.Size / 1073741824.0 ) + " navíc"),
            IsRecommended = model == recommended,
            IsAvailable = room && reachable,
            Accelerated = companion != null && (info.Accelerator ||
                          present.Contains( companion.File, System.StringComparer.OrdinalIgnoreCase ))
         };
         // Selecting a choice through its own IsSelected, for example from the template, runs
         // select() so only one choice stays selected.
         choice.PropertyChanged += ( _, e ) =>
         {
            // Vyber jedne moznosti zrusi vyber ostatnich.
            if (e.PropertyName == nameof(ModelChoice.IsSelected) && choice.IsSelected)
               select( choice );
         };
         state.Choices.Add( choice );
      }

      // Jeste nevybrany model: doporuceny, a neni-li dostupny, tak aspon to, co na pocitac sedne.
      ModelChoice preferred = state.Choices.FirstOrDefault( choice => choice.IsRecommended && choice.IsAvailable )
                           ?? state.Choices.FirstOrDefault( choice => choice.IsAvailable );
      // Without any available choice the primary button stays off, because select() is the only
      // place that turns it on for this page.
      if (preferred != null)
      {
         select( preferred );
         Dispatcher.UIThread.Post( () => CodeBox.Focus(), DispatcherPriority.Loaded );
      }

      // The empty-server message is only used when no catalogue error message was already set.
      if (state.Choices.Count == 0 && state.CatalogMessage.Length == 0)
         state.CatalogMessage = "Na serveru zatím nejsou žádné modely.";

      state.Status = "";
   }


   void select( ModelChoice chosen )
   {
      foreach (ModelChoice choice in state.Choices)
         choice.IsSelected = choice == chosen;
      // The button text depends on what still has to be fetched, including the companion when the
      // model is accelerated.
      state.PrimaryText = missing( chosen ).Count == 0 ? "Pokračovat" : "Stáhnout";
      state.PrimaryEnabled = true;
   }


   /// <summary>Soubory, ktere jeste na pocitaci nejsou. Verze pro kartu se pocita jen tehdy,
   /// kdyz se ma model zrychlovat.</summary>
   System.Collections.Generic.List<CatalogModel> missing( ModelChoice choice )
   {
      var present = installed();
      // Example: the model file is present, but it is accelerated and its companion is not yet
      // downloaded and has a URL, so the result holds just the companion.
      return new[] { choice.Model, choice.Accelerated ? choice.Companion : null }
         .OfType<CatalogModel>()
         .Where( model => !present.Contains( model.File, System.StringComparer.OrdinalIgnoreCase ) &&
                          model.Url.Length > 0 )
         .ToList();
   }


   // ---------------------------------------------------------------------- stranka Download


   async System.Threading.Tasks.Task download()
   {
      ModelChoice chosen = state.Choices.FirstOrDefault( choice => choice.IsSelected );
      if (chosen == null)
         return;

      var files = missing( chosen );
      // The floor of 1 byte avoids dividing by zero in the progress calculation when the listed
      // sizes add up to 0.
      long total = System.Math.Max( 1L, files.Sum( file => file.Size ) );
      long finished = 0;

      work?.Cancel();
      work = new System.Threading.CancellationTokenSource();
      System.Threading.CancellationToken cancel = work.Token;

      state.DownloadHeading = "Stahuji " + chosen.Name;
      state.DownloadError = "";
      state.Busy = true;

      try
      {
         foreach (CatalogModel file in files)
         {
            state.DownloadFile = file.File;
            string target = System.IO.Path.Combine( models, file.File );

            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            // start holds the first byte count reported, so bytes already on disk from an earlier
            // partial download do not inflate the speed.
            long start = -1;
            long last_report = 0;
            double speed = 0;

            await api.DownloadAsync( file.Url, target, file.Size, have =>
            {
               if (start < 0)
                  start = have;

               // Prekreslovat po bajtu nema smysl a okno by zahltila, staci pet prekresleni za sekundu.
               if (watch.ElapsedMilliseconds - last_report < 200 && have < file.Size)
                  return;
               // Example: resuming at 2 GB, 2 s later at 2.2 GB, speed is 0.2 × 2^30 / 2 ≈ 107
               // million B/s, shown as "102 MB/s".
               last_report = watch.ElapsedMilliseconds;

               double seconds = System.Math.Max( 0.001, watch.Elapsed.TotalSeconds );
               speed = (have - start) / seconds;
               // Progress covers all files. Example: files of 4 GB and 1 GB, with the first done
               // and 0.5 GB of the second, gives 4.5 / 5 = 0.9, shown as "90 %".
               double done = (finished + have) / (double)total;
               string left = speed > 0 ? remaining( (file.Size - have) / speed ) : "";

               // The progress callback may run off the UI thread, so the bound state is updated
               // through the dispatcher.
               Dispatcher.UIThread.Post( () =>
               {
                  state.DownloadProgress = done;
                  state.DownloadPercent = done.ToString( "P0", czech );
                  state.DownloadDetail = gigabytes( (finished + have) / 1073741824.0 ) + " z " +
                     gigabytes( total / 1073741824.0 ) + " · " +
                     (speed / 1048576.0).ToString( "0", czech ) + " MB/s" + left;
               } );
            }, cancel );

            state.DownloadDetail = "Ověřuji, že je model v pořádku…";
            bool intact = await System.Threading.Tasks.Task.Run( () =>
            {
               // An exception from the engine while opening the file is treated the same as a
               // failed verification.
               try { return HModel.Open( target ).Verify(); }
               catch (PRIDENEXException) { return false; }
            }, cancel );
            if (!intact)
            {
               // Stazene cele, ale poskozene - soubor smazeme, dalsi pokus stahuje od zacatku.
               File.Delete( target );
               // Throwing ApiException sends the failure to the handler that shows the error and
               // offers "Zkusit znovu".
               throw new ApiException( "Stažený model je poškozený, stáhněte ho prosím znovu." );
            }

            // finished only grows after a file has been verified, so the next file's progress
            // starts from the right total.
            finished += file.Size;
         }

         state.DownloadProgress = 1;
         state.DownloadPercent = "100 %";
         state.DoneText = "Model " + chosen.Name + " je stažený a připravený. Další modely najdete ve " +
                          "Správci modelů v nastavení.";
         // Files are handled one after another; any failure stops the loop and Done is never
         // reached.
         await enter( SetupPage.Done );
      }
      catch (System.OperationCanceledException)
      {
         // Zustal rozstazeny soubor, pri dalsim pokusu naváže jako po výpadku.
         state.DownloadDetail = "Stahování je přerušené, při dalším pokusu naváže.";
      }
      catch (ApiException e)
      {
         // With the button back on, primary() on the Download page re-enters the page and retries
         // with a freshly computed list of missing files.
         state.DownloadError = e.Message;
         state.PrimaryText = "Zkusit znovu";
         state.PrimaryEnabled = true;
      }
      catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException)
      {
         // Misto na disku konci stazeni uprostred souboru; bez teto vetve spadne primary() v
         // plovoucim tasku a cela aplikace se zavre reportem padu.
         state.DownloadError = "Model se nepodařilo uložit do " + models + ": " + e.Message;
         state.PrimaryText = "Zkusit znovu";
         state.PrimaryEnabled = true;
      }
      finally
      {
         // Runs on every exit, including cancellation, so primary() accepts presses again.
         state.Busy = false;
      }
   }


   System.Collections.Generic.List<string> installed()
   {
      try
      {
         // Only model files the engine opens (.hmodel, .hamodel) count as installed, compared case-insensitively by name.
         return System.IO.Directory.Exists( models )
            ? System.IO.Directory.EnumerateFiles( models ).Select( System.IO.Path.GetFileName )
                                  .OfType<string>().Where( f => HModel.KindOf( f ) != null ).ToList()
            : new System.Collections.Generic.List<string>();
      }
      catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException)
      {
         // A folder that cannot be read counts as empty, so every model is treated as not yet
         // downloaded.
         return new System.Collections.Generic.List<string>();
      }
   }


   /// <summary>
   /// Examples: 0.05 gives 51.2, shown as "51 MB"; anything below 1 MB shows as "1 MB"; 3.4 gives
   /// "3,4 GB"; 12.6 gives "13 GB".
   /// </summary>
   static string gigabytes( double value )
      => value < 0.1 ? System.Math.Max( 1, value * 1024 ).ToString( "0", czech ) + " MB"
                     : value.ToString( value < 10 ? "0.#" : "0", czech ) + " GB";


   /// <summary>
   /// Examples: 45 s shows as under a minute; 150 s rounds up to "3 min"; 5400 s shows as 1.5 h.
   /// The hour figure uses the current culture, not the Czech one.
   /// </summary>
   static string remaining( double seconds )
      => seconds < 60 ? " · zbývá méně než minuta"
       : seconds < 3600 ? $" · zbývá {System.Math.Ceiling( seconds / 60 ):0} min"
       : $" · zbývá {seconds / 3600:0.#} h";
}
