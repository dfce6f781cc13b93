/*
 * Lists the four catalog kinds and the string codes for point-of-sale payment methods.
 */
namespace Norvato.Gestor.Models;

public enum CatalogKind
{
    Brand,
    Category,
    Size,
    Color
}

public static class PosPaymentMethodCodes
{
    public const string Cash = "CASH";
    public const string Pix = "PIX";
    public const string Debit = "DEBIT";
    public const string Credit = "CREDIT";
    public const string Other = "OTHER";
}
