/*
 * Converts a rich-text document, loaded from a file, a URL or a string, into one image per page
 * through a Tern instance, and checks the license or evaluation state before every load.
 * RisLoadFile and RisLoadBuffer first pass DrawEval, then InitConversion creates and configures a
 * fresh Tern, then SetFile applies the recorded paper, header/footer, shrink and background
 * settings, repaginates, and sets FileOpened. RisGetPageImage renders a page, and RisImageToFile,
 * RisImageToBytes and RisImageToStr serialize it in the format picked by ImageType. Licensing
 * state sits in static fields shared by every instance: CheckEval, CheckLicenseCount and
 * CheckLicenseCount2 write them, and DrawEval and RisGetLicenseStatus read them. Errors go into
 * the RisLastMsg fields, or into a message box unless RIFLAG_RETURN_MSG_ID or server mode is on.
 */
using System;
using SubSystems.TE;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Net;
using Microsoft.Win32;
using SubSystems.SSL;
using System.Text;
using System.Net.NetworkInformation;

namespace SubSystems.RI {
	/// <summary>
	/// One instance holds at most one open document, because both load methods close any previous
	/// one before building a new Tern.
	/// </summary>
	public class Rin {
		/// <summary>
		/// When this bit is set through RisSetFlags, PrintError and DrawEval store message ids and
		/// text for RisGetLastMessage instead of showing message boxes.
		/// </summary>
		public const int RIFLAG_RETURN_MSG_ID = 1;
		public const int RIFLAG_FIRST_MSG_ONLY = 2;
		/// <summary>
		/// Values accepted by ImageType; the ImageType setter turns any other value into PICT_BMP,
		/// and RisGetImageType maps file extensions onto them.
		/// </summary>
		public const int PICT_BMP = 0;
		public const int PICT_EMF = 1;
		public const int PICT_TIF = 2;
		public const int PICT_JPG = 3;
		public const int PICT_PNG = 4;
		public const int PICT_GIF = 5;
		public const int PICT_ICO = 6;
		public const int PICT_EXF = 7;
		/// <summary>
		/// Indexes into HdrFtr; each slot carries its own marker character, which SetFile passes to
		/// TerPosHdrFtrEx.
		/// </summary>
		public const int HF_FIRST_HDR = 0;
		public const int HF_FIRST_FTR = 1;
		public const int HF_HDR = 2;
		public const int HF_FTR = 3;
		/// <summary>
		/// SetFile inserts HFTYPE_TEXT content as plain text, and content of every other type value
		/// through InsertRtfBuf.
		/// </summary>
		public const int HFTYPE_TEXT = 0;
		public const int HFTYPE_RTF = 1;
		/// <summary>
		/// Ids stored in RisLastMsg and returned by RisGetLastMessage; 0 means no message is
		/// pending.
		/// </summary>
		public const int MSG_FILE_NOT_FOUND = 1;
		public const int MSG_NO_EDITOR_INSTANCE = 2;
		public const int MSG_READ_ERROR = 3;
		public const int MSG_WRITE_ERROR = 4;
		public const int MSG_MEMORY_LOCK = 5;
		public const int MSG_NO_FILE_SIGNATURE = 6;
		public const int MSG_BAD_RTF_FILE = 7;
		public const int MSG_BAD_HTML_FILE = 8;
		public const int MSG_EXPIRED = 9;
		public const int MSG_CONVERSION = 10;
		public const int MSG_LICENSE_EXCEEDED = 12;
		public const int MSG_BAD_LICENSE_NUMBER = 13;
		public const int MSG_BAD_LICENSE_KEY = 14;
		public const int MSG_INVALID_SERVER_LICENSE = 15;
		public const int MSG_LICENSE_EXPIRED = 16;
		public const int MSG_OTHER = 99;

		internal string	PropProjectFolder;
		internal int	PropImageType;
		internal int	PropMetaRes;
		internal int	PropImageRes;
		internal bool	PropShrinkToFit;
		internal bool	PropAutoWidth;
		internal bool	PropDontUpdateToc;
		internal int	PropSizePercent;
		internal Color	PropBkColor;
		internal int	PropBitsPerPixel;
		/// <summary>
		/// Besides the InWebServer property, this makes PrintError and DrawEval record messages
		/// instead of showing them, and makes DrawEval refuse a license that is not a server
		/// license.
		/// </summary>
		internal bool	InServer;
		/// <summary>
		/// Null until InitConversion builds it, and null again after CloseFile; the page and image
		/// methods return nothing while it is null.
		/// </summary>
		internal Tern	tern;
		/// <summary>
		/// Kept in step with PropImageType by the ImageType setter; the image save methods use it
		/// as the output encoder.
		/// </summary>
		internal ImageFormat ImageFmt;
		/// <summary>
		/// Set only at the end of SetFile, so it is true only when a document has been fully loaded
		/// and laid out.
		/// </summary>
		internal bool	FileOpened;
		/// <summary>
		/// The Set flags record whether the matching setter was called; SetPaper applies only the
		/// flagged groups, and no code shown here clears them, so the settings carry over to later
		/// loads.
		/// </summary>
		internal bool	PaperSet;
		internal PaperKind PprKind;
		internal int	PaperWidth;
		internal int	PaperHeight;
		internal bool	OrientSet;
		internal bool	PaperIsPortrait;
		internal bool	MarginSet;
		internal int	MargLeft;
		internal int	MargRight;
		internal int	MargTop;
		internal int	MargBot;
		internal int	RisFlags = 0;
		internal int	RisLastMsg = 0;
		/// <summary>
		/// Page count cached from the last load; RisGetPageImage rejects page numbers above it.
		/// </summary>
		internal int	TotalPages = 1;
		internal string	RisLastMsgText = "";
		internal string	RisLastDebugMsg = "";
		/// <summary>
		/// Four header/footer slots indexed by the HF_ constants, filled by RisSetHdrFtrText and
		/// consumed at the next load.
		/// </summary>
		StrHdrFtr[]	HdrFtr;
		
		/// <summary>
		/// Sets the defaults: BMP output, 300 metafile resolution, 96 image resolution, zoom 100,
		/// 24 bits per pixel and a white page; each header/footer slot gets the marker character
		/// that selects it later.
		/// </summary>
		public Rin()
		{
			tern = null;
			FileOpened = false;
			PropProjectFolder = "";
			PropImageType = PICT_BMP;
			ImageFmt = ImageFormat.Bmp;
			PropMetaRes = 300;
			PropImageRes = 96;
			PropSizePercent = 100;
			PropBitsPerPixel = 24;
			PropBkColor = Color.White;
			PropShrinkToFit = false;
			PropAutoWidth = false;
			PropDontUpdateToc = false;
			PaperSet = OrientSet = MarginSet = false;
			HdrFtr = new StrHdrFtr [4];
			for (int i = 0; i < 4; i++) HdrFtr[i] = new StrHdrFtr();
			HdrFtr[HF_FIRST_HDR].HdrFtrChar = '\u0019';
			HdrFtr[HF_FIRST_FTR].HdrFtrChar = '\u001A';
			HdrFtr[HF_HDR].HdrFtrChar = '\u0011';
			HdrFtr[HF_FTR].HdrFtrChar = '\u0010';

			InServer = false;
		}
		
		/// <summary>
		/// Closes the document when either a file is marked open or a Tern instance still exists,
		/// so the Tern is released in both cases.
		/// </summary>
		public void Dispose() 
		{
			if (FileOpened || tern != null)
				CloseFile();
		}

