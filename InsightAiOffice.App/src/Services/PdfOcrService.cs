/*
 * Recognizes text in rendered PDF page images with the built-in Windows OCR engine, with no
 * bundled models. Callers can check IsSupported, create an engine once with CreateEngine, then
 * pass it with each page to RecognizeAsync. A page is first downscaled if too large, then
 * round-tripped through an in-memory PNG so the WPF bitmap can be decoded as a WinRT
 * SoftwareBitmap. Recognized lines are joined with newlines, and word spacing depends on whether
 * the engine is Japanese.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
// Both imaging stacks name these types: the frame is WPF's, the decoder WinRT's.
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;

namespace InsightAiOffice.App.Services
{
    /// <summary>
    /// PDF ページ画像の OCR（スキャン PDF のテキスト化）。
    /// Windows.Media.Ocr（追加 SDK・学習データの同梱なし）でオフライン認識する。
    /// 日本語認識エンジンがあればそれを使う。
    /// </summary>
    public static class PdfOcrService
    {
        /// <summary>OCR が利用可能（認識言語の認識エンジンが1つ以上ある）</summary>
        public static bool IsSupported
        {
            // Any exception while querying the installed languages is reported as unsupported
            // rather than thrown.
            get { try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; } catch { return false; } }
        }

        /// <summary>
        /// 日本語の認識エンジンを作る（日本語エンジンがなければ既定のプロファイル言語にフォールバック）。
        /// 作れない場合は null を返す。
        /// </summary>
        public static OcrEngine CreateEngine()
        {
            try
            {
                // Matches any tag beginning with "ja", such as "ja" or "ja-JP", taking the first
                // one listed.
                var ja = OcrEngine.AvailableRecognizerLanguages
                    .FirstOrDefault(l => l.LanguageTag.StartsWith("ja", System.StringComparison.OrdinalIgnoreCase));
                var engine = ja != null ? OcrEngine.TryCreateFromLanguage(ja) : null;
                // The profile-language fallback can itself return null, so callers must null-check
                // before calling RecognizeAsync.
                return engine ?? OcrEngine.TryCreateFromUserProfileLanguages();
            }
            catch { return null; }
        }

        /// <summary>
        /// ページ画像から文字を認識する（行間は改行、日本語は語間スペースを除去）。
        /// 認識できなければ空文字。
        /// </summary>
        public static async Task<string> RecognizeAsync(BitmapSource page, OcrEngine engine)
        {
            // 上限（OcrEngine.MaxImageDimension）を超える画像は縮小してから認識する
            page = EnsureWithinOcrLimit(page);
            // PNG encoding is the bridge between the WPF and WinRT imaging types.
            using var ms = new MemoryStream();
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(page));
            enc.Save(ms);
            // Rewinding is needed because Save leaves the position at the end, where the decoder
            // would find no data.
            ms.Position = 0;
            using var stream = ms.AsRandomAccessStream();

            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Bgra8/Premultiplied の SoftwareBitmap に変換して認識する
            using var src = await decoder.GetSoftwareBitmapAsync();
            using var bitmap = SoftwareBitmap.Convert(src, BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied);
            var result = await engine.RecognizeAsync(bitmap);

            // Japanese text is not space-separated, so its words are concatenated directly; other
            // languages get single spaces between words.
            bool isJa = engine.RecognizerLanguage.LanguageTag
                .StartsWith("ja", System.StringComparison.OrdinalIgnoreCase);
            var lines = result.Lines.Select(line => isJa
                ? string.Concat(line.Words.Select(w => w.Text))
                : string.Join(" ", line.Words.Select(w => w.Text)));
            // With no recognized lines, this returns an empty string.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// 最長辺が OCR の画像上限を超える画像を縮小する
        /// （超えない場合はそのまま）。上限超過による失敗を防ぐ。
        /// </summary>
        private static BitmapSource EnsureWithinOcrLimit(BitmapSource source)
        {
            double max = OcrEngine.MaxImageDimension;
            int longest = System.Math.Max(source.PixelWidth, source.PixelHeight);
            if (longest <= max) return source;

            // An image whose longest side is twice the limit gets scale 0.5, halving both sides
            // and keeping the aspect ratio.
            double scale = max / longest;
            var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            // Freezing makes the scaled bitmap immutable, so it can be used across threads after
            // the awaits in RecognizeAsync.
            scaled.Freeze();
            return scaled;
        }
    }
}
