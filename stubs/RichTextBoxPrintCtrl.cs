// Stand-in for the RichTextBoxPrintCtrl sample class that RichTextBoxPrintDocument and
// SingleLogViewerForm use: written from those callers, drawing with managed GDI+ because Mono has
// no EM_FORMATRANGE.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace Evmelix.Logging
{
    public class RichTextBoxPrintCtrl : RichTextBox
    {
        /// <summary>
        /// Draws the text from charFrom up to charTo inside the page's margins and returns the
        /// index after the last character that fit.
        /// </summary>
        public int Print(int charFrom, int charTo, PrintPageEventArgs e)
        {
            string text = this.Text.Substring(charFrom, charTo - charFrom);
            // A printer's Graphics need not draw in the hundredths of an inch that MarginBounds
            // is given in: measure and draw in points, a unit of known size, on every device.
            e.Graphics.PageUnit = GraphicsUnit.Point;
            Rectangle margins = e.MarginBounds;
            RectangleF area = new RectangleF(margins.X * 0.72f, margins.Y * 0.72f, margins.Width * 0.72f, margins.Height * 0.72f);
            // Whole lines only, so a line cut at the bottom margin starts the next page.
            using (StringFormat format = new StringFormat(StringFormatFlags.LineLimit))
            {
                int fitted, lines;
                e.Graphics.MeasureString(text, this.Font, area.Size, format, out fitted, out lines);
                e.Graphics.DrawString(text.Substring(0, fitted), this.Font, Brushes.Black, area, format);
                return charFrom + fitted;
            }
        }
    }
}