		/// <summary>
		/// A null value is stored as an empty string, so RisImageToBytes can test its Length
		/// without a null check.
		/// </summary>
		[Description("Project folder, example: c:\\inetpub\\wwwroot\\MyProject")]
		[Category("Operating Environment")]
		public string ProjectFolder
		{
			get { return(PropProjectFolder); }
			set
			{
				PropProjectFolder = value;
				if (PropProjectFolder == null)
					PropProjectFolder = "";
			}
		}

		/// <summary>
		/// Setting an unknown value, for example 42, leaves PropImageType at PICT_BMP and ImageFmt
		/// at Bmp, so both always agree.
		/// </summary>
		[Description("Image Type, use one of the PICT_ enumerations")]
		[Category("Operating Environment")]
		public int ImageType
		{
			get { return(PropImageType); }
			set
			{
				PropImageType = value;
				if (PropImageType == PICT_JPG)
					ImageFmt = ImageFormat.Jpeg;
				else if (PropImageType == PICT_PNG)
						ImageFmt = ImageFormat.Png;
				else if (PropImageType == PICT_TIF)
						ImageFmt = ImageFormat.Tiff;
				else if (PropImageType == PICT_GIF)
						ImageFmt = ImageFormat.Gif;
				else if (PropImageType == PICT_EMF)
						ImageFmt = ImageFormat.Emf;
				else if (PropImageType == PICT_ICO)
						ImageFmt = ImageFormat.Icon;
				else if (PropImageType == PICT_EXF)
						ImageFmt = ImageFormat.Exif;
				else {
					PropImageType = PICT_BMP;
					ImageFmt = ImageFormat.Bmp;
				}
			}
		}
		
		/// <summary>
		/// Used only when ImageType is PICT_EMF, where it is passed to TerPageMetafileHin.
		/// </summary>
		[Description("Resolution of the metafile (default = 300)")]
		[Category("Operating Environment")]
		public int MetaRes
		{
			get { return(PropMetaRes); }
			set { PropMetaRes = value; }
		}
		
		/// <summary>
		/// Passed to TerPageBitmapHin for every image type except EMF.
		/// </summary>
		[Description("Resolution of the image (default = 96 dpi)")]
		[Category("Operating Environment")]
		public int ImageRes
		{
			get { return(PropImageRes); }
			set { PropImageRes = value; }
		}
		
		/// <summary>
		/// Only 1, 4 and 8 cause RisGetPageImage to convert the bitmap; any other value returns the
		/// rendered bitmap unchanged.
		/// </summary>
		[Description("Bits per pixel, valid values: 1, 4, 8 and 24")]
		[Category("Operating Environment")]
		public int BitsPerPixel
		{
			get { return(PropBitsPerPixel); }
			set { PropBitsPerPixel = value; }
		}
		
		/// <summary>
		/// When set, SetFile repaginates and then calls TerShrinkPageToFit before the final
		/// repagination.
		/// </summary>
		[Description("Eliminate ending white spaces to shrink the image")]
		[Category("Operating Environment")]
		public bool ShrinkToFit
		{
			get { return(PropShrinkToFit); }
			set { PropShrinkToFit = value; }
		}

		/// <summary>
		/// When set, SetPaper calls TerSetAutoWidth at each load.
		/// </summary>
		[Description("Adjust image width automatically to fit the contents")]
		[Category("Operating Environment")]
		public bool AutoWidth
		{
			get { return(PropAutoWidth); }
			set { PropAutoWidth = value; }
		}

		[Description("Don't update the table-of-content")]
		[Category("Operating Environment")]
		public bool DontUpdateToc
		{
			get { return(PropDontUpdateToc); }
			set { PropDontUpdateToc = value; }
		}

		/// <summary>
		/// Values of zero or below reset to 100; the value is multiplied by 10 before being passed
		/// on, so the default 100 reaches the renderer as 1000.
		/// </summary>
		[Description("Zoom factor (default = 1000)")]
		[Category("Operating Environment")]
		public int SizePercent
		{
			get { return(PropSizePercent); }
			set
			{
				PropSizePercent = value;
				if (PropSizePercent <= 0)
					PropSizePercent = 100;
			}
		}
		
		[Description("Page background color")]
		[Category("Operating Environment")]
		public Color BkColor
		{
			get { return(PropBkColor); }
			set { PropBkColor = value; }
		}
		
		/// <summary>
		/// Backed by the static InIE field, so it changes the mode of every instance; CheckEval
		/// skips key files and registry evaluation tracking while it is set.
		/// </summary>
		[Description("Control to be hosted inside IE")]
		[Category("Operating Mode")]
		public bool InWebPage
		{
			get { return(InIE); }
			set { InIE = value; }
		}

		[Description("Control to be hosted in a server app")]
		[Category("Operating Mode")]
		public bool InWebServer
		{
			get { return(InServer); }
			set { InServer = value; }
		}

		// Main Methods
		public int RisLoadFile(string InputFile)
		{
			string	target;
			
			// A failed license gate returns 0 before anything is opened; DrawEval has already
			// stored the reason.
			if (!DrawEval())
				return (0);
			
			// The previous Tern is disposed here, because InitConversion always creates a new one.
			if (FileOpened)
				CloseFile();

			target = "";
			if (InputFile.IndexOf("www.") == 0)
				target += "http://";
			target += InputFile;
			if (!File.Exists(target) && target.IndexOf("http://") != 0 && target.IndexOf("https://") != 0) {
				PrintError(MSG_FILE_NOT_FOUND, "Input File Not Found!", "RisLoadFile");
				return (0);
			}
			// Creates the Tern instance that ReadTerFile needs, so it must run after the existence
			// check and before reading.
			if (!InitConversion())
				return (0);
			// On a read failure the new Tern is disposed again, so no half-loaded document stays
			// open.
			if (!tern.ReadTerFile(target)) {
				CloseFile();
				PrintError(MSG_READ_ERROR, null, null);
				return (0);
			}
			SetFile();
			// SetFile must run before the page count is read, because its final repagination
			// decides how many pages there are.
			return (TotalPages = tern.TerGetParam(5));
		}

		/// <summary>
		/// Loads the document from a string held in memory; there is no existence or read check, so
		/// the returned page count is the only success signal.
		/// </summary>
		public int RisLoadBuffer(string InData)
		{
			string	sign;
			
			if (!DrawEval())
				return (0);
			
			if (FileOpened)
				CloseFile();

			if (InData.Length < 5)
				sign = InData;
			else
				sign = InData.Substring(0, 5);
			if (!InitConversion())
				return (0);
			// Assigning Data hands the whole content to the new Tern instance before SetFile lays
			// it out.
			tern.Data = InData;
			SetFile();
			return (TotalPages = tern.TerGetParam(5));
		}
		
		/// <summary>
		/// PageNo is 1-based and is turned into the renderer's 0-based index; out-of-range numbers
		/// or no open document return null, and the caller owns and must dispose the returned
		/// image.
		/// </summary>
		public Image RisGetPageImage(int PageNo)
		{
			Bitmap image, clone;
			PixelFormat format;
			int		wid, hig;
			
			if (!FileOpened || tern == null || PageNo < 1 || PageNo > TotalPages)
				return (null);

			// EMF output returns the metafile directly, so BitsPerPixel has no effect on it.
			if (PropImageType == PICT_EMF)
				return (tern.TerPageMetafileHin(PageNo-1, MetaRes, PropSizePercent*10));

			image = tern.TerPageBitmapHin(PageNo-1, PropSizePercent*10, ImageRes);
			if (image != null) {
				format = PixelFormat.Undefined;
				// For 1, 4 or 8 bits the bitmap is cloned into the matching indexed format, e.g. 8
				// gives Format8bppIndexed, and the 24-bit original is disposed.
				if (PropBitsPerPixel == 1)
					format = PixelFormat.Format1bppIndexed;
				else if (PropBitsPerPixel == 4)
						format = PixelFormat.Format4bppIndexed;
				else if (PropBitsPerPixel == 8)
						format = PixelFormat.Format8bppIndexed;
				else
					return (image);
				wid = image.Size.Width;
				hig = image.Size.Height;
				clone = image.Clone(new Rectangle(0, 0, wid, hig), format);
				image.Dispose();
				return (clone);
			}
			return (null);
		}

