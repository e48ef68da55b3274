using System.Globalization;
using PRIDENEX;

namespace BrateNex;

/// <summary>One discovered model file and its selection state.</summary>
public sealed class HeliModel : Observable
{
  /// <summary>Memory available to the process, in GB.</summary>
  private static readonly double installed = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1.073741824e9;
  public required string Id { get; init; }
  public required string Path { get; init; }
  public required string Name { get; init; }
  public string Quantization { get; init; } = "";
  public string Description { get; init; } = "";
  public string Backend { get; init; } = "";
  public string Source { get; init; } = "";
  public double RamGb { get; init; }
  public int Order { get; init; }
  /// <summary>Whether the file is an optimized build.</summary>
  public bool Accelerated { get; init; }
  /// <summary>
  /// -1 means no value was given, which sorts that build last among candidates for the same parent.
  /// </summary>
  public int Slack { get; init; } = -1;

  /// <summary>The accelerated build folded into this model, if any.</summary>
  public HeliModel? Card { get; private set; }

  private bool active;
  public bool IsActive { get => active; set => Set(ref active, value); }

  private bool boosted;
  public bool IsBoosted { get => boosted; set => Set(ref boosted, value); }

  /// <summary>Whether the model needs more RAM than the machine has available.</summary>
  public bool IsTooLarge => RamGb > installed + 0.5;

  /// <summary>Same value, worded for a tooltip.</summary>
  public string Requirements => RamGb > 0
    ? RamGb.ToString("0.#", CultureInfo.InvariantCulture) + " GB"
    : "";

  /// <summary>Scans the models directory, hiding helper files that start with an underline.</summary>
  public static List<HeliModel> Discover(string root)
  {
    if (!Directory.Exists(root)) return [];
    var models = new List<HeliModel>();
    foreach (var file in Directory.EnumerateFiles(root))
    {
      // Helper files whose names start with an underscore are never listed.
      if (System.IO.Path.GetFileName(file).StartsWith('_')) continue;
      // Files of an unrecognized kind are skipped without being opened.
      if (HModel.KindOf(file) is null) continue;
      // A file that cannot be read is left out instead of failing the whole scan.
      try
      {
        var hmodel = HModel.Open(file);
        var metadata = hmodel.Info;
        models.Add(new HeliModel
        {
          Id = hmodel.Id,
          Path = hmodel.Path,
          Name = metadata.Name.Length > 0 ? metadata.Name : hmodel.Id,
          Quantization = metadata.Quantization,
          Description = metadata.Description,
          Backend = metadata.Backend,
          Source = metadata.Source,
          RamGb = metadata.RamGb,
          Order = metadata.Order,
          Slack = metadata.Slack,
          Accelerated = hmodel.Kind == HModelKind.Accelerator
        });
      }
      catch (Exception error) when (error is PRIDENEXException or IOException or UnauthorizedAccessException) { }
    }
    // An accelerated build folds into the model it was packed from, so both show as one row.
    foreach (var card in models.Where(model => model.Accelerated && model.Source.Length > 0).OrderByDescending(model => model.Slack).ThenByDescending(model => model.RamGb).ToList())
    {
      // A parent takes at most one card, and the Id match ignores case; because cards are visited
      // by highest Slack, then highest RamGb, the first match wins and later cards with the same
      // Source stay as rows of their own.
      var parent = models.FirstOrDefault(model => !model.Accelerated && model.Card is null && string.Equals(model.Id, card.Source, StringComparison.OrdinalIgnoreCase));
      // Removing from models is allowed here because the loop walks a ToList copy.
      if (parent is not null) { parent.Card = card; models.Remove(card); }
    }
    // Rows sort by Order, then by Name in the current culture ignoring case, then by Quantization.
    return models.OrderBy(model => model.Order).ThenBy(model => model.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(model => model.Quantization).ToList();
  }
}
