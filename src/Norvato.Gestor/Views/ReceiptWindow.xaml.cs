/*
 * Shows a preview of a non-fiscal receipt built from one ReceiptDocumentData and lets the user
 * print it or save it as PDF. The whole document is rebuilt by CreateDocument on every layout
 * change, print and PDF request, reading the selected layout code ("THERMAL" or "A4") from
 * LayoutSelector. CreateDocument stacks header, title, metadata, items, totals, payments and
 * footer as UI elements wrapped in BlockUIContainer blocks. Thermal items become stacked text
 * lines; A4 items become grid rows whose columns match the header row. All money is formatted as
 * pt-BR currency.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Views;

public partial class ReceiptWindow : Window
{
    /// <summary>
    /// Fixed pt-BR culture for currency and quantity formatting, whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Snapshot read by every builder method; it is never replaced after construction.
    /// </summary>
    private readonly ReceiptDocumentData data;

    /// <summary>
    /// The two flags only enable or disable the buttons; the handlers do not check them again.
    /// </summary>
    public ReceiptWindow(ReceiptDocumentData data, bool canPrint, bool canSavePdf)
    {
        // Assigned before any UI setup, because building the document reads it.
        this.data = data;
        InitializeComponent();
        LayoutSelector.ItemsSource = new List<ReceiptLayoutOption>
        {
            new("THERMAL", "Térmica 80mm"),
            new("A4", "A4")
        };
        // Thermal is the default layout.
        LayoutSelector.SelectedIndex = 0;
        PrintButton.IsEnabled = canPrint;
        PdfButton.IsEnabled = canSavePdf;
        DocumentInfo.Text = $"{data.DocumentTypeText} {data.DocumentNumber}";
        // Shows the preview for the default layout once setup is done.
        UpdateDocument();
    }

    /// <summary>
    /// Rebuilds the preview from scratch for the newly selected layout.
    /// </summary>
    private void OnLayoutChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateDocument();

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnPrint(object sender, RoutedEventArgs e) => Print("Comprovante Norvato | Gestor");

    private void OnSavePdf(object sender, RoutedEventArgs e)
    {
        // Builds a fresh document in the current layout instead of reusing the preview's instance.
        PrintableDocumentFactory.SavePdf(
            CreateDocument(SelectedLayout()),
            $"Comprovante {data.DocumentNumber}",
            "Não foi possível imprimir o comprovante.",
            this);
    }

    private void Print(string title)
    {
        // Like saving as PDF, this prints a newly built document in the current layout, not the
        // previewed object.
        PrintableDocumentFactory.Print(
            CreateDocument(SelectedLayout()),
            title,
            "Não foi possível imprimir o comprovante.",
            this);
    }

    private string SelectedLayout()
    {
        // Falls back to the thermal layout when nothing is selected, so any code other than "A4"
        // renders as thermal.
        return LayoutSelector.SelectedItem is ReceiptLayoutOption option ? option.Code : "THERMAL";
    }

    private void UpdateDocument()
    {
        Viewer.Document = CreateDocument(SelectedLayout());
    }

    private FlowDocument CreateDocument(string layout)
    {
        var thermal = layout == "THERMAL";
        // Page sizes are in device-independent pixels at 96 per inch: 302 wide is about 80 mm of
        // paper, and 794 x 1123 is A4. The infinite column width stops FlowDocument from splitting
        // the content into several columns.
        var document = new FlowDocument
        {
            PageWidth = thermal ? 302 : 794,
            PageHeight = thermal ? 1800 : 1123,
            PagePadding = new Thickness(thermal ? 10 : 28),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = thermal ? 10 : 11,
            TextAlignment = TextAlignment.Left
        };
        document.Blocks.Add(new BlockUIContainer(CreateHeader(thermal)));
        document.Blocks.Add(new BlockUIContainer(CreateTitle(thermal)));
        document.Blocks.Add(new BlockUIContainer(CreateMeta(thermal)));
        if (thermal)
        {
            // The dashed separators appear only in the thermal layout; A4 uses a header row
            // instead.
            document.Blocks.Add(new BlockUIContainer(Text("------------------------------------------", 10, FontWeights.Normal, muted: true)));
            foreach (var item in data.Items)
            {
                document.Blocks.Add(new BlockUIContainer(CreateThermalItem(item)));
            }
            document.Blocks.Add(new BlockUIContainer(Text("------------------------------------------", 10, FontWeights.Normal, muted: true)));
        }
        else
        {
            // Every A4 row is its own grid, and all of them come from CreateItemGrid, so the
            // columns line up across separate blocks.
            document.Blocks.Add(new BlockUIContainer(CreateA4HeaderRow()));
            foreach (var item in data.Items)
            {
                document.Blocks.Add(new BlockUIContainer(CreateA4ItemRow(item)));
            }
        }
        document.Blocks.Add(new BlockUIContainer(CreateTotals(thermal)));
        document.Blocks.Add(new BlockUIContainer(CreatePayments(thermal)));
        document.Blocks.Add(new BlockUIContainer(CreateFooter(thermal)));
        return document;
    }

    private UIElement CreateHeader(bool thermal)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, thermal ? 4 : 8) };
        // Uses the legal name when the trade name is blank.
        var tradeName = string.IsNullOrWhiteSpace(data.TradeName) ? data.LegalName : data.TradeName;
        if (!string.IsNullOrWhiteSpace(tradeName))
        {
            panel.Children.Add(Text(tradeName, thermal ? 13 : 18, FontWeights.Bold, TextAlignment.Center));
        }
        // The legal name gets a second line only when it differs from the heading, ignoring case.
        // With a blank trade name the heading already shows the legal name, so it is not repeated.
        if (!string.IsNullOrWhiteSpace(data.LegalName) && !string.Equals(data.LegalName, tradeName, StringComparison.OrdinalIgnoreCase))
        {
            panel.Children.Add(Text(data.LegalName, thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }
        // The logo appears only when it is enabled and a path is set; CreateLogo can still return
        // null, and then it is left out.
        if (data.ShowLogoOnDocuments && !string.IsNullOrWhiteSpace(data.LogoPath))
        {
            var logo = CreateLogo(thermal ? 48 : 84);
            if (logo is not null)
            {
                panel.Children.Add(logo);
            }
        }
        if (!string.IsNullOrWhiteSpace(data.Cnpj))
        {
            panel.Children.Add(Text($"CNPJ: {data.Cnpj}", thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }
        if (!string.IsNullOrWhiteSpace(data.StateRegistration))
        {
            panel.Children.Add(Text($"IE: {data.StateRegistration}", thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }
        if (!string.IsNullOrWhiteSpace(data.AddressText))
        {
            panel.Children.Add(Text(data.AddressText, thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }
        // Phone and email share one line joined by " - ", and blank values are dropped. If both
        // are blank, no line is added.
        var contact = new[] { data.Phone, data.Email }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        if (contact.Length > 0)
        {
            panel.Children.Add(Text(string.Join(" - ", contact), thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }
        return panel;
    }

    private UIElement CreateTitle(bool thermal)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, thermal ? 4 : 10, 0, thermal ? 4 : 10) };
        // The red non-fiscal notice comes before the document type in both layouts.
        panel.Children.Add(Text("NÃO É DOCUMENTO FISCAL", thermal ? 10 : 12, FontWeights.Bold, TextAlignment.Center, brush: Brushes.Firebrick));
        panel.Children.Add(Text(data.DocumentTypeText, thermal ? 11 : 14, FontWeights.Bold, TextAlignment.Center));
        return panel;
    }

    private UIElement CreateMeta(bool thermal)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, thermal ? 4 : 8) };
        panel.Children.Add(Text($"Documento: {data.DocumentNumber}", thermal ? 10 : 11, FontWeights.SemiBold));
        // The timestamp is stored in UTC and shown in the machine's local time.
        panel.Children.Add(Text($"Data: {data.IssuedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}", thermal ? 10 : 11, FontWeights.Normal));
        if (!string.IsNullOrWhiteSpace(data.CashTerminal))
        {
            panel.Children.Add(Text($"Caixa: {data.CashTerminal}", thermal ? 10 : 11, FontWeights.Normal));
        }
        if (!string.IsNullOrWhiteSpace(data.SellerName))
        {
            panel.Children.Add(Text($"Vendedor: {data.SellerName}", thermal ? 10 : 11, FontWeights.Normal));
        }
        return panel;
    }

    private UIElement CreateThermalItem(ReceiptItemSnapshot item)
    {
        var panel = new System.Windows.Controls.StackPanel();
        // Gives the thermal line in the form "2 x R$ 10,00 = R$ 20,00", with amounts formatted by
        // Money.
        panel.Children.Add(Text($"{item.Quantity} x {Money(item.UnitPrice)} = {Money(item.Total)}", 10, FontWeights.Normal));
        // Trim removes the trailing space left when Variant returns an empty string.
        panel.Children.Add(Text($"{item.ProductName} {Variant(item)}".Trim(), 10, FontWeights.Normal));
        if (item.Discount > 0)
        {
            panel.Children.Add(Text($"Desconto: {Money(item.Discount)}", 10, FontWeights.Normal, muted: true));
        }
        // Only items whose kind is not "Venda" get an extra type line.
        if (item.KindText != "Venda")
        {
            panel.Children.Add(Text($"Tipo: {item.KindText}", 10, FontWeights.SemiBold));
        }
        return panel;
    }

    /// <summary>
    /// Five columns: quantity 60, product taking the rest, unit price 80, discount 80, total 90.
    /// The header and item rows must use the same definitions to stay aligned.
    /// </summary>
    private static System.Windows.Controls.Grid CreateItemGrid()
    {
        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 2) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(90) });
        return grid;
    }

    private static UIElement CreateA4HeaderRow()
    {
        var grid = CreateItemGrid();
        AddHeaderCell(grid, 0, "Qtd.");
        AddHeaderCell(grid, 1, "Produto");
        AddHeaderCell(grid, 2, "Unit.");
        AddHeaderCell(grid, 3, "Desc.");
        AddHeaderCell(grid, 4, "Total");
        return grid;
    }

    private UIElement CreateA4ItemRow(ReceiptItemSnapshot item)
    {
        var grid = CreateItemGrid();
        AddCell(grid, 0, item.Quantity.ToString(Culture));
        // Only the product column wraps. The other cells are cut with an ellipsis when they
        // overflow. No row is set, so each cell sits in the grid's single implicit row.
        AddCell(grid, 1, $"{item.ProductName} {Variant(item)} [{item.KindText}]".Trim(), wrap: true);
        AddCell(grid, 2, Money(item.UnitPrice), alignRight: true);
        AddCell(grid, 3, Money(item.Discount), alignRight: true);
        AddCell(grid, 4, Money(item.Total), alignRight: true);
        return grid;
    }

    private UIElement CreateTotals(bool thermal)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, thermal ? 4 : 8, 0, 0) };
        // Thermal labels end with a colon and are right-aligned. A4 pads the label to 18
        // characters, so "Subtotal" gets 10 spaces before the amount. Exchanges show the subtotal
        // in normal weight instead of semibold.
        panel.Children.Add(Text($"{(thermal ? data.SubtotalLabel + ":" : data.SubtotalLabel.PadRight(18))}{Money(data.Subtotal)}", thermal ? 10 : 12, data.IsExchange ? FontWeights.Normal : FontWeights.SemiBold, alignRight: thermal));
        if (data.Discount > 0)
        {
            // The order discount line appears only for a positive discount.
            panel.Children.Add(Text($"Desconto:{Money(data.Discount)}", thermal ? 10 : 12, FontWeights.Normal, alignRight: thermal));
        }
        panel.Children.Add(Text($"{(thermal ? data.TotalLabel + ":" : data.TotalLabel.PadRight(18))}{Money(data.Total)}", thermal ? 12 : 14, FontWeights.Bold, alignRight: thermal));
        if (data.ChangeAmount != 0)
        {
            // The difference shows as an absolute value, and its sign picks the colour: -5 shows
            // "R$ 5,00" in red, and +5 shows the same text in green. A zero difference adds no
            // line.
            panel.Children.Add(Text($"{(thermal ? data.DifferenceLabel + ":" : data.DifferenceLabel.PadRight(18))}{Money(Math.Abs(data.ChangeAmount))}", thermal ? 11 : 13, FontWeights.SemiBold, alignRight: thermal, brush: data.ChangeAmount < 0 ? Brushes.Firebrick : Brushes.DarkGreen));
        }
        return panel;
    }

    private UIElement CreatePayments(bool thermal)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, thermal ? 6 : 10, 0, 0) };
        // With no payments an empty panel is still returned, so the block keeps its top margin.
        if (data.Payments.Count == 0)
        {
            return panel;
        }
        // On A4 the payments heading is muted; on thermal it is black.
        panel.Children.Add(Text(thermal ? "Pagamentos" : "FORMAS DE PAGAMENTO", thermal ? 10 : 11, FontWeights.SemiBold, muted: !thermal));
        foreach (var payment in data.Payments)
        {
            // A reference is added in parentheses only when it is not blank.
            var reference = string.IsNullOrWhiteSpace(payment.Reference) ? string.Empty : $" ({payment.Reference})";
            panel.Children.Add(Text($"- {payment.Name}{reference}: {Money(payment.Amount)}", thermal ? 10 : 11, FontWeights.Normal, alignRight: thermal));
        }
        return panel;
    }

    private UIElement CreateFooter(bool thermal)
    {
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, thermal ? 8 : 14, 0, 0) };
        panel.Children.Add(Text("------------------------------------------", thermal ? 10 : 10, FontWeights.Normal, muted: true, center: true));
        if (!string.IsNullOrWhiteSpace(data.FooterText))
        {
            panel.Children.Add(Text(data.FooterText, thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }
        panel.Children.Add(Text("Obrigado pela preferência!", thermal ? 10 : 11, FontWeights.SemiBold, TextAlignment.Center));
        return panel;
    }

    private System.Windows.Controls.Image? CreateLogo(double height)
    {
        try
        {
            // A missing file, like any exception below, returns null and the header just leaves
            // out the logo.
            if (!File.Exists(data.LogoPath))
            {
                return null;
            }
            var image = new System.Windows.Controls.Image
            {
                Height = height,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            };
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // GetFullPath makes a relative path absolute, because this Uri constructor needs an
            // absolute URI.
            bitmap.UriSource = new Uri(Path.GetFullPath(data.LogoPath));
            bitmap.EndInit();
            // Freezing makes the bitmap read-only, so it can be shared with the printed and PDF
            // copies of the document.
            bitmap.Freeze();
            image.Source = bitmap;
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void AddHeaderCell(System.Windows.Controls.Grid grid, int column, string text)
    {
        // Only the first header cell opens the row, so the five headers share one line.
        if (column == 0 || grid.RowDefinitions.Count == 0)
        {
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        }
        var cell = new System.Windows.Controls.TextBlock { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 10, Margin = new Thickness(2), TextDecorations = TextDecorations.Underline };
        System.Windows.Controls.Grid.SetColumn(cell, column);
        // The cell goes into the last row definition, which is the one just added or the existing
        // one.
        System.Windows.Controls.Grid.SetRow(cell, grid.RowDefinitions.Count - 1);
        grid.Children.Add(cell);
    }

    private static void AddCell(System.Windows.Controls.Grid row, int column, string text, bool alignRight = false, bool wrap = false)
    {
        var cell = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 10,
            Margin = new Thickness(2),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextAlignment = alignRight ? TextAlignment.Right : TextAlignment.Left
        };
        System.Windows.Controls.Grid.SetColumn(cell, column);
        row.Children.Add(cell);
    }

    /// <summary>
    /// Alignment precedence is center, then alignRight, then alignment. An explicit brush overrides
    /// the muted gray.
    /// </summary>
    private static System.Windows.Controls.TextBlock Text(
        string text,
        double fontSize,
        FontWeight fontWeight,
        TextAlignment alignment = TextAlignment.Left,
        bool muted = false,
        bool alignRight = false,
        bool center = false,
        Brush? brush = null)
    {
        return new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = fontWeight,
            TextAlignment = center ? TextAlignment.Center : alignRight ? TextAlignment.Right : alignment,
            Foreground = brush ?? (muted ? Brushes.DimGray : Brushes.Black),
            Margin = new Thickness(0, 1, 0, 1)
        };
    }

    private static string Variant(ReceiptItemSnapshot item)
    {
        // Joins the non-blank parts with " / " behind a dash. For example, code "V1", size "M" and
        // a blank color give "- V1 / M". With no parts it returns an empty string.
        var values = new[] { item.VariantCode, item.SizeName, item.ColorName }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
        return values.Length == 0 ? string.Empty : $"- {string.Join(" / ", values)}";
    }

    /// <summary>
    /// "C2" in pt-BR gives the real symbol and comma decimals, for example 1234.5 becomes "R$
    /// 1.234,50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C2", Culture);
}
