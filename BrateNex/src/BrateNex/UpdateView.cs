/*
 * View model for the update dialog. CheckAsync asks the API for the latest release and opens the
 * dialog only if that release is newer and not postponed, unless it is mandatory; it fills the
 * bound texts on the way. StartAsync reuses an installer already on disk when its SHA-256 matches,
 * otherwise downloads it with throttled progress posted to the UI thread and verifies it again. It
 * then launches the installer and raises Install. Postpone and Cancel act on the release stored by
 * CheckAsync and on the token source created by StartAsync.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace BrateNex {
	public sealed class UpdateView : Observable {
		/// <summary>
		/// The outcome string is read once, before Cleanup runs, and kept; CheckAsync shows it as
		/// an alert when it opens the dialog.
		/// </summary>
		public UpdateView(HeliBotApi api) {
			this.api = api;
			outcome = Updater.Outcome();
			Updater.Cleanup();
		}

		public bool IsOpen {
			get => open;
			private set => Set(ref open, value);
		}

		public string Title {
			get => title;
			private set => Set(ref title, value);
		}

		public string Lead {
			get => lead;
			private set => Set(ref lead, value);
		}

		public string Notes {
			get => notes;
			private set {
				Set(ref notes, value);
				Raise(nameof(HasNotes));
			}
		}

		public bool HasNotes => notes.Length > 0;

		public string Facts {
			get => facts;
			private set => Set(ref facts, value);
		}

		/// <summary>
		/// The setters of Mandatory, Busy, Notes and Message also raise the derived properties that
		/// read their fields, so bindings to CanPostpone, Idle, HasNotes and HasMessage stay
		/// current.
		/// </summary>
		public bool Mandatory {
			get => mandatory;
			private set {
				Set(ref mandatory, value);
				Raise(nameof(CanPostpone));
			}
		}

		public bool Busy {
			get => busy;
			private set {
				Set(ref busy, value);
				Raise(nameof(Idle));
				Raise(nameof(CanPostpone));
			}
		}

		public bool Idle => !busy;

		public bool CanPostpone => !mandatory && !busy;

		public double Progress {
			get => progress;
			private set => Set(ref progress, value);
		}

		public string ProgressText {
			get => progressText;
			private set => Set(ref progressText, value);
		}

		public string Message {
			get => message;
			private set {
				Set(ref message, value);
				Raise(nameof(HasMessage));
			}
		}

		public bool HasMessage => message.Length > 0;

		public bool Alert {
			get => alert;
			private set => Set(ref alert, value);
		}

		public string PrimaryText {
			get => primary;
			private set => Set(ref primary, value);
		}

		public event Action Install;

		/// <summary>
		/// Returns without opening anything while the dialog is open or a download runs, and when
		/// the API throws ApiException.
		/// </summary>
		public async Task CheckAsync() {
			if (open || busy) {
				return;
			}

			ReleaseInfo latest;

			try {
				latest = await api.LatestAsync();
			}
			catch (ApiException) {
				return;
			}

			// Because && binds tighter than ||, a postponed version is skipped only when it is not
			// mandatory.
			if (latest == null || latest.Url.Length == 0 || !Updater.IsNewer(latest.Version) ||
					latest.Version == postponed && !latest.Mandatory) {
				return;
			}

			release = latest;
			Title = "HELIBOT " + latest.Version;
			Lead = "Je připravená nová verze, teď máte " + AppInfo.Version + ". Aktualizace se stáhne a nainstaluje " +
					"a HELIBOT se pak sám znovu otevře. Nastavení, historie i modely zůstanou zachované.";
			Notes = AppInfo.Plain(latest.Notes);
			Facts = describe(latest);
			Mandatory = latest.Mandatory;
			Progress = 0;
			PrimaryText = "Aktualizovat";

			// A stored outcome replaces the mandatory note in the message line.
			if (outcome != null) {
				say(outcome, true);
			}
			else {
				say(latest.Mandatory ? "Tato aktualizace je povinná." : "", false);
			}

			IsOpen = true;
		}

		public async Task StartAsync() {
			ReleaseInfo target = release;

			if (target == null || busy) {
				return;
			}

			// Any earlier token source is cancelled and replaced, so Cancel always targets the
			// current download.
			work?.Cancel();
			work = new CancellationTokenSource();
			CancellationToken cancel = work.Token;

			string path = Updater.Target(target);

			Busy = true;
			PrimaryText = "Stahuji…";
			Progress = 0;
			ProgressText = "Připravuji stahování…";
			say("", false);

			try {
				// An existing file is used only if it passes verification; otherwise it is fetched
				// again.
				bool fetch = !File.Exists(path);

				if (!fetch) {
					fetch = !await Updater.VerifyAsync(path, target.Sha256, cancel);
				}

				if (fetch) {
					Stopwatch gauge = Stopwatch.StartNew();
					long repaint = -1;

					await api.DownloadAsync(target.Url, path, target.Size, have => {
						// Repaints at most once per 150 ms, except on the first call (repaint is
						// -1) and once have reaches Size. With a repaint at 0 ms, a call at 100 ms
						// is skipped and a call at 200 ms repaints.
						if (repaint >= 0 && gauge.ElapsedMilliseconds - repaint < 150 && have < target.Size) {
							return;
						}

						repaint = gauge.ElapsedMilliseconds;
						// Max(1, ...) avoids dividing by zero on a zero Size. For example, 5 MiB
						// of 10 MiB gives 0.5, shown as about "50 %".
						double share = have / (double) Math.Max(1, target.Size);

						Dispatcher.UIThread.Post(() => {
							Progress = share;
							ProgressText = share.ToString("P0", czech) + " · " + megabytes(have) + " z " + megabytes(target.Size);
						});
					}, cancel);

					ProgressText = "Ověřuji stažený instalátor…";

					// A file that fails the hash check is deleted, and the ApiException routes to
					// the retry branch.
					if (!await Updater.VerifyAsync(path, target.Sha256, cancel)) {
						File.Delete(path);
						throw new ApiException("Stažený instalátor je poškozený, zkuste to prosím znovu.");
					}
				}

				Progress = 1;
				ProgressText = "Instalátor je stažený a ověřený.";

				// When Launch returns false, the dialog closes without a message.
				if (Updater.Launch(path, target.Version)) {
					// leaving stops the finally block from clearing Busy, so the buttons stay
					// disabled after Install fires.
					leaving = true;
					say("Spouštím instalaci, HELIBOT se za chvíli sám znovu otevře.", false);
					Install?.Invoke();
				}
				else {
					say("", false);
					IsOpen = false;
				}
			}
			catch (OperationCanceledException) {
				PrimaryText = "Aktualizovat";
				say("Stahování je přerušené, příště naváže tam, kde skončilo.", false);
			}
			catch (ApiException failure) {
				PrimaryText = "Zkusit znovu";
				say(failure.Message, true);
			}
			catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException ||
					failure is System.ComponentModel.Win32Exception) {
				PrimaryText = "Zkusit znovu";
				say("Aktualizaci se nepodařilo spustit: " + failure.Message, true);
			}
			finally {
				if (!leaving) {
					Busy = false;
				}
			}
		}

		/// <summary>
		/// The remembered version makes CheckAsync skip it until a newer or mandatory release
		/// appears.
		/// </summary>
		public void Postpone() {
			if (CanPostpone) {
				postponed = release?.Version;
				IsOpen = false;
			}
		}

		public void Cancel() {
			work?.Cancel();
		}

		private void say(string text, bool problem) {
			Alert = problem;
			Message = text;
		}

		private static string describe(ReleaseInfo release) {
			string text = "Velikost " + megabytes(release.Size);

			// The date is parsed with the invariant culture; if parsing fails, only the size is
			// shown.
			if (DateTime.TryParse(release.Date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime day)) {
				text += " · vydáno " + day.ToString("d. M. yyyy", czech);
			}

			return text;
		}

		/// <summary>
		/// Divides by 1024², so 1572864 bytes becomes "1,5 MB" with the Czech decimal comma.
		/// </summary>
		private static string megabytes(long bytes) {
			return (bytes / (1024.0 * 1024.0)).ToString("0.0", czech) + " MB";
		}

		private readonly HeliBotApi api;
		private readonly string outcome;
		private ReleaseInfo release;
		private CancellationTokenSource work;
		private string postponed;
		private bool open;
		private bool busy;
		private bool alert;
		private bool mandatory;
		private bool leaving;
		private double progress;
		private string title = "";
		private string lead = "";
		private string notes = "";
		private string facts = "";
		private string message = "";
		private string progressText = "";
		private string primary = "Aktualizovat";

		private static readonly CultureInfo czech = CultureInfo.GetCultureInfo("cs-CZ");
	}
}
