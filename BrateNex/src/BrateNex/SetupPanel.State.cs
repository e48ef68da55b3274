using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BrateNex;

public partial class SetupPanel: UserControl
{
	/// <summary>
	/// The row the step dots of the wizard header are laid out in.
	/// </summary>
	internal static readonly FuncTemplate<Panel?> StepsPanel = new(() => new StackPanel
	{
		Orientation = Orientation.Horizontal,
		Spacing = 8,
	});

	/// <summary>
	/// One step dot: marked current or done from the step's flags, with the
	/// step title as its tooltip.
	/// </summary>
	internal static readonly FuncDataTemplate<SetupStep> StepTemplate = new((_, _) =>
	{
		var dot = new Border();
		dot.Classes.Add("dot");
		dot.BindClass("current", new Binding(nameof(SetupStep.IsCurrent)), null!);
		dot.BindClass("done", new Binding(nameof(SetupStep.IsDone)), null!);
		dot.Bind(ToolTip.TipProperty, new Binding(nameof(SetupStep.Title)));
		dot.Child = new Border { Classes = { "fill" } };
		return dot;
	});
}

/// <summary>
/// The wizard's pages in the order it goes through them; the step dots compare them by that order.
/// </summary>
public enum SetupPage { Activation, Hardware, Model, Download, Done }

/// <summary>
/// One numbered step of the wizard header. The step the app is currently
/// on is called current, the ones already behind it done - the single
/// binding rule in XAML draws the three states out of the two flags.
/// </summary>
public sealed class SetupStep: Observable
{
	private bool current, done;

	public SetupStep(SetupPage page, string title)
	{
		Page = page;
		Title = title;
	}

	public SetupPage Page { get; }
	public string Title { get; }

	public bool IsCurrent
	{
		get => current;
		set => Set(ref current, value);
	}

	public bool IsDone
	{
		get => done;
		set => Set(ref done, value);
	}
}

/// <summary>
/// One row of the model catalogue as the wizard draws it.
/// </summary>
public sealed class ModelChoice: Observable
{
	private bool selected, accelerated;

	public ModelChoice(CatalogModel model, CatalogModel? companion)
	{
		Model = model;
		Companion = companion;
	}

	public CatalogModel Model { get; }
	public CatalogModel? Companion { get; }

	/// <summary>
	/// Falls back to the id when the catalogue gives an empty name.
	/// </summary>
	public string Name => Model.Name.Length > 0 ? Model.Name: Model.Id;
	public string Quantization => Model.Quantization;

	public string Mark { get; init; } = "";
	public string Size { get; init; } = "";
	public string Detail { get; init; } = "";
	public string CompanionText { get; init; } = "";

	public bool HasCompanion => Companion != null;
	public bool IsAvailable { get; init; } = true;
	public bool IsRecommended { get; init; }

	public bool IsSelected
	{
		get => selected;
		set => Set(ref selected, value);
	}

	public bool Accelerated
	{
		get => accelerated;
		set => Set(ref accelerated, value);
	}
}

/// <summary>
/// The VM the whole wizard is drawn from: one state object and one switch
/// in the XAML over which panel is shown.
/// </summary>
public sealed class SetupState: Observable
{
	public ObservableCollection<SetupStep> Steps { get; } = [];
	public ObservableCollection<ModelChoice> Choices { get; } = [];

	private SetupPage page;
	private string
		code = "",
		activation_message = "",
		primary_text = "Pokračovat",
		status = "",
		gpu_text = "",
		ram_text = "",
		cpu_text = "",
		disk_text = "",
		accelerator_text = "",
		hardware_summary = "",
		catalog_message = "",
		download_heading = "",
		download_file = "",
		download_percent = "",
		download_detail = "",
		download_error = "",
		done_text = "";
	private bool
		activation_failed, primary_enabled = true,
		gpu_warn, ram_warn, disk_warn,
		can_go_back, busy;
	private double download_progress;

	public SetupPage Page
	{
		get => page;
		set
		{
			Set(ref page, value);
			// These are computed from page, so they must be raised by hand for the bindings that
			// switch panels and the step caption to refresh.
			foreach (var p in new[]{"IsActivation", "IsHardware", "IsModel",
				"IsDownload", "IsDone", "StepText"})
				Raise(p);

			// Steps are flagged by comparing enum order: any step whose page comes before the
			// current one counts as done, so the header relies on SetupPage being declared in
			// wizard order.
			foreach (var step in Steps)
			{
				step.IsCurrent = step.Page == value;
				step.IsDone = step.Page < value;
			}
		}
	}

