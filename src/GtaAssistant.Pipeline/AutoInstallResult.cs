namespace GtaAssistant.Pipeline;

/// <summary>
/// Vse informacije o enem samodejnem namestitvenem teku.
/// </summary>
public sealed class AutoInstallResult
{
    /// <summary>
    /// Both values must be given at creation and never change afterwards.
    /// </summary>
    public required string Package { get; init; }
    public required ScanReport Scan { get; init; }

    /// <summary>Datoteka na poti, iz katere je šla predhodna namestitev
    /// tega paketa, če je posodobitev.</summary>
    public string? BackupOf { get; set; }

    /// <summary>Pot do mape varnostne kopije.</summary>
    public string BackupDir { get; set; } = AppSettings.BackupDir;

    /// <summary>Pot do datoteke README, ki jo je pisec priložil, če je bila.</summary>
    public string? ReadmePath { get; set; }

    /// <summary>ID-ji paketov, ki so se zaradi konflikta izključili.</summary>
    public List<string> Superseded { get; } = new();
    /// <summary>ID-ji paketov, ki so se izključili, ker je ta boljši.</summary>
    public List<string> Disabled { get; } = new();
    /// <summary>ID-ji paketov, ki jih je preskočil uporabnik.</summary>
    public List<string> SkippedByUser { get; } = new();
    /// <summary>Dodatne poti, kamor so se kopirale datoteke tega paketa.</summary>
    public List<string> AlsoCopiedTo { get; } = new();

    /// <summary>Koliko datotek se je namestilo.</summary>
    public int FilesInstalled { get; set; }

    /// <summary>Skupna velikost namestitve (bajti).</summary>
    public long Bytes { get; set; }

    /// <summary>
    /// Nothing in this class sets this flag; it stays false unless the install run sets it.
    /// </summary>
    public bool Validated { get; set; }

    /// <summary>Strategija konfliktov, s katero se je razreševala ta
    /// namestitev.</summary>
    public ConflictStrategy Strategy { get; set; }
}
