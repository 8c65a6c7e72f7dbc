/*
 * Result of one consolidation step: a template, an int quality and a ConsolidationStatus, all set
 * once by the constructor.
 */
using PrinoMex.DataTypes;

namespace PrinoMex.DataTypes
{
    public class ConsolidationResult
    {
        #region Attributes

        public FingerprintTemplate Template
        {
            get;
            private set;
        }

        public int Quality
        {
            get;
            private set;
        }

        public ConsolidationStatus Status
        {
            get;
            private set;
        }

        #endregion

        /// <summary>
        /// Quality is stored as given, apart from template.Quality, and nothing checks that the two
        /// agree.
        /// </summary>
        public ConsolidationResult(FingerprintTemplate template, int quality, ConsolidationStatus status)
        {
            this.Template = template;
            this.Quality = quality;
            this.Status = status;
        }
    }
}
