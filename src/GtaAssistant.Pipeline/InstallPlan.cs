/*
 * What ModInstaller.Install would do, counted by ModInstaller.Preview without touching any file.
 */
namespace GtaAssistant.Pipeline;

public sealed class InstallPlan
{
    public string ModsFolder { get; init; } = "";
    public string TargetArchive { get; init; } = "";
    public bool ModsFolderExists { get; init; }
    public bool TargetExists { get; init; }

    /// <summary>Files the chosen inputs add.</summary>
    public int NewFiles { get; init; }

    /// <summary>A few of the new names, for display.</summary>
    public List<string> SampleNames { get; } = new();

    /// <summary>Loose non-.rpf files already in the mods folder that would be packed too.</summary>
    public int LooseFiles { get; set; }

    /// <summary>Files in the existing target archive that a merge carries over.</summary>
    public int FromExistingArchive { get; set; }
}
