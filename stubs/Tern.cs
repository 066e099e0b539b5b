// Stand-in for the document engine SubSystems.TE.Tern that Rin drives, which no registry serves.
// A plain renderer: it reads RTF, HTML or plain text, keeps only its text, lays it out in pages
// and draws the text of a page on a bitmap or a metafile. No tables, pictures or styles.
// Units are twips (1440 an inch).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SubSystems.TE {
	public class Tern : IDisposable {
		static readonly Regex RtfToken = new Regex(@"\\([a-z]+)(-?\d+)? ?|\\'([0-9a-fA-F]{2})|\\(.)|([{}])|([^\\{}\r\n]+)", RegexOptions.Singleline);
		static readonly string[] RtfSkipGroups = { "fonttbl", "colortbl", "stylesheet", "info", "pict" };
		const char BODY = '\0';
		const char FIRST_HDR = '\u0019';
		const char FIRST_FTR = '\u001A';
		const char HDR = '\u0011';
		const char FTR = '\u0010';

		Dictionary<char, string> parts = new Dictionary<char, string>();
		char	InsertPos = BODY;
		List<List<string>> pages = new List<List<string>>();
		Graphics measure = Graphics.FromImage(new Bitmap(1, 1));
		StringFormat format = StringFormat.GenericTypographic;
		Font	font;
		Color	TextColor;
		Color	BkColor = Color.White;
		int		TabWidth = 720;
		int		PageWidth = 12240, PageHeight = 15840;
		int		MargLeft = 1440, MargRight = 1440, MargTop = 1440, MargBot = 1440;
		bool	AutoWidth;

		public int Width { get; set; }
		public bool UseWindow { get; set; }
		public bool InServer { get; set; }

		public Tern()
		{
			measure.PageUnit = GraphicsUnit.Pixel;
		}

		public void Dispose()
		{
			measure.Dispose();
			if (font != null)
				font.Dispose();
		}

		public static bool TerSetLicenseKey(string key)
		{
			return (false);
		}

		// the stand-in has none of these options, nor an editing or preview state
		public bool TerSetFlags(bool set, int bits) { return (true); }
		public bool TerSetFlags2(bool set, int bits) { return (true); }
		public bool TerSetFlags3(bool set, int bits) { return (true); }
		public bool TerSetFlags4(bool set, int bits) { return (true); }
		public bool TerSetFlags5(bool set, int bits) { return (true); }
		public bool TerSetFlags8(bool set, int bits) { return (true); }
		public bool TerSetPrintPreview(bool on) { return (true); }
		public bool TerSetModify(bool on) { return (true); }

		public bool TerSetDefTabWidth(int twips, bool repaint)
		{
			TabWidth = twips;
			return (true);
		}

		public bool SetTerDefaultFont(string name, int points, int style, Color color, bool repaint)
		{
			font = new Font(name, points * 20, (FontStyle)style, GraphicsUnit.World);
			TextColor = color;
			return (true);
		}

		public bool ReadTerFile(string name)
		{
			try {
				if (name.StartsWith("http://") || name.StartsWith("https://")) {
					using (WebClient wc = new WebClient())
						Data = wc.DownloadString(name);
				}
				else
					Data = File.ReadAllText(name);
			}
			catch (Exception) {
				return (false);
			}
			return (true);
		}

		public string Data
		{
			set { parts[BODY] = PlainText(value); }
		}

		public bool TerPosHdrFtrEx(int sect, char hf, int pos, bool repaint)
		{
			InsertPos = hf;
			return (true);
		}

		public bool InsertTerText(string text, bool repaint)
		{
			parts[InsertPos] = Part(InsertPos) + text.Replace("\r\n", "\n");
			return (true);
		}

		public bool InsertRtfBuf(string rtf, int line, int col, bool repaint)
		{
			return (InsertTerText(RtfText(rtf), repaint));
		}

		public bool TerSetSectPageSize(int sect, PaperKind kind, int width, int height, bool repaint)
		{
			PageWidth = width;
			PageHeight = height;
			return (true);
		}

		public bool TerSetSectOrient(bool portrait, bool repaint)
		{
			int wid = PageWidth;

			if (portrait != (PageHeight > PageWidth)) {
				PageWidth = PageHeight;
				PageHeight = wid;
			}
			return (true);
		}

		public bool TerSetMargin(int left, int right, int top, int bottom, bool repaint)
		{
			MargLeft = left;
			MargRight = right;
			MargTop = top;
			MargBot = bottom;
			return (true);
		}

		public bool TerSetAutoWidth()
		{
			AutoWidth = true;
			return (true);
		}

		public bool TerAdjustHtmlTable()
		{
			return (true);	// the stand-in has no tables
		}

		public bool TerRepaginate(bool repaint)
		{
			string[] paras = Part(BODY).Split('\n');
			List<string> page = new List<string>();
			int	LineHeight = LineHig();

			if (AutoWidth) {
				PageWidth = 0;
				foreach (string para in paras)
					foreach (string piece in para.Split('\f'))
						PageWidth = Math.Max(PageWidth, TextLine(null, null, string.Join(" ", Words(piece)), 0, 0));
				PageWidth += MargLeft + MargRight;
			}
			pages = new List<List<string>>();
			pages.Add(page);
			foreach (string para in paras) {
				string[] pieces = para.Split('\f');
				for (int i = 0; i < pieces.Length; i++) {
					if (i > 0)
						pages.Add(page = new List<string>());
					if (pieces[i].Length == 0 && pieces.Length > 1)
						continue;
					foreach (string line in Wrap(pieces[i], PageWidth - MargLeft - MargRight)) {
						if (page.Count > 0 && (page.Count + 1) * LineHeight > PageHeight - MargTop - MargBot)
							pages.Add(page = new List<string>());
						page.Add(line);
					}
				}
			}
			return (true);
		}

		public int TerGetParam(int id)
		{
			return (id == 5 ? pages.Count : 0);
		}

		public bool TerShrinkPageToFit(bool repaint)
		{
			int lines = 0;

			foreach (List<string> page in pages)
				lines = Math.Max(lines, page.Count);
			PageHeight = MargTop + lines * LineHig() + MargBot;
			return (true);
		}

		public bool TerSetPageBkColor(Color color)
		{
			BkColor = color;
			return (true);
		}

		public Bitmap TerPageBitmapHin(int page, int zoom, int dpi)
		{
			Bitmap bm;

			if (page < 0 || page >= pages.Count)
				return (null);
			bm = new Bitmap(PixelSize(PageWidth, dpi, zoom), PixelSize(PageHeight, dpi, zoom), PixelFormat.Format24bppRgb);
			bm.SetResolution(dpi, dpi);
			DrawPage(bm, page, dpi, zoom);
			return (bm);
		}

		public Metafile TerPageMetafileHin(int page, int dpi, int zoom)
		{
			Metafile mf;
			IntPtr	hdc;

			if (page < 0 || page >= pages.Count)
				return (null);
			hdc = measure.GetHdc();
			mf = new Metafile(hdc, new Rectangle(0, 0, PixelSize(PageWidth, dpi, zoom), PixelSize(PageHeight, dpi, zoom)), MetafileFrameUnit.Pixel, EmfType.EmfPlusDual);
			measure.ReleaseHdc(hdc);
			DrawPage(mf, page, dpi, zoom);
			return (mf);
		}

		public byte[] TerFileToMemBytes(string file, ref int len)
		{
			byte[] bytes = File.ReadAllBytes(file);

			len = bytes.Length;
			return (bytes);
		}

		// Internal Methods

		string Part(char id)
		{
			string text;

			return (parts.TryGetValue(id, out text) ? text : "");
		}

		static int PixelSize(int twips, int dpi, int zoom)
		{
			return ((int)((long)twips * dpi * zoom / 1440000));
		}

		int LineHig()
		{
			return ((int)Math.Ceiling(font.GetHeight(measure)));
		}

		static string[] Words(string text)
		{
			return (text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
		}

		List<string> Wrap(string text, int width)
		{
			List<string> lines = new List<string>();
			string	line = "", next;

			foreach (string word in Words(text)) {
				next = line.Length == 0 ? word : line + " " + word;
				if (line.Length > 0 && TextLine(null, null, next, 0, 0) > width) {
					lines.Add(line);
					next = word;
				}
				line = next;
			}
			lines.Add(line);
			return (lines);
		}

		// draws a line at x, y when g is given; answers its width, with tab stops at TabWidth
		int TextLine(Graphics g, Brush brush, string line, int x, int y)
		{
			string[] segs = line.Split('\t');
			float	pos = 0;

			for (int i = 0; i < segs.Length; i++) {
				if (i > 0)
					pos = ((int)pos / TabWidth + 1) * TabWidth;
				if (g != null)
					g.DrawString(segs[i], font, brush, x + pos, y, format);
				if (segs[i].Length > 0)
					pos += measure.MeasureString(segs[i], font, PointF.Empty, format).Width;
			}
			return ((int)Math.Ceiling(pos));
		}

		void DrawPage(Image image, int page, int dpi, int zoom)
		{
			float	scale = dpi * zoom / 1440000f;

			using (Graphics g = Graphics.FromImage(image))
			using (Brush brush = new SolidBrush(TextColor)) {
				g.ScaleTransform(scale, scale);
				using (Brush bk = new SolidBrush(BkColor))
					g.FillRectangle(bk, 0, 0, PageWidth, PageHeight);
				DrawMargin(g, brush, Part(page == 0 && Part(FIRST_HDR).Length > 0 ? FIRST_HDR : HDR), 0, MargTop);
				DrawLines(g, brush, pages[page], MargTop);
				DrawMargin(g, brush, Part(page == 0 && Part(FIRST_FTR).Length > 0 ? FIRST_FTR : FTR), PageHeight - MargBot, MargBot);
			}
		}

		// draws the lines of a header or footer in the middle of the margin from top, height high
		void DrawMargin(Graphics g, Brush brush, string text, int top, int height)
		{
			string[] lines = text.TrimEnd('\n').Split('\n');

			DrawLines(g, brush, lines, top + (height - lines.Length * LineHig()) / 2);
		}

		// draws lines one below the other from y
		void DrawLines(Graphics g, Brush brush, IEnumerable<string> lines, int y)
		{
			int LineHeight = LineHig();

			foreach (string line in lines) {
				TextLine(g, brush, line, MargLeft, y);
				y += LineHeight;
			}
		}

		// the text of a document: RTF, HTML or plain text
		static string PlainText(string data)
		{
			string text = data.TrimStart();

			if (text.StartsWith("{\\rtf"))
				return (RtfText(text));
			if (text.StartsWith("<"))
				return (HtmlText(text));
			return (data.Replace("\r\n", "\n"));
		}

		static string RtfText(string rtf)
		{
			StringBuilder text = new StringBuilder();
			Stack<bool> groups = new Stack<bool>();
			bool	skip = false, fallback = false;
			string	word, chr;

			foreach (Match m in RtfToken.Matches(rtf)) {
				chr = null;
				if (m.Groups[5].Success) {
					if (m.Value == "{")
						groups.Push(skip);
					else if (groups.Count > 0)
						skip = groups.Pop();
				}
				else if (m.Groups[1].Success) {
					word = m.Groups[1].Value;
					if (Array.IndexOf(RtfSkipGroups, word) >= 0)
						skip = true;
					else if (word == "par" || word == "line")
						chr = "\n";
					else if (word == "page")
						chr = "\f";
					else if (word == "tab")
						chr = "\t";
					else if (word == "u" && m.Groups[2].Success)
						chr = ((char)(short)int.Parse(m.Groups[2].Value)).ToString();
				}
				else if (m.Groups[3].Success)
					chr = fallback ? "" : ((char)Convert.ToInt32(m.Groups[3].Value, 16)).ToString();
				else if (m.Groups[4].Success) {
					if (m.Value == "\\*")
						skip = true;
					else if ("\\{}".Contains(m.Groups[4].Value))
						chr = m.Groups[4].Value;
				}
				else
					chr = fallback ? m.Value.Substring(1) : m.Value;
				if (!skip && chr != null)
					text.Append(chr);
				fallback = m.Groups[1].Value == "u";
			}
			return (text.ToString());
		}

		static string HtmlText(string html)
		{
			html = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			html = Regex.Replace(html, @"\s+", " ");
			html = Regex.Replace(html, @"<br\b[^>]*>|</(p|div|tr|li|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
			return (WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")));
		}
	}
}
