/*
 * Builds a FlowDocument from a ProductSheetDocument for the viewer when the window opens, and
 * builds it again for each print or PDF request. Those requests go through
 * PrintableDocumentFactory with a job name taken from the internal code. The document holds a
 * title line, an optional image, a label-value list of product details and a variants table whose
 * rows come from Row.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Views;

/// <summary>
/// Shows a product's sheet ("ficha") and prints it, or saves it as PDF through the system's PDF
/// printer. Each print builds a fresh document, so the one on screen is left as it is.
/// </summary>
public partial class ProductSheetWindow : Window
{
    private const string PrintError = "Não foi possível imprimir a ficha do produto.";
    private readonly ProductSheetDocument document;

    public ProductSheetWindow(ProductSheetDocument document)
    {
        InitializeComponent();
        this.document = document;
        // The window title uses the product name, while the print job name uses the internal code.
        Title = $"Ficha do produto - {document.Sheet.Name}";
        Viewer.Document = BuildDocument();
    }

    private string JobName => $"Ficha {document.Sheet.InternalCode}";

    private void PrintOnClick(object sender, RoutedEventArgs e) => PrintableDocumentFactory.Print(BuildDocument(), JobName, PrintError, this);

    private void SavePdfOnClick(object sender, RoutedEventArgs e) => PrintableDocumentFactory.SavePdf(BuildDocument(), JobName, PrintError, this);

    private void CloseOnClick(object sender, RoutedEventArgs e) => Close();

    private FlowDocument BuildDocument()
    {
        var sheet = document.Sheet;
        var culture = CultureInfo.GetCultureInfo("pt-BR");
        var flow = new FlowDocument
        {
            PagePadding = new Thickness(48),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12
        };
        flow.Blocks.Add(new Paragraph(new Bold(new Run($"{sheet.InternalCode} - {sheet.Name}"))) { FontSize = 18 });

        // LoadOrNull returns null for a blank path, a missing file or a file that cannot be read
        // as an image, and the sheet then leaves the picture out.
        var image = ProductImageDisplay.LoadOrNull(document.ImagePath);
        if (image is not null)
        {
            flow.Blocks.Add(new BlockUIContainer(new Image { Source = image, MaxHeight = 220, HorizontalAlignment = HorizontalAlignment.Left }));
        }

        var details = new Paragraph();
        // Each pair becomes a bold label, its value and a line break inside one paragraph. Money
        // uses pt-BR currency format, so 1234.5 shows as R$ 1.234,50.
        foreach (var (label, value) in new[]
                 {
                     ("Descrição", sheet.Description),
                     ("Marca", sheet.BrandName),
                     ("Categoria", sheet.CategoryName),
                     ("Unidade", sheet.Unit),
                     ("Preço de custo", sheet.CostPrice.ToString("C2", culture)),
                     ("Preço de venda", sheet.SalePrice.ToString("C2", culture)),
                     ("Estoque mínimo", sheet.MinimumStock.ToString(culture)),
                     ("Estoque total", sheet.StockQuantity.ToString(culture)),
                     ("Situação", sheet.IsActive ? "Ativo" : "Inativo"),
                     ("Observações", sheet.Observations),
                     ("Cadastrado em", sheet.CreatedAtText),
                     ("Atualizado em", sheet.UpdatedAtText)
                 })
        {
            details.Inlines.Add(new Bold(new Run(label + ": ")));
            details.Inlines.Add(new Run(value));
            details.Inlines.Add(new LineBreak());
        }

        flow.Blocks.Add(details);
        flow.Blocks.Add(new Paragraph(new Bold(new Run("Variações"))) { FontSize = 14 });
        var table = new Table { CellSpacing = 0 };
        var rows = new TableRowGroup();
        rows.Rows.Add(Row(true, "Código", "Tamanho", "Cor", "EAN", "Estoque", "Preço"));
        foreach (var variant in sheet.Variants)
        {
            // A variant without a barcode gets an empty EAN cell, so every row keeps six cells
            // lined up with the header.
            rows.Rows.Add(Row(false, variant.VariantCode, variant.SizeName, variant.ColorName, variant.Barcode ?? string.Empty,
                variant.Quantity.ToString(culture), variant.SalePrice.ToString("C2", culture)));
        }

        table.RowGroups.Add(rows);
        flow.Blocks.Add(table);
        return flow;
    }

    private static TableRow Row(bool header, params string[] cells)
    {
        // Header rows are bold. Each cell gets 2 units of padding and a thin gray bottom border,
        // which draws a line between rows.
        var row = new TableRow { FontWeight = header ? FontWeights.Bold : FontWeights.Normal };
        foreach (var cell in cells)
        {
            row.Cells.Add(new TableCell(new Paragraph(new Run(cell))) { Padding = new Thickness(2), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 0, 0.5) });
        }

        return row;
    }
}
