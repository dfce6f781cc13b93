/*
 * Enumerates sign-in failure reasons; None, the default value zero, stands for no failure.
 */
namespace Norvato.Gestor.Services;

public enum AuthenticationFailureReason
{
    None,
    InvalidCredentials,
    Inactive,
    Locked
}
