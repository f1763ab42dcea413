// 替身：WIA 扫描仪设备（真设备与其 COM 组件在此处不可得）。
// 采集图像时总是报告没有连接扫描仪（WIA_S_NO_DEVICE_AVAILABLE），调用方据此提示用户。
using System.Runtime.InteropServices;

namespace WIA
{
    public enum WiaDeviceType
    {
        UnspecifiedDeviceType = 0,
        ScannerDeviceType = 1,
        CameraDeviceType = 2,
        VideoDeviceType = 3
    }

    public enum WiaImageIntent
    {
        UnspecifiedIntent = 0,
        ColorIntent = 1,
        GrayscaleIntent = 2,
        TextIntent = 4
    }

    public enum WiaImageBias
    {
        MinimizeSize = 65536,
        MaximizeQuality = 131072
    }

    public static class FormatID
    {
        public const string wiaFormatJPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
    }

    public class ImageFile
    {
        /// <summary>
        /// Saving always throws the same COM error here, whereas WIA's ImageFile.SaveFile writes
        /// the scanned image to filename.
        /// </summary>
        public void SaveFile(string filename)
        {
            throw new COMException("Exception from HRESULT: 0x80210015", unchecked((int)0x80210015));
        }
    }

    public class CommonDialogClass
    {
        public ImageFile ShowAcquireImage(WiaDeviceType deviceType, WiaImageIntent intent, WiaImageBias bias,
            string formatId, bool alwaysSelectDevice, bool useCommonUI, bool cancelError)
        {
            throw new COMException("未连接扫描仪 (Exception from HRESULT: 0x80210015)", unchecked((int)0x80210015));
        }
    }
}
