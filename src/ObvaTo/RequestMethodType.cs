namespace ObvaTo
{
	/// <summary>
	/// Lowercase members; any code that turns them into strings gets lowercase names.
	/// </summary>
	public enum RequestMethodType
	{
		get,
		post,
		// The name the statistics calls use, for the same method.
		POST = post,
		put
	}
}
