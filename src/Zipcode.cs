/*
 * Builds and queries a local postal code index. MakeZipcodeData downloads the zipped CSV, reads it
 * as Shift_JIS and writes one tab-separated file per three-digit prefix into dataDir. Each file's
 * lines hold the remaining code digits followed by selected CSV columns. FindAddressAll and
 * FindAddress strip hyphens, open the file named by the first three digits and match lines that
 * start with the remaining digits. MakeZipcodeData must have run before any lookup can find
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using Ionic.Zip;
using Microsoft.VisualBasic.FileIO;

/// <summary>
/// Zipcode 操作のためのクラス.
/// </summary>
namespace ZipcodeSearch
{
    public static class Zipcode
    {
        /// <summary>
        /// 郵便番号データ用のディレクトリ.
        /// </summary>
        public static string dataDir = "./zipcode/";

        /// <summary>
        /// 郵便番号と住所の CSV ファイルのダウンロードURL.
        /// </summary>
        public static string dataZipUrl = "http://www.post.japanpost.jp/zipcode/dl/kogaki/zip/ken_all.zip";

        /// <summary>
        /// 郵便番号と住所の CSV ファイル名.
        /// </summary>
        public static string dataZipName = "KEN_ALL.CSV";

        /// <summary>
        /// 郵便番号ファイルの文字エンコード.
        /// </summary>
        public static string dataZipEncode = "Shift_JIS";

        /// <summary>
        /// 指定した郵便番号からアドレス情報の一覧を取得します.
        /// </summary>
        /// <param name="zipcode">郵便番号.</param>
        public static List<Address> FindAddressAll(string zipcode)
        {
            List<Address> ret = new List<Address>();

            zipcode = zipcode.Replace("-", "");
            // Fewer than three digits cannot name a prefix file, so the caller gets an empty list.
            if (3 > zipcode.Length)
            {
                return ret;
            }
            string file = zipcode.Substring(0, 3);
            // For "100-0001" this gives file "100" and postfix "0001". An input of exactly three
            // digits leaves postfix empty, and StartsWith("") matches every line in the file.
            string postfix = zipcode.Substring(3);
            if (!File.Exists(dataDir + file))
            {
                return ret;
            }
            using (StreamReader sr = new StreamReader(dataDir + file))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.StartsWith(postfix))
                    {
                        string[] data = line.Split('\t');
                        // The code is rebuilt as prefix plus stored suffix. Tab fields 5, 6 and 7
                        // hold CSV columns 6, 7 and 8. Field 1 holds the first two characters of
                        // CSV column 0.
                        ret.Add(new Address(file + data[0], data[1], data[5], data[6], data[7]));
                    }
                }
                sr.Close();
            }
            return ret;
        }

        /// <summary>
        /// 指定した郵便番号からアドレス情報を取得します.
        /// </summary>
        /// <param name="zipcode">郵便番号.</param>
        /// <returns></returns>
        public static Address FindAddress(string zipcode)
        {
            // Returns null when nothing matches.
            Address ret = null;

            zipcode = zipcode.Replace("-", "");
            if (3 > zipcode.Length)
            {
                return ret;
            }
            string file = zipcode.Substring(0, 3);
            string postfix = zipcode.Substring(3);
            if (!File.Exists(dataDir + file))
            {
                return ret;
            }
            using (StreamReader sr = new StreamReader(dataDir + file))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.StartsWith(postfix))
                    {
                        string[] data = line.Split('\t');
                        // There is no break after a match, so the result is the last matching line
                        // in the file, not the first.
                        ret = new Address(file + data[0], data[1], data[5], data[6], data[7]);
                    }
                }
                sr.Close();
            }
            return ret;
        }

        /// <summary>
        /// 郵便番号検索用のデータを作成します.
        /// </summary>
        public static void MakeZipcodeData()
        {
            Console.WriteLine("start!");

            //ディレクトリ作成
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            //空の Dictionary を作成
            Dictionary<string, StringBuilder> dic = new Dictionary<string, StringBuilder>();

            //ダウンロード
            Console.WriteLine("download...");
            using (WebClient wc = new WebClient())
            {
                wc.DownloadFile(dataZipUrl, dataDir + "data.zip");
            }

            //ダウンロードしたデータを解凍
            Console.WriteLine("unzip...");
            using (ZipFile zip = ZipFile.Read(dataDir + "data.zip"))
            {
                // The entry is looked up by the name in dataZipName, and it is extracted next to
                // the zip in dataDir, replacing a file left there by an earlier run.
                zip[dataZipName].Extract(dataDir, ExtractExistingFileAction.OverwriteSilently);
            }

            //ダウンロードした CSV を読み込み、分割して Dictionary に追加
            Console.WriteLine("loading...");
            int loadCounter = 0;
            // Registering the code-pages provider lets Encoding.GetEncoding resolve "Shift_JIS" on
            // .NET Core, where only a few encodings are built in.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (TextFieldParser parser = new TextFieldParser(dataDir + dataZipName, Encoding.GetEncoding(dataZipEncode)))
            {
                parser.Delimiters = new string[] { "," };
                string[] line;
                while ((line = parser.ReadFields()) != null)
                {
                    // CSV column 2 is the postal code. Its first three characters choose the
                    // output file, and the rest go into tab field 0.
                    string key = line[2].Substring(0, 3);
                    if (!dic.ContainsKey(key))
                    {
                        dic.Add(key, new StringBuilder());
                    }
                    //以下に掲載がない場合 → ""
                    //の次に番地がくる場合 → ""
                    //一円                 → ""
                    if (line[8].Contains("以下に掲載がない場合")
                        || line[8].Contains("の次に番地がくる場合")
                        || line[8].EndsWith("一円"))
                    {
                        // Rows whose area text ends in "一円" or says "if not listed below" or "when
                        // a block number follows" are placeholders. Their area and column 5 are
                        // blanked, so lookups return an empty area.
                        line[5] = "";
                        line[8] = "";
                    }
                    // Field order here must match the indices read by FindAddress and
                    // FindAddressAll.
                    dic[key].AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\r\n",
                        line[2].Substring(3), line[0].Substring(0, 2),
                        line[3], line[4], line[5],
                        line[6], line[7], line[8]);
                    Console.Write("\r" + ++loadCounter);
                }
                parser.Close();
            }
            Console.WriteLine("");

            //データファイルを作成
            Console.WriteLine("make...");
            int makeCounter = 0;
            foreach (string key in dic.Keys)
            {
                // WriteAllText overwrites prefix files from an earlier run and writes UTF-8, which
                // the lookups' StreamReader reads by default.
                File.WriteAllText(dataDir + key, dic[key].ToString());
                Console.Write("\r" + ++makeCounter + "/" + dic.Count);
            }
            Console.WriteLine("");

            //ダウンロードした CSV ファイルとその zip は削除。
            File.Delete(dataDir + dataZipName);
            // The downloaded zip and the extracted CSV are removed last, after every prefix file
            // has been written.
            File.Delete(dataDir + "data.zip");

            Console.WriteLine("finish!");
        }
    }

    /// <summary>
    /// 住所情報を保持する入れ物クラス.
    /// </summary>
    public class Address
    {
        /// <summary>
        /// 郵便番号.
        /// </summary>
        public string zipcode;
        /// <summary>
        /// 都道府県ID.
        /// </summary>
        public string prefId;
        /// <summary>
        /// 都道府県名.
        /// </summary>
        public string pref;
        /// <summary>
        /// 市区町村名.
        /// </summary>
        public string city;
        /// <summary>
        /// 地域名.
        /// </summary>
        public string area;

        /// <summary>
        /// Fields are stored exactly as given, with no checks, so any of them can be empty or null.
        /// </summary>
        public Address(string zipcode, string prefId, string pref, string city, string area)
        {
            this.zipcode = zipcode;
            this.prefId = prefId;
            this.pref = pref;
            this.city = city;
            this.area = area;
        }

        /// <summary>
        /// Joins the fields with commas in declaration order. Commas inside a value are not
        /// escaped.
        /// </summary>
        public override string ToString()
        {
            return zipcode + "," +
                prefId + "," +
                pref + "," +
                city + "," +
                area;
        }
    }
}
