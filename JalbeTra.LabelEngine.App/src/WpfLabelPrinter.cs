/*
 * Prints labels to a named Windows print queue by building an XPS FixedDocument and sending it
 * through an XpsDocumentWriter. Print first expands each row into one entry per copy, then finds
 * the queue by name and sizes the print ticket to either the label or the sheet before building
 * the pages. In single-label mode each copy becomes its own page. In sheet mode the copies fill a
 * grid of cells placed by SheetLayoutMath, with one page per full or partial sheet. Every label is
 * drawn by LabelVisualRenderer.BuildOutputCanvas, so the output carries any watermark, and print
 * failures are rethrown as InvalidOperationException with printer details.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using JalbeTra.LabelEngine.App.Rendering;
using JalbeTra.LabelEngine.Core;
using System.Runtime.CompilerServices;

namespace JalbeTra.LabelEngine.App
{
    public sealed class WpfLabelPrinter
    {
        private readonly LabelVisualRenderer _renderer;

        public WpfLabelPrinter(LabelVisualRenderer renderer)
        {
            _renderer = renderer;
        }

        /// <summary>
        /// The offsets shift every label, in inches. A pageSetup with SheetPrint set switches to
        /// sheet layout; otherwise the ticket and each page take the template size.
        /// </summary>
        public void Print(
            Templates template,
            IReadOnlyList<LabelRow> rows,
            string printerName,
            double offsetXIn = 0,
            double offsetYIn = 0,
            bool showDiagnostics = false,
            PageSetup? pageSetup = null)
        {
            // Each copy of a row is its own page (or sheet cell).
            rows = ExpandCopies(rows).ToList();

            var queue = FindPrintQueue(printerName);
            var ticket = queue.DefaultPrintTicket;

            bool sheet = pageSetup != null && pageSetup.SheetPrint;
            // PageMediaSize takes 1/96 inch units, so inches are multiplied by DipsPerInch; for
            // example, an 8.5 x 11 in sheet gives 816 x 1056.
            ticket.PageMediaSize = sheet
                ? new PageMediaSize(pageSetup!.PageWidthIn * LabelVisualRenderer.DipsPerInch, pageSetup.PageHeightIn * LabelVisualRenderer.DipsPerInch)
                : new PageMediaSize(template.WidthIn * LabelVisualRenderer.DipsPerInch, template.HeightIn * LabelVisualRenderer.DipsPerInch);
            ticket.PageOrientation = PageOrientation.Portrait;

            // The imageable area is only reported in the diagnostics message below.
            var capabilities = queue.GetPrintCapabilities(ticket);
            var printable = capabilities.PageImageableArea;
            _ = printable?.OriginWidth;
            _ = printable?.OriginHeight;

            var document = sheet
                ? BuildSheetDocument(template, rows, pageSetup!, offsetXIn, offsetYIn)
                : BuildDocument(template, rows, offsetXIn, offsetYIn);

            // The message box is modal, so printing waits until it is closed.
            if (showDiagnostics)
            {
                MessageBox.Show(
                    $"Printer: {queue.FullName}\n\n" +
                    $"Template: {template.WidthIn} x {template.HeightIn} in\n" +
                    $"Ticket PageMediaSize: {ticket.PageMediaSize?.Width} x {ticket.PageMediaSize?.Height}\n\n" +
                    $"Imageable Origin: {printable?.OriginWidth}, {printable?.OriginHeight}\n" +
                    $"Imageable Extent: {printable?.ExtentWidth}, {printable?.ExtentHeight}");
            }

            try
            {
                // Passing the ticket to Write makes the media size and orientation set above apply
                // to the job.
                var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                writer.Write(document.DocumentPaginator, ticket);
            }
            catch (RuntimeWrappedException ex)
            {
                // RuntimeWrappedException is caught before the general handler so its message can
                // add the queue's status, offline and busy state.
                var wrapped = ex.WrappedException?.ToString() ?? "<null>";
                throw new InvalidOperationException(
                    $"WPF print failed with RuntimeWrappedException.\n" +
                    $"Printer: {printerName}\n" +
                    $"Queue: {queue.FullName}\n" +
                    $"Queue status: {queue.QueueStatus}\n" +
                    $"Is offline: {queue.IsOffline}\n" +
                    $"Is busy: {queue.IsBusy}\n" +
                    $"Wrapped exception: {wrapped}",
                    ex);
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with the printer name, the template size and the
                // label count after copies were expanded.
                throw new InvalidOperationException(
                    $"WPF print failed.\n" +
                    $"Printer: {printerName}\n" +
                    $"Template: {template.WidthIn} x {template.HeightIn}\n" +
                    $"Rows: {rows.Count}",
                    ex);
            }
        }

        /// <summary>
        /// Builds one page per expanded row, each holding one label canvas moved by the offset.
        /// </summary>
        private FixedDocument BuildDocument(
            Templates template,
            IReadOnlyList<LabelRow> rows,
            double offsetXIn,
            double offsetYIn)
        {
            var document = new FixedDocument();

            foreach (var labelRow in rows)
            {
                double dx = offsetXIn * LabelVisualRenderer.DipsPerInch;
                double dy = offsetYIn * LabelVisualRenderer.DipsPerInch;
                // Positive offsets enlarge the page so the shifted label still fits; negative
                // offsets move it up or left without shrinking the page. Example: a 2 x 1 in label
                // with an X offset of 0.1 in gives a 201.6 x 96 DIP page with the canvas at (9.6,
                // 0).
                double pageWidth = (template.WidthIn * LabelVisualRenderer.DipsPerInch) + Math.Max(0d, dx);
                double pageHeight = (template.HeightIn * LabelVisualRenderer.DipsPerInch) + Math.Max(0d, dy);

                var fixedPage = new FixedPage
                {
                    Width = pageWidth,
                    Height = pageHeight,
                    Background = Brushes.White,
                    ClipToBounds = false
                };

                // Each page gets a newly built canvas for its row.
                var canvas = _renderer.BuildOutputCanvas(template, labelRow);

                FixedPage.SetLeft(canvas, dx);
                FixedPage.SetTop(canvas, dy);

                fixedPage.Children.Add(canvas);

                // The page is laid out explicitly because it is never shown in a window.
                fixedPage.Measure(new Size(pageWidth, pageHeight));
                fixedPage.Arrange(new Rect(0, 0, pageWidth, pageHeight));
                fixedPage.UpdateLayout();

                // PageContent receives its FixedPage through IAddChild.
                var pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                document.Pages.Add(pageContent);
            }

            return document;
        }

        // Standard label sheets: one XPS page per sheet, with the labels laid out in a
        // grid across it.
        private FixedDocument BuildSheetDocument(
            Templates template,
            IReadOnlyList<LabelRow> rows,
            PageSetup pageSetup,
            double offsetXIn,
            double offsetYIn)
        {
            var document = new FixedDocument();

            double pageWidth = pageSetup.PageWidthIn * LabelVisualRenderer.DipsPerInch;
            double pageHeight = pageSetup.PageHeightIn * LabelVisualRenderer.DipsPerInch;

            // Zero or negative grid sizes count as 1, so perSheet is at least 1 and the loop below
            // always advances.
            int columns = Math.Max(1, pageSetup.Columns);
            int rowsPerSheet = Math.Max(1, pageSetup.Rows);
            int perSheet = columns * rowsPerSheet;

            // Cell placement comes from the shared sheet layout math.
            SheetLayoutMath.Layout layout = SheetLayoutMath.Compute(
                pageSetup, template.WidthIn, template.HeightIn);

            // One page per batch: 25 copies on a 3 x 8 sheet give 24 labels on page 1 and 1 label
            // on page 2. No rows gives an empty document.
            for (int start = 0; start < rows.Count; start += perSheet)
            {
                var fixedPage = new FixedPage
                {
                    Width = pageWidth,
                    Height = pageHeight,
                    Background = Brushes.White,
                    ClipToBounds = false
                };

                var batch = rows.Skip(start).Take(perSheet).ToList();

                for (int i = 0; i < batch.Count; i++)
                {
                    // Cells fill row by row; with 3 columns, index 5 is column 2, row 1.
                    int c = i % columns;
                    int r = i / columns;

                    var (left, top) = SheetLayoutMath.CellOrigin(
                        pageSetup, layout, c, r, template.WidthIn, template.HeightIn);

                    // CellOrigin works in inches, so the offset is added before converting to
                    // DIPs.
                    double x = left + offsetXIn;
                    double y = top + offsetYIn;

                    var canvas = _renderer.BuildOutputCanvas(template, batch[i]);

                    FixedPage.SetLeft(canvas, x * LabelVisualRenderer.DipsPerInch);
                    FixedPage.SetTop(canvas, y * LabelVisualRenderer.DipsPerInch);

                    fixedPage.Children.Add(canvas);
                }

                fixedPage.Measure(new Size(pageWidth, pageHeight));
                fixedPage.Arrange(new Rect(0, 0, pageWidth, pageHeight));
                fixedPage.UpdateLayout();

                var pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                document.Pages.Add(pageContent);
            }

            return document;
        }

        /// <summary>
        /// Yields each row once per copy and skips null rows. A Copies value below 1 counts as 1,
        /// so rows A with 3 copies and B with 0 copies give A, A, A, B.
        /// </summary>
        private static IEnumerable<LabelRow> ExpandCopies(IReadOnlyList<LabelRow> rows)
        {
            foreach (var row in rows)
            {
                if (row is null)
                    continue;

                int copies = Math.Max(1, row.Copies);

                for (int i = 0; i < copies; i++)
                    yield return row;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the name is blank or when no local or connected
        /// queue matches it.
        /// </summary>
        private static PrintQueue FindPrintQueue(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException("No printer selected.");

            var server = new LocalPrintServer();
            // Local and connected network queues, as the print dialog offers both.
            var queues = server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections
            });

            // Matches either the full name or the short name, ignoring case, and the first match
            // wins.
            var queue = queues.FirstOrDefault(q =>
                string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase));

            if (queue is null)
                throw new InvalidOperationException("Printer was not found: " + printerName);

            return queue;
        }
    }
}
