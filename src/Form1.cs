/*
 * Prints the pages of an XML content file using layout settings from an XML configuration file,
 * both given as command-line arguments. The constructor keeps the arguments and notes whether "-d"
 * is present. When the form loads, Form1_Load reads the printer, font, offsets, paper size and
 * margins into fields and a PrintDocument, loads the content file, and starts printing.
 * OnPrintPage then draws one child of the content root per call, using the shared page list, page
 * counter, font settings and offsets. OnEndPrint deletes the content file if "-d" was given, then
 * exits the application.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Printing;

namespace WindowsFormsApplication1
{
	public class Form1 : Form
	{
		private   IContainer      components;
	    /// <summary>
	    /// Command-line arguments: index 0 is the configuration path, index 1 is the content path,
	    /// and "-d" at any position turns on deletion of the content file.
	    /// </summary>
	    protected string[]        mArguments;
		protected XmlDocument     mConfigXML;
		private   Font            mPrintFont;
		/// <summary>
		/// Number of child nodes under the content root; each one is printed as one page.
		/// </summary>
		protected int             mNumPages;
		/// <summary>
		/// Zero-based index of the next page to print, advanced by OnPrintPage after each page.
		/// </summary>
		protected int             mCurrentPage;
		/// <summary>
		/// Every child node of the content root, not only elements, so each comment node also
		/// counts as a page.
		/// </summary>
		protected XmlNodeList     mPageNodes;
		/// <summary>
		/// Added to the x coordinate of every text item, shifting the whole layout on the paper.
		/// </summary>
		protected float           mPrintOffsetX;
		protected float           mPrintOffsetY;
		/// <summary>
		/// Set by the constructor when "-d" is passed; OnEndPrint reads it to decide whether to
		/// delete the content file.
		/// </summary>
		protected bool            mIsDeleting;
		protected string          mContentFilename;
		protected string          mFontName;
		protected float           mFontSize;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.AutoScaleDimensions = new System.Drawing.SizeF(6, 12);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Name = "Form1";
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);
		}
        #endregion

        public Form1(string[] args)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            mArguments = args;
            // Every argument is checked, so "-d" works in any position.
            foreach(string arg in mArguments)
            {
                if (arg == "-d")
                {
                    mIsDeleting = true;
                }
            }
        }

        private void Form1_Load(object sender, System.EventArgs e)
        {
            // Needs at least two arguments, and both files must exist; otherwise the application
            // exits without printing.
            if ((mArguments.Length > 1) && System.IO.File.Exists(mArguments[0]) && System.IO.File.Exists(mArguments[1]))
            {
                try
                {
                    //Open the configuration file
                    mConfigXML = new XmlDocument();
                    // With no resolver, the document does not fetch external resources such as
                    // DTDs while loading.
                    mConfigXML.XmlResolver = null;
                    mConfigXML.Load(mArguments[0]);
                    XmlElement configRoot = mConfigXML.DocumentElement;
                    // GetElementsByTagName searches all descendants, and [0] takes the first match
                    // in document order; a missing element gives null, and the resulting exception
                    // is caught below.
                    string printerName =  configRoot.GetElementsByTagName("printer_name")[0].InnerText;
                    string fontName    =  configRoot.GetElementsByTagName("font_name")[0].InnerText;
                    // InvariantCulture makes a value like "12.5" parse the same way under any
                    // system locale.
                    float fontSize     =  Convert.ToSingle(configRoot.GetElementsByTagName("font_size")[0].InnerText, CultureInfo.InvariantCulture);
                    mFontName          =  fontName;
                    mFontSize          =  fontSize;
                    mPrintOffsetX      =  Convert.ToSingle(configRoot.GetElementsByTagName("offset_x")[0].InnerText, CultureInfo.InvariantCulture);
                    mPrintOffsetY      =  Convert.ToSingle(configRoot.GetElementsByTagName("offset_y")[0].InnerText, CultureInfo.InvariantCulture);

                    //Get the page size values
                    XmlNode pageSizeNode =  mConfigXML.GetElementsByTagName("page_size")[0];
                    // Width or height stays 0 if its child element is missing; if a name is
                    // repeated, the last value wins.
                    int pageHeight       =  0;
                    int pageWidth        =  0;
                    foreach (XmlNode pageSizeSubNode in pageSizeNode.ChildNodes)
                    {
                        if (pageSizeSubNode.Name == "width")
                        {
                            pageWidth = Convert.ToInt32(pageSizeSubNode.InnerText);
                        }
                        else if (pageSizeSubNode.Name == "height")
                        {
                            pageHeight = Convert.ToInt32(pageSizeSubNode.InnerText);
                        }
                    }

                    // Any margin not present under the margin element stays 0.
                    int marginTop    = 0;
                    int marginBottom = 0;
                    int marginLeft   = 0;
                    int marginRight  = 0;

                    //Get the margin values
                    XmlNode marginNode = mConfigXML.GetElementsByTagName("margin")[0];
                    foreach (XmlNode marginSubNode in marginNode.ChildNodes)
                    {
                            if (marginSubNode.Name == "left")
                            {
                                    marginLeft = Convert.ToInt32(marginSubNode.InnerText);
                            }
                            else if (marginSubNode.Name == "right")
                            {
                                    marginRight = Convert.ToInt32(marginSubNode.InnerText);
                            }
                            else if (marginSubNode.Name == "top")
                            {
                                    marginTop= Convert.ToInt32(marginSubNode.InnerText);
                            }
                            else if (marginSubNode.Name == "bottom")
                            {
                                    marginBottom = Convert.ToInt32(marginSubNode.InnerText);
                            }
                    }

                    mPrintFont         =  new Font(fontName,fontSize,FontStyle.Bold);

                    //Initialise printing
                    PrintDocument printDocument = new PrintDocument();
                    // The Margins constructor takes left, right, top, bottom, in that order.
                    printDocument.DefaultPageSettings.Margins   = new Margins(marginLeft,marginRight,marginTop,marginBottom);
                    // PaperSize and Margins take values in hundredths of an inch, so a width of
                    // 850 is 8.5 inches.
                    printDocument.DefaultPageSettings.PaperSize = new PaperSize("Size", pageWidth, pageHeight);

                    //Select Printer
                    if (printerName != "")
                    {
                        printDocument.PrinterSettings.PrinterName = printerName;
                    }

                    // handle printPage event
                    if (printDocument.PrinterSettings.IsValid)
                    {
                        printDocument.PrintPage += new PrintPageEventHandler(this.OnPrintPage);
                        printDocument.EndPrint  += new PrintEventHandler(this.OnEndPrint);
                    }
                    else
                    {
                        Application.Exit();
                        return;
                    }

                    //Open the content file
                    XmlDocument xmlDoc  =  new XmlDocument();
                    xmlDoc.XmlResolver  =  null;
                    mContentFilename    =  mArguments[1];
                    xmlDoc.Load(mArguments[1]);
                    XmlElement root     =  xmlDoc.DocumentElement;
                    // Each child of the content root is a page, and its own children are the items
                    // drawn on that page.
                    mPageNodes          =  root.ChildNodes;
                    mNumPages           =  mPageNodes.Count;

                    //Initiate printing
                    printDocument.Print();
                }
                catch (Exception exception)
                {
                    // Any failure while parsing, loading or printing ends up here as a message
                    // box; this path does not call Application.Exit.
                    MessageBox.Show(exception.Message);
                }
            }
            else
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Prints the page at mCurrentPage, then advances it; the print loop continues while
        /// HasMorePages is true. Each call builds a new StringFormat, so alignment starts as Near
        /// for the first text item and then carries over from the previous item on the same page
        /// whenever an item has no align or its value is none of centre, left or right.
        /// </summary>
        private void OnPrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs ev)
        {
            // A new StringFormat for each page, so alignment set on one page never reaches the
            // next.
            StringFormat sf = new StringFormat();

            //Write all strings found in page
            foreach (XmlNode childNode in mPageNodes[mCurrentPage])
            {
                if (childNode.Name == "text")
                {
                    float xPos     = Convert.ToSingle(childNode.Attributes["x"].Value, CultureInfo.InvariantCulture);
                    float yPos     = Convert.ToSingle(childNode.Attributes["y"].Value, CultureInfo.InvariantCulture);
                    string textStr = childNode.InnerText;
                    // A size attribute overrides the configured size for this item only; with
                    // font_size 10 and size="14", the item is drawn at 14.
                    float lFontSize = mFontSize;
                    Font lFont;
                    foreach (XmlAttribute attr in childNode.Attributes)
                    {
                        if (attr.Name == "size")
                        {
                            lFontSize = Convert.ToSingle(attr.Value, CultureInfo.InvariantCulture);
                            break;
                        }
                    }
                    // Every item uses the configured font name in bold; only the size can vary per
                    // item.
                    lFont = new Font(mFontName, lFontSize, FontStyle.Bold);

                    //Set text alignment
                    if (childNode.Attributes["align"]?.Value == "centre")
                    {
                        sf.Alignment = StringAlignment.Center;
                    }
                    else if (childNode.Attributes["align"]?.Value == "left")
                    {
                        sf.Alignment = StringAlignment.Near;
                    }
                    else if (childNode.Attributes["align"]?.Value == "right")
                    {
                        sf.Alignment = StringAlignment.Far;
                    }

                    // The drawing position is the offset plus the item coordinates; with offset_x
                    // 5 and x="100", the text is drawn at 105.
                    ev.Graphics.DrawString(textStr, lFont, Brushes.Black, mPrintOffsetX + xPos, mPrintOffsetY + yPos, sf);
                    // Each per-item font is disposed right after drawing, so a page with many
                    // items does not build up font handles.
                    lFont.Dispose();
                }
            }
            sf.Dispose();

            // The counter is advanced before the check; with 3 pages, the third call raises it to
            // 3, which equals mNumPages, so printing stops.
            mCurrentPage++;

            // Check for more pages
            if (mCurrentPage == mNumPages)
            {
                ev.HasMorePages = false;
            }
            else
            {
                ev.HasMorePages = true;
            }
        }

        /// <summary>
        /// Raised once the print job has ended, after the last page has been printed.
        /// </summary>
        private void OnEndPrint(object sender, System.Drawing.Printing.PrintEventArgs ev)
        {
            // Deletes the content file only when "-d" was passed and the file still exists at this
            // point.
            if ((mIsDeleting) && (System.IO.File.Exists(mContentFilename)))
            {
                System.IO.File.Delete(mContentFilename);
            }

            // Closes the application once printing is done, so the form serves only as a host for
            // one print job.
            Application.Exit();
        }
	}
}
