/*
 * Bit flags, combinable with OR, marking which kinds of video track data changed.
 */
using System;

namespace Brarodex
{
	[Flags]
	internal enum VideoTrackDataChanges {
		None = 0x0,
		TrackInfo = 0x1,
		TagLib = 0x2,
		VideoInfo = 0x4
	}
	
}
