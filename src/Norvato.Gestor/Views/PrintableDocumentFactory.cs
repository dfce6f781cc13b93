/*
 * Prints a WPF FlowDocument through the standard print dialog, and supports saving a PDF by
 * telling the user to pick the "Microsoft Print to PDF" printer before reusing the same print
 * path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Norvato.Gestor.Views;

public static class PrintableDocumentFactory
{
    public static bool Print(FlowDocument document, string jobName, string errorMessage, Window? owner = null)
    {
        try
        {
            // Brings the owner window forward before the dialog opens; a null owner skips this.
            owner?.Activate();
            var dialog = new PrintDialog();
            // Cancelling or closing the dialog returns false without printing.
            if (dialog.ShowDialog() != true)
                return false;

            // FlowDocument implements IDocumentPaginatorSource, so this cast supplies its
            // paginator; jobName labels the print job.
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, jobName);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is shown as the caller's message, a blank line, then the exception
            // text.
            MessageBox.Show(errorMessage + Environment.NewLine + Environment.NewLine + ex.Message,
                "Impressão", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    public static void SavePdf(FlowDocument document, string jobName, string errorMessage, Window? owner = null)
    {
        MessageBox.Show(
            "Na janela de impressão, selecione a impressora \"Microsoft Print to PDF\" e informe o nome do arquivo para salvar o PDF.",
            "Salvar PDF", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
        // The print result is discarded, so callers of SavePdf cannot tell a cancelled dialog from
        // a saved file.
        Print(document, jobName, errorMessage, owner);
    }
}
