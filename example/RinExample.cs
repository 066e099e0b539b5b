// RinExample <input file or URL> <output image file>: writes one image a page,
// the page number before the extension (page1.png, page2.png, ...).
using System;
using System.Drawing;
using System.IO;
using SubSystems.RI;

class RinExample {
	static int Main(string[] args)
	{
		Rin rin = new Rin();
		string	msg, DebugMsg;
		string	output = args[1];
		int		pages;

		rin.RisSetFlags(true, Rin.RIFLAG_RETURN_MSG_ID);
		rin.ImageType = rin.RisGetImageType(output);
		pages = rin.RisLoadFile(args[0]);
		Console.WriteLine("pages: " + pages);
		if (pages == 0) {
			Console.WriteLine(rin.RisGetLastMessage(out msg, out DebugMsg) + " " + msg);
			return (1);
		}
		for (int i = 1; i <= pages; i++) {
			Image image = rin.RisGetPageImage(i);
			rin.RisImageToFile(image, Path.ChangeExtension(output, null) + i + Path.GetExtension(output));
		}
		rin.Dispose();
		return (0);
	}
}
