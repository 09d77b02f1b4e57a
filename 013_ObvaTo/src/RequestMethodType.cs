namespace ObvaTo
{
	/// <summary>
	/// Lowercase members; any code that turns them into strings gets lowercase names.
	/// </summary>
	public enum RequestMethodType
	{
		get,
		post,
		put
	}
}
