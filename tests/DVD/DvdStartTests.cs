using System;
using System.IO;
using Xunit;

namespace Brarodex.Tests.DVD
{
	// A disc put in the drive of the program as a user starts it (the setting hardware/disc_folder
	// names the folder that is the disc), with the web services stand-in.
	public class DvdStartTests
	{
		[Fact]
		public void ADiscIsIdentifiedByItsIdElseByItsVolumeName ()
		{
			using (WebServicesRun web = new WebServicesRun ().Start ())
			using (ProgramRun run = web.Serve (new ProgramRun ())) {
				string disc = Path.Combine (run.Home, "MIDNIGHT_CARTOGRAPHER");
				run.SetConfig ("hardware/disc_folder", disc);

				// The disc known to the identification service by its id, whatever its label.
				DvdTests.MakeDisc (run.Home, "MIDNIGHT_CARTOGRAPHER");
				run.Start ("--debug");
				run.WaitFor ("Disc MIDNIGHT_CARTOGRAPHER inserted");
				run.WaitFor ("MIDNIGHT_CARTOGRAPHER New status = Retrieving_ID");
				run.WaitFor ("The Silent Harbor New status = Idle");

				// Taken out and another disc put in: unknown by its id, found by its label.
				Directory.Delete (disc, true);
				run.WaitFor ("Disc MIDNIGHT_CARTOGRAPHER removed");
				DvdTests.MakeDisc (run.Home, "MIDNIGHT_CARTOGRAPHER", seed: 1);
				run.WaitFor ("Disc MIDNIGHT_CARTOGRAPHER inserted");
				run.WaitFor ("Midnight Cartographer New status = Idle");
				Assert.Contains ("GET api.mediadb.example/3.0/identification/DVD-7A782FED -> 200", web.Output);
				Assert.Matches ("GET api.mediadb.example/3.0/identification/DVD-[0-9A-F]{8} -> 404", web.Output);
			}
		}
	}
}
