namespace Norvato.Gestor.Models;

/// <summary>
/// Shared defaults of the online update, kept in one place so the server and the interval limits
/// don't diverge.
/// </summary>
public static class UpdateDefaults
{
    public const string ServerUrl = "https://updates.briretix.example/norvatogestor/";
    /// <summary>
    /// The check interval is in hours and is kept between 1 and 720.
    /// </summary>
    public const int CheckIntervalHours = 24;
    public const int MinimumCheckIntervalHours = 1;
    public const int MaximumCheckIntervalHours = 720;
}
