/*
 * Hozo variant of the finger payload: each joint face gets one division by default, a hozo width
 * of a third of its face width, and a hozo length that starts at the mesu thickness and can be
 * changed one face at a time. Two small types pair a payload with an osu index and a mesu index.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvoZo.Classes.Hozo
{
    /// <summary>
    /// 穂蔵の作成に使用する情報
    /// </summary>
    public class HozoPayload : FingerPayloadBase
    {
        #region フィールド

        /// <summary>
        /// fingerLengthList
        /// </summary>
        private List<double> _fingerLengthList;

        #endregion フィールド

        #region プロパティ

        /// <summary>
        /// fingerLengthList
        /// </summary>
        public IReadOnlyList<double> fingerLengthList => _fingerLengthList;

        #endregion プロパティ

        #region コンストラクタ

        /// <summary>
        /// 新たにHozoPayloadクラスを作成する。
        /// </summary>
        /// <param name="osu">穂部材。</param>
        /// <param name="mesu">目部材。</param>
        /// <param name="offset">オフセット量。</param>
        /// <param name="mill">加工幅。</param>
        public HozoPayload(Brep osu, Brep mesu, double offset, double mill, double modelAbsoluteTolerance) : base(osu, mesu, offset, mill, modelAbsoluteTolerance)
        {
            // Runs after the base constructor, so osuHozoSurfaces already excludes the narrow
            // faces. It holds one length per face, each equal to the mesu thickness.
            _fingerLengthList = Enumerable.Repeat(mesuThickness, osuHozoSurfaces.Count).ToList();
        }

        #endregion コンストラクタ

        #region メソッド

        #region セッター

        /// <summary>
        /// fingerLengthを変更する
        /// </summary>
        /// <param name="index">変更対象であるfingerLengthのインデックスを指定。</param>
        /// <param name="length">新しく設定するfingerLength。</param>
        public void SetFingerLength(int index, double length)
        {
            // The index must be valid for the face list; nothing else is recomputed.
            _fingerLengthList[index] = length;
        }

        #endregion セッター

        #region オーバーライドメソッド

        /// <summary>
        /// 穂蔵における接面部の分割数を、全て1とする
        /// </summary>
        protected override List<int> GetDefaultFingerCounts()
        {
            // Called from inside the base constructor, and it depends only on osuHozoSurfaces.
            return Enumerable.Repeat(1, this.osuHozoSurfaces.Count).ToList();
        }

        /// <summary>
        /// fingerWidthListを計算する
        /// </summary>
        /// <returns>fingerWidthList</returns>
        protected override List<double> CulcFingerWidthList()
        {
            List<double> result = new List<double>();
            for (int i = 0; i < osuHozoSurfaces.Count; ++i)
            {
                // Reads osuWidthList and fingerNumList at the same index, so both must hold one
                // entry per face.
                result.Add(CalcHozoWidth(osuWidthList[i], fingerNumList[i]));
            }
            return result;
        }

        #endregion オーバーライドメソッド

        #region サブメソッド

        /// <summary>
        /// 穂蔵の横幅を算出する。
        /// </summary>
        /// <param name="osuWidth">穂の面の横幅。</param>
        /// <param name="fingerNum">穂蔵の分割数。</param>
        private double CalcHozoWidth(double osuWidth, int fingerNum)
        {
            double hozoWidth = 0;
            if (osuWidth >= minimumOsuWidth)
            {
                // The face is split into 2n + 1 equal parts. With n = 1 and a width of 90 the hozo
                // width is 30, and with n = 2 it is 18.
                hozoWidth = osuWidth / (2 * fingerNum + 1);
            }
            else
            {
                throw new Exception("Error: 4");
            }
            return hozoWidth;
        }

        #endregion サブメソッド

        #endregion メソッド
    }

    /// <summary>
    /// An immutable pair of an osu index and a mesu index.
    /// </summary>
    public struct HozoPayloadIdentity
    {
        public int OsuIndex { get; }

        public int MesuIndex { get; }

        public HozoPayloadIdentity(int osuIndex, int mesuIndex)
        {
            this.OsuIndex = osuIndex;
            this.MesuIndex = mesuIndex;
        }
    }

    /// <summary>
    /// Links one identity to its payload; both are set once in the constructor.
    /// </summary>
    public class HozoPayloadCollectionItem
    {
        public HozoPayloadIdentity Identity { get; }

        public HozoPayload Payload { get; }

        public HozoPayloadCollectionItem(HozoPayloadIdentity identity, HozoPayload payload)
        {
            this.Identity = identity;
            this.Payload = payload;
        }
    }
}