	public bool IsActivation => page == SetupPage.Activation;
	public bool IsHardware => page == SetupPage.Hardware;
	public bool IsModel => page == SetupPage.Model;
	public bool IsDownload => page == SetupPage.Download;
	public bool IsDone => page == SetupPage.Done;

	public string StepText
	{
		get
		{
			// If no step matches the current page, the caption is left empty rather than showing a
			// step number.
			var at = Steps.FirstOrDefault(step => step.Page == page);
			return at is null
				? ""
				: $"KROK {Steps.IndexOf(at) + 1} Z {Steps.Count} · {at.Title.ToUpperInvariant()}";
		}
	}

	/// <summary>
	/// A null from the binding is stored as empty text so Code can be read without null checks.
	/// </summary>
	public string Code { get => code; set => Set(ref code, value ?? ""); }
	public string ActivationMessage { get => activation_message; set => Set(ref activation_message, value); }
	public bool ActivationFailed { get => activation_failed; set => Set(ref activation_failed, value); }

	public string GpuText { get => gpu_text; set => Set(ref gpu_text, value); }
	public bool GpuWarn { get => gpu_warn; set => Set(ref gpu_warn, value); }
	public string RamText { get => ram_text; set => Set(ref ram_text, value); }
	public bool RamWarn { get => ram_warn; set => Set(ref ram_warn, value); }
	public string CpuText { get => cpu_text; set => Set(ref cpu_text, value); }
	public string DiskText { get => disk_text; set => Set(ref disk_text, value); }
	public bool DiskWarn { get => disk_warn; set => Set(ref disk_warn, value); }
	public string AcceleratorText { get => accelerator_text; set => Set(ref accelerator_text, value); }
	public string HardwareSummary { get => hardware_summary; set => Set(ref hardware_summary, value); }

	public string CatalogMessage
	{
		get => catalog_message;
		// HasCatalogMessage is derived from the message, so it is raised here whenever the message
		// is set.
		set { Set(ref catalog_message, value); Raise("HasCatalogMessage"); }
	}
	public bool HasCatalogMessage => catalog_message.Length > 0;

	public string DownloadHeading { get => download_heading; set => Set(ref download_heading, value); }
	public string DownloadFile { get => download_file; set => Set(ref download_file, value); }
	public string DownloadPercent { get => download_percent; set => Set(ref download_percent, value); }
	public double DownloadProgress { get => download_progress; set => Set(ref download_progress, value); }
	public string DownloadDetail { get => download_detail; set => Set(ref download_detail, value); }

	public string DownloadError
	{
		get => download_error;
		// HasDownloadError is derived from the error text, so it is raised here for the error
		// panel to show or hide.
		set { Set(ref download_error, value); Raise("HasDownloadError"); }
	}
	public bool HasDownloadError => download_error.Length > 0;

	public string DoneText { get => done_text; set => Set(ref done_text, value); }
	public string PrimaryText { get => primary_text; set => Set(ref primary_text, value); }
	public bool PrimaryEnabled { get => primary_enabled; set => Set(ref primary_enabled, value); }
	public bool CanGoBack { get => can_go_back; set => Set(ref can_go_back, value); }
	public bool Busy { get => busy; set => Set(ref busy, value); }
	public string Status { get => status; set => Set(ref status, value); }
}

