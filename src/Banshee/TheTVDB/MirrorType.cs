/*
 * Defines mirror kinds as distinct powers of two, so they can be combined bitwise.
 */
using Mono.Unix;
using System.Xml.Serialization;
using Banshee.Widgets;
using ICSharpCode.SharpZipLib.Zip;

//See: http://www.thetvdb.com/wiki/index.php/Programmers_API

namespace Banshee.TheTVDB
{
public enum MirrorType 
{
XML = 1, 
BANNER = 2, 
ZIP = 4
};
}
