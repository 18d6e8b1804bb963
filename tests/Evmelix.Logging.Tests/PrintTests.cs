using System;
using System.Collections.Generic;
using System.Drawing.Printing;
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
            private static readonly FieldInfo Start = typeof(RichTextBoxPrintDocument).GetField("_startPosition", BindingFlags.NonPublic | BindingFlags.Instance);
            public readonly List<Tuple<int, int>> Pages = new List<Tuple<int, int>>();

            public RecordingDocument(RichTextBoxPrintCtrl ctrl) : base(ctrl)
            {
                PrintController = new PreviewPrintController();
            }

            protected override void OnPrintPage(PrintPageEventArgs e)
            {
                int from = (int)Start.GetValue(this);
                base.OnPrintPage(e);
                Pages.Add(Tuple.Create(from, (int)Start.GetValue(this)));
            }
        }

        private static RichTextBoxPrintCtrl LongText()
        {
            return new RichTextBoxPrintCtrl { Text = string.Join("\n", Enumerable.Range(1, 300).Select(i => "Log line " + i)) };
        }

        [Fact]
        public void ALongLogPrintsOnSeveralPagesWithEveryCharacterOnce()
        {
            RichTextBoxPrintCtrl ctrl = LongText();
            RecordingDocument document = new RecordingDocument(ctrl);
            document.Print();

            Assert.True(document.Pages.Count > 1);
            Assert.Equal(0, document.Pages[0].Item1);
            for (int i = 1; i < document.Pages.Count; i++)
                Assert.Equal(document.Pages[i - 1].Item2, document.Pages[i].Item1);
            Assert.All(document.Pages, p => Assert.True(p.Item2 > p.Item1));
            Assert.Equal(ctrl.TextLength, document.Pages.Last().Item2);
        }

        [Fact]
        public void ASelectionPrintsOnlyItsRange()
        {
            RichTextBoxPrintCtrl ctrl = LongText();
            ctrl.Select(100, 50);
            RecordingDocument document = new RecordingDocument(ctrl);
            document.PrinterSettings.PrintRange = PrintRange.Selection;
            document.Print();

            Assert.Equal(new[] { Tuple.Create(ctrl.SelectionStart, ctrl.SelectionStart + ctrl.SelectionLength) }, document.Pages);
        }
    }
}
