/*
 * Data-only holder with float X and Y, int W and H, a nullable Deg and float TimesW and TimesH; it
 * has no logic.
 */
namespace evridor.User
{
    /// <summary>
    /// 识别结果中的印章/图片区域
    /// </summary>
    internal class Figure
    {
        public float X { get; set; }
        public float Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
        public int? Deg { get; set; }
        public float TimesW { get; set; }
        public float TimesH { get; set; }
    }
}
