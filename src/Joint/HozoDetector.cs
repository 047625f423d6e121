/*
 * Pairs every candidate Brep with every other one in both orders and tries to build a HozoPayload
 * for each ordered pair, with the first as osu and the second as mesu, a fixed offset of 0.1 and a
 * mill of 0.0. When the payload constructor throws, that pair is left out. Its exception is kept
 * in a list that GetExceptions returns and that keeps growing across calls on the same instance.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using AlvoZo.Classes.Hozo; // Payload namespaceを参照

namespace AlvoZo.Joint
{
    public class HozoDetector
    {
        private const double DEFAULT_OFFSET = 0.1;
        private const double DEFAULT_MILL = 0.0;
        private List<Exception> _exceptions;

        public HozoDetector()
        {
            _exceptions = new List<Exception>();
        }

        /// <summary>
        /// 発生した例外のリストを取得します
        /// </summary>
        public List<Exception> GetExceptions()
        {
            return _exceptions;
        }

        /// <summary>
        /// 全ての有効なホゾの組み合わせを検出します
        /// </summary>
        /// <param name="candidates">ブレプのリスト</param>
        /// <param name="tolerance">ホゾ検出の許容誤差</param>
        /// <returns>有効なホゾの組み合わせのリスト</returns>
        public List<Tuple<int, int, HozoPayload>> DetectHozo(List<Brep> candidates, double tolerance)
        {
            var validCombinations = new List<Tuple<int, int, HozoPayload>>();

            for (int i = 0; i < candidates.Count; i++)
            {
                // Both orders are tried, so n candidates give up to n × (n − 1) payloads; for
                // example, 3 Breps give at most 6.
                for (int j = 0; j < candidates.Count; j++)
                {
                    if (i != j)
                    {
                        try
                        {
                            var payload = new HozoPayload(
                                candidates[i],
                                candidates[j],
                                DEFAULT_OFFSET,
                                DEFAULT_MILL,
                                tolerance
                            );

                            validCombinations.Add(new Tuple<int, int, HozoPayload>(i, j, payload));
                        }
                        catch (Exception ex)
                        {
                            // Catching per pair lets the remaining pairs still be tried.
                            _exceptions.Add(ex);
                        }
                    }
                }
            }

            return validCombinations;
        }
    }
}
