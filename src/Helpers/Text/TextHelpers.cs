/*
 * Converts a zero-based index to a letter label.
 */
using System;

namespace AlvoZo.Helpers.Text
{
    public static class TextHelpers
    {
        /// <summary>
        /// インデックスからアルファベットの文字列を生成します。
        /// 0=A,1=B,2=C...,25=Z,26=AA
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string GenerateAlphabetLabel(int index)
        {
            int remaining = index;
            string label = string.Empty;
            // Subtracting one after each division makes the letters count 1 to 26 instead of 0 to
            // 25. For example, 27 gives B and then A, so AB. A negative index returns an empty
            // string.
            while (remaining >= 0)
            {
                int letter = remaining % 26;
                label = Convert.ToChar(65 + letter).ToString() + label;
                remaining = (remaining / 26) - 1;
                if (remaining == -1) break;
            }
            return label;
        }
    }
}
