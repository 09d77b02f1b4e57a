namespace ObvaTo
{
	/// <summary>
	/// Tells NameCleaner.CleanName how to clean a video's file name. A value is the number of a
	/// cleaning strategy, in the order the NameCleaner constructor adds them, so further strategies
	/// can be reached as (VideoDetailsOptions) n for n below NameCleaner.Instance.CountAlgorithms.
	/// </summary>
	public enum VideoDetailsOptions
	{
		/// <summary>
		/// The plain strategy: the file name's words up to the first stopper (a year, an episode
		/// tag, a release label or a bracket), without the parent folders.
		/// </summary>
		None = 0
	}
}
