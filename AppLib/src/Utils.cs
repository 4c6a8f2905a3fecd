/*
 * Helpers for copying structs to and from raw bytes, reading streams, showing help files, raising
 * windows and printing. Each print method opens a print dialog and returns without printing if the
 * user cancels. Text and large visuals go through the nested paginators, which lay out each
 * printed page as a fresh grid: a header label, a content row and a centred page-number footer.
 * TextPaginator wraps and splits lines of text. VisualPaginator shows one tile of a large visual
 * per page by shifting it inside a clipping canvas.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace AppLib
{
    /// <summary>
    /// helper functions and classes, mainly for printing
    /// </summary>
    public static class Utils
    {
        #region Conversion
#pragma warning disable 1591
        public static T ByteArrayToStructure<T>(this byte[] bytes) where T : struct
        {
            // The array is pinned so the garbage collector cannot move it while the marshaller
            // reads from its address. The handle is freed right after the copy.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            T result = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return result;
        }

        /// <summary>
        /// Marshals the struct into a temporary unmanaged buffer of its marshalled size, then
        /// copies that buffer into a new managed array.
        /// </summary>
        public static byte[] StructToByteArray<T>(this T str) where T : struct
        {
            int size = Marshal.SizeOf(str);
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            // The buffer was just allocated and holds no old structure, so nothing is released
            // before writing.
            Marshal.StructureToPtr(str, ptr, false);
            Marshal.Copy(ptr, bytes, 0, size);
            Marshal.FreeHGlobal(ptr);
            return bytes;
        }

        /// <summary>
        /// Copies from the stream's current position to its end, so bytes already read are not
        /// included.
        /// </summary>
        public static byte[] ReadFully(this System.IO.Stream input)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
        #endregion

        #region Printing
        public static void PrintText(string text, string header, string heading, int fontSize)
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
                return;

            // The dialog's printable area becomes the paginator's page size, and from it the
            // paginator derives the characters per line and the lines per page.
            var paginator = new TextPaginator(text, header, heading,
                new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight), fontSize);
            dialog.PrintDocument(paginator, SharedStrings.Resources.ServisToolPrint);
        }

        public static void PrintVisual(FrameworkElement visual, string header)
        {
            var dialog = new PrintDialog { UserPageRangeEnabled = true };
            if (dialog.ShowDialog() != true)
                return;

            var paginator = new VisualPaginator(visual, header,
                new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight),
                dialog.PageRangeSelection, dialog.PageRange);
            dialog.PrintDocument(paginator, SharedStrings.Resources.ServisToolPrint);
        }

        public static void PrintVisualFitToPage(FrameworkElement visual, string header)
        {
            var dialog = new PrintDialog();
            int margin = 50;
            if (dialog.ShowDialog() != true)
                return;

            System.Printing.PrintCapabilities capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
            // Takes the smaller of the two ratios so the visual plus a 50-unit margin on each side
            // fits both ways. For example, a 1000×500 visual on a 700×1000 imageable area gives
            // min(700/1100, 1000/600) ≈ 0.636.
            double scale = Math.Min(
                capabilities.PageImageableArea.ExtentWidth / (visual.Width + 2 * margin),
                capabilities.PageImageableArea.ExtentHeight / (visual.Height + 2 * margin));
            // The scale stays on the visual's LayoutTransform after printing.
            visual.LayoutTransform = new ScaleTransform(scale, scale);

            var size = new Size(capabilities.PageImageableArea.ExtentWidth, capabilities.PageImageableArea.ExtentHeight);
            // Measure and arrange run here so the scaled layout is in place, at the imageable
            // origin, before PrintVisual renders it.
            visual.Measure(size);
            visual.Arrange(new Rect(new Point(capabilities.PageImageableArea.OriginWidth, capabilities.PageImageableArea.OriginHeight), size));

            dialog.PrintVisual(visual, SharedStrings.Resources.ServisToolPrint);
        }
        #endregion

        #region Windows
        public static void ShowHelp(string appName, string lang)
        {
            try
            {
                string folder = new System.IO.FileInfo(System.Reflection.Assembly.GetCallingAssembly().Location).Directory.FullName;
                // The help file name is the app name and language joined with no separator, so
                // "Tool" and "en" give "Toolen.pdf". It is looked for in the calling assembly's
                // folder.
                string fileName = string.Format("{0}{1}.pdf", appName, lang);
                var file = new System.IO.FileInfo(System.IO.Path.Combine(folder, fileName));
                // A missing file does nothing, and any exception while finding or starting it is
                // swallowed.
                if (file.Exists)
                    System.Diagnostics.Process.Start(file.FullName);
            }
            catch
            {
            }
        }

        public static void BringWindowIntoFront(Window window)
        {
            if (window == null)
                return;

            if (!window.IsVisible)
                window.Show();

            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            // Setting Topmost to true and then back to false lifts the window above the others
            // without leaving it always on top.
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
        }
#pragma warning restore 1591
        #endregion

        #region Paginator
#pragma warning disable 1591
        /// <summary>
        /// Splits a visual larger than a page into a grid of page-sized tiles, numbered row by row,
        /// and prints each tile with a header and a page number.
        /// </summary>
        public class VisualPaginator : System.Windows.Documents.DocumentPaginator
        {
            FrameworkElement visual;
            Size pageSize;
            int rows, columns;
            /// <summary>
            /// pageMargin is taken from every side of a page. metaMargin is extra height taken from
            /// each tile's step down the visual.
            /// </summary>
            int pageMargin = 50;
            int metaMargin = 30;
            string header;
            int startIndex, endIndex;
            System.Windows.Controls.PageRangeSelection selection;
            System.Windows.Controls.Canvas canvas;

            public VisualPaginator(
                FrameworkElement visual, string header, Size pageSize,
                System.Windows.Controls.PageRangeSelection selection,
                System.Windows.Controls.PageRange range)
            {
                this.visual = visual;
                this.header = header;
                this.selection = selection;

                // The dialog numbers pages from 1; startIndex and endIndex count from 0. The range
                // holds only for a user selection: any other starts at the first tile.
                this.startIndex = selection == System.Windows.Controls.PageRangeSelection.UserPages ? range.PageFrom - 1 : 0;
                // endIndex is always taken from the range, even when every page is printed.
                // PageCount reads it only for a user selection.
                this.endIndex = range.PageTo - 1;

                // Setting PageSize computes rows and columns from the visual's current size, so
                // the visual must already be measured before this line.
                this.PageSize = pageSize;

                // The visual is then enlarged to whole pages, for example 3 columns by 2 rows of
                // 800×1000 pages give 2400×2000. Rows and columns are not recomputed afterwards.
                visual.Width = columns * this.PageSize.Width;
                visual.Height = rows * this.PageSize.Height;
            }

            public override DocumentPage GetPage(int pageNumber)
            {
                // Page numbers from the printer start at 0 within the selected range, so the first
                // selected tile's index is added to reach the absolute tile.
                pageNumber += startIndex;

                var grid = new System.Windows.Controls.Grid { Margin = new Thickness(pageMargin) };
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition{ Height=GridLength.Auto });

                var lbl = new System.Windows.Controls.Label { Content = header };
                grid.Children.Add(lbl);

                // A WPF element can have only one parent, so the visual is detached from the
                // previous page's canvas before it joins the new one.
                if (canvas != null)
                    canvas.Children.Clear();

                canvas = new System.Windows.Controls.Canvas();
                grid.Children.Add(canvas);
                System.Windows.Controls.Grid.SetRow(canvas, 1);

                var lblPage = new System.Windows.Controls.Label
                {
                    Content = SharedStrings.Resources.Page + ' ' + (pageNumber + 1),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                grid.Children.Add(lblPage);
                System.Windows.Controls.Grid.SetRow(lblPage, 2);

                canvas.ClipToBounds = true;
                canvas.Children.Add(visual);
                // The column is the tile index mod columns, and each column step is the page width
                // less both margins. With 3 columns, tile 4 is in column 1, so it is shifted by
                // 700 for 800-wide pages.
                System.Windows.Controls.Canvas.SetLeft(visual, -(pageNumber % columns) * (PageSize.Width - 2 * pageMargin));

                // With one row the visual stays at the top. Otherwise the row is the tile index
                // divided by columns, and each row step also subtracts metaMargin. For example,
                // tile 4 with 3 columns is in row 1, shifted up by 870 on 1000-high pages.
                if (rows == 1) 
                    System.Windows.Controls.Canvas.SetTop(visual, 0);
                else
                    System.Windows.Controls.Canvas.SetTop(visual, -(pageNumber / columns) * (PageSize.Height - 2 * pageMargin - metaMargin));

                Size sz = new Size(PageSize.Width, PageSize.Height - 80);
                grid.Measure(sz);
                grid.Arrange(new Rect(sz));

                return new DocumentPage(grid);
            }

            public override bool IsPageCountValid
            {
                get { return true; }
            }

            public override int PageCount
            {
                get
                {
                    // maxPage is the total number of tiles in the grid.
                    int maxPage = rows * columns;
                    switch (selection)
                    {
                        case System.Windows.Controls.PageRangeSelection.AllPages:
                            return maxPage;
                        case System.Windows.Controls.PageRangeSelection.UserPages:
                            // For a user range the count runs from start to end and is cut at the
                            // last tile. With 6 tiles and pages 5 to 8, that gives 4 − 2 = 2
                            // pages. Any selection other than all pages or a user range gives 0.
                            if (startIndex >= maxPage) return 0;
                            return (endIndex) - (startIndex) + 1 - Math.Max(endIndex - maxPage + 1, 0);
                        default:
                            return 0;
                    }
                }
            }

            /// <summary>
            /// Size in 1/96th of inch
            /// </summary>
            public override Size PageSize
            {
                get
                {
                    return pageSize;
                }
                set
                {
                    pageSize = value;
                    // Columns and rows use ceiling division, so a partly filled tile still counts.
                    // A 1500×900 visual on 800×1000 pages gives ceil(1500/700) = 3 columns and
                    // ceil(900/870) = 2 rows.
                    columns = (int)Math.Ceiling(visual.Width / (pageSize.Width - 2 * pageMargin));
                    rows = (int)Math.Ceiling(visual.Height / (pageSize.Height - 2 * pageMargin - metaMargin));
                }
            }

            public override IDocumentPaginatorSource Source
            {
                get { return null; }
            }
        }
#pragma warning restore 1591
        #endregion

        #region Text Printer

        /// <summary>
        /// DocumentPaginator for printing (part of) a string.
        /// </summary>
        public class TextPaginator : System.Windows.Documents.DocumentPaginator
        {
#pragma warning disable 1591
            /// <summary>
            /// headingSize is the number of line slots the heading takes on the first page. These
            /// slots also shift the line ranges of every later page.
            /// </summary>
            const int headingSize = 4;
            readonly bool printHeading;
            readonly string header;
            readonly string heading;
            readonly int fontSize = 16;
            Size size;
            /// <summary>
            /// These defaults are replaced by calcSizes as soon as PageSize is set in the
            /// constructor.
            /// </summary>
            int charsPerLine = 80;
            int linesPerPage = 40;
            int pageMargin = 50;
            int lineMargin = 5;
            readonly IList<string> lines;

            /// <summary>
            /// Print a (potentially multi-paged) string.
            /// </summary>
            /// <param name="text">the text</param>
            /// <param name="header">printed on every page</param>
            /// <param name="heading">optional graph heading that will be printed on the first page</param>
            /// <param name="size">the printable area</param>
            /// <param name="fontSize">the font size</param>
            public TextPaginator(
                string text, string header, string heading, Size size, int fontSize)
            {
                // fontSize must be set before PageSize, because calcSizes reads it. PageSize must
                // be set before the text is split, because splitting uses charsPerLine.
                this.fontSize = fontSize;
                this.header = header;
                this.heading = heading;
                this.printHeading = !string.IsNullOrWhiteSpace(heading);
                PageSize = size;
                lines = new List<string>();

                using (var reader = new System.IO.StringReader(text))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Long lines are cut into chunks of charsPerLine characters, so with 70 a
                        // 150-character line becomes 70, 70 and 10. Empty lines stay as empty
                        // entries.
                        while (line.Length > charsPerLine)
                        {
                            lines.Add(line.Substring(0, charsPerLine));
                            line = line.Substring(charsPerLine);
                        }
                        lines.Add(line);
                    }
                }
            }

            public override DocumentPage GetPage(int pageNumber)
            {
                // Grid
                var grid = new System.Windows.Controls.Grid { Margin = new Thickness(pageMargin) };
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

                // Header
                var lbl = new Label { Content = header };
                grid.Children.Add(lbl);

                // Content
                var sp = new StackPanel();
                grid.Children.Add(sp);
                System.Windows.Controls.Grid.SetRow(sp, 1);

                // Footer
                var lblPage = new System.Windows.Controls.Label
                {
                    Content = SharedStrings.Resources.Page + ' ' + (pageNumber + 1),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                grid.Children.Add(lblPage);
                System.Windows.Controls.Grid.SetRow(lblPage, 2);

                // Content
                if (pageNumber == 0 && printHeading)
                {
                    // The heading is printed bold at six points above the body size, only on the
                    // first page.
                    var textBlock = new TextBlock
                    {
                        Text = heading,
                        Padding = new Thickness(lineMargin),
                        FontFamily = new FontFamily("Courier New"),
                        FontSize = fontSize + 6,
                        FontWeight = FontWeights.Bold,
                    };
                    sp.Children.Add(textBlock);

                    // This block has no text. At the larger font size it adds empty space below
                    // the heading.
                    textBlock = new TextBlock
                    {
                        Padding = new Thickness(lineMargin),
                        FontFamily = new FontFamily("Courier New"),
                        FontSize = fontSize + 4,
                    };
                    sp.Children.Add(textBlock);
                }
                int heightTitle = 0, skipLine = 0;
                if (printHeading)
                {
                    heightTitle = pageNumber == 0 ? 0 : headingSize;
                    skipLine = headingSize;
                }
                for (var i = pageNumber*linesPerPage - heightTitle; i < (pageNumber+1)* linesPerPage - skipLine && i < lines.Count; i++)
                {
                    var textBlock = new TextBlock
                    {
                        Text = lines[i],
                        Padding = new Thickness(lineMargin),
                        FontFamily = new FontFamily("Courier New"),
                        FontSize = fontSize,                        
                    };

                    sp.Children.Add(textBlock);
                }
                // The grid is measured and arranged with the page height reduced by 80 units.
                Size sz = new Size(PageSize.Width, PageSize.Height-80);
                grid.Measure(sz);
                grid.Arrange(new Rect(new Point(0,0), sz));

                return new DocumentPage(grid);
            }

            // paginator
            public override bool IsPageCountValid
            {
                get { return true; }
            }
            public override int PageCount
            {
				// Counts the heading's line slots as lines and rounds up. For example, 76 lines
				// plus 4 heading slots over 40 lines per page make 2 pages.
				get { return (int)Math.Ceiling((lines.Count + (printHeading? headingSize : 0) + 0.0) / linesPerPage); }
            }
            public override Size PageSize
            {
                get
                {
                    return size;
                }
                set
                {
                    size = value;
                    calcSizes();
                }
            }
            public override IDocumentPaginatorSource Source
            {
                get { return null; }
            }
            void calcSizes()
            {
                // Both sizes scale inversely with the font size. With an 800×1000 area and font
                // size 16, this gives (700/16)·1.6 = 70 characters per line and (1000/26)·0.8 ≈
                // 30.8, truncated to 30 lines per page.
                charsPerLine = (int) ((size.Width - 2*pageMargin)/fontSize*1.6);
                linesPerPage = (int) (size.Height/(fontSize + 2*lineMargin)*0.8);
            }
#pragma warning restore 1591
        }
        #endregion Text Printer
    }
}