		/// <summary>
		/// Writes the image to a file in the format selected by ImageType; it returns false only
		/// when nothing is open or the image is null, and exceptions from image.Save reach the
		/// caller.
		/// </summary>
		public bool RisImageToFile(Image image, string file)
		{
			bool	ok = false;
			Metafile Mfl;
			IntPtr	hMF;
			int		size;
			byte[]	bytes;
			
			if (!FileOpened || tern == null || image == null)
				return (false);
			
			// The raw EMF path applies only when both the chosen format and the image itself are
			// EMF; it copies the metafile bits out and writes them directly.
			if (ImageFmt == ImageFormat.Emf && image.RawFormat.Guid == ImageFormat.Emf.Guid) {
				try {
					Mfl = (Metafile)image;
					hMF = Mfl.GetHenhmetafile();
					// The first call, with a zero size, returns the number of bytes needed; the
					// second call fills a buffer of exactly that size.
					size = Win32.GetEnhMetaFileBits(hMF, 0, 0);
					bytes = new byte[size];
					Win32.GetEnhMetaFileBits(hMF, size, bytes);
					Win32.DeleteEnhMetaFile(hMF);
					ok = RisWriteToFile(file, bytes);
				}
				catch (Exception) {
				}
			}
			// Any failure on the EMF path, or any other format, falls back to a normal Save.
			if (!ok)
				image.Save(file, ImageFmt);
			return (true);
		}
		
		/// <summary>
		/// Returns the encoded image, or null when nothing is open or both encoding attempts fail.
		/// </summary>
		public byte[] RisImageToBytes(Image image)
		{
			bool	ok = false;
			byte[]	bytes = null;
			int		len = 0;
			MemoryStream MemStm;
			int		threadid;
			string	TempFile;
			
			if (!FileOpened || tern == null || image == null)
				return (null);
			
			MemStm = new MemoryStream();
			try {
				// Encoding into memory is tried first; if that throws, the image goes through a
				// temporary file instead.
				image.Save(MemStm, ImageFmt);
				ok = true;
			}
			catch (Exception) {
			}
			if (ok)
				bytes = MemStm.ToArray();
			else {
				// The thread's hash code is part of the file name, so threads running at the same
				// time use different temp files; with ProjectFolder "c:\p" and hash 7 the name is
				// "c:\p\HIS_7.tmp".
				threadid = Thread.CurrentThread.GetHashCode();
				if (PropProjectFolder.Length > 0)
					TempFile = PropProjectFolder + "\\HIS_" + threadid.ToString() + ".tmp";
				else
					TempFile = "HIS_" + threadid.ToString() + ".tmp";
				try {
					image.Save (TempFile, ImageFmt);
					ok = true;
				}
				catch (Exception) {
				}
				if (ok)
					bytes = tern.TerFileToMemBytes(TempFile, ref len);
				// The temp file is deleted whether or not the save worked.
				File.Delete(TempFile);
			}
			MemStm.Close();
			return (bytes);
		}
		
		/// <summary>
		/// Maps each byte to the char with the same code 0–255, one char per byte, so RisStrToBytes
		/// turns the string back into the same bytes.
		/// </summary>
		public string RisImageToStr(Image image)
		{
			int i, len;
			byte[] bytes = RisImageToBytes(image);
			char[]	cbuf;

			if (bytes == null)
				return (null);
			len = bytes.Length;
			cbuf = new char[len];
			for (i = 0; i < len; i++)
				cbuf[i] = (char)bytes[i];
			return (new string(cbuf));
		}

		// Internal Methods
		
		internal void SetFile()
		{
			int i;
			
			SetPaper(tern);
			for (i = 0; i < 4; i++) {
				// Empty or null slots are skipped, so clearing a slot's text removes it from later
				// loads.
				if (HdrFtr[i].text == null || HdrFtr[i].text.Length == 0)
					continue;
				// Moves the insertion point into the header or footer chosen by the slot's marker
				// character, so the insert that follows lands there.
				tern.TerPosHdrFtrEx (0, HdrFtr[i].HdrFtrChar, 0, false);
				if (HdrFtr[i].type == HFTYPE_TEXT)
					tern.InsertTerText (HdrFtr[i].text, false);
				else
					tern.InsertRtfBuf (HdrFtr[i].text, -1, -1, false);
			}
			if (PropShrinkToFit) {
				tern.TerRepaginate(true);
				tern.TerShrinkPageToFit(true);
			}
			// The default white background skips the call.
			if (PropBkColor != Color.White)
				tern.TerSetPageBkColor(PropBkColor);
			// This repagination comes after all content and layout changes, so the page count read
			// afterwards reflects them.
			tern.TerRepaginate(true);
			tern.TerSetPrintPreview(true);
			FileOpened = true;
		}
		
		/// <summary>
		/// Does nothing when no Tern exists; otherwise it turns off preview, clears the modified
		/// state, disposes the instance and marks the document closed.
		/// </summary>
		internal void CloseFile()
		{
			if (tern == null)
				return;
			tern.TerSetPrintPreview(false);
			tern.TerSetModify(false);
			tern.Dispose();
			tern = null;
			FileOpened = false;
		}
		
		/// <summary>
		/// Matches the extension case-insensitively, e.g. "Page.JPEG" gives PICT_JPG; .wmf maps to
		/// PICT_EMF, and any unknown or missing extension gives PICT_BMP.
		/// </summary>
		public int RisGetImageType(string file)
		{
			FileInfo fileinfo = new FileInfo (file);
			string ext = fileinfo.Extension;

			ext = ext.ToLower();
			if (ext == ".jpg" || ext == ".jpeg")
				return (PICT_JPG);
			if (ext == ".tif")
				return (PICT_TIF);
			if (ext == ".tiff")
				return (PICT_TIF);
			if (ext == ".emf")
				return (PICT_EMF);
			if (ext == ".wmf")
				return (PICT_EMF);
			if (ext == ".png")
				return (PICT_PNG);
			if (ext == ".gif")
				return (PICT_GIF);
			if (ext == ".ico")
				return (PICT_ICO);
			if (ext == ".icon")
				return (PICT_ICO);
			if (ext == ".exf")
				return (PICT_EXF);
			if (ext == ".exif")
				return (PICT_EXF);
			return (PICT_BMP);
		}
		
		public byte[] RisStrToBytes(string str)
		{
			byte[] bytes;
			int i, len;
				
			if (str == null)
				return (null);
			len = str.Length;
			bytes = new byte[len];
			for (i = 0; i < len; i++)
				bytes[i] = (byte)str[i];
			return (bytes);
		}

		/// <summary>
		/// Only ids 0 to 3 are accepted; type is stored unchecked, and the text takes effect at the
		/// next load, not on the open document.
		/// </summary>
		public bool RisSetHdrFtrText(int HfId, int type, string text)
		{
			if (HfId < HF_FIRST_HDR || HfId >= 4)
				return (false);
			HdrFtr[HfId].type = type;
			HdrFtr[HfId].text = text;
			return (true);
		}
		
