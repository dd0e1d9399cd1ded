/*
 * Prices one bet line and encodes it as a fixed-layout string. EnumChakujun turns the betting
 * method into candidate horses for each finishing place. EnumKumi expands those candidates into
 * combinations in which no horse appears twice. TotalAmount then counts the distinct combinations,
 * ignoring order except for types 6 and 8. CreateIPATBetString does not use that expansion: it
 * packs the fields and three horse bit masks, and stores the sequence number in the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalroVex.IPAT
{
    public class IPATBetData : IPATBetDataBase
    {
        private string _race;
        private int _keibajo;
        private DateTime _kaisaibi;
        private int _hoshiki;
        private int _shikibetsu;
        private int _kingaku;
        private int[] _uma1;
        private int[] _uma2;
        private int[] _uma3;
        private bool _isMulti;

        public IPATBetData(string race, int keibajo, DateTime kaisaibi, int hoshiki, int shikibetsu, int kingaku, int[] uma1, int[] uma2, int[] uma3, bool isMulti)
        {
            _race = race;
            _keibajo = keibajo;
            _kaisaibi = kaisaibi;
            _hoshiki = hoshiki;
            _shikibetsu = shikibetsu;
            _kingaku = kingaku;
            _uma1 = uma1;
            _uma2 = uma2;
            _uma3 = uma3;
            _isMulti = isMulti;
        }

        //単勝・複勝は1頭、枠連・馬連・ワイド・馬単は2頭、三連複・三連単は3頭
        private int Tousu
        {
            get
            {
                // Types up to 2 need 1 place, types 3 to 6 need 2, and any higher type needs 3.
                return _shikibetsu <= 2 ? 1 : _shikibetsu <= 6 ? 2 : 3;
            }
        }

        public override int TotalAmount
        {
            get
            {
                // For the other types each combination is sorted before it is joined, so 1-2 and
                // 2-1 land on the same set key.
                bool isOrdered = _shikibetsu == 6 || _shikibetsu == 8;
                var kumiban = new HashSet<string>();
                foreach (int[][] chakujun in EnumChakujun())
                {
                    foreach (int[] kumi in EnumKumi(chakujun, 0))
                    {
                        kumiban.Add(string.Join<int>("-", isOrdered ? kumi : kumi.OrderBy(u => u)));
                    }
                }
                // Example: a box (method 2) of horses 1 to 4 on type 4 gives 12 ordered pairs but
                // 6 keys, so a unit of 1 costs 6 × 1 × 100 = 600. On type 6 all 12 keys stay,
                // giving 1200.
                return kumiban.Count * _kingaku * 100;
            }
        }

        public override string CreateIPATBetString(int renban)
        {
            this.renban = renban;
            // X5 pads to at least five hex digits but widens beyond 0xFFFFF, so the layout keeps
            // its length only up to that value. Example: sequence 2, course 5, type 6, method 3,
            // multi, horses {1}, {2,18}, none and unit 3 end in "6" "3" "1" "20000" "10001"
            // "00000" "00003".
            return $"{renban:000}{_keibajo:00}{_kaisaibi:yyyyMMdd}{_race}{_shikibetsu}{_hoshiki}{(_isMulti ? 1 : 0)}"
                + $"{CreateBitData(_uma1):X5}{CreateBitData(_uma2):X5}{CreateBitData(_uma3):X5}{_kingaku:X5}";
        }

        //馬番1～18を上位ビットから並べる
        private static int CreateBitData(int[] umaban)
        {
            // Horse 1 sets bit 17 and horse 18 sets bit 0, so {2,18} gives 0x10001. A null set
            // gives 0, and a repeated horse changes nothing.
            return (umaban ?? new int[0]).Aggregate(0, (bits, u) => bits | (1 << (18 - u)));
        }

        //着順ごとの候補馬番。マルチは軸馬をすべての着順に置く
        private IEnumerable<int[][]> EnumChakujun()
        {
            int tousu = Tousu;
            if (tousu == 1 || _hoshiki == 1)
            {
                yield return new[] { _uma1, _uma2, _uma3 }.Take(tousu).ToArray();
            }
            else if (_hoshiki == 0)
            {
                // With no uma2, uma1 lists one horse per place: {1,2,3} becomes [[1],[2],[3]], a
                // single combination.
                yield return _uma2 == null ? _uma1.Select(u => new[] { u }).ToArray() : new[] { _uma1, _uma2, _uma3 }.Take(tousu).ToArray();
            }
            else if (_hoshiki == 2)
            {
                yield return Enumerable.Repeat(_uma1, tousu).ToArray();
            }
            else
            {
                int[][] jiku;
                int[] aite;
                int[] ichi;
                // Methods 3 to 5 put the one axis group uma1 in place 0, 1 or 2 (the method minus
                // 3), with uma2 as partners. Higher methods use two axes at places {0,1}, {0,2} or
                // {1,2}.
                if (_hoshiki <= 5)
                {
                    jiku = new[] { _uma1 };
                    aite = _uma2;
                    ichi = new[] { _hoshiki - 3 };
                }
                else
                {
                    jiku = _shikibetsu == 7 ? _uma1.Select(u => new[] { u }).ToArray() : new[] { _uma1, _uma2 };
                    aite = _shikibetsu == 7 ? _uma2 : _uma3;
                    ichi = _hoshiki == 6 ? new[] { 0, 1 } : _hoshiki == 7 ? new[] { 0, 2 } : new[] { 1, 2 };
                }
                // Multi ignores the fixed places and tries every placement of the axes. For
                // example, one axis on type 8 has 3 placements, so axis 1 with partners 2, 3, 4
                // yields 3 × 3 × 2 = 18 combinations.
                foreach (int[] jikuIchi in _isMulti ? EnumIchi(ichi.Length, tousu) : new[] { ichi })
                {
                    var chakujun = Enumerable.Repeat(aite, tousu).ToArray();
                    for (int i = 0; i < jikuIchi.Length; i++)
                    {
                        chakujun[jikuIchi[i]] = jiku[i];
                    }
                    yield return chakujun;
                }
            }
        }

        //軸馬の着順の並べ方
        private static IEnumerable<int[]> EnumIchi(int count, int tousu)
        {
            // The empty choice ends the recursion, and each level appends one unused place, so
            // count 2 out of tousu 3 gives 3 × 2 = 6 ordered choices.
            if (count == 0)
            {
                yield return new int[0];
                yield break;
            }
            foreach (int[] rest in EnumIchi(count - 1, tousu))
            {
                for (int i = 0; i < tousu; i++)
                {
                    if (!rest.Contains(i))
                    {
                        yield return rest.Concat(new[] { i }).ToArray();
                    }
                }
            }
        }

        //同じ馬番を含まない組番
        private static IEnumerable<int[]> EnumKumi(int[][] chakujun, int index)
        {
            if (index == chakujun.Length)
            {
                yield return new int[0];
                yield break;
            }
            // A null place has no candidates, so the whole line yields nothing and costs 0.
            foreach (int umaban in chakujun[index] ?? new int[0])
            {
                foreach (int[] rest in EnumKumi(chakujun, index + 1))
                {
                    // This drops any combination that reuses a horse, so [[1],[1,2,3]] gives only
                    // 1-2 and 1-3.
                    if (!rest.Contains(umaban))
                    {
                        yield return new[] { umaban }.Concat(rest).ToArray();
                    }
                }
            }
        }
    }
}
