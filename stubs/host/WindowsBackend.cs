// Stand-in for the host framework's Windows hardware backend volume (Banshee.WindowsBackend.Volume):
// the code casts a disc volume to it on Windows only, so here it only has the members read then.
// The Windows backend part itself (src/Banshee/WindowsBackend) stays out of the build.
namespace Banshee.WindowsBackend
{
	public class Volume
	{
		public string LogicalDrive { get; protected set; }
		public System.IO.DriveInfo DriveInfo { get; protected set; }
	}
}
