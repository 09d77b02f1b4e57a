/*
 * Exception type with only a parameterless constructor and no data.
 */
using System;

namespace Banshee.Brarodex
{
	internal class ServiceNotFoundException : Exception
	{
		public ServiceNotFoundException ()
		{
		}
	}
}
