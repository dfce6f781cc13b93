/*
 * Keeps two kinds of settings: the remembered login username, stored as one key-value row in
 * AppSettings, and the company profile, stored as a single CompanySettings row with Id 1. The
 * username is read without tracking, and writing it either updates or inserts the row, or deletes
 * it when the new name is blank. Reading company settings inserts a default row the first time.
 * Saving company settings checks the "settings.manage" permission for the audit service's current
 * user, then validates the CNPJ, writes the row and finally records an audit entry.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class SettingsService
{
    private readonly AppDbContext _context;
    private readonly AuditService _auditService;
    /// <summary>
    /// Both the get and set methods look up the row by this key, and SingleOrDefaultAsync throws if
    /// more than one row has it.
    /// </summary>
    private const string RememberedUsernameKey = "login.remembered_username";

    public SettingsService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    public async Task<string> GetRememberedUsernameAsync(CancellationToken cancellationToken = default)
    {
        var setting = await _context.AppSettings
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Key == RememberedUsernameKey, cancellationToken)
            .ConfigureAwait(false);

        // A missing row gives an empty string, so callers never receive null.
        return setting?.Value ?? string.Empty;
    }

    public async Task SetRememberedUsernameAsync(string? username, CancellationToken cancellationToken = default)
    {
        // The row is read with tracking so that the Remove call or the property changes below are
        // picked up by SaveChangesAsync.
        var setting = await _context.AppSettings
            .SingleOrDefaultAsync(item => item.Key == RememberedUsernameKey, cancellationToken)
            .ConfigureAwait(false);

        // A null, empty or whitespace-only name clears the setting: the row is deleted if it
        // exists, and otherwise nothing is saved.
        if (string.IsNullOrWhiteSpace(username))
        {
            if (setting is not null)
            {
                _context.AppSettings.Remove(setting);
                await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        if (setting is null)
        {
            // The stored value is trimmed, so "  admin " becomes "admin". UpdatedAtUtc is set only
            // on the update branch.
            _context.AppSettings.Add(new AppSetting
            {
                Key = RememberedUsernameKey,
                Value = username.Trim()
            });
        }
        else
        {
            setting.Value = username.Trim();
            setting.UpdatedAtUtc = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<CompanySettings> GetCompanySettingsAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _context.CompanySettings
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == 1, cancellationToken)
            .ConfigureAwait(false);

        if (settings is not null)
        {
            return settings;
        }

        // On the first read, a default row is written, so this read can cause a database insert.
        // Unlike the untracked row returned above, this new instance stays tracked by the context.
        settings = new CompanySettings
        {
            Id = 1,
            FooterText = "Norvato | Gestor"
        };
        _context.CompanySettings.Add(settings);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return settings;
    }

    public async Task SaveCompanySettingsAsync(CompanySettings settings, CancellationToken cancellationToken = default)
    {
        // The permission check runs before validation and before any write. A null CurrentUserId
        // makes HasPermissionAsync return false, so the call throws.
        if (!await _context.HasPermissionAsync(_auditService.CurrentUserId, "settings.manage", cancellationToken).ConfigureAwait(false))
        {
            throw new UnauthorizedAccessException("Você não tem permissão para editar as configurações.");
        }

        if (!DocumentValidator.IsValid(settings.Cnpj))
        {
            throw new ArgumentException("Informe um CNPJ válido ou deixe o campo em branco.");
        }

        // The row is fetched with tracking so the field assignments below are detected on save.
        var current = await _context.CompanySettings
            .SingleOrDefaultAsync(item => item.Id == 1, cancellationToken)
            .ConfigureAwait(false);

        if (current is null)
        {
            // When no row exists, the caller's object is inserted as given, and its fields are not
            // trimmed as they are in the update branch.
            settings.Id = 1;
            _context.CompanySettings.Add(settings);
        }
        else
        {
            // Each editable field is copied one by one. A new CompanySettings property is only
            // persisted on update if it is also copied here.
            current.LegalName = settings.LegalName.Trim();
            current.TradeName = settings.TradeName.Trim();
            current.Cnpj = settings.Cnpj.Trim();
            current.StateRegistration = settings.StateRegistration.Trim();
            current.Phone = settings.Phone.Trim();
            current.WhatsApp = settings.WhatsApp.Trim();
            current.Email = settings.Email.Trim();
            current.Website = settings.Website.Trim();
            current.Cep = settings.Cep.Trim();
            current.Address = settings.Address.Trim();
            current.Number = settings.Number.Trim();
            current.Complement = settings.Complement.Trim();
            current.Neighborhood = settings.Neighborhood.Trim();
            current.City = settings.City.Trim();
            current.State = settings.State.Trim();
            current.FooterText = settings.FooterText.Trim();
            current.LogoPath = settings.LogoPath.Trim();
            current.ShowLogoOnDocuments = settings.ShowLogoOnDocuments;
            current.UpdatedAtUtc = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The audit entry is recorded only after the save succeeds, and it uses entity id "1" to
        // match the fixed row.
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "COMPANY_SETTINGS_UPDATED",
            "CompanySettings",
            "1",
            null,
            cancellationToken).ConfigureAwait(false);
    }
}