		/// <summary>
		/// Records a custom page size in twips (1440 per inch) that SetPaper applies at the next
		/// load.
		/// </summary>
		public bool RisSetImageSize(int ImageWidthTwips, int ImageHeightTwips)
		{
			PaperSet = true;
			PprKind = PaperKind.Custom;
			PaperWidth = ImageWidthTwips;
			PaperHeight = ImageHeightTwips;
			return (true);
		}

		/// <summary>
		/// Records a paper kind with its width and height for the next load.
		/// </summary>
		public bool RisSetPaperSize(PaperKind kind, int width, int height)
		{
			PaperSet = true;
			PprKind = kind;
			PaperWidth = width;
			PaperHeight = height;
			return (true);
		}

		/// <summary>
		/// Records the orientation for the next load.
		/// </summary>
		public bool RisSetPaperOrient(bool IsPortrait)
		{
			OrientSet = true;
			PaperIsPortrait = IsPortrait;
			return (true);
		}

		/// <summary>
		/// Records the margins for the next load; SetPaper passes them on in left, right, top,
		/// bottom order.
		/// </summary>
		public bool RisSetPageMargin(int left, int right, int top, int bot)
		{
			MarginSet = true;
			MargLeft = left;
			MargRight = right;
			MargTop = top;
			MargBot = bot;
			return (true);
		}

		/// <summary>
		/// Keeps the low byte of each char, as RisStrToBytes does, then creates or overwrites the
		/// file; any exception, a null string included, gives false.
		/// </summary>
		public bool RisWriteToFile(string file, string PdfString)
		{
			bool	ok = false;
			byte []	bytes;
			int		i;
			int		len;
			
			len = PdfString.Length;
			bytes = new byte[len];
			for (i = 0; i < len; i++) 
				bytes[i] = (byte)PdfString[i];
			BinaryWriter bw = null;
			try	 {
				using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
				if ((bw = new BinaryWriter(fs)) != null)
				{
					bw.Write(bytes);
					bw.Close();
					ok = true;
				}
			}
			catch(Exception)
			 {
			}
			return (ok);
		}
		
		/// <summary>
		/// Creates or overwrites the file with the bytes; false when opening or writing throws.
		/// </summary>
		public bool RisWriteToFile (string file, byte[] bytes)
		{
			bool ok = false;

			BinaryWriter bw = null;
			try	 {
				using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
				if ((bw = new BinaryWriter(fs)) != null) {
					bw.Write(bytes);
					bw.Close();
					ok = true;
				}
			}
			catch(Exception)
			 {
			}
			return (ok);
		}

		/// <summary>
		/// Applies only the paper groups whose Set flag is on; TerAdjustHtmlTable runs only when at
		/// least one of paper, orientation or margin was set.
		/// </summary>
		internal bool SetPaper(Tern tern)
		{
			if (PaperSet)
				tern.TerSetSectPageSize(-1, PprKind, PaperWidth, PaperHeight, false);
			if (OrientSet)
				tern.TerSetSectOrient(PaperIsPortrait, false);
			if (MarginSet)
				tern.TerSetMargin(MargLeft, MargRight, MargTop, MargBot, false);
			if (PropAutoWidth)
				tern.TerSetAutoWidth();
			if (PaperSet || OrientSet || MarginSet)
				tern.TerAdjustHtmlTable();
			return (true);
		}
		
		/// <summary>
		/// Returns the last message id; the two texts are filled only by logging-mode errors or
		/// DrawEval, and otherwise keep their earlier values.
		/// </summary>
		public int RisGetLastMessage(out string message, out string DebugMsg)
		{
			message = RisLastMsgText;
			DebugMsg = RisLastDebugMsg;
			return (RisLastMsg);
		}

		public bool RisResetLastMessage()
		{
			RisLastMsg = 0;
			RisLastDebugMsg = "";
			RisLastMsgText = "";
			return (true);
		}

		/// <summary>
		/// Sets or clears the given bits and returns the result, e.g. flags 3, clearing 1, leaves
		/// 2.
		/// </summary>
		public int RisSetFlags (bool set, int flags)
		{
			if (set)
				RisFlags |= flags;
			else
				ResetUintFlag (ref RisFlags, flags);
			return (RisFlags);
		}

		/// <summary>
		/// Returns "" for an empty name or a missing file; otherwise it returns the whole content,
		/// decoded by StreamReader with its default encoding detection.
		/// </summary>
		public string RisFileToStr(string file)
		{
			StreamReader fileStream = null;
			string		 str;
		
			if (file.Length == 0)
				return ("");
			if (!File.Exists(file))
				return ("");
			if ((fileStream = new StreamReader(file)) == null)
				return ("");
			str = fileStream.ReadToEnd();
			fileStream.Close();
			return (str);
		}
		
		// Common Subroutines

		// ==========================================================================
		//
		//	Our methods
		//
		// ==============================================================================
		
		internal bool InitConversion()
		{
			Tern.TerSetLicenseKey(TernKey);
			tern = new Tern();
			tern.Width = 576;
			tern.UseWindow = false;
			tern.TerSetFlags(true, 0x100004);
			tern.TerSetFlags2(true, 0x800);

			tern.TerSetFlags3(true, 0x20000000);
			tern.TerSetFlags5(true, 0x48000000);
			tern.TerSetFlags8(true, 0x200000);

			// The extra flag is added only when DontUpdateToc is set.
			if (PropDontUpdateToc)
				tern.TerSetFlags4(true, 0x1000000);
			// The Tern is always put in server mode, whatever this instance's own InServer is.
			tern.InServer = true;
			tern.TerSetDefTabWidth (720, false);
			tern.SetTerDefaultFont("Times New Roman", 10, 0, Color.Black, false);
			return (true);
		}

		/// <summary>
		/// Reads the first five characters of the file into pSign; a missing file or a shorter read
		/// returns false with pSign left empty.
		/// </summary>
		internal bool ReadFileSignature(string InpFile, out string pSign)
		{
			int l = 5;
			char[] buf = new char[l];
			StreamReader inp;
			
			pSign = "";
			if (!File.Exists(InpFile))
				return (false);
			inp = null;
			if ((inp = new StreamReader(InpFile)) != null) {
				if (l != inp.Read(buf, 0, l)) {
					inp.Close();
					return (false);
				}
				pSign = new string(buf, 0, l);
				inp.Close();
				return (true);
			}
			return (false);
		}
		
		/// <summary>
		/// Always returns false so callers can return its result directly. The id is always stored;
		/// the texts are stored in logging mode, otherwise msg is shown with DebugMsg as the
		/// caption.
		/// </summary>
		internal bool PrintError(int MsgId, string msg, string DebugMsg)
		{
			bool	LogIt = false;
			
			if ((RisFlags & RIFLAG_RETURN_MSG_ID) != 0 || InServer)
				LogIt = true;
			
			RisLastMsg = MsgId;
			if (LogIt) {
				RisLastDebugMsg = DebugMsg;
				RisLastMsgText = msg;
			}
			else
				MessageBox.Show(msg, DebugMsg, MessageBoxButtons.OK);
			return(false);
		}
		

		/// <summary>
		/// Joins the arguments with single spaces, writing "null object" for null ones, and sends
		/// the line to the debug window path of the static OurPrintf.
		/// </summary>
		public bool OurPrintf(params object[] msg)
		{
			string	str = "";
			foreach (object o in msg) {
				if (str.Length > 0)
					str += " ";
				if (o != null)
					str += o.ToString();
				else str += "null object";
			}
			
			return(OurPrintf(str, false));
			
		}
		/// <summary>
		/// Same joining as OurPrintf, but the line is appended to the log file instead.
		/// </summary>
		public bool LogPrintf(params object[] msg)
		{
			string	str = "";
			foreach (object o in msg) {
				if (str.Length > 0)
					str += " ";
				if (o != null)
					str += o.ToString();
				else str += "null object";
			}
			
			return(OurPrintf(str, true));
		}

