/*
 * Assembly-only attribute holding one version string, set in the constructor and exposed
 * read-only.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly, Inherited=false)]
sealed class AssemblyDisplayVersionAttribute : Attribute
{
	private string version;
	
	public AssemblyDisplayVersionAttribute (string version) {
		this.version = version;
	}
	
	/// <summary>
	/// No setter, so the value stays as passed, null included.
	/// </summary>
	public string Version {
		get {
			return version;
		}
	}
}
