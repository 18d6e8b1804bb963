/*
 * Prints a RichTextBoxPrintCtrl's selection or its whole text across pages: OnBeginPrint fixes the
 * character range once per print job, and each OnPrintPage call resumes where the previous page
 * stopped.
 */
using System.Windows.Forms;
using System.Drawing.Printing;

namespace Evmelix.Logging
{
    public class RichTextBoxPrintDocument : System.Drawing.Printing.PrintDocument
    {
        public RichTextBoxPrintDocument(RichTextBoxPrintCtrl printCtrl)
        {
            _printCtrl = printCtrl;
        }

        protected override void OnBeginPrint(System.Drawing.Printing.PrintEventArgs e)
        {
            if (this.PrinterSettings.PrintRange == System.Drawing.Printing.PrintRange.Selection)
            {
                this._startPosition = _printCtrl.SelectionStart;
                this._endPosition = _printCtrl.SelectionStart + _printCtrl.SelectionLength;
            }
            else
            {
                this._startPosition = 0;
                this._endPosition = _printCtrl.TextLength;
            }
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            // The position that Print returns becomes the start of the next page.
            this._startPosition = _printCtrl.Print(_startPosition, _endPosition, e);
            // A returned position equal to the end, such as 120 for an end of 120, stops paging.
            e.HasMorePages = _startPosition < _endPosition;
        }

        RichTextBoxPrintCtrl _printCtrl;
        int _startPosition;
        int _endPosition;
    }
}