		/// <summary>
		/// Static form of OurPrintf, usable without an instance.
		/// </summary>
		public static bool StcPrintf(params object[] msg)
		{
			string	str = "";
			foreach (object o in msg) {
				if (str.Length > 0)
					str += " ";
				if (o != null)
					str += o.ToString();
				else str += "null object";
			}
			
			return(OurPrintf(str, false));
		}

		/// <summary>
		/// In log mode it appends a timestamped line to a fixed log path and returns false only
		/// when the file cannot be opened. Otherwise it appends the text to the first child of a
		/// window whose class is "DBWin", or shows a message box when no such window exists.
		/// </summary>
		static bool OurPrintf(object msg, bool LogIt)
		{
			const string LogFile = "c:\\temp\\rin.log";
			IntPtr	hWnd;
			IntPtr	hWndChild;
			string	sendstr;
			int		i, len;
			bool	HasCR;
			StreamWriter sw;
			DateTime dt;
			string	now;
			
			sendstr = msg.ToString();
			if (LogIt) {
				sw = null;
				try  {
					sw = new StreamWriter(LogFile, true, Encoding.ASCII);
				}
				catch (Exception) {
					return (false);
				}
				dt = DateTime.Now;
				now = dt.ToString();
				sw.Write(now);
				sw.Write(" --> ");
				sw.WriteLine(sendstr);
				sw.Close();
				return (true);
			}
		
			hWnd = Win32.FindWindow("DBWin", null);
			if (hWnd != (IntPtr)0) {
				hWndChild = Win32.GetWindow(hWnd, Win32.GW_CHILD);
			
				if ((IntPtr) 0 != hWndChild) {
					HasCR = false;
					len = sendstr.Length;
					i = 0;
					// Counts leading printable characters. If that count is under 32, the text
					// goes out as is and a separate CRLF follows, e.g. "abc" stops at 3; a plain
					// 40-character line reaches 40 and gets CRLF appended instead, so both cases
					// end the line.
					while (i < len && sendstr[i] >= ' ')
						i++;
					if (i < 32)
						HasCR = true;

					if (!HasCR) {
						sendstr += "\r\n";
					}

					// Selecting at 32767 puts the caret at the end of the edit text, so
					// EM_REPLACESEL appends rather than overwrites, and EM_SCROLLCARET brings the
					// new text into view.
					Win32.SendMessage(hWndChild, Win32.EM_SETSEL, (IntPtr)32767, (IntPtr)32767);
					Win32.SendMessage(hWndChild, Win32.EM_REPLACESEL, (IntPtr)0, sendstr);
					Win32.SendMessage(hWndChild, Win32.EM_SCROLLCARET, (IntPtr)0, (IntPtr)0);
					if (HasCR) {
						sendstr = "\r\n";
						Win32.SendMessage(hWndChild, Win32.EM_SETSEL, (IntPtr)32767, (IntPtr)32767);
						Win32.SendMessage(hWndChild, Win32.EM_REPLACESEL, (IntPtr)0, sendstr);
						Win32.SendMessage(hWndChild, Win32.EM_SCROLLCARET, (IntPtr)0, (IntPtr)0);
					}
				}
			}
			else {
				MessageBox.Show(sendstr, "", MessageBoxButtons.OK);
			}
			return (true);
		}

        /// <summary>
        /// Clears the given bits in place and returns the new value.
        /// </summary>
        internal int ResetUintFlag (ref int flags, int flag)
        {
            return (flags &= ~flag);
        }

        // New Licensing Functions
        internal static string LicenseKey = "XXXXX-XXXXX-XXXXX";
        /// <summary>
        /// Passed to Tern.TerSetLicenseKey each time InitConversion runs.
        /// </summary>
        internal static string TernKey = "XXXXX-XXXXX-XXXXX";

        /// <summary>
        /// True until CheckEval accepts a key; DrawEval runs the evaluation path while it is set.
        /// </summary>
        internal static bool eval = true;
        /// <summary>
        /// Once set, CheckEval returns at once on later calls, so the expired state stays until the
        /// process restarts.
        /// </summary>
        internal static bool expired = false;
        /// <summary>
        /// Set by Ssl.SslLicValid; DrawEval and RisSetLicenseInfo show it as year 2000 + value /
        /// 100 and month value % 100.
        /// </summary>
        internal static int LicenseYYMM = 0;
        /// <summary>
        /// Computed by CheckEval as 15 minus the days since the date stored in the registry.
        /// </summary>
        internal static int EvalDaysRemaining = 15;
        internal static int EvalDaysUsed = 0;
        /// <summary>
        /// Counts DrawEval calls during evaluation; starting at 5 makes the very first call show
        /// the message.
        /// </summary>
        internal static int EvalCount = 5;
        internal static bool InIE = false;
        internal static string LicenseFile = "";
        internal static string LicenseWord = "";
        internal static string LicenseHost = "";
        internal static string MacAddr = "";
        /// <summary>
        /// Number of machines allowed; -1 turns count enforcement off, which every network or setup
        /// failure in CheckLicenseCount falls back to.
        /// </summary>
        internal static int LicenseCount = -1;
        /// <summary>
        /// The last day the shared count was refreshed; DrawEval refreshes it at most once per day.
        /// </summary>
        internal static DateTime LicensePulseDate = DateTime.Today;
        internal static bool IsServerLicense = true;
        internal static bool exceeded = false;
        internal static bool BadLicNbr = false;
        internal static string LicenseCompany = "";
        internal static bool TempLicense = false;
        internal static string LicenseWord2 = "";
        /// <summary>
        /// An empty name turns the local stamp check off, so LocalLicCheck returns false without
        /// touching the disk.
        /// </summary>
        internal static string LocalLicFile = "";

