// 替身：Tesseract OCR 引擎（真正的 Tesseract 包在 NuGet 上取不到）。
// 与真引擎一样，<datapath>/<language>.traineddata 不存在时构造引擎即抛异常；
// 存在时不做文字识别，方向检测一律报告 0 度。
using System;
using System.Drawing;
using System.IO;

namespace Tesseract
{
    public enum EngineMode
    {
        TesseractOnly,
        LstmOnly,
        TesseractAndLstm,
        Default
    }

    public class TesseractEngine : IDisposable
    {
        public TesseractEngine(string datapath, string language, EngineMode engineMode)
        {
            var trainedData = Path.Combine(datapath, language + ".traineddata");
            if (!File.Exists(trainedData))
            {
                throw new TesseractException("Failed to initialise tesseract engine: " + trainedData + " not found");
            }
        }

        public Page Process(Bitmap image)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }
            return new Page();
        }

        /// <summary>
        /// Releases nothing here, whereas the real engine frees its native Tesseract handle on
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Page : IDisposable
    {
        public void DetectBestOrientation(out int orientation, out float confidence)
        {
            orientation = 0;
            confidence = 0f;
        }

        public void Dispose()
        {
        }
    }

    public class TesseractException : Exception
    {
        public TesseractException(string message) : base(message)
        {
        }
    }
}
