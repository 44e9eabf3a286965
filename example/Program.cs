/*
 * Data must be built before any lookup; for each code, the single match prints first, then every
 * match.
 */
using System;
using ZipcodeSearch;

// 第1引数の URL から郵便番号データを作成し、残りの引数の郵便番号を検索します.
Zipcode.dataZipUrl = args[0];
Zipcode.MakeZipcodeData();
foreach (string zipcode in args[1..])
{
    Console.WriteLine(Zipcode.FindAddress(zipcode));
    foreach (Address address in Zipcode.FindAddressAll(zipcode))
    {
        Console.WriteLine(address);
    }
}
