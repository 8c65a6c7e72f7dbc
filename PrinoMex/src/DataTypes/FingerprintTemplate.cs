/*
 * Managed holder for a template's bytes with their quality, format and encoding; these are the
 * fields of the native GrTemplate, with the array's length taking the place of Size.
 */
using System;
using System.Text;

namespace PrinoMex.DataTypes
{
    public class FingerprintTemplate
    {
        #region Attributes

        public byte[] Buffer
        {
            get;
            set;
        }

        public int Quality
        {
            get;
            set;
        }

        public TemplateFormat Format
        {
            get;
            set;
        }

        public TemplateEncoding Encoding
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// No check ties format or encoding to the contents of buffer.
        /// </summary>
        public FingerprintTemplate(byte[] buffer, int quality, TemplateFormat format, TemplateEncoding encoding)
        {
            this.Buffer = buffer;
            this.Quality = quality;
            this.Encoding = encoding;
            this.Format = format;
        }
    }
}
