namespace RobotStudio.Services.RapidSync
{
	/// <summary>
	///     instruction series interface
	/// </summary>
	public interface IRasInstructionSeries : IRasSeries
	{
		/// <summary>
		/// Returns false when the insertion is not made.
		/// </summary>
		bool InsertSentenceBefore(RasSentence oldSentence, RasSentence newSentence);
	}
}
