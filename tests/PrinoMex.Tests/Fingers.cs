using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using PrinoMex;
using PrinoMex.DataTypes;
using Xunit;

namespace PrinoMex.Tests
{
    /// <summary>
    /// Generated ridge patterns that stand for fingers: a whorl (rings around a core) and an arch
    /// (waving bands), with noise from a seed so that two captures of one finger differ.
    /// </summary>
    static class Fingers
    {
        public const int Size = 300;

        private const double Frequency = 2 * Math.PI / 9;

        public static FingerprintImage Whorl(int seed)
        {
            return Pattern((x, y) => Math.Sqrt((x - 150) * (x - 150) + (y - 140) * (y - 140)), seed);
        }

        public static FingerprintImage Arch(int seed)
        {
            return Pattern((x, y) => y + 25 * Math.Sin(2 * Math.PI * x / Size), seed);
        }

        public static FingerprintImage Blank()
        {
            byte[] pixels = new byte[Size * Size];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = 200;
            }
            return new FingerprintImage(pixels, Size, Size, 500, ImageFormat.Raw, new FingerprintQuality());
        }

        /// <summary>
        /// The image as a binary PGM file, as a reader's folder takes it.
        /// </summary>
        public static byte[] Pgm(FingerprintImage image)
        {
            byte[] header = Encoding.ASCII.GetBytes("P5\n# generated\n" + image.Width + " " + image.Height + "\n255\n");
            byte[] file = new byte[header.Length + image.Buffer.Length];
            header.CopyTo(file, 0);
            image.Buffer.CopyTo(file, header.Length);
            return file;
        }

        public static string TempPath()
        {
            return Path.Combine(Path.GetTempPath(), "dorlavo-test-" + Guid.NewGuid().ToString("N"));
        }

        private static FingerprintImage Pattern(Func<double, double, double> distance, int seed)
        {
            Random noise = new Random(seed);
            byte[] pixels = new byte[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    double v = 128 + 90 * Math.Cos(Frequency * distance(x, y)) + noise.Next(-40, 41);
                    pixels[y * Size + x] = (byte)Math.Max(0, Math.Min(255, v));
                }
            }
            return new FingerprintImage(pixels, Size, Size, 500, ImageFormat.Raw, new FingerprintQuality());
        }
    }

    /// <summary>
    /// Each test runs with the toolkit initialized, and finalizes it afterwards.
    /// </summary>
    public abstract class WithToolkit : IDisposable
    {
        protected readonly DorlaVo sdk = DorlaVo.Instance;

        protected WithToolkit()
        {
            StandInAcceptLicense(1);
            sdk.Initialize();
        }

        /// <summary>
        /// The stand-in's switch for its licence, which only tests call: non-zero accepts, zero
        /// refuses again.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        internal static extern int StandInAcceptLicense(int accept);

        public virtual void Dispose()
        {
            sdk.Finalizer();
        }

        protected FingerprintTemplate Extract(FingerprintImage image)
        {
            return sdk.Extract(image, TemplateFormat.ISO, TemplateEncoding.Normal);
        }

        protected static int CodeOf(Action call)
        {
            return Assert.Throws<Exceptions.DorlaVoException>(call).ErrorCode;
        }
    }
}
