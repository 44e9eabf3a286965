/*
 * These xUnit tests share one fixture per class that points the static URL and data directory at a
 * stub archive and a random temp folder, builds the data, and deletes it afterwards; the tests
 * check the prefix files, blank-area rows and lookups.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZipcodeSearch;

// Zipcode の設定は static なので、テストは並列に実行しません.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZipcodeSearch.Tests
{
    /// <summary>
    /// stubs/ken_all.zip から一時ディレクトリに郵便番号データを作成します.
    /// </summary>
    public class ZipcodeData : IDisposable
    {
        public ZipcodeData()
        {
            Zipcode.dataZipUrl = new Uri(Path.Combine(AppContext.BaseDirectory, "ken_all.zip")).AbsoluteUri;
            // The trailing slash is needed because paths are built as dataDir plus a file name.
            Zipcode.dataDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            Zipcode.MakeZipcodeData();
        }

        public void Dispose()
        {
            Directory.Delete(Zipcode.dataDir, true);
        }
    }

    public class ZipcodeTests : IClassFixture<ZipcodeData>
    {
        [Fact]
        public void MakeZipcodeDataWritesOneFilePerPrefixAndRemovesTheDownload()
        {
            // Files are named by a code's first three digits; row 1 of "100" starts with "0001",
            // the rest of 1000001.
            Assert.Equal(new[] { "100", "306" }, Directory.GetFiles(Zipcode.dataDir).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(new[] { "0001", "13", "ﾄｳｷｮｳﾄ", "ﾁﾖﾀﾞｸ", "ﾁﾖﾀﾞ", "東京都", "千代田区", "千代田" },
                File.ReadAllLines(Zipcode.dataDir + "100")[1].Split('\t'));
        }

        [Fact]
        public void MakeZipcodeDataReplacesACsvLeftByAnEarlierRun()
        {
            // Leaves an empty file under dataZipName; the rerun must remove it and leave "100" at
            // three rows rather than appending.
            File.WriteAllText(Zipcode.dataDir + Zipcode.dataZipName, "");
            Zipcode.MakeZipcodeData();
            Assert.False(File.Exists(Zipcode.dataDir + Zipcode.dataZipName));
            Assert.Equal(3, File.ReadAllLines(Zipcode.dataDir + "100").Length);
        }

        [Theory]
        [InlineData("100", 0)]
        [InlineData("100", 2)]
        [InlineData("306", 0)]
        public void MakeZipcodeDataBlanksTheAreaOfPlaceholderRows(string file, int row)
        {
            string[] fields = File.ReadAllLines(Zipcode.dataDir + file)[row].Split('\t');
            // Area fields 4 and 7 are emptied while the kanji city in field 6 stays.
            Assert.Equal("", fields[4]);
            Assert.Equal("", fields[7]);
            Assert.NotEqual("", fields[6]);
        }

        [Fact]
        public void FindAddressAllMatchesTheCodeOrItsPrefix()
        {
            // A hyphenated code is accepted, and a three-digit prefix returns every row of that
            // file.
            Assert.Equal(new[] { "上小橋", "下小橋" }, Zipcode.FindAddressAll("306-0404").Select(a => a.area));
            Assert.Equal(new[] { "1000000", "1000001", "1000301" }, Zipcode.FindAddressAll("100").Select(a => a.zipcode));
        }

        [Fact]
        public void FindAddressKeepsTheLastMatchingRow()
        {
            Assert.Equal("3060404,08,茨城県,猿島郡境町,下小橋", Zipcode.FindAddress("306-0404").ToString());
        }

        [Fact]
        public void ShortOrUnknownCodesFindNothing()
        {
            // Fewer than three digits or an unknown prefix gives an empty list and null.
            Assert.Empty(Zipcode.FindAddressAll("12"));
            Assert.Null(Zipcode.FindAddress("12"));
            Assert.Empty(Zipcode.FindAddressAll("999"));
            Assert.Null(Zipcode.FindAddress("999-0000"));
        }
    }
}
