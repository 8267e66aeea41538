namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Counts and errors of a manager run.
/// </summary>
public class SkroutzRunResult
{
    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public bool IsBusy { get; set; }

    public IList<string> Errors { get; } = new List<string>();
}
