namespace PrinoMex.DataTypes
{
    /// <summary>
    /// Pairs the match flag of a verification with its score; both are set once by the
    /// constructor.
    /// </summary>
    public class VerificationResult
    {
        #region Attributes

        public bool Match
        {
            get;
            private set;
        }

        public int Score
        {
            get;
            private set;
        }

        #endregion

        public VerificationResult(bool match, int score)
        {
            this.Match = match;
            this.Score = score;
        }
    }
}