/// <summary>
/// The one control every slider in every wizard page is drawn from: a stop
/// for each point the knob can rest on, marked once the knob is past it,
/// with a round knob riding them. The knob slides between the stops rather
/// than jumping.
/// </summary>
public sealed class StepSlider: Control
{
	public static readonly StyledProperty<double>
		MinimumProperty = AvaloniaProperty.Register<StepSlider, double>(nameof(Minimum)),
		MaximumProperty = AvaloniaProperty.Register<StepSlider, double>(nameof(Maximum), 10),
		StepProperty = AvaloniaProperty.Register<StepSlider, double>(nameof(Step), 1),
		ValueProperty = AvaloniaProperty.Register<StepSlider, double>(nameof(Value),
			defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

	/// <summary>
	/// Where the knob is between the stops - a double because it is what
	/// the transition animates, not the value, which lands on a stop the
	/// moment it is offered.
	/// </summary>
	private static readonly StyledProperty<double> PositionProperty =
		AvaloniaProperty.Register<StepSlider, double>("Position");

	private const double height = 20, knob_radius = 6, dot_radius = 1.4;
	private static readonly IBrush
		track = new SolidColorBrush(Color.Parse("#B3FFFFFF")),
		dot = new SolidColorBrush(Color.Parse("#2E252525")),
		passed = new SolidColorBrush(Color.Parse("#59A70022")),
		knob = new SolidColorBrush(Color.Parse("#A70022"));
	private static readonly IPen track_pen = new Pen(
		new SolidColorBrush(Color.Parse("#28E20B16")), .5);

	static StepSlider()
	{
		AffectsRender<StepSlider>(PositionProperty, MinimumProperty,
			MaximumProperty, StepProperty);
		// Focus is needed so the arrow keys reach OnKeyDown.
		FocusableProperty.OverrideDefaultValue<StepSlider>(true);
		CursorProperty.OverrideDefaultValue<StepSlider>(new Cursor(StandardCursorType.Hand));
	}

	public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
	public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
	public double Step { get => GetValue(StepProperty); set => SetValue(StepProperty, value); }
	public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

	/// <summary>
	/// Stop count is the number of Step-sized intervals between Minimum and Maximum plus one, never
	/// below two so the divisions by count - 1 stay non-zero. Example: 0 to 10 by 2 gives 6 stops;
	/// 0 to 0 still gives 2.
	/// </summary>
	private int count => Math.Max(2, (int)Math.Round((Maximum - Minimum) / Step) + 1);

	/// <summary>
	/// Any value, including one outside the range, maps to the nearest stop index within 0 to count
	/// - 1; 3.1 with Minimum 0 and Step 2 rounds to stop 2.
	/// </summary>
	private int index_of(double value)
		=> Math.Clamp((int)Math.Round((value - Minimum) / Step), 0, count - 1);

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// The ??= keeps any transitions set from outside; without the transition the knob would
		// jump straight to the new stop instead of sliding.
		Transitions ??= [
			new DoubleTransition
			{
				Property = PositionProperty, Duration = TimeSpan.FromMilliseconds(180),
				Easing = new CubicEaseOut()
			}];
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == ValueProperty
			|| change.Property == MinimumProperty
			|| change.Property == MaximumProperty
			|| change.Property == StepProperty)
			SetValue(PositionProperty, index_of(Value));
	}

	protected override Size MeasureOverride(Size available)
		=> new(100, height);

	private double x_of(double index)
	{
		var radius = Bounds.Height / 2;
		// Stops run from one radius in from the left edge to one radius in from the right, so the
		// end stops sit at the centres of the rounded track ends; with 6 stops on a 120 by 20
		// track they fall every 20 units from x 10 to 110.
		return radius + index * (Bounds.Width - 2 * radius) / (count - 1);
	}

	public override void Render(DrawingContext context)
	{
		var size = Bounds.Size;
		var radius = size.Height / 2;
		// Position is read while the transition runs, so the knob and the passed marks are drawn
		// between stops mid-slide.
		var position = GetValue(PositionProperty);
		context.DrawRectangle(track, track_pen, new RoundedRect(new Rect(size).Deflate(.25), radius));
		for (var i = 0; i < count; ++i)
			context.DrawEllipse(i <= position + .01 ? passed: dot, null,
				new Point(x_of(i), radius), dot_radius, dot_radius);
		context.DrawEllipse(knob, null, new Point(x_of(position), radius), knob_radius, knob_radius);
	}

	/// <summary>
	/// Press selects and captures - dragging the knob along is then the
	/// same as pressing it, with the same snap to the nearest stop, so
	/// there is no separate drag mode.
	/// </summary>
	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		e.Pointer.Capture(this);
		pick(e.GetPosition(this).X);
		e.Handled = true;
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		// Only moves while this control holds the capture, which is taken on press and dropped on
		// release, so hovering alone never changes the value.
		if (e.Pointer.Captured == this)
			pick(e.GetPosition(this).X);
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		e.Pointer.Capture(null);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		var step = e.Key switch
		{
			Key.Left or Key.Down => -1,
			Key.Right or Key.Up => 1,
			_ => 0,
		};

		if (step == 0)
			return;

		// Keys move one stop from the stop nearest the current value, so an off-stop value snaps
		// first; at either end the clamp makes the key a no-op.
		move_to(index_of(Value) + step);
		e.Handled = true;
	}

	private void pick(double x)
	{
		var radius = Bounds.Height / 2;
		// The span is floored at 1 so a control laid out narrower than its height does not divide
		// by zero or by a negative width.
		var span = Math.Max(1, Bounds.Width - 2 * radius);
		// The press point is mapped back to the nearest stop; points beyond either end are clamped
		// by move_to, so dragging past the track pins the knob to the first or last stop.
		move_to((int)Math.Round((x - radius) / span * (count - 1)));
	}

	private void move_to(int index)
		=> Value = Minimum + Math.Clamp(index, 0, count - 1) * Step;
}
