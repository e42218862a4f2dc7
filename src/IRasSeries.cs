using System.Threading.Tasks;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Base series interface.
    /// </summary>
    public interface IRasSeries
    {
        /// <summary>
        /// Retrieve the contained sentences.
        /// </summary>
        Task<RasSentenceCollection> GetSentencesAsync();

        /// <summary>
        /// Remove a sentence.
        /// </summary>
        bool DeleteSentence(RasSentence oldSentence);

        /// <summary>
        /// Add a new sentence.
        /// </summary>
        Task<bool> InsertSentenceAsync(RasSentence newSentence);

        /// <summary>
        /// Replace a sentence with a new one.
        /// </summary>
        Task<bool> ReplaceSentenceAsync(RasSentence oldSentence, RasSentence newSentence);

        /// <summary>
        /// Replace a token with a new token.
        /// </summary>
        Task<bool> ReplaceTokenAsync(RasToken oldToken, RasToken newToken);

        /// <summary>
        /// Start a edit session.
        /// </summary>
        Task BeginEditAsync(System.Collections.Generic.List<string> attribs);

        /// <summary>
        /// Stop a edit session.
        /// </summary>
        void FinishEdit();

        /// <summary>
        /// Set the log message collection
        /// </summary>
        void InitLogMessages(RasLogMessageCollection logMessages);
    }
}