        /// <summary>
        /// Returns true when already licensed, already expired, or when the key is accepted, and
        /// false otherwise. A valid key clears eval and expired and may start the license count; an
        /// invalid one outside a web page updates the 15-day evaluation window kept in the
        /// registry.
        /// </summary>
        internal static bool CheckEval(bool KeyProvided, string nbr, string key)
        {
            bool eval_key_file, nk_found, valid, ok = false;
            string eval_key_file_path;
            StreamReader sr;
			DateTime ToDay;
			RegistryKey regKey, regKey2;
			object value;
			string RegPath;

			if (!eval)
                return (true);
            if (expired)
                return (true);
            nk_found = KeyProvided;
            // With no key given and not in a web page, a key file is looked for; its content is
            // cut to the template length, and ok marks that the key came from a file.
            if (!nk_found && !InIE)
            {
                eval_key_file_path = @"k:\rin\key.txt";
                eval_key_file = false;
                if (File.Exists(eval_key_file_path))
                    eval_key_file = true;
                else
                {
                    eval_key_file_path = "key_rin18.txt";
                    if (File.Exists(eval_key_file_path))
                        eval_key_file = true;
                }
                if (eval_key_file)
                {
                    sr = null;
                    if ((sr = new StreamReader(eval_key_file_path)) != null)
                    {
                        key = sr.ReadToEnd();
                        sr.Close();
                        if (key.Length > LicenseKey.Length)
                            key = key.Substring(0, LicenseKey.Length);
                        ok = true;
                    }
                }
            }
            IsServerLicense = true;
            // A valid key must match LicenseKey at positions 0–3, 5–9 and 11–15, unless
            // CheckTempLicense accepts it; positions 4 and 10 are read separately as the server
            // marker and the count letter.
            valid = key.Length >= LicenseKey.Length;
            if (valid)
            {
                CheckTempLicense(key);
                if (!TempLicense)
                {
                    if (key.Substring(0, 4) != LicenseKey.Substring(0, 4)
                        || key.Substring(5, 5) != LicenseKey.Substring(5, 5)
                        || key.Substring(11, 5) != LicenseKey.Substring(11, 5))
                        valid = false;
                }
            }
            if (valid)
            {
                // Keys read from a file count as server licenses and skip the date check; a
                // supplied key without 'S' at position 4 is a non-server license.
                if (!ok && key.Substring(4, 1) != "S")
                    IsServerLicense = false;
                LicenseYYMM = 0;
                // A 'Z' at position 16 skips the date check; otherwise the key needs at least 23
                // characters, and a failed Ssl.SslLicValid marks the state expired and returns at
                // once.
                if (!ok && key[16] != 'Z')
                {
                    if (key.Length < 23)
                        valid = false;
                    else if (!Ssl.SslLicValid(key, ref LicenseYYMM))
                    {
                        eval = expired = true;
                        return (false);
                    }
                }
            }
            if (valid)
            {
                eval = expired = false;
                LicenseCount = -1;
                exceeded = false;
                BadLicNbr = false;
                // "donthave" as the number skips the license count, and only server licenses are
                // counted.
                if (nbr != "donthave" && IsServerLicense)
                    CheckLicenseCount("Rin18", nbr, key);
                return (true);
            }
            if (InIE) {
                return (false);
            } else {
				// The first-use date is stored as DateTime ticks; when the key or value is missing
				// or unreadable it is created with today's date.
				RegPath = "Software\\SubSystems\\Rin18\\Eval";
				regKey = Registry.CurrentUser;
				regKey2 = null;
				value = null;
				ToDay = DateTime.Now;
				try  {
					regKey2 = regKey.OpenSubKey(RegPath, true);
					value = regKey2.GetValue("Date");
					ToDay = new DateTime (Convert.ToInt64(value.ToString()));
				}
				catch (Exception) {
				}
				if (regKey2 == null || value == null) {
					regKey2 = regKey.CreateSubKey(RegPath);
					ToDay = DateTime.Today;
					regKey2.SetValue("Date", ToDay.Ticks);
				}
				regKey2.Close();
				// A date stored 4 days ago gives EvalDaysUsed 4 and EvalDaysRemaining 11; at 15
				// days or more the result is 0 or less and expired is set.
				EvalDaysUsed = (DateTime.Today - ToDay).Days;
				EvalDaysRemaining = 15 - EvalDaysUsed;
				expired = (EvalDaysRemaining <= 0);
				return (false);
			}
        }
        /// <summary>
        /// Accepts a key of at least 23 characters with 'T' at position 18, a month at 21–22 equal
        /// to the current month and to the letter at 16 ('A' = 1, so month 3 needs 'C'), and a year
        /// at 19–20 equal to the current year minus 2000. Non-digits make Convert throw to the
        /// caller.
        /// </summary>
        internal static bool CheckTempLicense(string key)
        {
            int YY, MM, upper;

            if (key.Length < 23)
                return (false);
            if (key[18] != 'T')
                return (false);

            // check for expired license
            MM = Convert.ToInt32(key.Substring(21, 2));
            if (MM != DateTime.Now.Month)
                return (false);
            if (MM != key[16] - 'A' + 1)
                return (false);
            YY = Convert.ToInt32(key.Substring(19, 2));
            if (2000 + YY != DateTime.Now.Year)
                return (false);
            upper = 30;
            switch (MM)
            {
                case 1:
                case 3:
                case 5:
                case 7:
                case 8:
                case 10:
                case 12:
                    upper = 31;
                    break;
                case 2:
                    upper = 28;
                    if (YY % 4 > 0)
                        upper++;
                    break;
            }
            TempLicense = true;
            return (true);
        }
        /// <summary>
        /// Sets up per-machine license counting and returns true when counting is not needed or is
        /// turned off, false for a bad license number. On success it delegates to
        /// CheckLicenseCount2, which does the actual count.
        /// </summary>
        internal static bool CheckLicenseCount(string product, string nbr, string key)
        {
            int i;
            string license_nbr;
            string str;
            int NbrActual;
            byte[] wbytes;

            exceeded = false;
            BadLicNbr = false;
            LicenseCount = -1;
            LicenseFile = "";
            LicenseWord = "";
            LicenseWord2 = "";
            LicenseHost = "";
            MacAddr = "";

            // Keys with 'S' at position 4 skip counting.
            if (key.Substring(4, 1) == "S")
                return (true);

            // A stamp for today in the local file skips the network entirely.
            if (LocalLicCheck(true))
                return (true);

            // The letter at position 10 sets the base count ('U' and 'Z' mean no counting), and
            // two are added as margin, e.g. 'B' gives 10 + 2 = 12.
            license_nbr = key.Substring(10, 1);
            if (license_nbr == "U" || license_nbr == "Z")
                return (true);
            if (license_nbr == "1")
                LicenseCount = 1;
            else if (license_nbr == "A")
                LicenseCount = 5;
            else if (license_nbr == "B")
                LicenseCount = 10;
            else if (license_nbr == "C")
                LicenseCount = 20;
            else if (license_nbr == "D")
                LicenseCount = 50;
            else if (license_nbr == "E")
                LicenseCount = 100;
            else
                LicenseCount = 1;
            LicenseCount += 2;

            // The company name is cut to 10 characters and every character that is not an ASCII
            // letter or digit becomes '-', because it forms part of the license file name.
            if (LicenseCompany.Length > 10)
                LicenseCompany = LicenseCompany.Substring(0, 10);
            for (i = 0; i < LicenseCompany.Length; i++) {
                var c = LicenseCompany[i];
                if (c >= 'a' && c <= 'z') {

                } else if (c >= 'A' && c <= 'Z') {

                } else if (c >= '0' && c <= '9') {

                } else {
                    LicenseCompany = LicenseCompany.Replace(c, '-');
                }
            }

            // do you have a license number ?
            if (!nbr.StartsWith("srab") && !nbr.StartsWith("smo")) {
                BadLicNbr = true;
                return (false);
            }
            if (nbr.IndexOf("-") < 0) {
                BadLicNbr = true;
                return (false);
            }

            if (nbr.StartsWith("srab")) {
                NbrActual = 0;
                try {
                    str = nbr.Substring(4, 5);
                    NbrActual = Convert.ToInt32(str);
                }
                catch {
                    BadLicNbr = true;
                    return (false);
                }
                if (NbrActual < 30000 || NbrActual > 75000) {
                    BadLicNbr = true;
                    return (false);
                }
            }

            // get quantity of licenses
            int NbrLen = nbr.Length;
            // Scans back from the end over digits: a 'd' adds the digits after it to the count,
            // e.g. a number ending "-d3" adds 3, while a '-' or any other character reached first
            // adds nothing.
            for (i = NbrLen - 1; i >= 0; i--) {
                if (nbr[i] == '-')
                    break;
                if (nbr[i] == 'd') {
                    if (i + 1 < NbrLen) {
                        str = nbr.Substring(i + 1);
                        LicenseCount += Convert.ToInt32(str);
                    }
                    break;
                }
                if (nbr[i] < '0' || nbr[i] > '9')
                    break;
            }

            // construct file name
            LicenseFile = nbr + "_" + LicenseCompany + "_" + product + ".htm";

            // get mac address
            MacAddr = "";
            try {
                if (!NetworkInterface.GetIsNetworkAvailable()) {
                    LicenseCount = -1;
                    return (true);
                }
                NetworkInterface[] NetInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                if (NetInterfaces == null || NetInterfaces.Length == 0) {
                    LicenseCount = -1;
                    return (true);
                }
                // Uses the first interface's physical address, rotated left by five characters,
                // e.g. "ABCDEFGHIJKL" becomes "FGHIJKLABCDE".
                MacAddr = NetInterfaces[0].GetPhysicalAddress().ToString();
                if (MacAddr.Length > 5)
                    MacAddr = MacAddr.Substring(5) + MacAddr.Substring(0, 5);
            }
            catch (Exception) {
                LicenseCount = -1;
                return (true);
            }

            // get info from 1st file

            WebClient wc = new WebClient();
            // Each of the three downloads keeps only the text before the first carriage return;
            // any failure turns counting off by setting LicenseCount to -1.
            try {
                wbytes = wc.DownloadData("http://www.license-service.example/word.htm");
            }
            catch (Exception) {
                LicenseCount = -1;
                return (true);
            }
            wc.Dispose();
            UTF8Encoding enc = new UTF8Encoding();
            LicenseWord = enc.GetString(wbytes);
            i = LicenseWord.IndexOf('\r');
            if (i > 0)
                LicenseWord = LicenseWord.Substring(0, i);

            wc = new WebClient();
            try {
                wbytes = wc.DownloadData("http://www.license-service.example/host.htm");
            }
            catch (Exception) {
                LicenseCount = -1;
                return (true);
            }
            wc.Dispose();
            enc = new UTF8Encoding();
            LicenseHost = enc.GetString(wbytes);
            i = LicenseHost.IndexOf('\r');
            if (i > 0)
                LicenseHost = LicenseHost.Substring(0, i);

            wc = new WebClient();
            try {
                wbytes = wc.DownloadData("http://www.license-service.example/word2.htm");
            }
            catch (Exception) {
                LicenseCount = -1;
                return (true);
            }
            wc.Dispose();
            enc = new UTF8Encoding();
            LicenseWord2 = enc.GetString(wbytes);
            i = LicenseWord2.IndexOf('\r');
            if (i > 0)
                LicenseWord2 = LicenseWord2.Substring(0, i);

            return (CheckLicenseCount2());
        }

