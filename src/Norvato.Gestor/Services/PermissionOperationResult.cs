/*
 * Defines the success flag and message returned by permission operations.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed record PermissionOperationResult(bool Succeeded, string Message);
