/*
 * The static constructor loads Magick.NET before System.Drawing and points Data.siteurl and
 * Data.otherLoginurl at EVRIDOR_SITEURL, or at local port 9 when it is unset. Use() is empty, and
 * calling it from each test constructor is enough to run the static constructor once. Parallel
 * runs are off because tests share these statics and Cache.
 */
using System;
using evridor.User;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evridor.Tests
{
    /// <summary>
    /// 测试共用：网站指向本机的替身服务器（EVRIDOR_SITEURL），没有时指向一个不监听的本机端口
    /// </summary>
    internal static class TestSite
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("EVRIDOR_SITEURL") ?? "http://127.0.0.1:9/";

        static TestSite()
        {
            // Mono下Magick.NET的原生库要先于libgdiplus（System.Drawing）载入，否则两份GLib冲突而崩溃
            new ImageMagick.MagickImage(ImageMagick.MagickColors.White, 1, 1).Dispose();
            Data.siteurl = Url;
            Data.otherLoginurl = Url;
        }

        public static void Use()
        {
        }
    }
}
