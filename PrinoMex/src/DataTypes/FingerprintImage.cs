namespace PrinoMex.DataTypes
{
    /// <summary>
    /// Managed copy of an image; the buffer holds the pixels or the encoded file in the given
    /// format.
    /// </summary>
    public class FingerprintImage
    {
        #region Attributes

        public byte[] Buffer
        {
            get;
            set;
        }

        public int Width
        {
            get;
            set;
        }

        public int Height
        {
            get;
            set;
        }

        public int Resolution
        {
            get;
            set;
        }

        public ImageFormat Format
        {
            get;
            set;
        }

        public FingerprintQuality Quality
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// The buffer is stored as passed, not copied.
        /// </summary>
        public FingerprintImage(byte[] buffer, int width, int height, int resolution, ImageFormat format, FingerprintQuality quality)
        {
            this.Buffer = buffer;
            this.Width = width;
            this.Height = height;
            this.Resolution = resolution;
            this.Format = format;
            this.Quality = quality;
        }
    }
}
