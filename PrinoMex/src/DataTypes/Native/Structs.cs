using System;
using System.Runtime.InteropServices;

namespace PrinoMex.DataTypes.Native
{
    /// <summary>
    /// Structure for an image input or output
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct GrImage
    {
        /// <summary>
        /// Buffer of the image
        /// </summary>
        public IntPtr Buffer;

        /// <summary>
        /// Size of the image
        /// </summary>
        public int Length;

        /// <summary>
        /// Width
        /// </summary>
        public int Width;

        /// <summary>
        /// Height
        /// </summary>
        public int Height;

        /// <summary>
        /// Resolution
        /// </summary>
        public int Resolution;

        /// <summary>
        /// Format of the image
        /// </summary>
        public ImageFormat Format;

        /// <summary>
        /// Quality of the image
        /// </summary>
        public FingerprintQuality Quality;
    }

    /// <summary>
    /// Structure for input or output a template
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct GrTemplate
    {
        /// <summary>
        /// Buffer of the template
        /// </summary>
        public IntPtr Buffer;

        /// <summary>
        /// Length of the buffer
        /// </summary>
        public int Size;

        /// <summary>
        /// Quality of the template
        /// </summary>
        public int Quality;

        /// <summary>
        /// Format of the template
        /// </summary>
        public TemplateFormat Format;

        /// <summary>
        /// Encoding of the template
        /// </summary>
        public TemplateEncoding Encoding;
    }
}
