/*
 * Assembly-level attribute holding one boolean, set by its constructor and read through
 * ConsiderFileSizeWhenIdentifying.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
internal sealed class ConsiderFileSizeWhenIdentifyingAttribute : Attribute
{
	private bool consider_file_size_when_identifying;

	public bool ConsiderFileSizeWhenIdentifying {
		get { return consider_file_size_when_identifying; }
	}

	/// <summary>
	/// The argument is stored unchanged.
	/// </summary>
	public ConsiderFileSizeWhenIdentifyingAttribute (bool consider)
	{
		consider_file_size_when_identifying = consider;
	}
}
