using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using AlvoZo.Classes.Hozo; // Payload namespaceを参照

namespace AlvoZo.Joint
{
    /// <summary>
    /// 複数のホゾ組み合わせを一括処理するための補助クラス
    /// </summary>
    public class BatchHozoProcessor
    {
        private readonly HozoGenerator _generator;

        public BatchHozoProcessor()
        {
            _generator = new HozoGenerator();
        }

        /// <summary>
        /// 検出されたホゾ組み合わせを一括処理します
        /// </summary>
        /// <param name="originalBreps">元のブレプのリスト</param>
        /// <param name="hozoConfigurations">ホゾ組み合わせのリスト</param>
        /// <returns>ブレプ番号ごとの処理結果を含む辞書</returns>
        public Dictionary<int, Brep> ProcessMultipleHozo(
            List<Brep> originalBreps,
            List<Tuple<Tuple<int, int>, HozoPayload>> hozoConfigurations)
        {
            // Within a group, each configuration cuts the result of the one before, so every
            // tenon and hole is kept; a part that is osu in one joint and mesu in another gets its
            // tenons first and then its holes. A configuration whose boolean fails is skipped.
            var processedBreps = new Dictionary<int, Brep>();

            // オスのブレプごとにグループ化
            var osuGroups = hozoConfigurations
                .GroupBy(x => x.Item1.Item1)
                .ToDictionary(g => g.Key, g => g.ToList());

            // メスのブレプごとにグループ化
            var mesuGroups = hozoConfigurations
                .GroupBy(x => x.Item1.Item2)
                .ToDictionary(g => g.Key, g => g.ToList());

            // オスブレプの処理
            foreach (var osuGroup in osuGroups)
            {
                var osuIndex = osuGroup.Key;
                var currentBrep = originalBreps[osuIndex];
                foreach (var config in osuGroup.Value)
                {
                    var processed = _generator.GenerateHozo(config.Item2, osu: currentBrep);
                    currentBrep = processed?.Item1 ?? currentBrep; // オスの結果を使用
                }
                processedBreps[osuIndex] = currentBrep;
            }

            // メスブレプの処理
            foreach (var mesuGroup in mesuGroups)
            {
                var mesuIndex = mesuGroup.Key;
                var currentBrep = processedBreps.ContainsKey(mesuIndex) ? processedBreps[mesuIndex] : originalBreps[mesuIndex];
                foreach (var config in mesuGroup.Value)
                {
                    var processed = _generator.GenerateHozo(config.Item2, mesu: currentBrep);
                    currentBrep = processed?.Item2 ?? currentBrep; // メスの結果を使用
                }
                processedBreps[mesuIndex] = currentBrep;
            }

            return processedBreps;
        }
    }
}
