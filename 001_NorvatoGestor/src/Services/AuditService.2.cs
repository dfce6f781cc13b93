using Norvato.Gestor.Data;
using Norvato.Gestor.Models;
using Microsoft.EntityFrameworkCore;

namespace Norvato.Gestor.Services;

/// <summary>
/// Writes audit entries through the injected context, saving each one immediately. CurrentUserId
/// and CurrentUserName hold the actor set by SetActor, but RecordAsync stores only the user passed
/// to it.
/// </summary>
public sealed class AuditService
{
    public Guid? CurrentUserId { get; private set; }
    public string CurrentUserName { get; private set; }
    private AppDbContext dbContext;

    public AuditService(AppDbContext context)
    {
        dbContext = context;
        CurrentUserName = "sistema";
    }

    public void SetActor(Guid? userId, string userName)
    {
        CurrentUserId = userId;
        // A null, empty or whitespace name falls back to "sistema", so CurrentUserName is never
        // blank.
        CurrentUserName = string.IsNullOrWhiteSpace(userName) ? "sistema" : userName;
    }

    public async Task RecordAsync(
        Guid? userId,
        string userName,
        string action,
        string entityType,
        string? entityId = null,
        string? details = null,
        CancellationToken cancellationToken = default)
    {
        dbContext.AuditLogs.Add(new AuditLog
        {
            UserId = userId,
            UserName = userName,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            Details = details
        });

        // Saves every pending change tracked by the shared context, not only this entry, so
        // unsaved edits made elsewhere on the same context are committed here too.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
