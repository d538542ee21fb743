namespace Galnevan;

/// <summary>One line of a Plan: what is done, by whom, and how it went.</summary>
public class Step
{
    public StepKind Kind;
    /// <summary>"Windows", or Plan.Brand for the steps this program carries out itself.</summary>
    public string Tool = "";
    public string Command = "";
    /// <summary>Why Windows can't do it, for the program's own steps.</summary>
    public string Why = "";
    public string Explain = "";
    /// <summary>Estimated seconds.</summary>
    public double Est;
    /// <summary>Index into Plan.Profile.Parts; -1 for the whole disk.</summary>
    public int Part = -1;
    /// <summary>"pending", "running", "done", "failed", "skipped" or "stopped".</summary>
    public string State = "pending";
    public string Note = "";
    public double Seconds;

    /// <summary>The steps that can be stopped halfway and show their progress.</summary>
    public bool Long
    {
        get
        {
            return Kind == StepKind.ZeroFill || Kind == StepKind.SecureWipe
                || Kind == StepKind.CapacityTest || Kind == StepKind.QuickProbe;
        }
    }
}