        /// <summary>
        /// Reads the shared list of machine entries for this license, and returns false with
        /// exceeded set when too many other machines are active today. Otherwise it uploads the
        /// list with this machine added and records today locally.
        /// </summary>
        internal static bool CheckLicenseCount2()
        {
            int i;
            int license_count;
            string pair_nbr;
            string dt_now_str;
            string[] pairs;
            string[] pair;
            string target = "";
            bool ok;
            byte[] wbytes;
            char[] carr;
            char[] sep;
            FtpWebRequest oFtpWebRequest;
            Stream requestStream;
            string CrLf;

            exceeded = false;
            if (LicenseCount < 0)
                return (true);

            // Zero-padded yyyymmdd, so the string comparison below orders dates the same way as
            // the calendar.
            dt_now_str = DateTime.Today.Year.ToString("0000") + DateTime.Today.Month.ToString("00") + DateTime.Today.Day.ToString("00");

            target = "http://www.license-service.example/license/" + LicenseFile;
            pairs = null;
            ok = true;
            wbytes = null;
            string pfstr = "";
            WebClient wc = new WebClient();
            try {
                wbytes = wc.DownloadData(target);
            }
            catch (Exception) {
                ok = false;
            }
            wc.Dispose();
            // Bytes map one-to-one to chars; the div tags are stripped and non-empty lines become
            // entries of the form "address,date".
            if (ok && wbytes != null && wbytes.Length > 0) {
                carr = new char[wbytes.Length];
                for (i = 0; i < wbytes.Length; i++)
                    carr[i] = (char)wbytes[i];
                pfstr = new string(carr);
                pfstr = pfstr.Replace("<div>", "");
                pfstr = pfstr.Replace("</div>", "");
                sep = new char[2];
                sep[0] = '\r';
                sep[1] = '\n';
                pairs = pfstr.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            }
            license_count = 0;
            if (pairs != null && pairs.Length > 0) {
                license_count = pairs.Length;
                sep = new char[1];
                sep[0] = ',';
                for (i = 0; i < pairs.Length; i++) {
                    pair = pairs[i].Split(sep);
                    if (pair != null && pair.Length > 0) {
                        pair_nbr = pair[0];
                        // Drops entries for this machine, malformed entries and entries dated
                        // before today, so only other machines active today are counted; this
                        // machine is added again below, never twice.
                        if (pair_nbr == MacAddr || pair.Length != 2 || string.Compare(pair[1], dt_now_str) < 0) {
                            pairs[i] = "";
                            license_count--;
                        }
                    }
                }
            }
            // With LicenseCount 3, two other active machines give 2 and pass, while a third gives
            // 3 and sets exceeded.
            if (license_count >= LicenseCount) {
                exceeded = true;
                return (false);
            }

            // Rebuilds the list from the kept entries, one div-wrapped entry per line, and appends
            // this machine with today's date.
            CrLf = '\r'.ToString() + '\n'.ToString();
            pfstr = "";
            if (pairs != null) {
                for (i = 0; i < pairs.Length; i++) {
                    if (pairs[i] != "") {
                        if (pfstr.Length > 0)
                            pfstr += CrLf;
                        pfstr += "<div>" + pairs[i] + "</div>";
                    }
                }
            }
            if (pfstr.Length > 0)
                pfstr += CrLf;
            pfstr += "<div>" + MacAddr + "," + dt_now_str + "</div>";

            wbytes = new byte[pfstr.Length];
            for (i = 0; i < pfstr.Length; i++)
                wbytes[i] = (byte)pfstr[i];
            // The upload replaces the remote file; its failures are ignored, so a failed upload
            // still counts as success.
            try {
                oFtpWebRequest = (FtpWebRequest)FtpWebRequest.Create("ftp://" + LicenseHost + "/license/" + LicenseFile);
                oFtpWebRequest.Method = "STOR";
                oFtpWebRequest.Credentials = new NetworkCredential(LicenseWord2, LicenseWord+LicenseWord+"b");
                oFtpWebRequest.UsePassive = true;
                oFtpWebRequest.UseBinary = true;
                oFtpWebRequest.KeepAlive = false;
                requestStream = oFtpWebRequest.GetRequestStream ();
                requestStream.Write (wbytes, 0, wbytes.Length);
                requestStream.Close();
            }
            catch (Exception) {
            }
            LicensePulseDate = DateTime.Today;
            LocalLicCheck(false);
            return (true);
        }

