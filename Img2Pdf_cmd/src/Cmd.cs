/*
 * Command-line entry point that turns arguments into settings and passes them to Lib to build a
 * document. With no arguments, Main prints usage and waits for a key. Otherwise it reads
 * "-x=value" switches plus one bare argument as the input path, validates every string through
 * Lib.CheckStringParams, parses the numeric ones and calls CreateDoc. CreateDoc hooks EventLog to
 * Lib's log event, runs Lib.CreateDoc and reports the elapsed minutes.
 */
using System;

using Img2Pdf_lib;

namespace Img2Pdf_cmd {
	class Cmd {
		static void Main(string[] args) {
			if (args.Length == 0) {
				Console.WriteLine("------");
				Console.WriteLine("Syntax :");
				Console.WriteLine("/path/to/Img2Pdf.exe /path/to/directory/or/zipfile");
				Console.WriteLine("/path/to/Img2Pdf.exe -d=landscape -w=768 -h=1024 /path/to/directory/or/zipfile");
				Console.WriteLine("");
				Console.WriteLine("d : landscape, portrait, split_ltr(1) or split_rtl(2) (for double page), 'landscape' by default");
				Console.WriteLine("w : width, '768' by default");
				Console.WriteLine("h : height, '1024' by default");
				Console.WriteLine("g : grayscale (4, 8, 16 or 256), none by default");
				Console.WriteLine("c : contrast (0 to 4), '0' by default");
				Console.WriteLine("o : output format (pdf or epub), 'pdf' by default");
				Console.WriteLine("");
				Console.WriteLine("(1) split_ltr = split double page with the first page on the left side (left to right)");
				Console.WriteLine("(2) split_rtl = split double page with the first page on the right side (right to left)");
				Console.WriteLine("------");
				Console.WriteLine("Press any key to continue . . . ");
				Console.Write("");
				Console.ReadKey(true);
				return;
			}

			// These defaults apply when a switch is absent; strInput stays empty unless a bare
			// argument appears.
			string strInput		= "";
			string strWidth		= "768";
			string strHeight	= "1024";
			string strDisplay	= "landscape";
			string strGrayscale	= "0";
			string strContrast	= "0";
			string strOutput = "pdf";

			// A lone "-i" only prints a notice, so strInput stays empty when CheckStringParams is
			// reached.
			if (args.Length == 1 && args[0] == "-i") {
				Console.WriteLine("interactive mode is no longer supported");
				Console.WriteLine("Press any key to continue . . . ");
				Console.Write("");
				Console.ReadKey(true);
			} else if (args.Length > 0) {
				foreach (string strArg in args) {
					if (strArg.Length < 2) { throw new Exception("invalid parameter, too short (1)"); }
					// Values are read from index 3, skipping the two-character key and one
					// separator, so "-w=800" yields "800". This length rule also applies to the
					// input path.
					if (strArg != "-i") { if (strArg.Length < 3) { throw new Exception("invalid parameter, too short (2)"); } }

					switch (strArg.Substring(0, 2)) {
						case "-i":
							// interactive mode is no longer supported
							break;
						case "-d":
							strDisplay = strArg.Substring(3, strArg.Length - 3);
							break;
						case "-w":
							strWidth = strArg.Substring(3, strArg.Length - 3);
							break;
						case "-h":
							strHeight = strArg.Substring(3, strArg.Length - 3);
							break;
						case "-g":
							strGrayscale = strArg.Substring(3, strArg.Length - 3);
							break;
						case "-c":
							strContrast = strArg.Substring(3, strArg.Length - 3);
							break;
						case "-o":
							strOutput = strArg.Substring(3, strArg.Length - 3);
							break;
						default:
							// Any argument without a known key becomes the input path, and a
							// second such argument throws.
							if (strInput.Length > 0) { throw new Exception("invalid parameter"); }
							else { strInput = strArg; }
							break;
					}

				}
			}

			try {
				// Validation errors are printed and end the run instead of propagating; the
				// int.Parse calls below run only after this passes.
				Lib.CheckStringParams(strInput, strWidth, strHeight, strDisplay, strGrayscale, strContrast, strOutput);
			} catch (Exception err) {
				Console.WriteLine("ERROR : " + err.Message);
				Console.WriteLine("Press any key to continue . . . ");
				Console.Write("");
				Console.ReadKey(true);
				return;
			}

			CreateDoc(
				strOutput,
				strInput,
				int.Parse(strWidth),
				int.Parse(strHeight),
				strDisplay,
				int.Parse(strGrayscale),
				int.Parse(strContrast)
			);

			return;
		}

		private static void CreateDoc(
			string	strOutput,
			string	strFilePath,
			int		iWidth,
			int		iHeight,
			string	strDisplay,
			int		iGrayscale,
			int		iContrast
		) {
			Console.WriteLine("------");

			DateTime dteStart = DateTime.Now;				
			// The handler is attached before Lib.CreateDoc runs so that its progress messages
			// reach the console.
			Lib.EventLog += new Lib.Log(EventLog);

			Lib.CreateDoc(
				strOutput,
				strFilePath,
				iWidth,
				iHeight,
				strDisplay,
				iGrayscale,
				iContrast
			);
			// For example, a 90-second run gives 1.5 minutes, which is printed rounded to two
			// decimals.
			double dblMinutes = (DateTime.Now - dteStart).TotalMinutes;
			Console.WriteLine("> finished in " + Math.Round(dblMinutes, 2) + " minutes");

			Console.WriteLine("------");

			return;
		}

		/// <summary>
		/// Handler for Lib.EventLog that prefixes each message with "&gt; ".
		/// </summary>
		private static void EventLog(string strMessage) {
			Console.WriteLine("> " + strMessage);
		}

	}
}
