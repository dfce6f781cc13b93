/*
 * Turns the labels passed by a LabelsViewModel's PrintRequested event into a FlowDocument and
 * prints it through PrintableDocumentFactory, owned by the host window. BuildDocument chooses the
 * label size, column count, page size and padding for the template, then lays the labels into a
 * table row by row. BuildLabel draws each label as a fixed-size stack of text lines above a
 * barcode.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Norvato.Gestor.Controls;
using Norvato.Gestor.Models;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

/// <summary>
/// Prints the labels the view model hands over, in the chosen template: Simple in three columns,
/// A4 as an adhesive sheet of 3 by 8 labels (63.5 x 33.9 mm), Thermal one 50 x 30 mm label a page.
/// </summary>
public partial class LabelsView : UserControl
{
    /// <summary>
    /// WPF device-independent units per millimetre: 96 per inch divided by 25.4 mm per inch, about
    /// 3.78, so 50 mm is about 189 units.
    /// </summary>
    private const double Millimetre = 96 / 25.4;
    private LabelsViewModel? viewModel;

    public LabelsView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (viewModel is not null) viewModel.PrintRequested -= Print;
            viewModel = e.NewValue as LabelsViewModel;
            if (viewModel is not null) viewModel.PrintRequested += Print;
        };
    }

    private void Print(IReadOnlyList<LabelItem> labels, LabelTemplateKind template)
    {
        PrintableDocumentFactory.Print(BuildDocument(labels, template), "Etiquetas", "Não foi possível imprimir as etiquetas.", Window.GetWindow(this));
    }

    private static FlowDocument BuildDocument(IReadOnlyList<LabelItem> labels, LabelTemplateKind template)
    {
        var thermal = template == LabelTemplateKind.Thermal;
        // Any template other than Thermal or A4 gets 60 x 40 mm labels in three columns.
        var (width, height, columns) = template switch
        {
            LabelTemplateKind.Thermal => (50 * Millimetre, 30 * Millimetre, 1),
            LabelTemplateKind.A4 => (63.5 * Millimetre, 33.9 * Millimetre, 3),
            _ => (60 * Millimetre, 40 * Millimetre, 3)
        };
        var document = new FlowDocument
        {
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            PagePadding = new Thickness(thermal ? 0 : template == LabelTemplateKind.A4 ? 10 * Millimetre : 12 * Millimetre)
        };
        // Only Thermal and A4 set PageWidth and PageHeight; other templates leave them unset.
        if (thermal)
        {
            document.PageWidth = width;
            document.PageHeight = height;
        }
        else if (template == LabelTemplateKind.A4)
        {
            document.PageWidth = 210 * Millimetre;
            document.PageHeight = 297 * Millimetre;
        }

        var table = new Table { CellSpacing = 0 };
        for (var column = 0; column < columns; column++)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(width) });
        }

        var rows = new TableRowGroup();
        for (var index = 0; index < labels.Count; index++)
        {
            // A new row starts at each multiple of the column count, and every label goes into the
            // last row. With 7 labels and 3 columns this gives rows of 3, 3 and 1.
            if (index % columns == 0) rows.Rows.Add(new TableRow());
            rows.Rows[^1].Cells.Add(new TableCell(new BlockUIContainer(BuildLabel(labels[index], width, height))));
        }

        table.RowGroups.Add(rows);
        document.Blocks.Add(table);
        return document;
    }

    private static FrameworkElement BuildLabel(LabelItem label, double width, double height)
    {
        // Labels under 36 mm tall use smaller fonts, so Thermal (30 mm) and A4 (33.9 mm) count as
        // small while the 40 mm default does not.
        var small = height < 36 * Millimetre;
        var panel = new StackPanel { Width = width, Height = height, Margin = new Thickness(0) };
        panel.Children.Add(new TextBlock { Text = label.ProductName, FontSize = small ? 8 : 10, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 2, 4, 0) });
        panel.Children.Add(new TextBlock { Text = $"{label.InternalCode} {label.SizeName} {label.ColorName}".Trim(), FontSize = small ? 7 : 9, Margin = new Thickness(4, 0, 4, 0) });
        if (label.ShowPrice)
        {
            panel.Children.Add(new TextBlock { Text = label.SalePrice.ToString("C2", CultureInfo.GetCultureInfo("pt-BR")), FontSize = small ? 9 : 11, FontWeight = FontWeights.Bold, Margin = new Thickness(4, 0, 4, 0) });
        }

        // The barcode is 8 mm narrower than the label and takes 45% of its height; on a 30 mm
        // thermal label that is 13.5 mm.
        panel.Children.Add(new BarcodeControl { Data = label.Barcode, Width = width - 8 * Millimetre, Height = height * 0.45, Margin = new Thickness(4, 2, 4, 0), HorizontalAlignment = HorizontalAlignment.Left });
        return panel;
    }
}
