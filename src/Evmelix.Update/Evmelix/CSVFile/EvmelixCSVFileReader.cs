using System;
using System.Collections;
using System.Data;
using System.Text;
using System.IO;

namespace Evmelix.CSVFile
{
	/// <summary>
	/// Class specifically designed to read EVMELIX csv data.
	/// </summary>
	 public class EvmelixCSVFileReader
	{
        public const char DEFAULT_SEPARATOR = ',';  //set to comma.
        public const char DEFAULT_QUOTE_CHARACTER = '\"';  //double quote
        public const int DEFAULT_SKIP_LINES = 0;

        /// <summary>
        /// Opened and closed by ParseAllRows; readNextRow reads from it and so needs ParseAllRows
        /// to have opened it.
        /// </summary>
        private StreamReader _CSVfile;
        private bool _firstRowIsColumnHeadings;
        private char _separator;
        private char _quoteChar;
        private int _skipLines;
        private bool _linesSkipped;
        /// <summary>
        /// Cleared at end of file and never reset, so a second ParseAllRows on the same instance
        /// reads no rows and fails at rowList[0], as an empty file does.
        /// </summary>
        private bool _hasNextRow = true;
        private string _sourceFileName = string.Empty;
        

        /// <summary>
        /// Default constructor for HCNCSVFileReader.
        /// </summary>
        /// <param name="filename">The name of the file to read</param>
        public EvmelixCSVFileReader(string filename)
        {
            // This form treats the first row as data and skips no lines.
            this._sourceFileName = filename;      //Store filename.
            this._separator = DEFAULT_SEPARATOR;   //Set value of comma.
            this._quoteChar = DEFAULT_QUOTE_CHARACTER; //Set quotechar to double quote.
        }

        /// <summary>
        /// Constructor for HCNCSVFileReader.
        /// </summary>
        /// <param name="filename">The name of the .csv file to read.</param>
        /// <param name="firstRowIsColumnNames">Whether first row is header.</param>
        public EvmelixCSVFileReader(string filename, bool firstRowIsColumnNames)
        {
            this._sourceFileName = filename;      //Store filename.
            this._separator = DEFAULT_SEPARATOR;   //Set value of comma.
            this._quoteChar = DEFAULT_QUOTE_CHARACTER; //Set quotechar to double quote.
            this._firstRowIsColumnHeadings = firstRowIsColumnNames; //Store firstRow logical
        }

        /// <summary>
        /// Constructor for HCNCSVFileReader.
        /// </summary>
        /// <param name="filename">The name of the .csv file to read.</param>
        /// <param name="separator">The character used to separate values in the .csv file.</param>
        /// <param name="firstRowIsColumnNames">Whether first row is header.</param>
        public EvmelixCSVFileReader(string filename, char separator, bool firstRowIsColumnNames)
        {
            this._sourceFileName = filename;      //Store filename.
            this._separator = separator;   //Store seperator value
            this._quoteChar = DEFAULT_QUOTE_CHARACTER; //Set quotechar to double quote.
            this._firstRowIsColumnHeadings = firstRowIsColumnNames; // Store firstRow logical.
        }

        /// <summary>
        /// Constructor for HCNCSVFileReader.
        /// </summary>
        /// <param name="filename">The name of the .csv file to read.</param>
        /// <param name="separator">The character used to separate values in the .csv file.</param>
        /// <param name="quotechar">The character used to quote strings in the .csv file</param>
        /// <param name="firstRowIsColumnNames">Whether first row is header.</param>
        public EvmelixCSVFileReader(string filename, char separator, char quotechar, bool firstRowIsColumnNames)
        {
            this._sourceFileName = filename; //Store filename.
            this._separator = separator;  //Store seperator value.
            this._quoteChar = quotechar;  //Store quotechar value.
            this._skipLines = DEFAULT_SKIP_LINES;  //Set line number of 0 as header has been set.
            this._firstRowIsColumnHeadings = firstRowIsColumnNames; // Store firstRow logical.
        }

        /// <summary>
        /// Constructor for HCNCSVFileReader.
        /// </summary>
        /// <param name="filename">The name of the .csv file to read.</param>
        /// <param name="separator">The character used to separate values in the .csv file.</param>
        /// <param name="quotechar">The character used to quote strings in the .csv file</param>
        /// <param name="line">The line from which to start reading the .csv file.</param>
        /// <param name="firstRowIsColumnNames">Whether first row is header.</param>
        public EvmelixCSVFileReader(string filename, char separator, char quotechar, int line, bool firstRowIsColumnNames)
        {
            this._sourceFileName = filename;  //Store filename.
            this._separator = separator;  //Store seperator value.
            this._quoteChar = quotechar;    //Store quotechar value.
            // A count of physical lines discarded before parsing; the heading row, if any, is the
            // first line after them.
            this._skipLines = line;   //Store number of lines to skip.
            this._firstRowIsColumnHeadings = firstRowIsColumnNames; // Store firstRow logical.
        }

