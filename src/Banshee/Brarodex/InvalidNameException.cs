/*
 * Exception type carrying no message or extra data.
 */
using System;

namespace Banshee.Brarodex
{
	internal class InvalidNameException : Exception
	{
		public InvalidNameException ()
		{
		}
	}
}