        /// <summary>
        /// Builds a stamp from today's date as (year &lt;&lt; 16) + (month &lt;&lt; 8) + day +
        /// 1492. In check mode it returns whether the file's first Int32 equals the stamp;
        /// otherwise it overwrites the file with the stamp and returns true.
        /// </summary>
        internal static bool LocalLicCheck(bool check)
        {
            int yy, mm, dd, cc;
            BinaryReader br;
            int val;
            FileStream fs;
            BinaryWriter bw;

            if (LocalLicFile == "")
                return (false);
            yy = DateTime.Today.Year;
            mm = DateTime.Today.Month;
            dd = DateTime.Today.Day;
            cc = (yy << 16) + (mm << 8) + dd + 1492;
            if (check) {
                br = null;
                try {
                    fs = new FileStream(LocalLicFile, FileMode.Open, FileAccess.Read);
                    if ((br = new BinaryReader(fs)) != null) {
                        val = br.ReadInt32();
                        br.Close();
                        return (val == cc);
                    }
                    return (false);
                }
                catch (Exception) {
                    return (false);
                }
            }
            else {
                bw = null;
                try {
                    fs = new FileStream(LocalLicFile, FileMode.Create, FileAccess.Write);
                    if ((bw = new BinaryWriter(fs)) != null) {
                        bw.Write(cc);
                        bw.Close();
                    }
                }
                catch (Exception) {
                }
                return (true);
            }
        }
        /// <summary>
        /// Returns 1 for evaluation, 4 for expired evaluation, 2 for a bad license number, 3 for
        /// too many machines, and 0 for licensed, checked in that order.
        /// </summary>
        public static int RisGetLicenseStatus()
        {
            if (eval) {
                if (expired)
                    return (4);
                return (1);
            }
            if (BadLicNbr)
                return (2);
            if (exceeded)
                return (3);
            return (0);
        }
        /// <summary>
        /// The company name must be stored first, because CheckLicenseCount builds the license file
        /// name from it; the return codes follow RisGetLicenseStatus, with expired evaluation also
        /// giving 1.
        /// </summary>
        public static int RisSetLicenseInfo(string LicKey, string LicNbr, string CompanyName)
        {
            LicenseCompany = CompanyName;
            CheckEval(true, LicNbr, LicKey);
            if (eval) {
                // Only non-server keys of 5 or more characters show a message box, naming the
                // expiry date when the date check set LicenseYYMM.
                if (LicKey != null && LicKey.Length >= 5 && LicKey[4] != 'S') {
                    if (LicenseYYMM > 0)
                        System.Windows.Forms.MessageBox.Show("RTF to Image Converter License expired on year: " + (2000 + LicenseYYMM/100).ToString() + ", month: " + (LicenseYYMM % 100).ToString());
                    else
                        System.Windows.Forms.MessageBox.Show("Invalid Product License Key!");
                }
                return (1);
            }
            if (BadLicNbr)
                return (2);
            if (exceeded)
                return (3);
            return (0);
        }
        /// <summary>
        /// "donthave" skips the license count; returns true when the key was accepted.
        /// </summary>
        internal static bool RisSetLicenseKey(string key)
        {
            CheckEval(true, "donthave", key);
            if (eval)
                System.Windows.Forms.MessageBox.Show("Invalid Product License Key!");
            return (!eval);
        }

        /// <summary>
        /// Gate run before each load: returns true to allow the load, false with RisLastMsg set to
        /// refuse it, and during evaluation it shows or records the evaluation message.
        /// </summary>
        internal bool DrawEval()
        {
            string msg, str = "";

            if (eval)
                CheckEval(false, "donthave", "");
            if (!eval) {
                // The shared count is refreshed at most once a day, and only while counting is
                // active.
                if (IsServerLicense && LicenseCount >= 0 && DateTime.Today > LicensePulseDate) {
                    CheckLicenseCount2();
                    LicensePulseDate = DateTime.Today;
                }
                if (!IsServerLicense && InServer) {
                    RisLastMsg = MSG_INVALID_SERVER_LICENSE;
                    RisLastMsgText = "Your license is not valid for Server use!";
                    return (false);
                }
                if (IsServerLicense && LicenseCount >= 0) {
                    if (exceeded) {
                        RisLastMsg = MSG_LICENSE_EXCEEDED;
                        RisLastMsgText = "No more licenses available! Please consider purchasing addional licenses.";
                        return (false);
                    }
                    if (BadLicNbr) {
                        RisLastMsg = MSG_BAD_LICENSE_NUMBER;
                        RisLastMsgText = "Invalid License Number.  Please refer to your product delivery email for your valid Licnese# starting with a 'srab' or 'smo' prefix.";
                        return (false);
                    }
                }
                return (true);
            }
            // EvalCount goes 6, 0, 1, 2, 3…, so the message appears on the first call and then on
            // every third call, or on every call once expired.
            EvalCount++;
            if (EvalCount < 3 && !expired)
                return (true);
            EvalCount = 0;
            msg = "";
            msg += "Please visit our web site: www.vendor.example to purchase the product.\n";
            msg += "\n";
            msg += "If you have already purchased a license for RTF to Image Converter, v18, please set the license \n";
            msg += "using the RisSetLicenseKey method.  Your license key is available in a \n";
            msg += "distribution file called key.txt.";
            msg += "\n";
            msg += "\n";
            msg += "\n";
            msg += "Thank you.";
            if (LicenseYYMM > 0) {
                str = "License Expiired on year: " + (2000 + LicenseYYMM / 100).ToString() + ", month: " + (LicenseYYMM % 100).ToString();
                // In logging mode a message is recorded only when expired; otherwise the call
                // passes silently.
                if (True(RisFlags & RIFLAG_RETURN_MSG_ID) || InServer) {
                    if (expired) {
                        RisLastMsg = MSG_LICENSE_EXPIRED;
                        RisLastMsgText = str;
                    }
                }
                else
                    MessageBox.Show(msg, str, MessageBoxButtons.OK);
            }
            else {
                if (EvalDaysRemaining == 1)
                    str = "EVALUATION EXPIRING TODAY!";
                else
                    str = "EVALUATION DAYS REMAINING: " + EvalDaysRemaining.ToString();
                if (True(RisFlags & RIFLAG_RETURN_MSG_ID) || InServer) {
                    if (expired) {
                        RisLastMsg = MSG_EXPIRED;
                        RisLastMsgText = "EVALUATION EXPIRED!";
                    }
                }
                else
                    MessageBox.Show(msg, expired ? "EVALUATION EXPIRED!" : str, MessageBoxButtons.OK);
            }

            // Evaluation loads go ahead until expired.
            return (!expired);
        }
        // Support Routines
        internal bool True(int val)
        {
            // Treats a nonzero int as true, used to test flag bits.
            return (val != 0);
        }
        internal bool False(int val)
        {
            return (val == 0);
        }

        // Supporting classes
        private struct StrHdrFtr
        {
            /// <summary>
            /// Marker character that TerPosHdrFtrEx uses to select this header or footer.
            /// </summary>
            internal char HdrFtrChar;
            /// <summary>
            /// HFTYPE_TEXT or another value, which is inserted as RTF.
            /// </summary>
            internal int	type;
            internal string text;
        }
		/// <summary>
		/// Computes x*y/z in 64 bits, rounding a remainder of at least half of z upward, e.g. 7*3/2
		/// = 10 remainder 1 gives 11, and 10*1/4 = 2 remainder 2 gives 3; z = 0 throws
		/// DivideByZeroException.
		/// </summary>
		internal int MulDiv (int x, int y, int z)
		{
			long	num, rem;
			long	val;

			val = (long)x * y;
			rem = val % z;
			num = val / z;
			if (rem >= z/2)
				num++;
			return ((int)num);
		}

        /// <summary>
        /// Native declarations for reading enhanced metafiles and for sending text to the debug
        /// window; the constants are the standard Win32 message and command values.
        /// </summary>
        internal class Win32
        {
            internal const int GW_CHILD = 5;
            internal const int EM_SETSEL = 0x00B1;
            internal const int EM_SCROLLCARET = 0x00B7;
            internal const int EM_REPLACESEL = 0x00C2;
            [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
            internal static extern int GetEnhMetaFileBits(IntPtr hMeta, int size, byte[] bits);

            /// <summary>
            /// Overload that passes 0 as the buffer, used to ask for the required size.
            /// </summary>
            [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
            internal static extern int GetEnhMetaFileBits(IntPtr hMeta, int size, int NotUsed);

            [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
            internal static extern int DeleteEnhMetaFile(IntPtr hMeta);
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern IntPtr FindWindow(string ClsName, string WinName);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            internal static extern IntPtr GetWindow(IntPtr hWnd, int cmd);

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern bool SendMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            internal static extern bool SendMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, string lParam);
        }
    }
}