        /// <summary>
        /// Method for reading all data in a .csv file into a data table.
        /// </summary>
        /// <returns>Data table of stored in the .CSV file.</returns>
        public DataTable ParseAllRows()
        {
            ArrayList rowList = new ArrayList();
            DataTable outDataTab = new DataTable();    //output table

            string[] currentLine = null;   //Holds current line form file.
            int columnCount = 0;  //Number of columns

            // Opened outside the try, so a missing or unreadable file throws to the caller rather
            // than giving an empty table.
            _CSVfile = File.OpenText(_sourceFileName);

            try
            {
                while (_hasNextRow)
                {
                    // All rows are read into memory before the table is built.
                    string[] currentRow = readNextRow();
                    if (currentRow != null)
                        rowList.Add(currentRow);
                }

                //Process column headings.
                currentLine = (string[])rowList[0];
                // The first row fixes the column count: later rows with more fields are cut to it,
                // and shorter rows leave the remaining cells DBNull. An empty file fails at
                // rowList[0], and that exception reaches the caller.
                for (int cnt = 0; cnt < currentLine.Length; cnt++)
                {
                    //Create new column.
                    DataColumn newColumn;
                    if (_firstRowIsColumnHeadings)
                    {
                        // Duplicate heading names make Columns.Add throw, to the caller.
                        newColumn = new DataColumn(currentLine[cnt]);
                    }
                    else
                    {
                        newColumn = new DataColumn("Column" + cnt.ToString());
                    }


                    //Finalise new column.
                    newColumn.DataType = System.Type.GetType("System.String");

                    //Add new column to output table.
                    outDataTab.Columns.Add(newColumn);

                }
                columnCount = currentLine.Length;

                //Otherwise process rows.
                for (int cnt = 0; cnt < rowList.Count; cnt++)
                {
                    // The heading row is loaded as data too and deleted after parsing.
                    currentLine = (string[])rowList[cnt];
                    DataRow newRow = outDataTab.NewRow();
                    for (int index = 0; index < currentLine.Length && index < columnCount; index++)
                    {
                        newRow[index] = currentLine[index].ToString();
                    }
                    outDataTab.Rows.Add(newRow);
                    outDataTab.AcceptChanges();
                    newRow = null;
                }
            }
            finally
            {
                //Close stram.
                _CSVfile.Close();
                //Deference temporary variables.
                rowList = null;
            }
           
            //If first row is column headings then delete the first row of data.
            if (this._firstRowIsColumnHeadings == true && outDataTab.Rows.Count > 0)
            {
                // A file holding just the headings gives a table with no rows.
                outDataTab.Rows[0].Delete();
                outDataTab.AcceptChanges();
            }

            //Return result.
            return outDataTab;
        }

        /// <summary>
        /// Read the next row from the file to be read.
        /// </summary>
        /// <returns>A string array containing each element of the csv row.</returns>
        public string[] readNextRow()
        {
            string nextLine = getNextLine();

            if (!_hasNextRow)
            {
                return null;
            }
            return ParseRow(nextLine);
        }

        /// <summary>
        /// Gets the next line of text from the text file to be processed.
        /// </summary>
        /// <returns>A string of text from the next line in the file.</returns>
        private string getNextLine()
        {
            // The skip applies once per instance, before the first read, and counts physical lines
            // rather than parsed rows.
            if (!_linesSkipped)
            {
                for (int i = 0; i < _skipLines; i++)
                {
                    _CSVfile.ReadLine();
                }
                _linesSkipped = true;
            }
            string nextLine = _CSVfile.ReadLine();
            if (nextLine == null)
            {
                _hasNextRow = false;
            }
            if (!_hasNextRow)
            {
                return null;
            }
            return nextLine;
        }

        /// <summary>
        /// A quoted field may span lines: while a quote is open the next physical line is read and
        /// joined with "\n", whatever the file's line ending. If the file ends inside quotes, the
        /// text so far becomes the last field.
        /// </summary>
        private string[] ParseRow(string nextLine)
        {
            if (nextLine == null)
            {
                return null;
            }
            ArrayList fields = new ArrayList();
            StringBuilder appendable = new StringBuilder();
            bool inQuotes = false;
            do
            {
                if (inQuotes)
                {

                    // continuing a quoted section, reappend newline
                    appendable.Append("\n");
                    nextLine = getNextLine();
                    if (nextLine == null)
                        break;
                }
                for (int i = 0; i < nextLine.Length; i++)
                {
                    char c = nextLine.ToCharArray()[i];
                    if (c == _quoteChar)
                    {
                        // this gets complex... the quote may end a quoted block, or escape another quote.
                        // do a 1-char lookahead:
                        if (inQuotes  // we are in quotes, therefore there can be escaped quotes in here.
                            && nextLine.Length > (i + 1) // there is indeed another character to check.
                            && nextLine.ToCharArray()[i + 1] == _quoteChar)//...and that char. is a quote also.
                        {
                            // we have two quote chars in a row == one quote char, so consume them both and
                            // put one on the token. we do *not* exit the quoted text.
                            appendable.Append(nextLine.ToCharArray()[i + 1]);
                            i++;
                        }
                        else
                        {
                            // A quote toggles quoting and is normally dropped. It is kept as text
                            // only past the line's first character with a non-separator on both
                            // sides: in a,bc"d"ef,g both quotes are kept, giving the field bc"d"ef.
                            inQuotes = !inQuotes;
                            // the tricky case of an embedded quote in the middle: a,bc"d"ef,g
                            if (i > 0 //not on the begining of the line
                                    && nextLine.ToCharArray()[i - 1] != this._separator //not at the begining of an escape sequence 
                                    && nextLine.Length > (i + 1) &&
                                    nextLine.ToCharArray()[i + 1] != this._separator //not at the	end of an escape sequence
                            )
                            {
                                appendable.Append(c);
                            }
                        }
                    }
                    else if (c == _separator && !inQuotes)
                    {
                        // An empty field between two separators becomes an empty string.
                        fields.Add(appendable.ToString());
                        appendable = new StringBuilder();
                    }
                    else
                    {
                        appendable.Append(c);
                    }
                }
            }
            while (inQuotes);
            // The text after the last unquoted separator is always added, so n such separators
            // give n+1 fields and an empty line gives one empty field.
            fields.Add(appendable.ToString());
            return (string[])fields.ToArray(System.Type.GetType("System.String"));
        }			  

        
	}
}
