/*
 * Shows a report in a preview window and prints it or saves it as PDF in one of three page
 * layouts: A4 landscape, A4 portrait or 80 mm thermal. The constructor fills the layout list, sets
 * the button states and the warning, then builds the preview, and a layout change rebuilds it.
 * CreateDocument puts together a FlowDocument from the header, the paged data tables, the totals
 * when there are any, and a footer. The print and PDF handlers each build a fresh document for the
 * current layout and pass it to PrintableDocumentFactory.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WpfMedia = System.Windows.Media;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Views;

public partial class ReportWindow : Window
{
    private readonly ReportData data;
    /// <summary>
    /// These values match the cell LineHeight (9 or 11) plus the cell's 2 top and 2 bottom padding,
    /// and RowsPerPage uses them to count rows per page.
    /// </summary>
    private const double RowHeightThermal = 13;
    private const double RowHeightNormal = 15;

    public ReportWindow(ReportData data, bool canPrint, bool canSavePdf)
    {
        // This is stored first because every document build reads it, including the build at the
        // end of the constructor.
        this.data = data;
        InitializeComponent();
        LayoutSelector.ItemsSource = new List<ReportLayoutOption>
        {
            new(ReportLayoutKinds.Landscape, "A4 paisagem"),
            new(ReportLayoutKinds.Portrait, "A4 retrato"),
            new(ReportLayoutKinds.Thermal, "Térmica 80mm")
        };
        // Landscape is the starting layout, and SelectedLayout also falls back to it when nothing
        // is selected.
        LayoutSelector.SelectedIndex = 0;
        PrintButton.IsEnabled = canPrint;
        PdfButton.IsEnabled = canSavePdf;
        DocumentInfo.Text = data.Title;
        // A blank warning is replaced by the fixed notice, so the warning text is never empty.
        WarningText.Text = string.IsNullOrWhiteSpace(data.Warning) ? "NÃO É DOCUMENTO FISCAL" : data.Warning;
        UpdateDocument();
    }

    private void OnLayoutChanged(object sender, SelectionChangedEventArgs e) => UpdateDocument();
    private void OnClose(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Printing and PDF saving each build a new document for the current layout instead of reusing
    /// the one in the viewer.
    /// </summary>
    private void OnPrint(object sender, RoutedEventArgs e) => PrintableDocumentFactory.Print(CreateDocument(SelectedLayout()), $"Relatório {data.Title}", "Não foi possível imprimir o relatório.", this);
    private void OnSavePdf(object sender, RoutedEventArgs e) => PrintableDocumentFactory.SavePdf(CreateDocument(SelectedLayout()), $"Relatório {data.Title}", "Não foi possível imprimir o relatório.", this);
    private string SelectedLayout() => LayoutSelector.SelectedItem is ReportLayoutOption option ? option.Code : ReportLayoutKinds.Landscape;
    private void UpdateDocument() => Viewer.Document = CreateDocument(SelectedLayout());

    private FlowDocument CreateDocument(string layout)
    {
        var landscape = layout == ReportLayoutKinds.Landscape;
        var thermal = layout == ReportLayoutKinds.Thermal;
        // Sizes are in WPF device-independent units (1/96 inch), so 794 x 1123 is A4 and 302 is
        // about 80 mm. The infinite ColumnWidth keeps the content in a single column.
        var document = new FlowDocument
        {
            PageWidth = thermal ? 302 : (landscape ? 1123 : 794),
            PageHeight = thermal ? 1800 : (landscape ? 794 : 1123),
            PagePadding = new Thickness(thermal ? 8 : 24),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = thermal ? 8 : 9,
            TextAlignment = TextAlignment.Left
        };

        var header = new StackPanel();
        header.Children.Add(CreateHeader(thermal));
        header.Children.Add(CreateTitle(thermal));
        if (!string.IsNullOrWhiteSpace(data.Filters))
            header.Children.Add(Text(data.Filters, thermal ? 8 : 9, FontWeights.Normal, TextAlignment.Left, muted: true, wrap: true));
        document.Blocks.Add(new BlockUIContainer(header));
        // The totals and the footer come after the last data table.
        AddDataTables(document, thermal, landscape);

        if (data.Totals.Count > 0)
            document.Blocks.Add(new BlockUIContainer(CreateTotals(thermal)));

        // The count is for all rows in the report, not for one page.
        document.Blocks.Add(new Paragraph(new Run($"Emitido em {DateTime.Now:dd/MM/yyyy HH:mm} • {data.Rows.Count} registro(s)")
        {
            FontSize = thermal ? 8 : 9,
            Foreground = new SolidColorBrush(WpfMedia.Color.FromRgb(91, 107, 127))
        })
        { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, thermal ? 3 : 6, 0, 0) });
        return document;
    }

    private UIElement CreateHeader(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, thermal ? 3 : 6) };
        var title = string.IsNullOrWhiteSpace(data.Subtitle) ? "Norvato | Gestor" : data.Subtitle;
        panel.Children.Add(Text(title, thermal ? 11 : 16, FontWeights.Bold, TextAlignment.Center, wrap: true));
        panel.Children.Add(Text("Norvato | Gestor", thermal ? 8 : 9, FontWeights.Normal, TextAlignment.Center, muted: true));
        return panel;
    }

    private UIElement CreateTitle(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, thermal ? 3 : 8) };
        panel.Children.Add(Text(data.Title, thermal ? 11 : 15, FontWeights.Bold, TextAlignment.Center, wrap: true));
        return panel;
    }

    private int RowsPerPage(bool thermal, bool landscape)
    {
        // Each value is the page height minus the top and bottom PagePadding: 1800-16, 794-48 and
        // 1123-48.
        var availableHeight = thermal ? 1784 : (landscape ? 746 : 1075);
        var rowHeight = thermal ? RowHeightThermal : RowHeightNormal;
        var headerReserve = thermal ? 120 : 170;
        // The header reserve and the 0.9 factor leave slack for headings and margins. For
        // portrait, (1075-170)*0.9 = 814.5, and 814.5/15 gives 54 rows. Landscape gives 518.4/15,
        // which is 34 rows, and thermal gives 1497.6/13, which is 115 rows.
        var usableHeight = (availableHeight - headerReserve) * 0.9;
        // The floor of 8 rows never applies with these constants, because all three results are
        // above it.
        return Math.Max(8, (int)(usableHeight / rowHeight));
    }

    private void AddDataTables(FlowDocument document, bool thermal, bool landscape)
    {
        var rowsPerPage = RowsPerPage(thermal, landscape);
        var pageIndex = 0;
        var offset = 0;
        // A do-while loop is used so that an empty report still gets one table that shows the
        // column headers.
        do
        {
            var pageRows = data.Rows.Skip(offset).Take(rowsPerPage).ToList();
            if (pageIndex > 0)
                document.Blocks.Add(new Paragraph(new Run(" ")) { FontSize = 1, Margin = new Thickness(0), LineHeight = 1, BreakPageBefore = true });
            // The offset is passed so that row shading keeps alternating across pages.
            document.Blocks.Add(CreateTable(pageRows, offset, thermal, landscape));
            pageIndex++;
            offset += rowsPerPage;
        }
        while (offset < data.Rows.Count);
    }

    private Table CreateTable(IReadOnlyList<string[]> rows, int offset, bool thermal, bool landscape)
    {
        // Each value is the page width minus the left and right padding: 302-16, 1123-48 and
        // 794-48.
        var usableWidth = thermal ? 286 : (landscape ? 1075 : 746);
        // The count is at least 1, so the division below never divides by zero, and a report with
        // no columns still shows one empty column.
        var columnCount = Math.Max(1, data.Columns.Count);
        // Integer division drops the remainder. For example, 746 split across 7 columns gives 106
        // each and leaves 4 units unused.
        var columnWidth = usableWidth / columnCount;
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, thermal ? 2 : 6, 0, 0) };
        for (var i = 0; i < columnCount; i++)
            table.Columns.Add(new TableColumn { Width = new GridLength(columnWidth) });

        var header = new TableRowGroup();
        header.Rows.Add(CreateTableRow(data.Columns, thermal, true, 0, columnCount, columnWidth));
        table.RowGroups.Add(header);

        var body = new TableRowGroup();
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            body.Rows.Add(CreateTableRow(rows[rowIndex], thermal, false, offset + rowIndex, columnCount, columnWidth));
        table.RowGroups.Add(body);
        return table;
    }

    private TableRow CreateTableRow(IReadOnlyList<string> values, bool thermal, bool isHeader, int rowIndex, int columnCount, double columnWidth)
    {
        var row = new TableRow();
        for (var column = 0; column < columnCount; column++)
        {
            // Short rows are padded with empty cells, and values beyond the column count are
            // dropped.
            var value = column < values.Count ? values[column] : string.Empty;
            var cell = new TableCell { Padding = new Thickness(3, 2, 3, 2) };
            // rowIndex is the position in the whole report, so shading does not restart on a new
            // page. The header row is always shaded.
            if (isHeader || rowIndex % 2 == 1)
                cell.Background = new SolidColorBrush(WpfMedia.Color.FromRgb(244, 247, 250));
            cell.Blocks.Add(new Paragraph(new Run(value) { FontSize = thermal ? 7 : 8, FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal, Foreground = new SolidColorBrush(WpfMedia.Color.FromRgb(27, 37, 50)) })
            {
                // The LineHeight plus the 2 + 2 vertical padding gives the row heights that
                // RowsPerPage assumes.
                TextAlignment = AlignmentFor(column),
                LineHeight = thermal ? 9 : 11,
                Margin = new Thickness(0)
            });
            row.Cells.Add(cell);
        }
        return row;
    }

    private UIElement CreateTotals(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, thermal ? 3 : 8, 0, 0) };
        foreach (var total in data.Totals)
        {
            // The label fills the remaining width and the value sits in a fixed 120-unit column,
            // so the values line up on the right.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            var label = Text(total.Label, thermal ? 7 : 9, FontWeights.SemiBold, TextAlignment.Right);
            var value = Text(total.Value, thermal ? 7 : 9, FontWeights.Bold, TextAlignment.Right);
            Grid.SetColumn(label, 0); Grid.SetColumn(value, 1);
            grid.Children.Add(label); grid.Children.Add(value);
            panel.Children.Add(grid);
        }
        return panel;
    }

    /// <summary>
    /// Columns without an alignment entry are left-aligned, and so are enum values other than
    /// Center and Right.
    /// </summary>
    private TextAlignment AlignmentFor(int index) => index < data.Alignments.Count ? data.Alignments[index] switch
    {
        ReportColumnAlignment.Center => TextAlignment.Center,
        ReportColumnAlignment.Right => TextAlignment.Right,
        _ => TextAlignment.Left
    } : TextAlignment.Left;

    /// <summary>
    /// Non-wrapping text is cut with an ellipsis, and wrapping text is never trimmed. The muted
    /// flag selects the lighter gray.
    /// </summary>
    private static System.Windows.Controls.TextBlock Text(string value, double size, FontWeight weight, TextAlignment alignment, bool muted = false, bool wrap = false) => new()
    {
        Text = value,
        FontSize = size,
        FontWeight = weight,
        TextAlignment = alignment,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        Foreground = new SolidColorBrush(muted ? WpfMedia.Color.FromRgb(92, 107, 122) : WpfMedia.Color.FromRgb(27, 37, 50)),
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
    };
}

/// <summary>
/// Code is compared with the ReportLayoutKinds values, and Label is the display name.
/// </summary>
public sealed record ReportLayoutOption(string Code, string Label);
