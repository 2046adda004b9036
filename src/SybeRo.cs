/*
 * Reads one image file into an in-memory stream, decodes it, scales it so its longer side is at
 * most 2400 pixels, and runs the user-profile OCR engine on it. Run sets the shared stage field
 * before each step, and Main turns any exception into exit code 1 with that stage as prefix. The
 * Wait helpers block on Windows Runtime operations by polling their status. Output is one JSON
 * object with the text, page count and recognizer language tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

class SybeRo
{
    static string stage = "başlatma";

    [STAThread]
    static int Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so the JSON output starts directly and non-ASCII
        // letters print intact.
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            // Any argument count other than one fails with exit code 1, reported under the initial
            // stage.
            if (args.Length != 1) throw new Exception("Bir dosya seçin.");
            Run(args[0]);
            return 0;
        } catch (Exception e) {
            Console.Error.WriteLine(stage + ": " + e.Message);
            return 1;
        }
    }

    static void Run(string filename)
    {
        stage = "OCR motoru";
        // Returns null when none of the user's profile languages has recognition support.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine == null) throw new Exception("Windows OCR dil paketi bulunamadı. Windows dil ayarlarına Türkçe veya İngilizce OCR paketi ekleyin.");

        stage = "Dosya okuma";
        var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0))) {
            writer.WriteBytes(File.ReadAllBytes(Path.GetFullPath(filename)));
            Wait(writer.StoreAsync());
            // Detaching lets the writer be disposed without closing the memory stream the decoder
            // reads next.
            writer.DetachStream();
        }
        // Rewinds so the decoder starts at the first byte of the image.
        stream.Seek(0);

        var pages = new List<string>();
        pages.Add(Read(stream, engine));
        stream.Dispose();
        // Only one page is ever added, so text is that page's text and pages is 1.
        string text = string.Join("\n\n", pages);
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        Console.WriteLine(ser.Serialize(new { text = text, pages = pages.Count, language = engine.RecognizerLanguage.LanguageTag }));
    }

    /// <summary>
    /// Polls every 10 ms until the operation leaves Started; an error status is rethrown as its
    /// exception.
    /// </summary>
    static T Wait<T>(IAsyncOperation<T> op)
    {
        while (op.Status == AsyncStatus.Started) Thread.Sleep(10);
        if (op.Status == AsyncStatus.Error) throw op.ErrorCode;
        T result = op.GetResults();
        op.Close();
        return result;
    }

    static void WaitAction(IAsyncAction op)
    {
        while (op.Status == AsyncStatus.Started) Thread.Sleep(10);
        if (op.Status == AsyncStatus.Error) throw op.ErrorCode;
        op.GetResults();
        op.Close();
    }

    static string Read(IRandomAccessStream stream, OcrEngine engine)
    {
        // Stage is not updated here, so decode and recognition errors are reported under the
        // file-reading step.
        var decoder = Wait(BitmapDecoder.CreateAsync(stream));
        // A 4800x3000 image gets scale 0.5 and becomes 2400x1500; images already within 2400 keep
        // scale 1.0.
        double scale = Math.Min(1.0, 2400.0 / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new BitmapTransform {
            ScaledWidth = (uint)(decoder.PixelWidth * scale),
            ScaledHeight = (uint)(decoder.PixelHeight * scale)
        };
        using (var bitmap = Wait(decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage))) {
            var result = Wait(engine.RecognizeAsync(bitmap));
            var lines = new List<string>();
            foreach (var line in result.Lines) {
                var words = new List<string>();
                foreach (var word in line.Words) words.Add(word.Text);
                // Words are joined by single spaces within a line, and lines by newlines.
                lines.Add(string.Join(" ", words));
            }
            return string.Join("\n", lines);
        }
    }
}
