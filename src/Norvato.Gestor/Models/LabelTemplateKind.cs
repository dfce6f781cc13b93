/*
 * Enumerates the three label template layouts: simple, thermal and A4.
 */
namespace Norvato.Gestor.Models;

public enum LabelTemplateKind
{
    Simple,
    Thermal,
    A4
}
