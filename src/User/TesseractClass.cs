/*
 * Detects an image's page orientation with Tesseract and records it in the cache under "angle":
 * empty while running, the rotation in degrees on success, or 999 on failure. It calls
 * Http2Web.UpDirZip with the DLL name first, then does the work synchronously on the UI
 * dispatcher, returning early with the angle still empty when Data.GetPicAutoAngle is false.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Newtonsoft.Json;
using Tesseract;

namespace evridor.User {
 internal class TesseractClass {
  public static void GetOrientation(string jpgFilePathName) {
   Http2Web.UpDirZip("Tesseract.dll");
   Cache.UpdateContent("angle", "");
   Application.Current.Dispatcher.Invoke(new Action(() => {
    Tesseract.TesseractEngine engine = null;
    System.Drawing.Bitmap bitmap = null;
    Tesseract.Page page = null;
    try {
     if (!Data.GetPicAutoAngle()) {
      return;
     }

     engine = new Tesseract.TesseractEngine("tessdata", "melvito_hb_new", Tesseract.EngineMode.Default);
     // The Bitmap copy lets the file handle close as soon as the using block ends.
     using (var image = System.Drawing.Image.FromFile(jpgFilePathName)) bitmap = new System.Drawing.Bitmap(image);
     page = engine.Process(bitmap);
     int rotate;
     float confidence;
     page.DetectBestOrientation(out rotate, out confidence);
     page.Dispose();
     engine.Dispose();
     bitmap.Dispose();
     // Swaps 90 and 270 before storing the angle, while 0 and 180 pass through unchanged.
     if (rotate == 90) {
      rotate = 270;
     }
     else if (rotate == 270) {
      rotate = 90;
     }
     Cache.UpdateContent("angle", rotate.ToString());
    }
    catch (System.Exception e) {
     Min.WriteLog(Min.GetErrLog(jpgFilePathName, e));
     page?.Dispose();
     engine?.Dispose();
     bitmap?.Dispose();
     Cache.UpdateContent("angle", "999");
    }
   }));
  }
 }
}
