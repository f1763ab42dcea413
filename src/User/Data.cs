/*
 * Central static store of paths, URLs, limits and user/session values for the application, plus
 * the logic that picks writable folders and reads and writes two JSON files. Static fields are
 * initialized in textual order, so `configname` must exist before `GetConfig` reads `config.json`,
 * and `sheetname`, `winTitle`, `loadingpic` and `servername` only work after `dictConfig` is
 * filled. Most per-user values are read through `Cache` first, and fall back to the
 * `jmconfig.data` file through `Readjson` when the cache is empty. Folder resolution is layered:
 * `JmOcrSavePath` probes candidate roots, `MyDocPath` caches its data folder, and
 * `JmOcrResultSaveFile` and `OcrSavePath` build on those. Several paths create folders or files as
 * a side effect of being read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace evridor.User
{
    internal class Data
    {
        /// <summary>
        /// Folder holding the running assembly; `config.json`, `face.png` and the `loginweb` helper
        /// are all resolved against it.
        /// </summary>
        public static string ExePath = Path.GetDirectoryName(typeof(Data).Assembly.Location);
        public static string configname = Path.Combine(ExePath, "config.json");
        public static string AutoUpdater = "AutoUpdater.exe";
        public static string UpUrl = "https://soft.example/dll/";
        public static string Upname = "evridor_setup.exe";
        public static string opnefileName = "jm_ocr_auto.exe";
        public static string siteurl = "https://it.example/";
        public static string ossurl = "http://oss.example/";
        public static string otherLoginurl = siteurl;

        /// <summary>
        /// Runs during type initialization. If `config.json` is missing or unparsable,
        /// `ReadConfigjsonArr` starts the updater and ends the process before any later field is
        /// set.
        /// </summary>
        public static Dictionary<string, string> dictConfig = GetConfig();

        /// <summary>
        /// Every requested key is present in `dictConfig`, so this indexer does not throw, but the
        /// value is null when `config.json` lacks the key.
        /// </summary>
        public static string sheetname = dictConfig["sheetname"];
        public static string winTitle = dictConfig["exetitle"];
        public static string loadingpic = dictConfig["loadingpng"];
        public static string Value = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Data).Assembly.Location).FileVersion;
        public static string ocrpcdir =  siteurl+ "user/lib/";
        public static string excelphpfile = ocrpcdir + "OcrPcXslxJson.NPOI.php";
        public static string redphpfile = ocrpcdir + "ocrPcReduction.php";
        public static string textphpfile = ocrpcdir + "OcrPcText.php";
        public static string cardphpfile = ocrpcdir + "OcrPcCard.NPOI.php";
        public static string mfphpfile = ocrpcdir + "ocrpcmf.php";
        public static string sign_CS = siteurl+ "user/lib/alisdk/oss/php/sign_CS_mkey.php";
        public static string objectName = "ocrdir/";
        public static string company = "示例软件有限公司";
        public static string getcookieurl = siteurl+ "user/pcapp/login.loading.php";
        public static string userAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64; CSPC; evridor.exe)";
        public static string HbFolderName = "hbfile";
        /// <summary>
        /// Despite the field name, this holds the per-user local application data folder.
        /// `JmOcrSavePath` tries it first and `IsDirectoryWriteLine` tests it differently from
        /// other folders.
        /// </summary>
        public static string MyDocuments = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static string DesktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        public static string OcrSaveDirName = $"evridorcn";
        public static string SqliteSaveDirName = $"jm189cnOcrData";
        public static string sourceFacePng = Path.Combine(ExePath, "face.png");
        public static string loginExe = Path.Combine(ExePath, "loginweb", "GeckoFX.exe");
        public static int MaxPageVip = 100;
        public static int MaxPage = 200;
        public static int Mfpicwh = 3300;
        public static int picMax = 3300;
        public static double MinPb = 5;
        public static double MaxPb = 38;

        public static string jianch = "示例";
        public static string getcookie = "getcookie";         


        public static string servername = dictConfig["servername"];
        public static string PName = Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().GetName().Name);

        public static int cutAuto = 1900;
        public static int maxhbint = 20;
        public static int maxJpgZip = 2800;

       /// <summary>
       /// Calling `MyDocPath` here makes type initialization probe and create the save folders.
       /// This field must stay after `PName`, which is used in the file name.
       /// </summary>
       public static string ocrStatus_FilePath = Path.Combine(MyDocPath(), $"ocrStatus_{PName}.json");
       public static string moneyurl = ConcatenateUrl(siteurl,
                $"/user/publicClass/moneylist.json");
        public static string dowmcounturl = ConcatenateUrl(siteurl,
                $"/a/soft/tg.html?PName={PName}");
        public static string Jiegou_FilePath = Path.Combine(MyDocPath(), "jiegou_name.txt");


        public static string SetFaceName(string ieface = "")
        {
            // An empty argument means "use the cached face name", and an empty cache value falls
            // back to a name built from `sheetname`.
            if (ieface == "")
            {
                ieface = Cache.GetCache("ieface");
            }

            if (ieface == "")
            {
                ieface = $"ocr_{sheetname}face";
            }

            var faceValue = Http2Web.RemoveAllChineseAndSymbol(ieface);
            // Keeps at most the last 10 characters of the cleaned name; `Math.Max` stops shorter
            // names from giving a negative start. For a 14-character value, it starts at index 4
            // and keeps indices 4 to 13.
            faceValue = faceValue.Substring(Math.Max(0, faceValue.Length - 10)) + ".png";
            return Path.Combine(MyDocPath(), "face", faceValue);
        }

        public static string Sjint()
        {
            // Produces a 10-digit month-to-second stamp followed by a 3-digit number from 100 to
            // 998, since `Next` excludes its upper bound. Two calls in the same second can
            // collide.
            return DateTime.Now.ToString("MMddHHmmss") + new Random().Next(100, 999);
        }

        public static int DataStingToint(string varue)
        {
            int to = 0;
            if (varue != "" && varue != null)
            {
                // Parses as a double so decimal strings are accepted, then the cast truncates
                // toward zero: "12.9" gives 12 and "-3.7" gives -3. Null, empty and non-numeric
                // text give 0.
                if (double.TryParse(varue, out double _))
                {
                    to = (int)double.Parse(varue);
                }
            }

            return to;
        }

        public static int Rank()
        {
            string srank = Cache.GetCache("rank");
            // A cached rank shorter than two characters counts as missing, including a
            // single-digit value, and is re-read from `jmconfig.data`.
            if (srank.Length < 2)
            {
                srank = Readjson("rank");
            }

            return DataStingToint(srank);
        }

        public static int Money()
        {
            return DataStingToint(Cache.GetCache("money"));
        }
        public static string Mkey()
        {
            return Cache.GetCache("mkey");
        }
        public static string Cookie()
        {
            string value = Cache.GetCache("cookie");
            // When the cached cookie fails `GetCookie.IsCookie`, the stored cookie in
            // `jmconfig.data` is used instead, even if that one is empty.
            if (!GetCookie.IsCookie(value))
            {
                value = Readjson("cookie");
            }

            return value;
        }
        public static string Uname()
        {
            return Cache.GetCache("uname");
        }
        //mid
        public static string Mid()
        {
            string value = "";
            // Only a cookie longer than 5 characters is searched, and the id is the text between
            // "UserID=" and the next ";".
            if (Cookie().Length > 5)
            {
                value = Http2Web.GetValue(Cookie(), "UserID=", ";");
            }

            return value;
        }
        public static string Url()
        {
            return Cache.GetCache("djurl");
        }

        public static string Rankinfo()
        {
            return Cache.GetCache("rankinfo");
        }


        public static string Picpathname()
        {
            return Cache.GetCache("picpathname");
        }

        public static string LanguageText()
        {
            return Cache.GetCache("LanguageText");
        }

        public static string OcrSavePath()
        {
            var ocrsavedir = Cache.GetCache("OcrSavePath");
            // A cached save path wins outright, so the folder checks and creation below run only
            // the first time per cache lifetime.
            if (ocrsavedir != null && ocrsavedir != "")
            {
                return ocrsavedir;
            }
            string jm189cndir = "";
            // Checking that the file exists first avoids `Readjson`'s side effect of creating a
            // default `jmconfig.data` when it is missing.
            if (File.Exists(SetJmconfigFileName()))
            {
                jm189cndir = Readjson("OcrSavePath");
            }
            if (jm189cndir == "")
            {
                jm189cndir = Jm189cnFile();
            }

            string savepath;
            // A chosen folder containing "beldarex" is used as is. Any other root gets the
            // `evridorcn` subfolder, so "D:\jmkjdata" becomes "D:\jmkjdata\evridorcn".
            if (!jm189cndir.Contains("beldarex"))
            {
                savepath = Path.Combine(jm189cndir, OcrSaveDirName);
            }
            else
            {
                savepath = jm189cndir;
            }

            Pic.CreateFolder(savepath);
            Cache.UpdateContent("OcrSavePath", savepath);

            return savepath;
        }

        public static string HbFile()
        {
            // The merge folder always sits under the current `OcrSavePath`, so it moves if that
            // path changes.
            var hbdir = Path.Combine(OcrSavePath(), HbFolderName);
            Pic.CreateFolder(hbdir);
            return hbdir;
        }
        public static string HbFileLShi()
        {
            var hbdirls = Path.Combine(HbFile(), "lingshi");
            Pic.CreateFolder(hbdirls);
            return hbdirls;
        }

        public static string HbName()
        {
            // Combines the sheet name with a 14-digit local timestamp, so names are unique only
            // per second.
            return sheetname + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
        }
        public static string Pdf2FlilePath()
        {
            var pdf2ocrpath = Cache.GetCache("JpgFilePath");
            string pdf2ocrfinalpath;
            // A cached folder is reused; otherwise it defaults to `Pdf2Jpg` under `OcrSavePath`.
            // Either way the result is cached and created.
            if (pdf2ocrpath != null && pdf2ocrpath != "")
            {
                pdf2ocrfinalpath = pdf2ocrpath;
            }
            else
            {
                pdf2ocrfinalpath = Path.Combine(OcrSavePath(), "Pdf2Jpg");
            }

            Cache.UpdateContent("JpgFilePath", pdf2ocrfinalpath);

            Pic.CreateFolder(pdf2ocrfinalpath);
            return pdf2ocrfinalpath;
        }

        public static string JmOcrFile()
        {
            // These three accessors rely on `JmOcrResultSaveFile` returning its three-element
            // array: JPEG folder, its "lingshi" subfolder, then the OCR save root.
            return JmOcrResultSaveFile()[0];
        }

        public static string JmOcrFileLs()
        {
            return JmOcrResultSaveFile()[1];
        }

        public static string Jm189cnFile()
        {
            return JmOcrResultSaveFile()[2];
        }

        public static string[] JmOcrSavePath()
        {
            var tindir = "jmkjdata";
            try
            {
                // Fixed-drive candidates are tried only after the local application data folder
                // and the desktop fail the write test.
                string dirPath = Path.Combine("d:\\", tindir);
                string dirPathE = Path.Combine("e:\\", tindir);
                var dirPathF = Path.Combine("f:\\", tindir);
                var dirPathG = Path.Combine("g:\\", tindir);
                string savedirpath = Path.Combine(MyDocuments, SqliteSaveDirName);

                string savedirpath2 = Path.Combine(DesktopDirectory, SqliteSaveDirName);
                string savedirpath3 = Path.Combine(dirPath, SqliteSaveDirName);
                string savedirpath4 = Path.Combine(dirPathE, SqliteSaveDirName);
                var savedirpathF = Path.Combine(dirPathF, SqliteSaveDirName);
                var savedirpathG = Path.Combine(dirPathG, SqliteSaveDirName);
                // Each candidate is tested in order and the first writable one wins. The result is
                // { data subfolder, root }, so `MyDocPath` uses index 0 and `JmOcrResultSaveFile`
                // uses index 1.
                if (IsDirectoryWriteLine(MyDocuments))
                {
                    Pic.CreateFolder(savedirpath);
                    return new[] {savedirpath, MyDocuments};
                }

                if (IsDirectoryWriteLine(DesktopDirectory))
                {
                    Pic.CreateFolder(savedirpath2);
                    return new[] {savedirpath2, DesktopDirectory};
                }

                if (IsDirectoryWriteLine(dirPath))
                {
                    Pic.CreateFolder(savedirpath3);
                    return new[] {savedirpath3, dirPath};
                }

                if (IsDirectoryWriteLine(dirPathE))
                {
                    Pic.CreateFolder(savedirpath4);
                    return new[] {savedirpath4, dirPathE};
                }

                if (IsDirectoryWriteLine(dirPathF))
                {
                    Pic.CreateFolder(savedirpathF);
                    return new[] {savedirpathF, dirPathF};
                }

                if (IsDirectoryWriteLine(dirPathG))
                {
                    Pic.CreateFolder(savedirpathG);
                    return new[] {savedirpathG, dirPathG};
                }

                // No candidate passed. The failure is reported under code "8899", the user is
                // told, and the process ends.
                Http2Web.ErrLogPost("8899", "创建OCR文件保存文件夹失败");
                Min.InfoMsn("创建OCR文件保存文件夹失败，程序没找到有写入权限的磁盘，或联系" + sheetname + "解决！");

                Environment.Exit(0);
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("JmOcrSavePath_ex:" + ex);
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
                return null;
            }
        }

        public static bool IsDirectoryWriteLine(string direcory)
        {
            // The probe file is named like the source image and is deleted again by `IsJpgWrite`
            // on success.
            var facepngTarget = Path.Combine(direcory, "face.png");

            // The folder is created before it is tested, so probing a drive leaves a "jmkjdata"
            // folder behind even when the drive later fails the test.
            Pic.CreateFolder(direcory);


            // Every folder other than the local application data folder must first accept a
            // full-control rule for the current user, then pass a real copy-and-convert test.
            if (direcory != MyDocuments)
            {
                if (SetFileRole(direcory))
                {
                 

                    return IsJpgWrite(facepngTarget);
                }
                else
                {
                    return false;
                }
            }


            // The local application data folder only gets the copy test when `face.png` ships with
            // the program and no probe copy already exists; otherwise an existing folder counts as
            // writable.
            if (!Directory.Exists(direcory))
            {
                return false;
            }


            try
            {
                if (File.Exists(sourceFacePng) && !File.Exists(facepngTarget))
                {
                
                    return IsJpgWrite(facepngTarget);
                }


                return true;
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(direcory + "无写权限", ex));
                return false;
            }
        }

        public static bool IsJpgWrite(string targetFacePng)
        {
            int apngstate = 0;
            int apngExist = 0;
            Image image = null;

            try
            {
                // A copy result of 0 is read as a failed write.
                apngstate = Pic.CopyFile(sourceFacePng, targetFacePng, false);
                if (apngstate == 0)
                {
                    return false;
                }
         

                // Decoding the copy and saving a JPEG next to it proves the folder allows reading
                // back and writing a second file, not just one copy.
                image = Image.FromFile(targetFacePng);
                image.Save(targetFacePng + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                image.Dispose();
                image = null;


                // Both probe files are removed, and a failed delete of the copy also counts as not
                // writable.
                if (File.Exists(targetFacePng))
                {
                    apngExist = Pic.DeleteFile(targetFacePng);
                    if (apngExist == 0)
                    {
                        return false;
                    }
                    Pic.DeleteFile(targetFacePng + ".jpg");
                    return true;
                }


                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static bool WriteTextBool(string dirPath)
        {
            try
            {
                // Creates a randomly named file with a one-byte buffer and `DeleteOnClose`, so it
                // disappears when disposed. Success of the create alone is the result.
                using (File.Create(
                    Path.Combine(dirPath, Path.GetRandomFileName()),
                    1,
                    FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch
            {
                return false;
            }
        }


        public static void SetJsonFile(bool shouldCreate=false)
        {
            // 定义 V 和 DKZSVersion 的默认值
            int V = 0;
            // These defaults become the starting content of a fresh `jmconfig.data`.
            string DKZSVersion = "";

            // `Jm189cnFile` is resolved first, which may probe and create folders, and its root
            // becomes `FileRoot` in the new file.
            string temp_file = Jm189cnFile();
            string jsonfilename = SetJmconfigFileName();

            try
            {
                // 检查jsonfilename是否存在或者是否应该创建文件
                if (!File.Exists(jsonfilename) || shouldCreate)
                {
                    // 定义数据结构
                    var data = new 
                    {
                        V,
                        FileRoot = temp_file,
                        DKZSVersion,
                        Value
                    };

                    // 将数据结构转换为JSON
                    string json = JsonConvert.SerializeObject(data);

                    // The default serializer writes one unindented line: `V`, `FileRoot`,
                    // `DKZSVersion` and `Value` (the assembly file version).
                    File.WriteAllText(jsonfilename, json);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("设置 JSON 文件时出现异常：" + ex.Message);
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        public static bool UpJmconfig(string key, string v, string jsonfilename = "")
        {
            if (jsonfilename == "")
            {
                jsonfilename = SetJmconfigFileName();
            }
            
            try
            {
         
                // Rooted paths are stored in full, normalized form without a trailing separator,
                // so "D:\data\" is saved as "D:\data". Other values are stored as given.
                string normalizedPath = NormalizePathIfNeeded(v);
                if (!File.Exists(jsonfilename))
                {
                    // Creates the default `jmconfig.data` first, so a key can be set even before
                    // any file exists.
                    SetJsonFile(false);
                }

                string myJsonString = File.ReadAllText(jsonfilename);

                // The content must be a JSON object for the key assignment below; anything else
                // throws and the method returns false.
                dynamic jsontoString = JsonConvert.DeserializeObject(myJsonString);

                jsontoString[key] = normalizedPath;
                string newJsonString = JsonConvert.SerializeObject(jsontoString, Formatting.Indented);


                // Indented output with line breaks removed keeps the file on one line while
                // leaving the indentation spaces in place.
                newJsonString = newJsonString.Replace("\r", "").Replace("\n", "");

                File.WriteAllText(jsonfilename, newJsonString);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(key + " |v:" + v + " |UpJmconfig_ex:" + ex);
                Min.WriteLog(Min.GetErrLog(key + " |v:" + v + " |UpJmconfig_ex:", ex));
                return false;
            }
        }

        public static void AddElementToJsonFile(string key, string value, bool isup=true)
        {
            try
            {
                string path = SetJmconfigFileName();
                string jsonContent = File.ReadAllText(path);
                JObject jsonObject = JObject.Parse(jsonContent);

                // A missing key is added with the raw value and the whole object is rewritten as
                // indented, multi-line JSON.
                if (jsonObject[key] == null)
                {
                    jsonObject.Add(key, value);
                    string updatedJsonContent = jsonObject.ToString();
                    File.WriteAllText(path, updatedJsonContent);
                }
                else
                    if (jsonObject[key] != null && isup)
                    {
                        // An existing key is overwritten only when `isup` is true, through
                        // `UpJmconfig`, which normalizes path values.
                        UpJmconfig(key, value);
                    }
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }


        public static string SetJmconfigFileName(string jsondata = "jmconfig.data")
        {
            // The folder is ensured on every call, so callers can write to the returned path
            // directly.
            Pic.CreateFolder(MyDocPath());
            return Path.Combine(MyDocPath(), jsondata);
        }

        public static string Readjson(string key)
        {
            string jsonfilename = SetJmconfigFileName();

            string value = "";
            // A missing file is created with defaults, and every key reads as empty on that call.
            if (!File.Exists(jsonfilename))
            {
                SetJsonFile();
                return "";
            }


            using (StreamReader file = File.OpenText(jsonfilename))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                try
                {
                    var o2 = (JObject) JToken.ReadFrom(reader);
                    if (o2[key] == null) return "";
                    // Path values are normalized the same way as `UpJmconfig` writes them.
                    value = NormalizePathIfNeeded(o2[key].ToString());
                    // An invalid or absent save folder only triggers a warning; the value is still
                    // returned to the caller.
                    if (key == "OcrSavePath")
                    {
                        if (!IsPath(value) || !Directory.Exists(value))
                        {
                            Console.WriteLine("Readjson路径非法：" + value);
                            Min.WriteLog("Readjson路径非法：" + value);
                            Min.InfoMsn("非法路径，请更换！");
                        }
                    }

                    // Closing explicitly and forcing a collection releases the file before later
                    // code may rewrite it.
                    file.Close();
                    reader.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Readjson_ex：" + ex);
                    file.Close();
                    reader.Close(); //C#关闭流
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    // Unreadable JSON is treated as corrupt: the handles are closed so the file
                    // can be deleted, then a fresh default file is written and an empty string
                    // returned.
                    Pic.DeleteFile(jsonfilename);
                    SetJsonFile(true);
                    Min.WriteLog(Min.GetErrLog(key + " | " + jsonfilename, ex));
                    return "";
                }
            }

            
            return value;
        }


        public static void UpdateMoney(string TabItemName, int Rank, string format = "xlsx")
        {
        }


        public static bool SetFileRole(string foldPath)
        {
            bool isbool = true;
            try
            {
                // A new security descriptor holds one allow rule giving the current user name full
                // control, inherited by subfolders and files.
                System.Security.AccessControl.DirectorySecurity security =
                    new System.Security.AccessControl.DirectorySecurity();
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Environment.UserName,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
                // Applying the rule can fail on drives or folders the user cannot administer; that
                // failure is what makes `IsDirectoryWriteLine` reject the folder.
                Directory.SetAccessControl(foldPath, security);
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(foldPath, ex));
                isbool = false;
            }

            return isbool;
        }


        public static string[] JmOcrResultSaveFile()
        {
            //OCR识别后，OCR结果保存文件夹
            string pdfjpg;
            string ocrSavejpg;
            string ocrSaveFolder=null;
            string[] value = null;
            try
            {
                // Each of the three folders prefers its cached value and otherwise falls back to a
                // default, so the probe in `JmOcrSavePath` runs only when "ocrsave" is not cached.
                string jpg = Cache.GetCache("jpgsave");
                if (jpg != null && jpg != "")
                {
                    pdfjpg = jpg;
                }
                else
                {
                    pdfjpg = Path.Combine(MyDocPath(), "JmOcrFile");
                }

                //OCR处理的文件保存目录的子目录
                string jpglssave = Cache.GetCache("jpgsavels");
                if (jpglssave != null && jpglssave != "")
                {
                    ocrSavejpg = jpglssave;
                }
                else
                {
                    ocrSavejpg = Path.Combine(MyDocPath(), "JmOcrFile", "lingshi");
                }

                //OCR处理的文件保存目录
                string ocrSave = Cache.GetCache("ocrsave");
                if (ocrSave != null && ocrSave != "")
                {
                    ocrSaveFolder = ocrSave;
                }
                else
                {
                    // Index 1 is the root that passed the write test, such as "D:\jmkjdata", not
                    // its data subfolder.
                    ocrSaveFolder = JmOcrSavePath()[1];
                }

                // An invalid path only warns; the method still caches it and tries to create it.
                if (!IsPath(ocrSaveFolder) || !Directory.Exists(ocrSaveFolder))
                {
                    Console.WriteLine("JmOcrResultSaveFile路径非法：" + ocrSaveFolder);
                    Min.WriteLog("JmOcrResultSaveFile路径非法：" + ocrSaveFolder);
                    Min.InfoMsn("非法路径，请更换！");
                }

                // Caching all three values fixes the folders for later calls until the cache
                // entries change.
                Cache.UpdateContent(@"jpgsave", pdfjpg);
                Cache.UpdateContent(@"jpgsavels", ocrSavejpg);
                Cache.UpdateContent(@"ocrsave", ocrSaveFolder);

                value = new[] {pdfjpg, ocrSavejpg, ocrSaveFolder};
                Pic.CreateFolder(pdfjpg);
                Pic.CreateFolder(ocrSavejpg);
                Pic.CreateFolder(ocrSaveFolder);
            }
            catch (Exception ex)
            {
                Console.WriteLine("JmOcrResultSaveFile_ex:" + ex);
                Min.WriteLog(Min.GetErrLog("", ex));
            }

            // Null is returned when any step throws, which makes the indexing accessors above
            // throw in turn.
            return value;
        }

        public static string MyDocPath()
        {
            // The first call probes drives through `JmOcrSavePath`; later calls return the cached
            // folder, for example the `jm189cnOcrData` folder under local application data.
            var mypath = Cache.GetCache("MyDocPath");
            if (mypath != null && mypath != "")
            {
                return mypath;
            }
            mypath= JmOcrSavePath()[0];
            Pic.CreateFolder(mypath);
            Cache.UpdateContent("MyDocPath", mypath);
            return JmOcrSavePath()[0];
        }


        public static string ReadConfigjsonV(string key)
        {
            string value = "";
            // Unlike `ReadConfigjsonArr`, a missing `config.json` here just yields an empty
            // string.
            if (!File.Exists(configname))
            {
                return "";
            }


            using (StreamReader file = File.OpenText(configname))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                try
                {
                    var o2 = (JObject) JToken.ReadFrom(reader);
                    // A missing key returns early; the `using` blocks still dispose the reader and
                    // file.
                    if (o2[key] == null) return "";
                    value = o2[key].ToString();
                    file.Close();
                    reader.Close();
                }
                catch (Exception ex)
                {
                    file.Close();
                    reader.Close(); //C#关闭流
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // A parse failure deletes `config.json`, so the next `ReadConfigjsonArr` call
                    // will start the updater and exit.
                    Pic.DeleteFile(configname);
                    Min.WriteLog(Min.GetErrLog(configname, ex));
                    return "";
                }
            }

            return value;
        }


        public static Dictionary<string, string> ReadConfigjsonArr(string[] keys)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(configname))
            {
                // Without `config.json` the program cannot set its static fields, so it starts the
                // updater to fetch the file and ends the process.
                Min.DownloadNewFile(AutoUpdater, configname, "true");
                Environment.Exit(0);
                return values;
            }

            using (StreamReader file = File.OpenText(configname))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                try
                {
                    JObject o2 = JObject.Load(reader);
                    foreach (string key in keys)
                    {
                        var o3 = o2.Property(key);
                        // Only keys present in the file are normalized. Absent keys map to null,
                        // so the result always has one entry per requested key.
                        var value = o3 != null ? NormalizePathIfNeeded(o3.Value.ToString()) : null;

                        if (o3 != null)
                        {
                            values[key] = value;
                        }
                        else
                        {
                            values[key] = null;
                        }
                    }

                    file.Close();
                    reader.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ReadConfigjsonArr_ex:" + ex);
                    file.Close();
                    reader.Close(); //C#关闭流
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    Min.WriteLog(Min.GetErrLog(configname, ex));
                    //配置文件损坏与缺少一样：重新下载后退出
                    Pic.DeleteFile(configname);
                    // A corrupt `config.json` is handled like a missing one: it is deleted,
                    // fetched again by the updater, and the process exits.
                    Min.DownloadNewFile(AutoUpdater, configname, "true");
                    Environment.Exit(0);
                }
            }

            return values;
        }

        public static Dictionary<string, string> GetConfig()
        {
            // These four keys feed `sheetname`, `winTitle`, `servername` and `loadingpic`; a key
            // added here also needs an entry in `config.json`.
            string[] configArr =
                {
                "sheetname", "exetitle", "servername",
                    "loadingpng"
                };

            return ReadConfigjsonArr(configArr);
        }


        public static bool GetPicAutoAngle()
        {
            bool picAuto = false;
            string tep = Cache.GetCache("PicAutoAngle");
            // Only the exact text "True", the form `bool.ToString` produces, enables the option;
            // "true" or "1" do not.
            if (tep == "True")
            {
                picAuto = true;
            }

            return picAuto;
        }


        public static string TabName()
        {
            var tab = sheetname;

            var tab2 = Cache.GetCache("Tabname");
            // Any cached value other than exactly "True" makes the method return the literal
            // "stname" instead of `sheetname`.
            if (tab2 != "True")
            {
                tab = "stname";
            }

            return tab;
        }


        public static bool IsShop()
        {
            bool shbool = false;
            string shop = Cache.GetCache("stop");
            // Any non-empty "stop" cache value means recognition is running, so the user is warned
            // and the caller is told to block the change.
            if (shop != "")
            {
                Min.InfoMsn("完成识别前不允许修改此项");
                shbool = true;
            }

            return shbool;
        }
        public static string ConcatenateUrl(string siteUrl, string relativePath)
        {
            // Trimming both sides guarantees exactly one slash at the join, so "a/" with "/b" and
            // "a" with "b" both give "a/b".
            return siteUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        }
        public static string NormalizePathIfNeeded(string input)
        {
            // Only rooted paths are rewritten. Relative paths, URLs and plain text come back
            // unchanged, and "D:\x\..\y\" becomes "D:\y".
            if (IsPath(input))
            {
                return Path.GetFullPath(input)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            return input;
        }
       
        public static bool IsPath(string input)
        {
            // Blank or whitespace input is never a path, and any rooted form, including "\folder",
            // counts as one.
            return !string.IsNullOrWhiteSpace(input)
                   && Path.IsPathRooted(input);

        }
        public static bool IsHb()
        {
            // Reads the "ishb" flag from `Min`'s boolean cache map.
            return Min.GetCacheLbool()["ishb"];
        }
    }
}
