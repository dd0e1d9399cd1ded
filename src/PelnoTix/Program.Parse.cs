/*
 * Turns a CP932 comma-separated bet file into IPATBetData, one per line. The columns are date,
 * race, venue number, bet type, bet method, stake, horse groups and an optional "multi" flag. Each
 * bet type accepts only certain methods, and its horse groups are spread over the three horse
 * arrays. Any bad line throws, which stops the enumeration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GalroVex.IPAT;

namespace PelnoTix
{
    partial class Program
    {
        /// <summary>
        /// The method is a lazy iterator: the file is only opened when the result is enumerated.
        /// Main calls ToArray inside a try, so one bad line rejects the whole file. The 932
        /// encoding needs the code-pages provider that Main registers.
        /// </summary>
        internal static IEnumerable<IPATBetData> ParseBetFile(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open))
            using (var reader = new StreamReader(fs, Encoding.GetEncoding(932)))
            {
                while (!reader.EndOfStream)
                {
                    // Columns are found only by position; a line with fewer than seven fields
                    // throws IndexOutOfRangeException.
                    string[] splited = reader.ReadLine().Split(',');
                    // Turns "YYYYMMDD" into "YYYY-MM-DD" for DateTime.Parse. The dash goes in at 6
                    // first because inserting at 4 first would shift the month and day.
                    DateTime date = DateTime.Parse(splited[0].Insert(6, "-").Insert(4, "-"));
                    string race = splited[1];
                    // The race must be exactly two digits and is kept as a string.
                    if (!Regex.IsMatch(race, "^\\d{2}$", RegexOptions.Singleline))
                    {
                        throw new InvalidDataException();
                    }
                    int keibajo;
                    if (!int.TryParse(splited[2], out keibajo))
                    {
                        throw new InvalidDataException();
                    }
                    int sikibetsu = 0;
                    // Bet-type names are matched in lower case and mapped to codes 1 to 8; any
                    // other name throws.
                    switch (splited[3].ToLower())
                    {
                        case "tan":
                            sikibetsu = 1;
                            break;
                        case "fuku":
                            sikibetsu = 2;
                            break;
                        case "waku":
                            sikibetsu = 3;
                            break;
                        case "umafuku":
                            sikibetsu = 4;
                            break;
                        case "wide":
                            sikibetsu = 5;
                            break;
                        case "umatan":
                            sikibetsu = 6;
                            break;
                        case "sanfuku":
                            sikibetsu = 7;
                            break;
                        case "santan":
                            sikibetsu = 8;
                            break;
                        default:
                            throw new InvalidDataException();
                    }
                    int hoshikiType;
                    // Method names map to codes 0 to 8.
                    switch (splited[4].ToLower())
                    {
                        case "normal":
                            hoshikiType = 0;
                            break;
                        case "formation":
                            hoshikiType = 1;
                            break;
                        case "box":
                            hoshikiType = 2;
                            break;
                        // "wheel", "wheel1" and "wheel_1" share code 3, and "wheel_2" and
                        // "wheel12" share code 6.
                        case "wheel":
                        case "wheel1":
                        case "wheel_1":
                            hoshikiType = 3;
                            break;
                        case "wheel2":
                            hoshikiType = 4;
                            break;
                        case "wheel3":
                            hoshikiType = 5;
                            break;
                        case "wheel_2":
                        case "wheel12":
                            hoshikiType = 6;
                            break;
                        case "wheel13":
                            hoshikiType = 7;
                            break;
                        case "wheel23":
                            hoshikiType = 8;
                            break;
                        default:
                            throw new InvalidDataException();
                    }
                    int kakeKin;
                    if (!int.TryParse(splited[5], out kakeKin))
                    {
                        throw new InvalidDataException();
                    }
                    // Integer division turns the stake into units of 100: 1000 becomes 10, and 150
                    // becomes 1 because the remainder is dropped.
                    kakeKin /= 100;
                    // Groups are split on '-', and each group is read as fixed-width numbers.
                    // "0103-05" gives [[1,3],[5]].
                    int[][] uma = splited[6].Split('-').Select(us =>
                    {
                        var axis = new List<int>();
                        int i = 0;
                        while (i < us.Length)
                        {
                            // Type 3 uses one digit per number, so "12-3" gives [[1,2],[3]]. The
                            // other types use two digits, so a group of odd length makes Substring
                            // throw.
                            axis.Add(int.Parse(us.Substring(i, sikibetsu == 3 ? 1 : 2)));
                            i += sikibetsu == 3 ? 1 : 2;
                        }
                        return axis.ToArray();
                    }).ToArray();
                    int[] uma1 = null;
                    int[] uma2 = null;
                    int[] uma3 = null;
                    // Types 1 and 2 only use the first group; any later groups are ignored.
                    if (sikibetsu == 1 || sikibetsu == 2)
                    {
                        uma1 = uma[0];
                    }
                    else if (sikibetsu == 3)
                    {
                        // For type 3, method 0 takes the first number of each of the first two
                        // groups: "1-5" gives uma1 [1,5]. Extra numbers in a group are dropped,
                        // and a missing group throws.
                        if (hoshikiType == 0)
                        {
                            uma1 = new int[] { uma[0][0], uma[1][0] };
                        }
                        else if (hoshikiType == 1)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else if (hoshikiType == 2)
                        {
                            uma1 = uma[0];
                        }
                        else if (hoshikiType == 3)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else
                        {
                            throw new InvalidDataException();
                        }
                    }
                    else if (sikibetsu == 4 || sikibetsu == 5)
                    {
                        // Types 4 and 5 accept the same methods, and fill uma1 and uma2 the same
                        // way, as type 3.
                        if (hoshikiType == 0)
                        {
                            uma1 = new int[] { uma[0][0], uma[1][0] };
                        }
                        else if (hoshikiType == 1)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else if (hoshikiType == 2)
                        {
                            uma1 = uma[0];
                        }
                        else if (hoshikiType == 3)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else
                        {
                            throw new InvalidDataException();
                        }
                    }
                    else if (sikibetsu == 6)
                    {
                        // Type 6 keeps both groups apart even for method 0. It is also the only
                        // one of types 3 to 6 that accepts method 4.
                        if (hoshikiType == 0)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else if (hoshikiType == 1)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else if (hoshikiType == 2)
                        {
                            uma1 = uma[0];
                        }
                        else if (hoshikiType == 3)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else if (hoshikiType == 4)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else
                        {
                            throw new InvalidDataException();
                        }
                    }
                    else if (sikibetsu == 7)
                    {
                        // Type 7 method 0 merges the first numbers of three groups into uma1,
                        // while method 1 keeps all three groups.
                        if (hoshikiType == 0)
                        {
                            uma1 = new int[] { uma[0][0], uma[1][0], uma[2][0] };
                        }
                        else if (hoshikiType == 1)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                            uma3 = uma[2];
                        }
                        else if (hoshikiType == 2)
                        {
                            uma1 = uma[0];
                        }
                        else if (hoshikiType == 3)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else if (hoshikiType == 6)
                        {
                            // Method 6 folds the first numbers of groups one and two into uma1 and
                            // uses the whole third group as uma2.
                            uma1 = new int[] { uma[0][0], uma[1][0] };
                            uma2 = uma[2];
                        }
                        else
                        {
                            throw new InvalidDataException();
                        }
                    }
                    else if (sikibetsu == 8)
                    {
                        // Type 8 is the only type that accepts every method code: 0, 1 and 6 to 8
                        // use three groups, 3 to 5 use two, and 2 uses one.
                        if (hoshikiType == 0)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                            uma3 = uma[2];
                        }
                        else if (hoshikiType == 1)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                            uma3 = uma[2];
                        }
                        else if (hoshikiType == 2)
                        {
                            uma1 = uma[0];
                        }
                        else if (hoshikiType == 3 ||
                                 hoshikiType == 4 ||
                                 hoshikiType == 5)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                        }
                        else if (hoshikiType == 6 ||
                                 hoshikiType == 7 ||
                                 hoshikiType == 8)
                        {
                            uma1 = uma[0];
                            uma2 = uma[1];
                            uma3 = uma[2];
                        }
                        else
                        {
                            throw new InvalidDataException();
                        }
                    }
                    else
                    {
                        // Not reachable, since the type switch already threw on unknown names.
                        throw new InvalidDataException();
                    }
                    bool isMulti = false;
                    // The eighth column is optional and only the exact word "multi", in any case,
                    // turns the flag on.
                    if (splited.Length > 7 && splited[7].ToLower() == "multi")
                    {
                        isMulti = true;
                    }
                    yield return new IPATBetData(race, keibajo, date, hoshikiType, sikibetsu, kakeKin, uma1, uma2, uma3, isMulti);
                }
            }
        }
    }
}
