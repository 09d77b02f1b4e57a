using System;
using System.IO;
using System.Linq;

using Banshee.Collection.Database;
using Banshee.DVD;
using Banshee.ServiceStack;
using Xunit;

namespace Brarodex.Tests.DVD
{
	// The DVD sources of the running program: a folder holding a VIDEO_TS is the disc.
	[Collection ("DVD program")]
	public class DvdTests
	{
		readonly DvdProgram program;

		public DvdTests (DvdProgram program)
		{
			this.program = program;
		}

	}
}
