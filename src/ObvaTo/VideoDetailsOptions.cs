namespace ObvaTo
{
	/// <summary>
	/// The numbers of NameCleaner.CleanName's cleaning strategies that the callers name.
	/// </summary>
	public static class VideoDetailsOptions
	{
		public const int None = 0;
	}
}
