/*
 * Stand-in for the Windows Runtime members that src/SybeRo.cs calls. Operations run on Tasks;
 * System.Drawing (libgdiplus) decodes and scales images; the tesseract command recognizes text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Error }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Close();
    }

    public interface IAsyncOperation<T> : IAsyncInfo { T GetResults(); }
    public interface IAsyncAction : IAsyncInfo { void GetResults(); }

    class TaskOperation<T> : IAsyncOperation<T>
    {
        readonly Task<T> task;
        public TaskOperation(Func<T> work) { task = Task.Run(work); }
        public AsyncStatus Status {
            get { return !task.IsCompleted ? AsyncStatus.Started : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed; }
        }
        public Exception ErrorCode { get { return task.Exception.InnerException; } }
        public T GetResults() { return task.Result; }
        public void Close() { }
    }
}

namespace Windows.Globalization
{
    public class Language
    {
        public string LanguageTag { get; internal set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable { }

    public class InMemoryRandomAccessStream : MemoryStream, IRandomAccessStream
    {
        /// <summary>
        /// Unlike the Windows class, which hands back a separate output stream, this stub moves
        /// this stream's own Position and returns the stream itself.
        /// </summary>
        public Stream GetOutputStreamAt(ulong position) { Seek(position); return this; }
        public void Seek(ulong position) { Position = (long)position; }
    }

    public class DataWriter : IDisposable
    {
        Stream stream;
        readonly MemoryStream buffer = new MemoryStream();
        public DataWriter(Stream stream) { this.stream = stream; }
        public void WriteBytes(byte[] value) { buffer.Write(value, 0, value.Length); }
        public IAsyncOperation<uint> StoreAsync()
        {
            return new TaskOperation<uint>(() => {
                uint count = (uint)buffer.Length;
                buffer.WriteTo(stream);
                buffer.SetLength(0);
                return count;
            });
        }
        public void DetachStream() { stream = null; }
        public void Dispose() { if (stream != null) stream.Dispose(); }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Premultiplied }
    public enum ExifOrientationMode { RespectExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }

    public class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
    }

    public class SoftwareBitmap : IDisposable
    {
        internal Bitmap Image;
        public void Dispose() { Image.Dispose(); }
    }

    public class BitmapDecoder
    {
        Bitmap image;
        public uint PixelWidth { get { return (uint)image.Width; } }
        public uint PixelHeight { get { return (uint)image.Height; } }

        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            return new TaskOperation<BitmapDecoder>(() => new BitmapDecoder { image = new Bitmap((Stream)stream) });
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format,
            BitmapAlphaMode alpha, BitmapTransform transform, ExifOrientationMode orientation,
            ColorManagementMode colorManagement)
        {
            // Only the transform's size is used here; the pixel format, alpha mode, orientation
            // and color management arguments are ignored, whereas Windows rotates the image by its
            // EXIF orientation when asked to respect it.
            return new TaskOperation<SoftwareBitmap>(() => new SoftwareBitmap {
                Image = new Bitmap(image, (int)transform.ScaledWidth, (int)transform.ScaledHeight)
            });
        }
    }
}

namespace Windows.Media.Ocr
{
    public class OcrWord { public string Text { get; internal set; } }
    public class OcrLine { public List<OcrWord> Words = new List<OcrWord>(); }
    public class OcrResult { public List<OcrLine> Lines = new List<OcrLine>(); }

    public class OcrEngine
    {
        string code;
        public Language RecognizerLanguage { get; private set; }

        /// <summary>The current UI culture's engine, if tesseract has its ISO 639-2 pack; else null.</summary>
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            // Only the current UI culture is tried, where Windows checks the languages in the
            // user's profile.
            var culture = CultureInfo.CurrentUICulture;
            string code = culture.ThreeLetterISOLanguageName;
            var packs = Tesseract("--list-langs", null).Split('\n');
            if (Array.IndexOf(packs, code) < 0) return null;
            return new OcrEngine { code = code, RecognizerLanguage = new Language { LanguageTag = culture.Name } };
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new TaskOperation<OcrResult>(() => {
                var png = new MemoryStream();
                bitmap.Image.Save(png, ImageFormat.Png);
                var result = new OcrResult();
                foreach (var text in Tesseract("stdin stdout -l " + code, png.ToArray()).Split('\n')) {
                    // Blank lines, such as the closing form feed, are dropped.
                    var words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    var line = new OcrLine();
                    foreach (var word in words) line.Words.Add(new OcrWord { Text = word });
                    result.Lines.Add(line);
                }
                return result;
            });
        }

        /// <summary>Runs tesseract on the input and returns its output; a failure throws its message.</summary>
        static string Tesseract(string arguments, byte[] input)
        {
            var info = new ProcessStartInfo("tesseract", arguments) {
                UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(info)) {
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception(error.Result.Trim());
                return output;
            }
        }
    }
}
