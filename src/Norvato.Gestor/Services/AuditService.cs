/*
 * Writes audit entries to the database, saving each one as soon as it is added. It also holds a
 * current actor that defaults to "sistema" and can be changed with SetActor. RecordAsync takes its
 * user as arguments and does not read that actor.
 */
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class AuditService
{
    private readonly AppDbContext context;

    public AuditService(AppDbContext context)
    {
        this.context = context;
        CurrentUserName = "sistema";
    }

    public Guid? CurrentUserId { get; private set; }
    public string CurrentUserName { get; private set; }

    public void SetActor(Guid? userId, string? userName)
    {
        CurrentUserId = userId;
        // Blank or whitespace names fall back to "sistema", the same default the constructor sets.
        CurrentUserName = string.IsNullOrWhiteSpace(userName) ? "sistema" : userName;
    }

    public async Task RecordAsync(
        Guid? userId,
        string? userName,
        string action,
        string entityType,
        string? entityId = null,
        string? details = null,
        CancellationToken cancellationToken = default)
    {
        // Only a null name becomes "sistema" here, so an empty or whitespace name is stored as
        // given, unlike in SetActor.
        context.AuditLogs.Add(new AuditLog
        {
            UserId = userId,
            UserName = userName ?? "sistema",
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            Details = details
        });

        // Saving the context commits every pending change it tracks, not only this entry.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
