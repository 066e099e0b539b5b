/*
 * Drives Rin end to end through xUnit. Each test loads a document from a file, a buffer or a local
 * HTTP URL, renders pages, and checks image sizes in pixels or looks for drawn text inside regions
 * worked out at 96 dpi from one-inch margins. The constructor gives each test a fresh Rin and its
 * own temporary folder, and Dispose releases both. Tests that touch shared state save it first and
 * restore it in a finally block: the evaluation date in the registry, the static expired flag and
 * a log file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using SubSystems.RI;
using Xunit;

// One class: Rin's licence state is static, so the tests run one after another.
public class RinTests : IDisposable {
	const string TwoPages = "{\\rtf1\\ansi{\\fonttbl{\\f0 Times;}}Page one\\par\\page Page two\\par}";
	/// <summary>
	/// One inch of margin is 96 pixels at 96 dpi, and 624 is the 816-pixel page width the tests
	/// expect, less both margins; 40 pixels covers the first lines of text.
	/// </summary>
	static readonly Rectangle Body = new Rectangle(96, 96, 624, 40);	// the first lines at 96 dpi
	readonly string dir = Path.Combine(Path.GetTempPath(), "rin-" + Guid.NewGuid());
	readonly Rin rin = new Rin();

	public RinTests()
	{
		// xUnit builds a new instance for each test, so each test gets its own Rin and folder.
		Directory.CreateDirectory(dir);
		rin.RisSetFlags(true, Rin.RIFLAG_RETURN_MSG_ID);
	}

	public void Dispose()
	{
		rin.Dispose();
		Directory.Delete(dir, true);
	}

	string WriteFile(string name, string text)
	{
		string file = Path.Combine(dir, name);
		File.WriteAllText(file, text);
		return (file);
	}

	/// <summary>
	/// Takes the colour of the top-left pixel, which lies in the margin, as background and answers
	/// true as soon as any pixel of the area differs; an empty area gives false.
	/// </summary>
	static bool Ink(Image image, Rectangle area)
	{
		Bitmap bm = (Bitmap)image;
		Color bk = bm.GetPixel(0, 0);

		for (int y = area.Top; y < area.Bottom; y++)
			for (int x = area.Left; x < area.Right; x++)
				if (bm.GetPixel(x, y) != bk)
					return (true);
		return (false);
	}

	static string LongText(int lines)
	{
		return (string.Concat(Enumerable.Repeat("A line of text\n", lines)));
	}

	[Fact]
	public void FileToPageImages()
	{
		Assert.Equal(2, rin.RisLoadFile(WriteFile("letter.rtf", TwoPages)));
		Image image = rin.RisGetPageImage(2);
		// 816 by 1056 is 8.5 by 11 inches at 96 dpi.
		Assert.Equal(new Size(816, 1056), image.Size);
		Assert.True(Ink(image, Body));

		foreach (ImageFormat format in new[] { ImageFormat.Png, ImageFormat.Jpeg, ImageFormat.Bmp }) {
			// Jpeg's format name would give a .jpeg extension, so jpg is spelled out; the other
			// two give png and bmp.
			string file = Path.Combine(dir, "page." + (format == ImageFormat.Jpeg ? "jpg" : format.ToString().ToLower()));
			// The writer takes its format from ImageType, set here from the extension, and the
			// check compares the Guid of the format actually written.
			rin.ImageType = rin.RisGetImageType(file);
			Assert.True(rin.RisImageToFile(image, file));
			using (Image written = Image.FromFile(file))
				Assert.Equal(format.Guid, written.RawFormat.Guid);
		}
	}

	[Fact]
	public void BufferToPageImages()
	{
		Assert.Equal(3, rin.RisLoadBuffer("{\\rtf1 one\\page two\\page three}"));
		Assert.True(Ink(rin.RisGetPageImage(3), Body));

		Assert.Equal(1, rin.RisLoadBuffer("<html><style>p { color: red }</style><p>Hello &amp; welcome</p></html>"));
		Assert.True(Ink(rin.RisGetPageImage(1), Body));
	}

	[Fact]
	public void UrlToPageImages()
	{
		// Binding port 0 lets the system choose a free port, which is released at once for
		// HttpListener to take.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		string site = "http://127.0.0.1:" + port + "/";
		HttpListener server = new HttpListener();
		server.Prefixes.Add(site);
		server.Start();
		Task.Run(() => {
			while (server.IsListening) {
				HttpListenerContext context = server.GetContext();
				byte[] page = System.Text.Encoding.ASCII.GetBytes(TwoPages);
				// Only /letter.rtf is served; any other path gets 404, which the second load must
				// report as a read error.
				if (context.Request.Url.AbsolutePath == "/letter.rtf")
					context.Response.OutputStream.Write(page, 0, page.Length);
				else
					context.Response.StatusCode = 404;
				context.Response.Close();
			}
		});
		try {
			Assert.Equal(2, rin.RisLoadFile(site + "letter.rtf"));
			Assert.True(Ink(rin.RisGetPageImage(1), Body));

			string msg, DebugMsg;
			Assert.Equal(0, rin.RisLoadFile(site + "missing.rtf"));
			Assert.Equal(Rin.MSG_READ_ERROR, rin.RisGetLastMessage(out msg, out DebugMsg));
		}
		finally {
			server.Close();
		}
	}

	[Fact]
	public void ImageAsBytesAndStrings()
	{
		rin.ImageType = Rin.PICT_PNG;
		rin.RisLoadBuffer(TwoPages);
		Image image = rin.RisGetPageImage(1);

		byte[] bytes = rin.RisImageToBytes(image);
		using (Image copy = Image.FromStream(new MemoryStream(bytes)))
			Assert.Equal(image.Size, copy.Size);
		string str = rin.RisImageToStr(image);
		Assert.Equal(bytes, rin.RisStrToBytes(str));

		string file = Path.Combine(dir, "page.png");
		Assert.True(rin.RisWriteToFile(file, str));
		Assert.Equal(bytes, File.ReadAllBytes(file));
		Assert.True(rin.RisWriteToFile(file, bytes));
		Assert.Equal(bytes, File.ReadAllBytes(file));
		Assert.True(rin.RisWriteToFile(file, TwoPages));
		Assert.Equal(TwoPages, rin.RisFileToStr(file));
	}

	[Fact]
	public void ImageOptions()
	{
		rin.ImageRes = 192;
		rin.SizePercent = 75;
		rin.BitsPerPixel = 8;
		rin.BkColor = Color.Red;
		rin.RisLoadBuffer("Short line");
		Image image = rin.RisGetPageImage(1);
		// Through PixelSize, 12240 twips × 192 dpi × 75 / 1440000 = 1224, and 15840 twips gives
		// 1584; pixel 10,10 lies in the margin, so it shows the background colour.
		Assert.Equal(new Size(1224, 1584), image.Size);
		Assert.Equal(Color.Red.ToArgb(), ((Bitmap)image).GetPixel(10, 10).ToArgb());

		rin.ShrinkToFit = true;
		rin.AutoWidth = true;
		rin.RisLoadBuffer("Short line");
		image = rin.RisGetPageImage(1);
		// With ShrinkToFit and AutoWidth the page is one short line plus margins, so both sides
		// fall well below the full page size.
		Assert.InRange(image.Width, 200, 700);
		Assert.InRange(image.Height, 200, 700);

		rin.ImageType = Rin.PICT_EMF;
		Assert.IsType<Metafile>(rin.RisGetPageImage(1));
	}

	[Fact]
	public void PageLayout()
	{
		// 2880 by 1440 twips at 96 dpi is 192 by 96 pixels, one pixel per 15 twips.
		rin.RisSetImageSize(2880, 1440);
		rin.RisLoadBuffer("Text");
		Assert.Equal(new Size(192, 96), rin.RisGetPageImage(1).Size);

		rin.RisSetPaperSize(PaperKind.A4, 11906, 16838);
		rin.RisSetPaperOrient(false);
		rin.RisLoadBuffer("Text");
		// Landscape swaps the A4 sides: 16838 × 96 / 1440 = 1122.5 and 11906 gives 793.7, both
		// truncated.
		Assert.Equal(new Size(1122, 793), rin.RisGetPageImage(1).Size);

		rin.RisSetPaperOrient(true);
		int pages = rin.RisLoadBuffer(LongText(200));
		// Three-inch top and bottom margins leave less height on each page, so the same 200 lines
		// need more pages.
		rin.RisSetPageMargin(1440, 1440, 4320, 4320);
		Assert.True(rin.RisLoadBuffer(LongText(200)) > pages);
	}

	[Fact]
	public void HeadersAndFooters()
	{
		// Rows 0 to 96 and 960 to 1056 are the top and bottom margins where headers and footers
		// are drawn. The wide area starts at x 300, which only the long first-page header reaches,
		// so it tells that header from the short one.
		Rectangle top = new Rectangle(96, 0, 624, 96), bottom = new Rectangle(96, 960, 624, 96);
		Rectangle wide = new Rectangle(300, 0, 420, 96);

		rin.RisSetHdrFtrText(Rin.HF_FIRST_HDR, Rin.HFTYPE_TEXT, "The header of the first page, a line that is long enough to pass the middle");
		rin.RisSetHdrFtrText(Rin.HF_HDR, Rin.HFTYPE_TEXT, "Head");
		rin.RisSetHdrFtrText(Rin.HF_FTR, Rin.HFTYPE_RTF, "{\\rtf1 Foot\\par}");
		rin.RisLoadBuffer(TwoPages);
		Image first = rin.RisGetPageImage(1), second = rin.RisGetPageImage(2);
		Assert.True(Ink(first, wide));
		Assert.True(Ink(second, top));
		Assert.False(Ink(second, wide));
		Assert.True(Ink(first, bottom));
		Assert.True(Ink(second, bottom));
	}

	[Fact]
	public void ErrorsComeBackToTheCaller()
	{
		string msg, DebugMsg;

		Assert.Equal(0, rin.RisLoadFile(Path.Combine(dir, "missing.rtf")));
		Assert.Equal(Rin.MSG_FILE_NOT_FOUND, rin.RisGetLastMessage(out msg, out DebugMsg));
		Assert.Equal("Input File Not Found!", msg);
		rin.RisResetLastMessage();
		// After the reset the last message id is 0.
		Assert.Equal(0, rin.RisGetLastMessage(out msg, out DebugMsg));

		Rin server = new Rin();
		// Web-server mode still reports the missing file through the message id.
		server.InWebServer = true;
		Assert.Equal(0, server.RisLoadFile(Path.Combine(dir, "missing.rtf")));
		Assert.Equal(Rin.MSG_FILE_NOT_FOUND, server.RisGetLastMessage(out msg, out DebugMsg));

		Assert.Equal(2, rin.RisLoadBuffer(TwoPages));
		// Pages are numbered from 1, so 0 and one past the last page give null.
		Assert.Null(rin.RisGetPageImage(0));
		Assert.Null(rin.RisGetPageImage(3));
	}

	[Fact]
	public void EvaluationExpires()
	{
		const string RegPath = "HKEY_CURRENT_USER\\Software\\SubSystems\\Rin18\\Eval";
		string msg, DebugMsg;

		Assert.Equal(1, rin.RisLoadBuffer("Text"));
		Assert.Equal(1, Rin.RisGetLicenseStatus());
		Assert.Equal(1, Rin.RisSetLicenseInfo("ABCDS-12345-67890", "srab12345-1", "Company"));

		object date = Registry.GetValue(RegPath, "Date", null);
		try {
			// An evaluation date 16 days back makes the next load fail as expired. The old value
			// and the static flag are restored so that later tests still run under evaluation.
			Registry.SetValue(RegPath, "Date", DateTime.Today.AddDays(-16).Ticks);
			Assert.Equal(0, rin.RisLoadFile(WriteFile("letter.rtf", TwoPages)));
			Assert.Equal(Rin.MSG_EXPIRED, rin.RisGetLastMessage(out msg, out DebugMsg));
			Assert.Equal(4, Rin.RisGetLicenseStatus());
		}
		finally {
			Registry.SetValue(RegPath, "Date", date);
			Rin.expired = false;
		}
	}

	[Fact]
	public void DebugOutput()
	{
		// A log that already exists is written back after the test; a log this test created is
		// deleted.
		string log = Path.GetFullPath("c:\\temp\\rin.log");
		string before = File.Exists(log) ? File.ReadAllText(log) : null;

		try {
			Assert.True(Rin.StcPrintf("pages", 2));
			Assert.True(rin.OurPrintf("page", 1));
			Assert.True(rin.LogPrintf("log line", 3));
			Assert.Contains(" --> log line 3", File.ReadAllText(log));
		}
		finally {
			if (before == null)
				File.Delete(log);
			else
				File.WriteAllText(log, before);
		}
	}

	[Fact]
	public void ReloadAndDispose()
	{
		Assert.Equal(2, rin.RisLoadFile(WriteFile("letter.rtf", TwoPages)));
		// The second load replaces the first document, so the count is that of the note alone.
		Assert.Equal(1, rin.RisLoadFile(WriteFile("note.txt", "A note")));
		Assert.NotNull(rin.RisGetPageImage(1));
		rin.Dispose();
		// After Dispose no page is rendered, and null comes back instead of an exception.
		Assert.Null(rin.RisGetPageImage(1));
	}
}
