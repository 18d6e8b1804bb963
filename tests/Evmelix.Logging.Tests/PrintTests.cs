/*
 * These tests print with RichTextBoxPrintDocument over a RichTextBoxPrintCtrl. One prints a long
 * log to a PostScript file, turns it into text with ps2pdf and pdftotext, and compares the lines.
 * The other lets a RecordingDocument record the characters each page covers when only a selection
 * is printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using Evmelix.Logging;
using Xunit;

namespace Evmelix.Tests
{
    public class PrintTests
    {
        /// <summary>Records the range of characters each page printed.</summary>
        private class RecordingDocument : RichTextBoxPrintDocument
        {
            /// <summary>
            /// _startPosition is private, so reflection reads it before and after each page to get
            /// that page's range of characters.
            /// </summary>
            private static readonly FieldInfo Start = typeof(RichTextBoxPrintDocument).GetField("_startPosition", BindingFlags.NonPublic | BindingFlags.Instance);
            public readonly List<Tuple<int, int>> Pages = new List<Tuple<int, int>>();

            public RecordingDocument(RichTextBoxPrintCtrl ctrl) : base(ctrl)
            {
                // A preview controller draws the pages in memory, so the test needs no printer.
                PrintController = new PreviewPrintController();
            }

            protected override void OnPrintPage(PrintPageEventArgs e)
            {
                int from = (int)Start.GetValue(this);
                base.OnPrintPage(e);
                // Each entry pairs where the page started with where the next page will start.
                Pages.Add(Tuple.Create(from, (int)Start.GetValue(this)));
            }
        }

        /// <summary>
        /// Runs an outside tool and fails the test if it exits with anything but 0.
        /// </summary>
        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Prints through Mono's printer path (the PostScript a printer is sent, here to a file) and
        /// reads the printed text back.
        /// </summary>
        [Fact]
        public void ALongLogPrintsEveryLineWhole()
        {
            // 148 lines of equal width, made so by the D3 padding, fill several pages, so lines
            // must cross page breaks.
            string[] lines = Enumerable.Range(1, 148).Select(i => string.Format("2026-12-14 07:27:53 INFO: Entry {0:D3} of the printed log, with a few words........", i)).ToArray();
            string file = Path.Combine(LogFolders.Public, "printed");
            RichTextBoxPrintDocument document = new RichTextBoxPrintDocument(new RichTextBoxPrintCtrl { Text = string.Join("\n", lines) });
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = file + ".ps";
            document.Print();

            Run("ps2pdf", file + ".ps " + file + ".pdf");
            Run("pdftotext", file + ".pdf " + file + ".txt");
            // pdftotext ends each page with a form feed; trimming it and dropping empty lines
            // leaves one entry per printed line, so equality shows no line was lost, split or
            // repeated.
            Assert.Equal(lines, File.ReadAllLines(file + ".txt").Select(l => l.Trim('\f')).Where(l => l.Length > 0));
        }

        [Fact]
        public void ASelectionPrintsOnlyItsRange()
        {
            RichTextBoxPrintCtrl ctrl = new RichTextBoxPrintCtrl { Text = string.Join("\n", Enumerable.Range(1, 300).Select(i => "Log line " + i)) };
            // Selects characters 100 to 150 of the text.
            ctrl.Select(100, 50);
            RecordingDocument document = new RecordingDocument(ctrl);
            document.PrinterSettings.PrintRange = PrintRange.Selection;
            document.Print();

            // Exactly one page, from character 100 to 150: the selection alone fits one page.
            Assert.Equal(new[] { Tuple.Create(ctrl.SelectionStart, ctrl.SelectionStart + ctrl.SelectionLength) }, document.Pages);
        }
    }
}
